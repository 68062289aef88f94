/*
 * Gives the current time in UTC, which EVLELIA_NOW can override, and formats times as ISO 8601
 * with a Z suffix.
 */
using System;
using System.Globalization;

internal static class Clock
{
    public static DateTime Now()
    {
        string forced = Env.Get("EVLELIA_NOW");
        DateTime t;
        // An override that cannot be parsed is ignored, and one without a zone is read as UTC.
        if (forced != null && DateTime.TryParse(forced, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
            return t;
        return DateTime.UtcNow;
    }

    public static string Iso(DateTime t)
    {
        return t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
}
