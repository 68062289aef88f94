/*
 * Appends timestamped lines to updater.log under the configured root and, when Echo is set, also
 * writes them to the console. A lock serialises writers within this process. Once the file reaches
 * the size limit it is rotated before the next append, and any I/O failure is swallowed.
 */
using System;
using System.Globalization;
using System.IO;

internal static class Log
{
    private static readonly object gate = new object();
    public static bool Echo;

    private static long MaxBytes() { return Env.Int("EVLELIA_LOG_MAX_BYTES", 5 * 1024 * 1024); }

    public static void Info(string msg)
    {
        // Timestamps use local time, unlike Clock, which works in UTC.
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + msg;
        if (Echo) { try { Console.WriteLine(line); } catch { } }
        lock (gate)
        {
            try
            {
                string file = Cfg.Sub("updater.log");
                Directory.CreateDirectory(Cfg.Root);
                FileInfo fi = new FileInfo(file);
                if (fi.Exists && fi.Length >= MaxBytes()) Rotate(file);
                File.AppendAllText(file, line + "\r\n");
            }
            catch { }
        }
    }

    private static void Rotate(string file)
    {
        try
        {
            // Shifting runs from the oldest backup down: .3 is deleted, .2 becomes .3, .1 becomes
            // .2 and the live file becomes .1, which leaves at most four files.
            Util.TryDelete(file + ".3");
            if (File.Exists(file + ".2")) File.Move(file + ".2", file + ".3");
            if (File.Exists(file + ".1")) File.Move(file + ".1", file + ".2");
            File.Move(file, file + ".1");
        }
        catch { }
    }
}
