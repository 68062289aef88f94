using System;
using System.Collections.Generic;
using System.IO;

internal static class Cfg
{
    public const string ServiceName = "EvleLia";
    public const string DisplayName = "Mivador Update Service";
    public const string BridgeName = "Bridge";

    public static string Root;
    public static string ApiUrl;
    public static string ManifestBase;
    public static string Channel = "production";
    public static int MaxKBps = 4096;
    public static bool Fast;

    public static string Sub(params string[] parts)
    {
        string path = Root;
        foreach (string p in parts) path = Path.Combine(path, p);
        return path;
    }

    public static void Load()
    {
        Fast = Env.Flag("EVLELIA_FAST");
        Root = Env.Get("EVLELIA_ROOT")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Mivador", "updater");
        Directory.CreateDirectory(Root);
        string api = "https://api.updates.example/api/product/build/latest.php";
        string manifest = "https://downloads.updates.example/download/";
        string cfgFile = Path.Combine(Root, "updater.json");
        Dictionary<string, object> d = null;
        bool exists = File.Exists(cfgFile);
        try { if (exists) d = J.Parse(File.ReadAllText(cfgFile)); }
        catch { }
        if (d == null)
        {
            // Defaults are written once so an operator can see and change them in place. A file
            // that exists but cannot be read is left as it is, and the defaults are used.
            d = new Dictionary<string, object>();
            d["api"] = api;
            d["manifest"] = manifest;
            d["channel"] = Channel;
            d["maxKBps"] = MaxKBps;
            if (!exists) try { Util.WriteAtomic(cfgFile, J.Ser(d)); } catch { }
        }
        api = J.S(d, "api") ?? api;
        manifest = J.S(d, "manifest") ?? manifest;
        Channel = J.S(d, "channel") ?? Channel;
        // A negative or oversized configured limit must not abort the service at startup.
        long cap = J.L(d, "maxKBps", MaxKBps);
        MaxKBps = (int)Math.Max(0, Math.Min(cap, int.MaxValue));
        ApiUrl = Env.Get("EVLELIA_API") ?? api;
        ManifestBase = Env.Get("EVLELIA_MANIFEST") ?? manifest;
        if (!ManifestBase.EndsWith("/")) ManifestBase += "/";
    }
}
