/*
 * Parses and writes JSON through JavaScriptSerializer and reads typed values from the
 * Dictionary<string, object> it produces. Parse returns null instead of throwing. The S, L, B and
 * O readers fall back for a null dictionary, a missing key or a null value, so lookups can be
 * chained on untrusted input without checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

internal static class J
{
    private static System.Web.Script.Serialization.JavaScriptSerializer Make()
    {
        // The length limit is lifted so large documents are not rejected by the serializer's
        // default cap.
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    public static Dictionary<string, object> Parse(string text)
    {
        try
        {
            if (string.IsNullOrEmpty(text)) return null;
            // A leading byte-order mark is stripped; a top-level array or scalar is not a
            // dictionary and so yields null.
            return Make().DeserializeObject(text.TrimStart('\uFEFF')) as Dictionary<string, object>;
        }
        catch { return null; }
    }

    public static string Ser(object o) { return Make().Serialize(o); }

    public static string S(Dictionary<string, object> d, string key)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public static long L(Dictionary<string, object> d, string key, long fallback)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
        // A fractional number is rounded, so 2.6 gives 3; a numeric string such as "12" converts,
        // and a non-numeric string gives the fallback.
        try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return fallback; }
    }

    public static bool B(Dictionary<string, object> d, string key)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
        if (v is bool) return (bool)v;
        string s = Convert.ToString(v, CultureInfo.InvariantCulture);
        return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public static Dictionary<string, object> O(Dictionary<string, object> d, string key)
    {
        object v;
        if (d == null || !d.TryGetValue(key, out v)) return null;
        return v as Dictionary<string, object>;
    }

    public static Dictionary<string, object> Child(Dictionary<string, object> d, string key)
    {
        Dictionary<string, object> c = O(d, key);
        // A missing key or a non-object value is replaced by a new empty object stored in d, so d
        // must not be null.
        if (c == null) { c = new Dictionary<string, object>(); d[key] = c; }
        return c;
    }
}
