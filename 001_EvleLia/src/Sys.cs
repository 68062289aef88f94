/*
 * Finds installed components, running processes and the executables connected to the Bridge port.
 * Components come from subkeys of one HKLM key, read through the 64-bit and then the 32-bit view,
 * with the first entry per name kept; Products is that list without Bridge. An environment
 * variable can point each lookup at a file, a JSON object for components or one path per line
 * otherwise, and then no system query runs. Connections joins netstat rows to the process list by
 * PID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

/// <summary>
/// Code is the lowercased name, and Edition is full when the source gives none.
/// </summary>
internal sealed class Comp
{
    public string Name;
    public string Code;
    public string Version;
    public string Location;
    public string Exe;
    public string Edition = "full";
}

/// <summary>
/// Pid stays 0 for processes read from the override file, which holds only paths.
/// </summary>
internal sealed class Proc
{
    public int Pid;
    public string Path;
}

internal static class Sys
{
    public static List<Comp> Components()
    {
        List<Comp> result = new List<Comp>();
        string fake = Env.Get("EVLELIA_REGISTRY_FAKE");
        if (fake != null)
        {
            Dictionary<string, object> d = null;
            try { d = J.Parse(File.ReadAllText(fake)); } catch { }
            if (d != null)
                foreach (KeyValuePair<string, object> kv in d)
                {
                    // Each top-level key is a component name, and its value is an object keyed
                    // like the registry values; non-object values are skipped.
                    Dictionary<string, object> row = kv.Value as Dictionary<string, object>;
                    if (row != null)
                        Add(result, kv.Key, J.S(row, "Version"), J.S(row, "InstallLocation"),
                            J.S(row, "Exe"), J.S(row, "Edition"));
                }
            // The registry is not read once the variable is set, even when the file is missing or
            // unreadable, which gives an empty list.
            return result;
        }
        // Because the 64-bit view is read first, its entry wins over a same-named one in the
        // 32-bit view. A failure in one view is logged and the other view is still read.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey root = b.OpenSubKey("Software\\Mivador"))
                {
                    if (root == null) continue;
                    foreach (string name in root.GetSubKeyNames())
                    using (RegistryKey k = root.OpenSubKey(name))
                    {
                        if (k == null) continue;
                        object version = k.GetValue("Version");
                        object dir = k.GetValue("InstallLocation");
                        object exe = k.GetValue("Exe");
                        object edition = k.GetValue("Edition");
                        Add(result, name,
                            version == null ? null : version.ToString(),
                            dir == null ? null : dir.ToString(),
                            exe == null ? null : exe.ToString(),
                            edition == null ? null : edition.ToString());
                    }
                }
            }
            catch (Exception ex) { Log.Info("registry read failed: " + ex.Message); }
        }
        return result;
    }

    private static void Add(List<Comp> list, string name, string version, string location,
        string exe, string edition)
    {
        // Entries without a name, version or install location are dropped, so a partly written
        // registry entry is never listed.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version) || string.IsNullOrEmpty(location))
            return;
        foreach (Comp existing in list)
            if (existing.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return;   // first view wins
        Comp c = new Comp();
        c.Name = name;
        c.Code = name.ToLowerInvariant();
        c.Version = version.Trim();
        // Whitespace is trimmed first and then quotes, so a quoted path with padding such as '
        // "C:\App" ' becomes C:\App.
        c.Location = location.Trim().Trim('"');
        c.Exe = exe;
        c.Edition = string.IsNullOrEmpty(edition) ? "full" : edition.Trim().ToLowerInvariant();
        list.Add(c);
    }

    public static Comp Find(string name)
    {
        // Every call reads the registry again; nothing is cached.
        foreach (Comp c in Components())
            if (c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }

    public static List<Comp> Products()
    {
        List<Comp> result = new List<Comp>();
        foreach (Comp c in Components())
            if (!c.Name.Equals(Cfg.BridgeName, StringComparison.OrdinalIgnoreCase)) result.Add(c);
        return result;
    }

    public static bool ExeExists(Comp c)
    {
        try
        {
            // A missing folder or any access error counts as not installed.
            if (!Directory.Exists(c.Location)) return false;
            if (!string.IsNullOrEmpty(c.Exe)) return File.Exists(Path.Combine(c.Location, c.Exe));
            // Without an Exe value, Name.exe counts and, failing that, any .exe directly in the
            // folder; subfolders are not searched.
            if (File.Exists(Path.Combine(c.Location, c.Name + ".exe"))) return true;
            return Directory.GetFiles(c.Location, "*.exe").Length > 0;
        }
        catch { return false; }
    }

    public static List<Proc> Processes()
    {
        List<Proc> result = new List<Proc>();
        string fake = Env.Get("EVLELIA_PROCESSES_FAKE");
        if (fake != null)
        {
            try
            {
                foreach (string line in File.ReadAllLines(fake))
                    if (line.Trim().Length > 0)
                    {
                        Proc pr = new Proc();
                        pr.Path = line.Trim();
                        result.Add(pr);
                    }
            }
            catch { }
            return result;
        }
        try
        {
            using (System.Management.ManagementObjectSearcher s =
                new System.Management.ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath FROM Win32_Process"))
            using (System.Management.ManagementObjectCollection all = s.Get())
                foreach (System.Management.ManagementBaseObject o in all)
                {
                    object exe = o["ExecutablePath"];
                    // Processes whose executable path cannot be read are skipped, so they never
                    // match AnyRunningUnder.
                    if (exe == null) continue;
                    Proc pr = new Proc();
                    pr.Pid = Convert.ToInt32(o["ProcessId"]);
                    pr.Path = exe.ToString();
                    result.Add(pr);
                }
        }
        catch (Exception ex) { Log.Info("process list failed: " + ex.Message); }
        return result;
    }

    public static bool AnyRunningUnder(string dir)
    {
        // The match is a prefix with a trailing separator, so a process in a folder named App2
        // does not count as running under App.
        foreach (Proc p in Processes()) if (Util.UnderDir(p.Path, dir)) return true;
        return false;
    }

    public static int BridgePort() { return Env.Int("EVLELIA_BRIDGE_PORT", 13990); }

    // Executable paths of processes holding an ESTABLISHED connection to the Bridge port.
    public static List<string> Connections()
    {
        List<string> result = new List<string>();
        string fake = Env.Get("EVLELIA_CONNECTIONS_FAKE");
        if (fake != null)
        {
            try
            {
                foreach (string line in File.ReadAllLines(fake))
                    if (line.Trim().Length > 0) result.Add(line.Trim());
            }
            catch { }
            return result;
        }
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("netstat.exe", "-ano -p tcp");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            string text;
            using (Process p = Process.Start(psi))
            {
                text = p.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so a full pipe cannot stall netstat;
                // the wait is capped at 15 seconds.
                p.WaitForExit(15000);
            }
            // The process list is taken after netstat finishes, so a connection whose process
            // ended in between finds no PID match and is dropped.
            List<Proc> procs = Processes();
            string port = ":" + BridgePort();
            foreach (string line in text.Split('\n'))
            {
                // A TCP row splits into protocol, local address, foreign address, state and PID,
                // so state is index 3 and PID index 4; header and short lines fail the checks that
                // follow.
                string[] f = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 5) continue;
                if (!f[3].Equals("ESTABLISHED", StringComparison.OrdinalIgnoreCase)) continue;
                // For a local connection netstat shows both ends, and only the client-side row has
                // the port as its foreign address, so the Bridge's own process is not listed.
                if (!f[2].EndsWith(port)) continue;     // only connections to the Bridge port itself
                int pid;
                if (!int.TryParse(f[4], out pid)) continue;
                foreach (Proc pr in procs)
                    if (pr.Pid == pid) { result.Add(pr.Path); break; }
            }
        }
        catch (Exception ex) { Log.Info("connection list failed: " + ex.Message); }
        return result;
    }
}
