/*
 * Provides file and identity helpers used around downloads and configuration. Text is written
 * through a temporary file so the target is replaced whole. Hashes are lowercase hex, and Verify
 * checks exact size before comparing the hash case-insensitively. Paths are tested for containment
 * by prefix, and versions are parsed leniently.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class Util
{
    public static void WriteAtomic(string path, string text)
    {
        string tmp = path + ".tmp";
        // The text is written as UTF-8 without a byte-order mark. The temporary file sits beside
        // the target, so the replace or move stays on one volume, and a leftover .tmp is
        // overwritten.
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    private static string Hex(byte[] h)
    {
        StringBuilder sb = new StringBuilder();
        foreach (byte b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    public static string Sha256File(string file)
    {
        using (FileStream fs = File.OpenRead(file))
        using (SHA256 x = SHA256.Create()) return Hex(x.ComputeHash(fs));
    }

    public static string Sha256Text(string text)
    {
        using (SHA256 x = SHA256.Create()) return Hex(x.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    public static bool Verify(string file, string sha, long size)
    {
        try
        {
            if (file == null || !File.Exists(file)) return false;
            // A file of the wrong length is rejected without being hashed, and any I/O error
            // counts as a failed check.
            if (new FileInfo(file).Length != size) return false;
            return string.Equals(Sha256File(file), sha, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); return true; }
        catch { return false; }
    }

    public static bool UnderDir(string path, string dir)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
        // With one trailing backslash added, C:\App matches C:\App\x.exe but not C:\Apps\x.exe,
        // and not C:\App itself.
        string d = dir.Replace('/', '\\').TrimEnd('\\') + "\\";
        return path.Replace('/', '\\').StartsWith(d, StringComparison.OrdinalIgnoreCase);
    }

    public static Version Ver(string text)
    {
        Version v;
        // Two to four numeric parts are required, so 1.2.3 parses while 1 or 1.2-beta gives null.
        return string.IsNullOrEmpty(text) ? null : (Version.TryParse(text.Trim(), out v) ? v : null);
    }

    // Stable pseudonymous device id: a hash of MachineGuid, never the raw GUID.
    public static string MachineId()
    {
        try
        {
            using (Microsoft.Win32.RegistryKey b = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (Microsoft.Win32.RegistryKey k = b.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
            {
                object g = k == null ? null : k.GetValue("MachineGuid");
                if (g != null) return Sha256Text(g.ToString());
            }
        }
        catch { }
        // If the key or value cannot be read, the machine name is hashed instead.
        return Sha256Text(Environment.MachineName);
    }
}
