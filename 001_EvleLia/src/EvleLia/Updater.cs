using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

// Mivador Update Service.
//
// This service takes the update decision away from the product: it checks for
// new versions on its own, downloads them quietly and verifies them, and installs
// a staged update when the product asks for it. A product can also ask it to
// check now. Every decision and error is logged.

namespace EvleLia {
    sealed class Updater {
        readonly object gate = new object();
        string bridgeEdition = "";
        readonly HashSet<string> applying = new HashSet<string>();
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        Dictionary<string, object> state = new Dictionary<string, object>();
        readonly object cycleGate = new object();
        readonly HashSet<string> touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly object checkGate = new object();
        Thread loopThread;
        Thread requestThread;
        FileSystemWatcher watcher;
        bool checking;
        readonly List<string> checkWaiters = new List<string>();

        // Request file names: apply-<product>-<version>.json and check-<token>.json.
        static readonly Regex ApplyName = new Regex(@"^apply-([a-z0-9_]+)-(\d+(?:\.\d+){1,3})\.json$",
            RegexOptions.IgnoreCase);
        static readonly Regex CheckName = new Regex(@"^check-([a-z0-9]{4,40})\.json$",
            RegexOptions.IgnoreCase);

        string StatePath { get { return Cfg.Sub("updater-state.json"); } }

        // ----------------------------------------------------------- folder setup
        public void EnsureFolders() {
            // Folders are created before the permissions are changed. A failure to change
            // permissions is only logged and the service still starts.
            foreach (string d in new string[] { Cfg.Root, Cfg.Sub("staging"), Cfg.Sub("previous"),
                                                Cfg.Sub("requests"), Cfg.Sub("results") })
                Directory.CreateDirectory(d);
            try {
                SecurityIdentifier users = new SecurityIdentifier(
                    WellKnownSidType.BuiltinUsersSid, null);
                // The data folder itself must stay unwritable for an ordinary user:
                // otherwise someone could plant files for the next update. It stops inheriting
                // from its parent, and users keep only the read rule below.
                DirectoryInfo root = new DirectoryInfo(Cfg.Root);
                DirectorySecurity rootRules = root.GetAccessControl();
                rootRules.SetAccessRuleProtection(true, true);
                rootRules.PurgeAccessRules(users);
                rootRules.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                root.SetAccessControl(rootRules);

                DirectoryInfo requests = new DirectoryInfo(Cfg.Sub("requests"));
                DirectorySecurity requestRules = requests.GetAccessControl();
                // Only requests\ lets ordinary users write, so products can drop request files
                // there. The rest of the data folder grants them read access only.
                requestRules.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                requests.SetAccessControl(requestRules);
            } catch (Exception e) {
                Log.Info("could not adjust folder permissions: " + e.Message);
            }
        }

        // A state file that cannot be read is discarded; the next cycle recomputes
        // what it holds.
        void LoadState() {
            Dictionary<string, object> loaded = null;
            try {
                if (File.Exists(StatePath)) loaded = J.Parse(File.ReadAllText(StatePath));
            } catch { }
            // A missing or unreadable state file leaves an empty state, which clears failures,
            // pending and the bad list.
            lock (gate) state = loaded ?? new Dictionary<string, object>();
        }

        void SaveState() {
            try { Util.WriteAtomic(StatePath, J.Ser(state)); }
            catch (Exception e) { Log.Info("could not save the state file: " + e.Message); }
        }

        public void Stop() { stop.Set(); wake.Set(); }

        public void StartBackground() {
            EnsureFolders();
            LoadState();
            Log.Info("Mivador Update Service started (data folder " + Cfg.Root + ")");

            // Request files: read as soon as they appear, with the timer below as a
            // safety net in case an event is ever missed. The watcher only signals the
            // same worker the timer uses, so requests are never handled on this thread.
            try {
                watcher = new FileSystemWatcher(Cfg.Sub("requests"), "*.json");
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                                     | NotifyFilters.CreationTime;
                // The watcher only wakes the request loop. It never runs request handling on its
                // own event thread.
                FileSystemEventHandler nudge = delegate { wake.Set(); };
                watcher.Created += nudge;
                watcher.Changed += nudge;
                watcher.Renamed += delegate { wake.Set(); };
                watcher.EnableRaisingEvents = true;
            } catch (Exception e) {
                Log.Info("request watcher unavailable, polling only: " + e.Message);
            }
            requestThread = new Thread(RequestLoop); requestThread.IsBackground = true; requestThread.Start();
            loopThread = new Thread(CheckLoop); loopThread.IsBackground = true; loopThread.Start();
        }

        // Waits here until the service is stopped.
        public void WaitUntilStopped() {
            stop.WaitOne();
        }

        public void Join() {
            if (loopThread != null) loopThread.Join(15000);
            if (requestThread != null) requestThread.Join(15000);
            if (watcher != null) watcher.Dispose();
        }

        // The --once option: one pass that handles waiting requests, runs one
        // check and returns.
        public void RunOnce() {
            EnsureFolders();
            LoadState();
            try { ProcessRequests(); } catch (Exception e) { Log.Info("request handling error: " + e.Message); }
            try { Cycle(); } catch (Exception e) { Log.Info("check cycle error: " + e.Message); }
        }

        // Files a product drops in requests\ are handled as soon as they are seen, so
        // its apply waits briefly instead of for the next timer tick.
        void RequestLoop() {
            int pollMs = Cfg.Fast ? 1000 : 5000;
            // The loop stops at the next poll once Stop sets both events.
            while (!stop.WaitOne(0)) {
                try { ProcessRequests(); }
                catch (Exception e) { Log.Info("request handling error: " + e.Message); }
                wake.WaitOne(pollMs);
            }
        }

        // ---------------------------------------------------------------- checking

        void CheckLoop() {
            int startDelay = Env.Int("EVLELIA_START_DELAY", 120);
            // The first check waits 120 s by default so service startup is not slowed by network
            // work, and a stop during that wait ends the loop.
            if (stop.WaitOne(startDelay * 1000)) return;
            Random jitter = new Random();
            while (true) {
                bool ok = false;
                // cycleGate keeps this timed cycle and a requested "check now" cycle from running
                // at the same time, since both share touched and bridgeEdition.
                try { lock (cycleGate) ok = Cycle(); }
                catch (Exception e) { Log.Info("check cycle error: " + e.Message); }

                lock (gate) {
                    // The failure count survives restarts through the state file, so the backoff
                    // continues where it left off instead of starting over at 5 minutes.
                    int failures = (int)J.L(state, "failures", 0);
                    failures = ok ? 0 : failures + 1;
                    state["failures"] = failures;
                    state["lastCheck"] = Clock.Iso(Clock.Now());
                    SaveState();
                }

                // Re-read every cycle, so a changed interval is picked up by the very
                // next sleep.
                int configured = Env.Int("EVLELIA_INTERVAL_SEC", 0);
                double wait;
                if (configured > 0) wait = configured;
                else if (ok) wait = 21600 * (0.85 + jitter.NextDouble() * 0.3);
                else {
                    int f = 0; lock (gate) f = (int)J.L(state, "failures", 0);
                    // Backoff doubles from 5 minutes per consecutive failure and is capped at 6
                    // hours: 1 failure waits 300 s, 2 wait 600 s, 4 wait 2400 s, and from 7
                    // failures on the cap of 21600 s applies. The exponent is capped at 10 so
                    // Math.Pow cannot grow without bound.
                    wait = Math.Min(21600, 300 * Math.Pow(2, Math.Min(f - 1, 10)));
                }
                if (!ok) Log.Info("will try again in about " + (int)(wait / 60) + " min");
                if (stop.WaitOne((int)(wait * 1000))) break;
            }
        }

        // -------------------------------------------------------- bookkeeping lists

        Dictionary<string, object> Pending() { return J.Child(state, "pending"); }
        Dictionary<string, object> Bad() { return J.Child(state, "bad"); }

        // An update that had to be rolled back is not offered again for a week, so a
        // build that breaks on this machine cannot be re-downloaded and re-run every
        // cycle. Expired entries are removed here.
        bool IsBad(string code, string version) {
            lock (gate) {
                Dictionary<string, object> bad = Bad();
                List<string> expired = new List<string>();
                bool found = false;
                foreach (KeyValuePair<string, object> kv in bad) {
                    DateTime until;
                    // An entry whose date cannot be parsed is treated as expired and removed, not
                    // kept forever.
                    if (!DateTime.TryParse(Convert.ToString(kv.Value), CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out until)
                        || until <= Clock.Now()) { expired.Add(kv.Key); continue; }
                    // Keys are "code@version", compared without regard to case.
                    if (kv.Key.Equals(code + "@" + version, StringComparison.OrdinalIgnoreCase)) found = true;
                }
                if (expired.Count > 0) { foreach (string k in expired) bad.Remove(k); SaveState(); }
                return found;
            }
        }

        void MarkBad(string code, string version) {
            lock (gate) {
                // The expiry is stored as text 7 days ahead and is compared against Clock.Now in
                // IsBad.
                Bad()[code + "@" + version] = Clock.Iso(Clock.Now().AddDays(7));
                SaveState();
            }
            Log.Info(code + " " + version + " is marked as bad for 7 days");
        }

        string Staged(string code, string version) {
            return Cfg.Sub("staging", code + "-desktop-setup-" + version + ".exe");
        }
        string PreviousDir(string code) { return Cfg.Sub("previous", code); }

        // The installed version's own installer, kept from the install that put it
        // there. Rolling back runs this file.
        // Null when there is nothing to go back to, and the caller then says so
        // instead of guessing.
        string PreviousFor(string code, string installedVersion) {
            string file = Path.Combine(PreviousDir(code),
                code + "-desktop-setup-" + installedVersion + ".exe");
            return File.Exists(file) ? file : null;
        }

        void KeepPrevious(string code, string stagedFile, string version) {
            try {
                string dir = PreviousDir(code);
                Directory.CreateDirectory(dir);
                string keep = Path.Combine(dir, code + "-desktop-setup-" + version + ".exe");
                // Only one previous installer is kept per code, so a rollback can reach back
                // exactly one version.
                foreach (string f in Directory.GetFiles(dir))
                    if (!f.Equals(keep, StringComparison.OrdinalIgnoreCase)) Util.TryDelete(f);
                if (File.Exists(stagedFile)) {
                    // The staged file is moved, not copied, so after a successful install it
                    // leaves staging and becomes the rollback source for the next update.
                    Util.TryDelete(keep);
                    File.Move(stagedFile, keep);
                }
            } catch (Exception e) {
                Log.Info("could not keep the previous installer of " + code + ": " + e.Message);
            }
        }

        // ----------------------------------------------------------------- cycle

        // touched holds every file a current pending entry names, so the cleanup after a
        // cycle can see a staging file that is referenced earlier in this same cycle
        // before SaveState runs. The cycle is the only writer of this set.
        bool Cycle() {
            // touched is rebuilt every cycle. Files staged or referenced in this pass are
            // protected from CleanStaging even before their pending entry is saved.
            touched.Clear();

            // A cycle fails as offline only when neither the service nor the manifest host can be
            // reached.
            if (!Net.Reachable(Cfg.ApiUrl) && !Net.Reachable(Cfg.ManifestBase)) {
                Log.Info("no internet connection, will check again later");
                return false;
            }

            bool allOk = true;
            Comp bridge = Sys.Find("Bridge");
            string bridgeVersion = bridge == null ? "" : bridge.Version;
            bridgeEdition = bridge == null ? "" : bridge.Edition;
            List<Comp> products = Sys.Products();
            if (products.Count == 0) Log.Info("no Mivador product is installed, nothing to check");

            foreach (Comp c in products) {
                if (stop.WaitOne(0)) break;
                try { if (!CheckProduct(c, bridgeVersion)) allOk = false; }
                catch (Exception e) { Log.Info(c.Name + ": check failed: " + e.Message); allOk = false; }
            }
            CleanStaging();
            CleanResults();
            return allOk;
        }

        bool IsApplying(string code) { lock (gate) return applying.Contains(code); }

        bool CheckProduct(Comp c, string bridgeVersion) {
            // A product that is being installed is left alone. Checking it would drop or replace
            // the pending entry the apply is using, so the cycle counts it as healthy.
            if (IsApplying(c.Code)) return true;

            bool failed; Build newest = Latest(c, bridgeVersion, out failed);
            if (failed) return false;
            // Only a missing answer drops the staged update. A failed lookup returns earlier and
            // keeps whatever is staged.
            if (newest == null) { DropPending(c.Code, "no newer version is published"); return true; }

            Version installed = Util.Ver(c.Version), offered = Util.Ver(newest.Version);
            // An installed version that cannot be parsed counts as older, so any offered build is
            // staged.
            if (installed != null && offered <= installed) {
                DropPending(c.Code, "installed version is current"); return true;
            }
            if (IsBad(c.Code, newest.Version)) {
                Log.Info(c.Name + " " + newest.Version
                    + " was rolled back recently, skipping it for now");
                return true;
            }
            if (newest.Bridge != null) {
                Version target = Util.Ver(newest.Bridge.Version);
                Version running = Util.Ver(bridgeVersion);
                // A full bridge is never replaced by a lite one; a lite bridge is
                // moved to full even when the version does not go up.
                bool editionUpgrade = running != null && bridgeEdition == "lite"
                    && newest.Bridge.Edition == "full";
                // The checks run in order. First a lite bridge never replaces a full one, then a
                // version that is not higher is dropped unless it moves lite to full, and only a
                // bridge that is still needed is checked against the bad list.
                if (running != null && bridgeEdition == "full" && newest.Bridge.Edition == "lite")
                    newest.Bridge = null;
                else if (running != null && target <= running && !editionUpgrade)
                    newest.Bridge = null;
                else if (IsBad("bridge", newest.Bridge.Version)) {
                    Log.Info("bridge " + newest.Bridge.Version + " was rolled back recently,"
                        + " skipping " + c.Name + " " + newest.Version);
                    return true;
                }
            }
            return Stage(c, newest);
        }

        void DropPending(string code, string why) {
            lock (gate) {
                // An apply accepted between the check and this call keeps its pending entry and
                // staged file.
                if (applying.Contains(code)) return; // an apply was accepted meanwhile
                Dictionary<string, object> p = Pending();
                if (!p.ContainsKey(code)) return;
                Dictionary<string, object> rec = J.O(p, code);
                if (rec != null) Util.TryDelete(Staged(code, J.S(rec, "version")));
                p.Remove(code);
                SaveState();
                Log.Info(code + ": staged update dropped (" + why + ")");
            }
        }

        // Asks the update service first; if it cannot be reached, reads the manifest
        // published for the product.
        Build Latest(Comp c, string bridgeVersion, out bool failed) {
            failed = false;
            bool answered = false;
            Build primary = null;
            try {
                Dictionary<string, object> req = new Dictionary<string, object>();
                req["product"] = c.Code; req["version"] = c.Version;
                req["bridge_version"] = bridgeVersion; req["bridge_edition"] = bridgeEdition;
                req["channel"] = Cfg.Channel; req["machine"] = Util.MachineId();
                string raw = Net.Post(Cfg.ApiUrl, J.Ser(req));
                Dictionary<string, object> resp = J.Parse(raw);
                if (resp != null && J.S(resp, "status") == "success") {
                    // An explicit "no update" from the service is final, and the manifest is not
                    // consulted.
                    if (!J.B(resp, "update")) answered = true;
                    else {
                        Dictionary<string, object> b = J.O(resp, "build");
                        Build nb = Build.From(b);
                        if (nb != null) {
                            nb.Bridge = Build.From(J.O(b, "bridge"));
                            primary = nb;
                            answered = true;
                        } else Log.Info(c.Name + ": the update service answered an incomplete build,"
                            + " trying the fallback");
                    }
                } else Log.Info(c.Name + ": the update service gave no usable answer, trying the fallback");
            } catch (Exception e) {
                Log.Info(c.Name + ": update service not reachable (" + e.Message + "), trying the fallback");
            }
            if (answered) return primary;

            try {
                string raw = Net.Get(Cfg.ManifestBase + c.Code + "/latest.json");
                Dictionary<string, object> m = J.Parse(raw);
                Build b = Build.From(m);
                // An unusable manifest counts as a failed check, so the cycle backs off instead of
                // dropping the staged update.
                if (b == null) { Log.Info(c.Name + ": the fallback manifest is not usable"); failed = true; return null; }
                b.Bridge = Build.From(J.O(m, "bridge"));
                Version inst = Util.Ver(c.Version), off = Util.Ver(b.Version);
                // The manifest path repeats the version comparison, because the manifest does not
                // know what is installed, unlike the service.
                if (inst != null && off <= inst) return null;
                return b;
            } catch (Exception e) {
                Log.Info(c.Name + ": could not check for updates (" + e.Message + "), will retry later");
                failed = true;
                return null;
            }
        }

        // Stages both the product installer and the bridge installer the build carries
        // with it. A build that does not change the bridge stages no bridge file at all.
        // The return value is the cycle's health: a found update is news, not a failure.
        bool Stage(Comp c, Build b) {
            // Nothing here owns the structures Pending() returns - assigning into them
            // modifies the shared state directly - so their accesses hold gate too.
            // Network work stays outside the lock: it can take a long time.
            string code = c.Code;
            string productFile = Staged(code, b.Version);
            string bridgeFile = b.Bridge == null ? null : Staged("bridge", b.Bridge.Version);

            lock (gate) {
                // An apply accepted while the lookup ran keeps its pending entry and staged file.
                if (applying.Contains(code)) return true;
                Dictionary<string, object> p = Pending();
                Dictionary<string, object> rec = J.O(p, code);
                if (rec != null) {
                    Dictionary<string, object> recBridge = J.O(rec, "bridge");
                    // A staged entry is reused only if version, hash, file sizes and the presence
                    // and version of the bridge all still match the build now offered. Any
                    // difference discards it and downloads again.
                    bool ok = J.S(rec, "version") == b.Version && J.B(rec, "staged")
                        && J.S(rec, "sha256") == b.Sha && File.Exists(productFile)
                        && new FileInfo(productFile).Length == b.Size
                        && (b.Bridge == null) == (recBridge == null)
                        && (b.Bridge == null || (J.S(recBridge, "version") == b.Bridge.Version
                        && File.Exists(bridgeFile) && new FileInfo(bridgeFile).Length == b.Bridge.Size));
                    if (ok) {
                        // Only the notes and the mandatory flag may change without a new download.
                        if (J.B(rec, "mandatory") != b.Mandatory || J.S(rec, "notes") != b.Notes) {
                            rec["mandatory"] = b.Mandatory;
                            rec["notes"] = b.Notes;
                            SaveState();
                        }
                        touched.Add(productFile);
                        if (bridgeFile != null) touched.Add(bridgeFile);
                        return true;
                    }
                    // Only the product file is deleted here. An unneeded bridge file is removed by
                    // CleanStaging after the cycle, since another product may still reference it.
                    Util.TryDelete(Staged(code, J.S(rec, "version")));
                    p.Remove(code);
                    SaveState();
                    Log.Info(code + ": replacing the staged update with " + b.Version);
                }
            }

            touched.Add(productFile); touched.Add(productFile + ".part");
            Log.Info(c.Name + " " + c.Version + " -> " + b.Version + " is available, downloading in the background");
            // The pending entry is written only after every file is verified, so a request can
            // never find an entry whose files are incomplete.
            if (!Fetch(b.Url, productFile, b.Sha, b.Size)) return false;
            if (b.Bridge != null) {
                touched.Add(bridgeFile); touched.Add(bridgeFile + ".part");
                if (!Fetch(b.Bridge.Url, bridgeFile, b.Bridge.Sha, b.Bridge.Size)) return false;
            }
            lock (gate) {
                Dictionary<string, object> rec = new Dictionary<string, object>();
                rec["version"] = b.Version; rec["staged"] = true; rec["mandatory"] = b.Mandatory;
                rec["notes"] = b.Notes; rec["stagedAt"] = Clock.Iso(Clock.Now());
                rec["needsBridge"] = b.Bridge != null;
                rec["url"] = b.Url; rec["sha256"] = b.Sha; rec["size"] = b.Size;
                if (b.Bridge != null) {
                    Dictionary<string, object> br = new Dictionary<string, object>();
                    br["version"] = b.Bridge.Version; br["url"] = b.Bridge.Url;
                    br["sha256"] = b.Bridge.Sha; br["size"] = b.Bridge.Size;
                    rec["bridge"] = br;
                }
                Pending()[code] = rec;
                SaveState();
            }
            Log.Info(c.Name + " " + b.Version + " is downloaded and verified, waiting for the owner to ask for the update");
            return true;
        }

        // Resumable HTTP download with an optional speed limit, verified by size and SHA-256.
        bool Fetch(string url, string dest, string sha, long size) {
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            if (File.Exists(dest)) {
                if (Util.Verify(dest, sha, size)) return true;
                Util.TryDelete(dest);
            }
            int[] waits = { 5, 20, 60 };
            for (int attempt = 0; attempt < waits.Length; attempt++) {
                try {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A part file longer than the published size cannot be a prefix of the right
                    // file, so it is discarded and the download starts from zero.
                    if (have > size) { Util.TryDelete(part); have = 0; }
                    if (have < size) {
                        HttpWebRequest req = Net.Open(url, "GET", 30000);
                        if (have > 0) req.AddRange(have);
                        Log.Info("downloading " + Path.GetFileName(dest) + (have > 0 ? " (resuming from byte " + have + ")" : ""));
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                            // A resume only appends when the server answers 206. A 200 reply
                            // carries the whole file, so the part file is recreated instead of
                            // being appended to, which would corrupt it.
                            bool appending = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                            if (have > 0 && !appending) Log.Info("the server did not accept a resume, starting over");
                            using (Stream input = resp.GetResponseStream())
                            using (FileStream output = new FileStream(part,
                                    appending ? FileMode.Append : FileMode.Create, FileAccess.Write)) {
                                byte[] buf = new byte[65536];
                                Stopwatch sw = Stopwatch.StartNew();
                                long block = 0;
                                int got;
                                while ((got = input.Read(buf, 0, buf.Length)) > 0) {
                                    output.Write(buf, 0, got);
                                    block += got;
                                    if (Cfg.MaxKBps > 0) {
                                        // Pause before the next read to stay within the limit.
                                        long expected = block * 1000L / (Cfg.MaxKBps * 1024L);
                                        long wait = expected - sw.ElapsedMilliseconds;
                                        // A stop during the pause leaves the .part file in place,
                                        // so the next cycle resumes from that byte.
                                        if (wait > 0 && stop.WaitOne((int)Math.Min(wait, 5000L))) return false;
                                    }
                                }
                            }
                        }
                    }
                    // A part file already exactly the right size skips the request and goes
                    // straight to verification.
                    long stored = new FileInfo(part).Length;
                    if (stored < size) {
                        // The connection ended before the transfer did. That leaves a
                        // valid *prefix* on disk, which is exactly what resuming wants:
                        // keep it and let the next attempt ask for the rest.
                        Log.Info("download of " + Path.GetFileName(dest) + " stopped at "
                            + stored + " of " + size + " bytes, will resume");
                    } else if (stored == size && Util.Sha256File(part).Equals(sha, StringComparison.OrdinalIgnoreCase)) {
                        Util.TryDelete(dest);
                        File.Move(part, dest);
                        return true;
                    } else {
                        Log.Info(Path.GetFileName(dest) + " does not match its published size or SHA-256, discarded; it will be tried again later");
                        Util.TryDelete(part);
                        return false;
                    }
                } catch (WebException we) {
                    HttpWebResponse hr = we.Response as HttpWebResponse;
                    // A 416 reply means the stored prefix does not fit the server's file, so the
                    // part file is dropped and the next attempt starts fresh.
                    if (hr != null && hr.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) Util.TryDelete(part);
                    if (hr != null) hr.Close();
                    Log.Info("download attempt failed: " + we.Message);
                } catch (Exception e) { Log.Info("download attempt failed: " + e.Message); }
                // There is no pause after the last attempt. The waits are 5 s and 20 s between the
                // three attempts, and the final 60 is never used as a wait.
                if (attempt < waits.Length - 1) {
                    int w = Cfg.Fast ? 0 : waits[attempt];
                    if (stop.WaitOne(w * 1000)) return false;
                }
            }
            return false;
        }

        void CleanStaging() {
            try {
                lock (gate) {
                    // The whole cleanup is skipped while any apply runs, because the installer may
                    // be reading a staged file that is no longer listed as pending.
                    if (applying.Count > 0) return; // the installer is reading one of these files
                    // keep starts from touched so that .part files of downloads still in progress
                    // also survive.
                    HashSet<string> keep = new HashSet<string>(touched, StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, object> kv in Pending()) {
                        Dictionary<string, object> rec = kv.Value as Dictionary<string, object>;
                        if (rec == null) continue;
                        keep.Add(Staged(kv.Key, J.S(rec, "version")));
                        Dictionary<string, object> br = J.O(rec, "bridge");
                        if (br != null) keep.Add(Staged("bridge", J.S(br, "version")));
                    }
                    foreach (string f in Directory.GetFiles(Cfg.Sub("staging")))
                        if (!keep.Contains(f)) { Util.TryDelete(f); Log.Info("removed unused staged file " + Path.GetFileName(f)); }
                }
            } catch (Exception e) { Log.Info("staging cleanup: " + e.Message); }
        }

        void CleanResults() {
            try {
                // Result files older than 7 days are removed, whatever their status.
                foreach (string f in Directory.GetFiles(Cfg.Sub("results")))
                    if (File.GetLastWriteTimeUtc(f) < Clock.Now().AddDays(-7)) Util.TryDelete(f);
            } catch { }
        }

        // ---------------------------------------------------------- product apply
        //
        // Requests a product drops in requests\:
        //   check-<token>.json -> results\check-<token>.json: runs one check now.
        //   apply-<product>-<version>.json -> results\apply-<product>-<version>.json:
        //   installs the staged update. The staged files are re-checked against their
        //   recorded size and SHA-256 before anything is run.

        void ProcessRequests() {
            string dir = Cfg.Sub("requests");
            if (!Directory.Exists(dir)) return;
            // Applies are handled before checks in each pass, so a waiting install is not delayed
            // behind a check cycle.
            foreach (string file in Directory.GetFiles(dir, "apply-*.json")) {
                if (stop.WaitOne(0)) return;
                HandleRequest(file);
            }
            foreach (string file in Directory.GetFiles(dir, "check-*.json")) {
                if (stop.WaitOne(0)) break;
                HandleCheckRequest(file);
            }
        }

        void WriteCheckResult(string token, string status) {
            try {
                Dictionary<string, object> ans = new Dictionary<string, object>();
                ans["status"] = status;
                ans["finishedAt"] = status == "running" ? null : Clock.Iso(Clock.Now());
                Directory.CreateDirectory(Cfg.Sub("results"));
                Util.WriteAtomic(Cfg.Sub("results", "check-" + token + ".json"), J.Ser(ans));
            } catch (Exception e) { Log.Info("could not write the check result: " + e.Message); }
        }

        // One check runs at a time. A request that arrives while one runs is
        // answered "running", then given that check's final status.
        void HandleCheckRequest(string file) {
            Match m = CheckName.Match(Path.GetFileName(file));
            // The request file is deleted before its name is validated, so a malformed check
            // request never comes back.
            Util.TryDelete(file);
            if (!m.Success) return;
            string token = m.Groups[1].Value;
            lock (checkGate) {
                // A duplicate request gets "running" and the final status of the check that runs.
                if (checking) { checkWaiters.Add(token); WriteCheckResult(token, "running"); return; }
                checking = true;
            }
            WriteCheckResult(token, "running");
            new Thread(delegate() {
                string status = "offline";
                string[] waiters;
                try {
                    lock (cycleGate) {
                        bool ok = Cycle();
                        // The requested check is recorded as the last check.
                        lock (gate) { state["lastCheck"] = Clock.Iso(Clock.Now()); SaveState(); }
                        status = ok ? "done" : "offline";
                    }
                } catch (Exception e) { Log.Info("check now failed: " + e.Message); }
                finally { lock (checkGate) { checking = false; waiters = checkWaiters.ToArray(); checkWaiters.Clear(); } }
                Log.Info("check now finished: " + status);
                WriteCheckResult(token, status);
                foreach (string t in waiters) WriteCheckResult(t, status);
            }) { IsBackground = true }.Start();
        }

        void HandleRequest(string file) {
            string name = Path.GetFileName(file), raw;
            try { raw = File.ReadAllText(file); }
            catch { return; } // still being written, is picked up on a later pass
            Dictionary<string, object> req = J.Parse(raw);
            if (req == null) {
                // Only a file that has had time to arrive whole counts as bad.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(10)) return;
                Log.Info("request " + name + " ignored: not readable"); Util.TryDelete(file); return;
            }

            string code = (J.S(req, "product") ?? "").ToLowerInvariant();
            string version = J.S(req, "version") ?? "";

            Match fm = ApplyName.Match(name);
            // The file name must repeat the product and version given in the body. The version is
            // compared exactly, while the product is compared without regard to case.
            if (!fm.Success || fm.Groups[1].Value.ToLowerInvariant() != code || fm.Groups[2].Value != version) {
                Log.Info("request " + name + " ignored: it does not match its own file name");
                Util.TryDelete(file); return;
            }

            Dictionary<string, object> rec;
            // A copy is taken so the apply reads a stable record even if the cycle replaces the
            // pending entry meanwhile.
            lock (gate) { rec = J.O(Pending(), code); if (rec != null) rec = new Dictionary<string, object>(rec); }

            if (rec == null || !J.B(rec, "staged") || J.S(rec, "version") != version) {
                Log.Info("request " + name + " ignored: no such update is staged");
                Util.TryDelete(file); return;
            }

            // Re-check the staged file before running it: the identity was verified when
            // it was downloaded, but a file can be cut short or altered afterwards.
            string productFile = Staged(code, version);
            Dictionary<string, object> recBridge = J.O(rec, "bridge");
            string bridgeFile = recBridge == null ? null
                : Staged("bridge", J.S(recBridge, "version"));
            // A missing size defaults to -1, which should fail verification and force a new
            // download.
            if (!Util.Verify(productFile, J.S(rec, "sha256"), J.L(rec, "size", -1))
                || (recBridge != null && !Util.Verify(bridgeFile,
                    J.S(recBridge, "sha256"), J.L(recBridge, "size", -1)))) {
                Log.Info("request " + name + ": the staged file did not pass its check, it will be downloaded again");
                Util.TryDelete(productFile);
                if (bridgeFile != null) Util.TryDelete(bridgeFile);
                lock (gate) { Pending().Remove(code); SaveState(); }
                // A failed verification still writes a finished result file, so a product waiting
                // on it is not left polling.
                WriteResult(code, version, "failed", true);
                Util.TryDelete(file);
                return;
            }

            Comp c = null;
            foreach (Comp k in Sys.Products()) if (k.Code == code) c = k;
            if (c == null) { Log.Info("request " + name + " ignored: " + code + " is not installed"); Util.TryDelete(file); return; }

            Log.Info("request to update " + c.Name + " to " + version + " accepted");
            Apply(c, rec);
            Util.TryDelete(file);
        }

        void WriteResult(string code, string version, string status, bool finished) {
            try {
                Dictionary<string, object> a = new Dictionary<string, object>();
                a["status"] = status; a["product"] = code; a["version"] = version;
                a["finishedAt"] = finished ? Clock.Iso(Clock.Now()) : null;
                Directory.CreateDirectory(Cfg.Sub("results"));
                Util.WriteAtomic(Cfg.Sub("results", "apply-" + code + "-" + version + ".json"), J.Ser(a));
            } catch (Exception e) { Log.Info("could not write the result file: " + e.Message); }
        }

        // Installs a request's staged build: the bridge first, when the build carries
        // one, then the product.
        void Apply(Comp comp, Dictionary<string, object> rec) {
            string code = comp.Code, version = J.S(rec, "version");
            // applying is set before anything is installed, so the cycle skips this product and
            // CleanStaging leaves staged files alone until the finally block clears it.
            lock (gate) applying.Add(code);
            WriteResult(code, version, "running", false);

            string result = "failed";
            try { result = DoApply(comp, rec); }
            catch (Exception e) { Log.Info(comp.Name + ": update error: " + e.Message); }
            finally { lock (gate) applying.Remove(code); }

            Log.Info(comp.Name + " update to " + version + " finished: " + result);
            WriteResult(code, version, result, true);
        }

        // True while a process of another installed product still holds a connection
        // to the bridge, so a bridge update waits a little for it to close.
        bool IsOtherProductConnected(string code) {
            List<Comp> products = Sys.Products();
            foreach (string c in Sys.Connections()) {
                foreach (Comp other in products) {
                    if (other.Code == code) continue;
                    if (!Util.UnderDir(c, other.Location)) continue;
                    return true;
                }
            }
            return false;
        }

        // Returns "done", "rolledback" or "failed"; the caller writes it to the
        // result file.
        string DoApply(Comp comp, Dictionary<string, object> rec) {
            string code = comp.Code, version = J.S(rec, "version");
            Dictionary<string, object> recBridge = J.O(rec, "bridge");
            string oldVersion = comp.Version;

            List<string> open = new List<string>();
            foreach (Proc p in Sys.Processes()) if (Util.UnderDir(p.Path, comp.Location)) open.Add(Path.GetFileName(p.Path));
            if (open.Count > 0) Log.Info(comp.Name + " still shows running processes ("
                + String.Join(", ", open.ToArray()) + "), the installer will close them");

            if (recBridge != null) {
                // The wait for other products to disconnect is bounded at 120 s, after which the
                // bridge is installed anyway.
                DateTime until = DateTime.UtcNow.AddSeconds(Cfg.Fast ? 4 : 120);
                while (IsOtherProductConnected(code) && DateTime.UtcNow < until) {
                    Log.Info("another product is still connected to the bridge, waiting for it to close");
                    if (stop.WaitOne(Cfg.Fast ? 1000 : 5000)) return "failed";
                }

                string target = J.S(recBridge, "version");
                Comp live = Sys.Find("Bridge");
                string liveVersion = live == null ? null : live.Version;
                bool wasRunning = live != null && Sys.AnyRunningUnder(live.Location);
                // Looked up before the new installer replaces it, so this resolves
                // against the exact version being replaced.
                string haveFile = liveVersion == null ? null : PreviousFor("bridge", liveVersion);
                string wantFile = Staged("bridge", target);

                if (!InstallAndCheck("Bridge", target, wantFile, wasRunning)) {
                    bool rolled = Rollback("Bridge", liveVersion, haveFile, wasRunning);
                    // Both the bridge and the product version are marked bad, since the product
                    // build depends on that bridge.
                    MarkBad("bridge", target); MarkBad(code, version);
                    FinishPending(code, wantFile, Staged(code, version));
                    return rolled ? "rolledback" : "failed";
                }
                KeepPrevious("bridge", wantFile, target);
            }

            string productFile = Staged(code, version);
            // Looked up before the install, because KeepPrevious would replace it afterwards.
            string productHave = PreviousFor(code, oldVersion);
            // A product failure does not roll the bridge back. A bridge installed in this same
            // apply stays in place.
            if (!InstallAndCheck(comp.Name, version, productFile, false)) {
                bool rolled = Rollback(comp.Name, oldVersion, productHave, false);
                MarkBad(code, version);
                FinishPending(code, null, productFile);
                return rolled ? "rolledback" : "failed";
            }
            KeepPrevious(code, productFile, version);

            lock (gate) {
                Pending().Remove(code);
                J.Child(state, "applied")[code] = Clock.Iso(Clock.Now()) + " " + version;
                SaveState();
            }
            return "done";
        }

        // A finished or abandoned update must not leave its staged files behind:
        // the next manifest could carry the very same version number again.
        void FinishPending(string code, string bridgeFile, string productFile) {
            lock (gate) { Pending().Remove(code); SaveState(); }
            if (bridgeFile != null) Util.TryDelete(bridgeFile);
            if (productFile != null) Util.TryDelete(productFile);
        }

        bool InstallAndCheck(string name, string version, string file, bool wasRunning) {
            Log.Info("installing " + name + " " + version);
            int code = RunInstaller(name, version, file);
            if (code != 0) { Log.Info(name + " installer returned " + code); return false; }
            return Health(name, version, wasRunning);
        }

        bool Rollback(string name, string oldVersion, string prevFile, bool wasRunning) {
            // A missing previous installer or unknown old version gives "failed" rather than
            // "rolledback".
            if (String.IsNullOrEmpty(oldVersion) || prevFile == null) {
                Log.Info("no previous installer is available for " + name
                    + " (this was its first update), nothing to roll back to");
                return false;
            }
            Log.Info("rolling " + name + " back to " + oldVersion);
            bool ok = InstallAndCheck(name, oldVersion, prevFile, wasRunning);
            Log.Info(name + " rollback " + (ok ? "succeeded" : "did not succeed"));
            return ok;
        }

        // Runs the installer silently and waits for it to exit; an installer that
        // takes too long is stopped.
        int RunInstaller(string name, string version, string file) {
            try {
                ProcessStartInfo psi;
                if (Env.Flag("EVLELIA_INSTALL_NOOP")) {
                    string script = Env.Get("EVLELIA_INSTALL_SCRIPT");
                    // With no script configured, the no-op mode reports success without running
                    // anything.
                    if (script == null) return 0;
                    psi = new ProcessStartInfo("cmd.exe",
                        "/c \"\"" + script + "\" \"" + name + "\" \"" + version + "\" \"" + file + "\"\"");
                } else {
                    psi = new ProcessStartInfo(file, "/S");
                }
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.EnvironmentVariables["EVLELIA_ACTIVE"] = "1";
                psi.WorkingDirectory = Path.GetDirectoryName(file);
                using (Process p = Process.Start(psi)) {
                    int timeout = Env.Int("EVLELIA_INSTALL_TIMEOUT_SEC", 1200);
                    // An installer that times out is killed and returns -1, and a failed start
                    // returns -2, so both count as failures because neither is zero.
                    if (!p.WaitForExit(timeout * 1000)) {
                        try { p.Kill(); } catch { }
                        Log.Info("the installer took too long and was stopped");
                        return -1;
                    }
                    return p.ExitCode;
                }
            } catch (Exception e) { Log.Info("could not run the installer: " + e.Message); return -2; }
        }

        // Waits for the component to report the new version and checks its program
        // file; a bridge that was running must also answer on its port again and
        // have its process running.
        bool Health(string name, string version, bool bridgeWasRunning) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(Cfg.Fast ? 3 : 20);
            Comp c = null;
            while (true) {
                c = Sys.Find(name);
                // The component is polled every 500 ms until it reports the exact new version or
                // 20 s have passed. The version must match as a string, not as a parsed number.
                if ((c != null && c.Version == version) || DateTime.UtcNow >= deadline) break;
                Thread.Sleep(500);
            }
            if (c == null || c.Version != version) {
                Log.Info("health check: " + name + " reports version " + (c == null ? "(none)" : c.Version)
                    + ", expected " + version);
                return false;
            }
            if (!Sys.ExeExists(c)) { Log.Info("health check: the " + name + " program file is missing"); return false; }
            // The endpoint and process check applies only to a bridge that was running before,
            // since one that was stopped is not expected to come back on its own.
            if (name.Equals("Bridge", StringComparison.OrdinalIgnoreCase) && bridgeWasRunning) {
                // A reachable endpoint is not enough on its own: the bridge's own
                // process has to be running too.
                string url = Env.Get("EVLELIA_BRIDGE_URL")
                    ?? "http://127.0.0.1:" + Sys.BridgePort() + "/";
                DateTime until = DateTime.UtcNow.AddSeconds(Cfg.Fast ? 5 : 60);
                bool reachable = false, running = false;
                while (DateTime.UtcNow < until) {
                    // Each condition stays true once it has been seen, so both need not be true in
                    // the same poll.
                    if (!reachable) reachable = Net.Reachable(url);
                    if (!running) running = Sys.AnyRunningUnder(c.Location);
                    if (reachable && running) break;
                    Thread.Sleep(1000);
                }
                if (!reachable || !running) {
                    Log.Info("health check: the bridge did not come back (answers: " + reachable
                        + ", process: " + running + ")");
                    return false;
                }
            }
            Log.Info("health check passed for " + name + " " + version);
            return true;
        }
    }
}
