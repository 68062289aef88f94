using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    const string BridgeExeName = "Mivador Desktop Bridge.exe";

    static string installerPath;
    static string bridgeInstallerPath;
    static string installerArgs;
    static int exitCode = 0;
    static volatile bool done = false;
    static Splash splash;
    static bool silentRun;          // no window at all: we are one step in the suite install
    static bool needDownload;       // bridge must be fetched from the server and verified
    static bool launchOnly;         // bridge and product are current: just start the product
    static string productExeName;   // the product as we started it, for its window watch
    static Version minVersion;      // lowest bridge build this product is allowed to run against
    static string lastStatus;
    static string waitProduct;
    static string waitVersion;
    static string waitExe;
    static string bridgeInstallerVersion = "";

    static string Quote(string a)
    {
        // Returns a non-empty argument untouched when it has no space, tab or quote. An empty
        // argument becomes "" so it still counts as one argument. Embedded quotes are escaped with
        // a backslash, so a"b becomes "a\"b", and trailing backslashes are doubled so they do not
        // escape the closing quote.
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        string q = a.Replace("\"", "\\\"");
        return "\"" + q + q.Substring(q.TrimEnd('\\').Length) + "\"";
    }

    // Offline bundle inside the setup folder, if one is there.
    static string FindInstaller(string dir, string prefix, out Version found)
    {
        string path = null;
        // Only the highest parsed version wins. A file whose suffix is not a version, such as
        // "tallyplug-desktop-setup-beta.exe", is skipped. With no match the method returns null
        // and reports 0.0.
        Version best = new Version(0, 0);
        foreach (string f in Directory.GetFiles(dir, prefix + "*.exe"))
        {
            string name = Path.GetFileNameWithoutExtension(f);
            Version v;
            // The prefix is removed before parsing, so "bridge-desktop-setup-0.1.14.exe" parses as
            // 0.1.14.
            if (!Version.TryParse(name.Substring(prefix.Length), out v)) continue;
            if (path == null || v > best) { path = f; best = v; }
        }
        found = best;
        return path;
    }

    static void StageLog(string text)
    {
        Log(text);
    }

    static void Log(string text)
    {
        try {
            // Every failure to write the log is swallowed. Logging must never stop the install.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "mivador-setup.log"),
                DateTime.Now.ToString("HH:mm:ss") + " TallyPlug setup stub: " + text + "\r\n");
        } catch {}
    }

    // What is on this computer right now, read from the machine-wide bridge registry key.
    static string InstalledBridgeVersion()
    {
        try {
            using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (Microsoft.Win32.RegistryKey k = hklm.OpenSubKey(@"Software\Mivador\Bridge")) {
                // A missing key means no bridge is installed. Callers treat null as "fresh
                // install".
                if (k == null) return null;
                object v = k.GetValue("Version");
                return v == null ? null : v.ToString();
            }
        } catch {
            return null;
        }
    }

    static string InstalledBridgeEdition()
    {
        try {
            using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (Microsoft.Win32.RegistryKey k = hklm.OpenSubKey(@"Software\Mivador\Bridge")) {
                if (k == null) return null;
                object v = k.GetValue("Edition");
                // A present key with an empty or missing Edition counts as "full". Only a missing
                // key, or a read error, gives null.
                return v == null || v.ToString().Trim().Length == 0 ? "full" : v.ToString().Trim().ToLowerInvariant();
            }
        } catch {
            return null;
        }
    }

    static bool BridgeEditionUpgrade()
    {
        return false;
    }

    static bool BridgeEditionKept()
    {
        // The kept edition decides which manifest is fetched and whether a bundled bridge setup is
        // ignored.
        return InstalledBridge() != null && InstalledBridgeEdition() == "full";
    }

    static Version InstalledBridge()
    {
        string v = InstalledBridgeVersion();
        Version parsed;
        // An unparsable version is treated the same as no bridge at all, which forces an install
        // or download.
        if (string.IsNullOrEmpty(v) || !Version.TryParse(v, out parsed)) return null;
        return parsed;
    }

    // The manifest on our download address: the bridge version we publish, the
    // absolute address we serve it from, its size and its SHA-256. The manifest lives
    // on the same server as the bridge, so the checksum guards against truncation and
    // corruption rather than a malicious manifest.
    static string ManifestUrl()
    {
        // A full-edition install keeps the full channel. Everything else, including a fresh
        // machine, gets the lite channel. SETUPSTUB_DOWNLOADS takes the place of the server.
        string server = Environment.GetEnvironmentVariable("SETUPSTUB_DOWNLOADS") ?? "https://downloads.example";
        return BridgeEditionKept()
            ? server + "/resources/download/bridge/latest.json"
            : server + "/resources/download/bridge-lite/latest.json";
    }

    // A failed attempt waits before the next one. Quick retries while the connection is
    // momentarily out, then settled waits. Past the list the wait grows up to 30 seconds.
    static int[] Backoff() { return new int[] { 2, 5, 10, 20, 30 }; }
    /// <summary>
    /// Round counts from 0 after the fixed list runs out: 10, 15, 20, 25, then 30 for every later
    /// round.
    /// </summary>
    static int LaterWait(int round) { return Math.Min(30, 10 + round * 5); }

    // If an older bridge build is already on the machine, the product may be started
    // against it once this many seconds go by without a bridge that is new enough. A
    // working program beats another few minutes of silence; the next run upgrades it.
    // A fresh install has nothing to continue with, so it waits as long as it has to.
    static int ContinueAfterSeconds() { return 120; }

    static bool UrlAllowed(string url)
    {
        // The check is done both on the manifest address and on the bridge address it returns, so
        // a plain-http link in the manifest is refused.
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    static string JsonValue(string json, string key)
    {
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
            json, "\"" + key + "\"\\s*:\\s*(\"([^\"]*)\"|[0-9]+)");
        if (!m.Success) return null;
        // Group 2 holds the text inside the quotes, and group 1 holds a bare number.
        return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;
    }

    static HttpWebRequest Open(string url)
    {
        // Set before every request because it is process-wide. Only TLS 1.2 is offered.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // Timeout covers the wait for the response. ReadWriteTimeout bounds each stalled read, so
        // a dead connection throws instead of hanging the retry loop.
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        req.UserAgent = "TallyPlug-setup";
        return req;
    }

    static string Sha256Of(string file)
    {
        using (FileStream fs = File.OpenRead(file))
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
            byte[] hash = sha.ComputeHash(fs);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Lowercase hex. The compare against the manifest ignores case.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    static void Discard(string file)
    {
        // A file that is locked or missing is left as is. The next attempt copes with it.
        try { File.Delete(file); } catch {}
    }

    // One attempt: ask the server what is the newest bridge and where it is, then put it
    // into place. A partial file from a dropped connection is continued with an HTTP
    // range request rather than started over; a finished file is checked against the
    // manifest's size and SHA-256. Returns the setup file only when it is complete and
    // verified - anything less and the caller decides whether to retry or carry on
    // without an upgrade.
    static string DownloadBridge()
    {
        string part = null;   // file we are writing; complete means it is renamed away
        try {
            string url = ManifestUrl();
            if (!UrlAllowed(url)) { Log("manifest address is not https"); return null; }

            string json;
            using (HttpWebResponse resp = (HttpWebResponse)Open(url).GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                json = r.ReadToEnd();

            string version = JsonValue(json, "version");
            string address = JsonValue(json, "url");
            string expectedSha = JsonValue(json, "sha256");
            string sizeText = JsonValue(json, "size");
            long expectedSize;
            Version got;
            if (version == null || address == null || expectedSha == null || sizeText == null
                || !long.TryParse(sizeText, out expectedSize) || !Version.TryParse(version, out got)) {
                Log("download manifest is incomplete");
                return null;
            }
            // minVersion is set in Plan before any download, so this compare never sees null.
            if (got < minVersion) {                   // never install something we would refuse to run
                Log("published bridge " + version + " is older than the required " + minVersion);
                return null;
            }
            if (!UrlAllowed(address)) { Log("bridge download address is not https"); return null; }

            // The name includes the version, so a leftover .part from a different published
            // version is never resumed into this one.
            string dest = Path.Combine(Path.GetTempPath(), "bridge-desktop-setup-" + got + ".exe");
            part = dest + ".part";

            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Example: a 60 MB part against a 50 MB manifest size is discarded. A part of exactly
            // the expected size skips the request and goes straight to verification.
            if (have > expectedSize) { Discard(part); have = 0; }   // bigger than it should ever be: start over

            if (have < expectedSize) {
                HttpWebRequest req = Open(address);
                // Requests bytes from "have" to the end of the file.
                if (have > 0) req.AddRange(have);
                Log("downloading " + address + " from byte " + have);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    bool resuming = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                    // A 200 reply to a range request carries the whole file. It overwrites the
                    // part file from the start instead of appending.
                    if (!resuming) have = 0;          // server ignored the range: its copy is whole
                    long received = have;
                    int lastPct = -1;
                    using (Stream s = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(part, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write)) {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                            fs.Write(buf, 0, n);
                            received += n;
                            // The download fills 4-50 on the bar. Example: 50% done gives 4 +
                            // 50*46/100 = 27.
                            int pct = expectedSize > 0 ? (int)(received * 100 / expectedSize) : 0;
                            if (pct != lastPct) { lastPct = pct; SetStatus("Getting TallyPlug ready for you...", 4 + pct * 46 / 100); }
                        }
                    }
                }
            }

            long finalSize = new FileInfo(part).Length;
            // A short read without an exception, such as the server closing early, keeps the
            // partial file and reports failure.
            if (finalSize < expectedSize) {
                Log("download interrupted at " + finalSize + " of " + expectedSize + ", will resume");
                return null;                          // keep the part file: the next attempt continues it
            }

            SetStatus("Making sure everything works...");
            // Size is checked before the hash so an oversized file is rejected without hashing. A
            // mismatch deletes the part, because resuming a corrupt file can never succeed.
            if (finalSize != expectedSize || !string.Equals(Sha256Of(part), expectedSha.Trim(), StringComparison.OrdinalIgnoreCase)) {
                Log("downloaded file does not match the published size/SHA-256, discarding");
                Discard(part);
                return null;
            }

            // Clears any earlier finished copy so File.Move does not fail on an existing target.
            Discard(dest);
            File.Move(part, dest);
            // Only set after verification, so the install log names the version actually
            // installed.
            bridgeInstallerVersion = got.ToString();
            return dest;
        } catch (Exception e) {
            WebException we = e as WebException;
            if (we != null && we.Response != null) we.Response.Close();
            Log("download attempt: " + e.Message);
            // Any exception keeps the partial download, including a timeout or a refused
            // connection.
            return null;                              // the part file stays for the resume
        }
    }

    // Getting the right bridge onto this computer, as many times as it takes.
    static string AcquireBridge()
    {
        SetStage(4, 50);   // built up in steps across the download; the setup needs 50-80 next
        DateTime startedAt = DateTime.UtcNow;
        // Read once at the start. It decides both the give-up rule and the wording shown to the
        // user.
        bool hadOne = InstalledBridge() != null;
        int round = 0;
        int[] backoff = Backoff();
        while (true) {
            SetStatus("Getting TallyPlug ready for you...");
            string installer = DownloadBridge();
            // "CONTINUE" is a sentinel. Chain compares against it and must not treat it as a path.
            if (installer != null) return installer;

            // An existing bridge is already there. Starting the product with it is better
            // than refusing to start at all - but only after we have really tried.
            if (hadOne && (DateTime.UtcNow - startedAt).TotalSeconds >= ContinueAfterSeconds()) {
                Log("bridge " + InstalledBridge() + " is older than " + minVersion
                    + " and no download is reachable yet, continuing with the installed bridge");
                return "CONTINUE";
            }

            int wait = round < backoff.Length ? backoff[round] : LaterWait(round - backoff.Length);
            Log("bridge download attempt " + (round + 1) + " not completed, retrying in " + wait + " s");
            // The longer message is shown once the fixed backoff list is used up, from the fifth
            // failure on.
            if (round >= backoff.Length - 1) SetStatus(hadOne
                ? "Getting TallyPlug ready for you... one moment please."
                : "Getting TallyPlug ready for you... Keep this window open, we will carry on by ourselves.");
            round++;
            Thread.Sleep(wait * 1000);
        }
    }

    // An installer window is up when a visible window of another process is titled
    // "TallyPlug Setup", belongs to the launched process or to a tallyplug-desktop-setup
    // process. Windows of this process never count.
    static bool SetupWindowUp(int pid)
    {
        bool found = false;
        uint self = (uint)Process.GetCurrentProcess().Id;
        Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
            if (!Native.IsWindowVisible(h)) return true;
            var sb = new System.Text.StringBuilder(256);
            Native.GetWindowText(h, sb, 256);
            string title = sb.ToString();
            if (title.Length == 0) return true;
            uint owner;
            Native.GetWindowThreadProcessId(h, out owner);
            // Must come before the title check, because this process's own splash may carry the
            // same title.
            if (owner == self) return true;                       // our own Setup window
            if (title.IndexOf("TallyPlug Setup", StringComparison.OrdinalIgnoreCase) >= 0) {
                found = true; return false; }                     // the final Setup window
            // Any visible, titled window of the launched process counts, whatever its title.
            if ((int)owner == pid) { found = true; return false; } // launched installer or its own window, any title
            try {
                // The owner process may exit during enumeration. That exception is swallowed and
                // the window is skipped.
                using (Process p = Process.GetProcessById((int)owner)) {
                    if (p.ProcessName.StartsWith("tallyplug-desktop-setup", StringComparison.OrdinalIgnoreCase)) {
                        found = true; return false;               // still the installer
                    }
                }
            } catch {}
            return true;
        }, IntPtr.Zero);
        return found;
    }

    static void CloseSplash()
    {
        Splash s = splash;
        if (s == null) return;
        try {
            // UI updates are posted from the worker thread. A splash with no handle, or one being
            // closed, is ignored.
            if (s.IsHandleCreated) s.BeginInvoke((MethodInvoker)delegate { s.Close(); });
        } catch {}
    }

    static void SetStatus(string text)
    {
        SetStatus(text, -1);
    }

    static void SetStage(int floor, int ceiling)
    {
        Splash s = splash;
        if (s == null) return;
        try {
            if (s.IsHandleCreated) s.BeginInvoke((MethodInvoker)delegate { s.SetStage(floor, ceiling); });
        } catch {}
    }

    static void SetStatus(string text, int percent)   // percent < 0 keeps the bar where it is
    {
        // Repeated identical text without a percent is skipped. A percent update always goes
        // through, even with unchanged text.
        if (text == lastStatus && percent < 0) return;
        lastStatus = text;
        StageLog(text);
        Splash s = splash;
        if (s == null) return;
        try {
            if (s.IsHandleCreated) s.BeginInvoke((MethodInvoker)delegate { s.SetStatus(text, percent); });
        } catch {}
    }

    // Returns the process exit code, 1223 when the user said no to UAC, 1 on any other failure.
    // Start one process with hidden window and wait for it.
    static int Launch(string file, string args, bool waitForWindow)
    {
        Process p = null;
        try {
            var psi = new ProcessStartInfo(file, args);
            // Shell execute is needed so an elevation prompt can appear. Cancelling it surfaces as
            // Win32Exception with 1223.
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.WorkingDirectory = Path.GetDirectoryName(file);
            p = Process.Start(psi);

            // Optionally watch for the installer's own window first, for at most 10 minutes.
            if (waitForWindow) {
                DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                while (!p.HasExited && DateTime.UtcNow < deadline) {
                    if (SetupWindowUp(p.Id)) break;
                    Thread.Sleep(100);
                }
            }
            // Waiting for the window only delays this wait. The call always blocks until the
            // process exits.
            p.WaitForExit();
            Log(Path.GetFileName(file) + " exit code " + p.ExitCode);
            return p.ExitCode;
        } catch (Win32Exception ex) {
            Log(Path.GetFileName(file) + " could not start: " + ex.Message);
            return ex.NativeErrorCode == 1223 ? 1223 : 1;
        } catch (Exception ex) {
            Log(Path.GetFileName(file) + " could not start: " + ex.Message);
            return 1;
        } finally { if (p != null) p.Dispose(); }
    }

    // UAC cancel is the user's real decision: re-ask instead of installing anyway.
    static int LaunchWithPermission(string file, string args, bool waitForWindow)
    {
        while (true) {
            int code = Launch(file, args, waitForWindow);
            // In a silent run there is no one to ask again, so a refusal is returned at once.
            if (code != 1223 || silentRun) return code;
            SetStatus("Windows needs your permission to finish. Please choose Yes on the next screen.");
            Thread.Sleep(3000);
        }
    }

    // The bridge installer gets up to three attempts.
    static int InstallBridgeWithRetries(string file)
    {
        int code = 1;
        for (int attempt = 1; attempt <= 3; attempt++) {
            // Each attempt may itself loop on UAC refusals until the user says yes.
            code = LaunchWithPermission(file, "/S", false);
            if (code == 0) return 0;
            Log("bridge installer attempt " + attempt + " returned " + code);
            SetStatus("Setting things up, this takes a few minutes...");
            Thread.Sleep(silentRun ? 500 : 4000);
        }
        return code;
    }

    static int Chain(bool interactive)
    {
        if (launchOnly) {
            SetStatus("Almost there...");
            SetStage(60, 99);
            FinishLaunch();
            return 0;
        }

        string tempBridge = null;   // a download is ours to clean up afterwards
        if (needDownload) {
            string got = AcquireBridge();
            // On CONTINUE, bridgeInstallerPath stays null. No bridge install runs and the product
            // install goes ahead.
            if (got != "CONTINUE") {
                bridgeInstallerPath = got;
                // Only a file under the temp folder is deleted afterwards. A bundled setup beside
                // the stub is left alone.
                if (got.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) tempBridge = got;
            }
        }

        const string installing = "Setting things up, this takes a few minutes. If Windows asks for permission, please choose Yes."; 
        if (bridgeInstallerPath != null) {
            SetStage(50, 80);
            SetStatus(installing);
            Log("installing Mivador Bridge " + bridgeInstallerVersion + " from " + bridgeInstallerPath);
            int bridgeCode = InstallBridgeWithRetries(bridgeInstallerPath);
            if (tempBridge != null) Discard(tempBridge);
            if (bridgeCode != 0) {
                // Without any installed bridge there is nothing to continue with:
                // ask the user to run the setup again.
                if (InstalledBridge() == null) {
                    SetStatus("We need one more moment to finish setting things up. Please open tallyplug-setup.exe again and we will pick up right where we left off.");
                    Thread.Sleep(silentRun ? 0 : 8000);
                    return bridgeCode;
                }
                Log("continuing with the installed bridge " + InstalledBridge());
            }
        }

        // With no bridge step, the product bar starts low (10) so there is room to move.
        SetStage(bridgeInstallerPath != null ? 82 : 10, 96);
        SetStatus(installing);
        string args = installerArgs;
        // The stub's own arguments are passed on. A visible run adds /S because the splash is the
        // only window shown.
        if (!silentRun) args = args.Length == 0 ? "/S" : args + " /S";
        int productCode = LaunchWithPermission(installerPath, args, false);
        if (productCode == 0) {
            SetStatus("Almost there...");
            SetStage(97, 99);
            FinishLaunch(); // product window watch runs inside, under the last stage
        }
        return productCode;
    }

    // Start the bridge and the product, then wait for the product's window.
    static void FinishLaunch()
    {
        EnsureBridgeRunning();
        StartProduct();
        if (!silentRun) WaitProductWindow();
    }

    static string BridgeExePath()
    {
        try {
            using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (Microsoft.Win32.RegistryKey key = hklm.OpenSubKey(@"Software\Mivador\Bridge")) {
                if (key == null) return null;
                object loc = key.GetValue("InstallLocation");
                // Surrounding quotes in the stored path are stripped. An empty value is treated as
                // not installed.
                if (loc == null || loc.ToString().Trim('"').Length == 0) return null;
                return Path.Combine(loc.ToString().Trim('"'), BridgeExeName);
            }
        } catch {
            return null;
        }
    }

    static bool ProcessRunning(string exeFile)
    {
        try {
            // This matches by process name only, so any running process with the same file name
            // counts as running.
            Process[] all = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFile));
            bool any = all.Length > 0;
            foreach (Process p in all) p.Dispose();
            return any;
        } catch {
            return false;
        }
    }

    static bool PortOpen(int port)
    {
        try {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                // Each probe is bounded to half a second, so the 30 s loop polls about every
                // second.
                if (!r.AsyncWaitHandle.WaitOne(500)) return false;
                return c.Connected;
            }
        } catch {
            return false;
        }
    }

    // Start the program through the desktop shell; if that fails, start it directly.
    static void RunAsUser(string exe, string dir)
    {
        try {
            // Starting through explorer.exe runs the program in the desktop user's context instead
            // of inheriting this process's token.
            ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", Quote(exe));
            psi.UseShellExecute = false;
            psi.WorkingDirectory = dir;
            using (Process.Start(psi)) { }
            Log("asked the desktop to start " + exe);
        } catch (Exception ex) {
            Log("desktop start failed (" + ex.Message + "), starting directly");
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.UseShellExecute = true;
            psi.WorkingDirectory = dir;
            using (Process.Start(psi)) { }
        }
    }

    // Start the bridge if it is not running, then wait up to 30 s for its local port.
    static void EnsureBridgeRunning()
    {
        try {
            string exe = BridgeExePath();
            if (exe == null || !File.Exists(exe)) {
                Log("bridge program not found, nothing to start");
                return;
            }
            int timeout = 30;
            if (ProcessRunning(exe)) {
                Log("bridge already running");
                return;
            }
            StageLog("start bridge " + Path.GetFileName(exe));
            RunAsUser(exe, Path.GetDirectoryName(exe));
            DateTime until = DateTime.UtcNow.AddSeconds(timeout);
            // The wait ends early once something accepts connections on local port 13990. If the
            // port never opens, it runs the full 30 s and then carries on.
            while (DateTime.UtcNow < until && !PortOpen(13990))
                Thread.Sleep(500);
        } catch (Exception ex) {
            Log("could not start the bridge: " + ex.Message);
        }
    }

    // Wait up to 25 s for a visible product window.
    static void WaitProductWindow()
    {
        int maxSeconds = 25;
        DateTime until = DateTime.UtcNow.AddSeconds(maxSeconds);
        uint self = (uint)Process.GetCurrentProcess().Id;
        string procName = Path.GetFileNameWithoutExtension(productExeName ?? "TallyPlug.exe");
        while (DateTime.UtcNow < until)
        {
            bool found = false;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (!Native.IsWindowVisible(h)) return true;
                uint owner;
                Native.GetWindowThreadProcessId(h, out owner);
                if (owner == self) return true;
                var sb = new System.Text.StringBuilder(256);
                Native.GetWindowText(h, sb, 256);
                string title = sb.ToString();
                if (title.Length == 0) return true;
                // Titles containing "Setup" are skipped so installer windows are not taken for the
                // product.
                if (title.IndexOf("Setup", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                try {
                    using (Process p = Process.GetProcessById((int)owner)) {
                        if (string.Equals(p.ProcessName, procName, StringComparison.OrdinalIgnoreCase)) { found = true; return false; }
                    }
                } catch {}
                // The title is checked after the process name, so a differently named product
                // process still counts if its title starts with "TallyPlug".
                if (title.StartsWith("TallyPlug", StringComparison.OrdinalIgnoreCase)) { found = true; return false; }
                return true;
            }, IntPtr.Zero);
            if (found) { Thread.Sleep(600); break; }   // let it paint once
            Thread.Sleep(250);
        }
    }

    // Returns 0 when installers are ready to run; non-zero is an exit code.
    // Download happens later, inside the visible install, so the window never idles: see AcquireBridge.
    static int Plan(string dir)
    {
        SetStage(2, 4);
        SetStatus("Checking your computer...");
        Version productOffered;
        installerPath = FindInstaller(dir, "tallyplug-desktop-setup-", out productOffered);
        // With no bundled product setup, a registered install with an existing program file is
        // simply started.
        if (installerPath == null && InstalledProductVersion() != null && ProductExePath() != null) {
            Log("TallyPlug is already installed, just starting it");
            launchOnly = true;
            return 0;
        }
        if (installerPath == null) {
            Log("no tallyplug-desktop-setup-*.exe beside the stub");
            SetStatus("Please keep all the setup files together in one folder, then open tallyplug-setup.exe again.");
            Thread.Sleep(silentRun ? 0 : 8000);
            // Exit code 2 means the product setup is missing from the folder.
            return 2;
        }

        Version bundledBridge;
        string bundled = FindInstaller(dir, "bridge-desktop-setup-", out bundledBridge);
        // Must be set before any download: DownloadBridge rejects manifests older than this.
        minVersion = new Version("0.1.12");
        Version have = InstalledBridge();

        // A bundled bridge setup is not used when the full edition is already installed, nor when
        // it is older than minVersion, which the download path refuses as well.
        if (bundled != null && (BridgeEditionKept() || bundledBridge < minVersion))
            bundled = null;

        // A bundled bridge is used only when nothing is installed or the bundle is newer.
        // Otherwise a download is needed only below minVersion.
        if (bundled != null && (have == null || have < bundledBridge || BridgeEditionUpgrade())) {
            bridgeInstallerPath = bundled;
            bridgeInstallerVersion = bundledBridge.ToString();
        } else if (have == null || have < minVersion || BridgeEditionUpgrade()) {
            needDownload = true;
        } else {
            Log("Mivador Bridge " + have + " is ready, nothing to install");
        }

        // Just start the product if it is current and no bridge install is needed.
        Version installed = InstalledProductVersion();
        // Skips the product installer only when the installed version is at least the bundled one
        // and its program file is found.
        if (bridgeInstallerPath == null && !needDownload && installed != null && installed >= productOffered && ProductExePath() != null) {
            Log("TallyPlug " + installed + " is up to date, just starting it");
            launchOnly = true;
        }
        return 0;
    }

    static string UpdaterRoot()
    {
        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "Mivador", "updater");
    }

    // Program folder of the product as registered by the users's installer.
    static string ProductDir(out string exeFromRegistry)
    {
        exeFromRegistry = null;
        foreach (Microsoft.Win32.RegistryView view in new[] {
            Microsoft.Win32.RegistryView.Registry64,
            Microsoft.Win32.RegistryView.Registry32 })
        {
            try {
                using (Microsoft.Win32.RegistryKey hklm =
                           Microsoft.Win32.RegistryKey.OpenBaseKey(
                               Microsoft.Win32.RegistryHive.LocalMachine, view))
                using (Microsoft.Win32.RegistryKey key =
                           hklm.OpenSubKey(@"Software\Mivador\TallyPlug")) {
                    if (key == null) continue;
                    object loc = key.GetValue("InstallLocation");
                    object exe = key.GetValue("Exe");
                    if (exe != null) exeFromRegistry = exe.ToString();
                    // The 64-bit view is read first. A key without InstallLocation falls through
                    // to the 32-bit view, and Exe may come from either.
                    if (loc != null && loc.ToString().Length > 0)
                        return loc.ToString().Trim('"');
                }
            } catch {}
        }
        return null;
    }

    // The status file may be in the middle of a write: try up to three times.
    static string ReadUpdateStatus(string file)
    {
        for (int retry = 0; retry < 3; retry++) {
            try {
                if (!File.Exists(file)) return null;
                string json = File.ReadAllText(file, System.Text.Encoding.UTF8);
                string status = JsonValue(json, "status");
                // A file with no readable status is treated like a torn write and read again, up
                // to three times 100 ms apart.
                if (status != null) return status.ToLowerInvariant();
            } catch {}
            Thread.Sleep(100);
        }
        return null;
    }

    static Version InstalledProductVersion()
    {
        foreach (Microsoft.Win32.RegistryView view in new[] {
            Microsoft.Win32.RegistryView.Registry64,
            Microsoft.Win32.RegistryView.Registry32 })
        {
            try {
                using (Microsoft.Win32.RegistryKey hklm =
                           Microsoft.Win32.RegistryKey.OpenBaseKey(
                               Microsoft.Win32.RegistryHive.LocalMachine, view))
                using (Microsoft.Win32.RegistryKey key =
                           hklm.OpenSubKey(@"Software\Mivador\TallyPlug")) {
                    if (key == null) continue;
                    object v = key.GetValue("Version");
                    Version parsed;
                    if (v != null && Version.TryParse(v.ToString(), out parsed)) return parsed;
                }
            } catch {}
        }
        return null;
    }

    static string ProductExePath()
    {
        string regExe;
        string dir = ProductDir(out regExe);

        if (dir == null || !Directory.Exists(dir)) return null;
        // Order matters: the exe named by the updater comes first, then the registered one, then
        // the default name.
        foreach (string candidate in new[] { waitExe, regExe, "TallyPlug.exe" }) {
            if (!string.IsNullOrEmpty(candidate) && File.Exists(Path.Combine(dir, candidate)))
                return Path.Combine(dir, candidate);
        }
        return null;
    }

    static void StartProduct()
    {
        try {
            string exe = ProductExePath();
            if (exe == null) {
                Log("product program not found, nothing to start");
                return;
            }
            productExeName = Path.GetFileName(exe);
            StageLog("start " + exe);

            RunAsUser(exe, Path.GetDirectoryName(exe));
            Log("started " + exe);
        } catch (Exception ex) {
            Log("could not start the product: " + ex.Message);
        }
    }

    static int WaitUpdate()
    {
        string statusFile = Path.Combine(UpdaterRoot(), "results",
            "apply-" + waitProduct.ToLowerInvariant() + "-" + waitVersion + ".json");
        const int maxWaitSeconds = 1500;
        const int pollMs = 1000;
        const int showBusyAfterSeconds = 150;
        SetStage(5, 90);
        SetStatus("Updating TallyPlug... this takes a few minutes. Please keep this window open.");
        Log("waiting for the update of " + waitProduct + " " + waitVersion);

        // Elapsed time is measured from the start, up to 1500 s (25 minutes).
        DateTime startedAt = DateTime.UtcNow;
        string status = null;
        bool setBusy = false;
        while (true) {
            status = ReadUpdateStatus(statusFile);
            // These three are the final states. Anything else, including a missing file, keeps
            // polling.
            if (status == "done" || status == "rolledback" || status == "failed") break;
            double t = (DateTime.UtcNow - startedAt).TotalSeconds;
            if (t >= maxWaitSeconds) {
                Log("gave up waiting for the update result");
                break;
            }
            if (!setBusy && t >= showBusyAfterSeconds && status == "running") {
                setBusy = true;
                SetStatus("Almost there...");
            }
            Thread.Sleep(pollMs);
        }
        Log("update result: " + (status ?? "none"));
        SetStatus("Almost there...");
        if (!silentRun && !string.Equals(
                Environment.GetEnvironmentVariable("SETUPSTUB_TEST_FAST"), "1")) {
            // Let the user see the bar sit at the end instead of the window
            // vanishing the instant the update lands.
            Thread.Sleep(1200);
        }
        // The product is started whatever the outcome, including a timeout or a rollback, and the
        // exit code is always 0.
        StartProduct();
        return 0;
    }

    static void Worker(object state)
    {
        try {
            if (waitProduct != null) {
                exitCode = WaitUpdate();
            } else {
                int planned = Plan(AppDomain.CurrentDomain.BaseDirectory);
                exitCode = planned != 0 ? planned : Chain(true);
            }
        } catch (Exception e) {
            Log("unexpected: " + e.Message);
            // Worker runs on the thread pool, and an unhandled exception there would end the
            // process without an exit code.
            exitCode = 1;                       // the worker must never die silently
        } finally {
            CloseSplash();
            // Set last, after the close is queued. Main spins on it so exitCode is final when it
            // returns.
            done = true;
        }
    }

    [STAThread]
    static int Main(string[] argv)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;

        // Update-in-progress mode: show the same splash as the install path and
        // exit once the detached updater reports a result or the wait times out.
        if (argv.Length >= 3 && argv[0].Equals("--wait-update", StringComparison.OrdinalIgnoreCase)) {
            waitProduct = argv[1];
            waitVersion = argv[2];
            // argv[3] = product exe the updater published (e.g. "TallyPlug rolling.exe").
            // Absent on older updaters: fall back to the registered or default program.
            waitExe = (argv.Length >= 4 && !argv[3].StartsWith("/")) ? argv[3] : null;
            // Normal switches may follow the mode switch.
            foreach (string extra in argv) {
                if (extra.Equals("/S", StringComparison.Ordinal)) silentRun = true;
            }
            // A silent wait runs on the main thread with no splash. splash stays null, so every
            // status call is a no-op.
            if (silentRun) return WaitUpdate();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            splash = new Splash();
            // The worker starts only once the splash is shown, so its first status updates find a
            // window handle.
            splash.Shown += delegate {
                ThreadPool.QueueUserWorkItem(Worker);
            };
            Application.Run(splash);
            while (!done) Thread.Sleep(50);
            return exitCode;
        }

        // /S or /silent goes through quietly, without a window.
        {
            var outgoing = new List<string>();
            foreach (string a in argv) {
                if (a.Equals("/S", StringComparison.Ordinal) || a.Equals("/silent", StringComparison.OrdinalIgnoreCase))
                    silentRun = true;
                // Every argument is forwarded quoted, including /S itself. Chain then adds another
                // /S only in visible runs.
                outgoing.Add(Quote(a));
            }
            installerArgs = string.Join(" ", outgoing.ToArray());

            if (silentRun) {
                int planned = Plan(dir);
                return planned != 0 ? planned : Chain(false);
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        splash = new Splash();
        splash.Shown += delegate {
            ThreadPool.QueueUserWorkItem(Worker);
        };
        Application.Run(splash);              // one message loop for the whole install

        while (!done) Thread.Sleep(50);
        return exitCode;
    }
}
