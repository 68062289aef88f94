/*
 * Drives EvleLia.exe end to end through one World per test. World.Outdated installs TallyPlug
 * 1.0.0 and bridge 0.1.12 and publishes 2.0.0 and 0.1.14. Each test then runs the service with
 * --once, with --console or under mono-service, and judges it by what it leaves on disk. Apply and
 * check requests are JSON files dropped into root/requests and answered in root/results, while
 * staging, previous, updater-state.json and the registry versions read by World.Installed show
 * what was downloaded and installed. World.Env is copied into a process only when it starts, so
 * each setting must be in place before the Run or Start it is meant for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

// EvleLia.exe, the update service, run as a process against the stand-ins of stubs/.
public class ServiceTests
{
    /// <summary>
    /// Resolved once from World.EvleLia; every test runs the same built assembly under mono.
    /// </summary>
    static readonly string EvleLia = World.EvleLia;

    [Fact]
    public void Install_MakesFoldersAndRegistersOnce_UninstallRemoves()
    {
        using (World w = new World())
        {
            // World points SC_SERVICES at Dir/sc; the lines read from this file below show the
            // create and config calls the install made, and its absence shows the uninstall.
            string record = Path.Combine(w.Dir, "sc", "EvleLia");
            var first = w.Run(EvleLia, "--install");
            Assert.Equal(0, first.Code);
            Assert.Contains("sc create returned 0", first.Output);
            // --install must create all four data folders under EVLELIA_ROOT; the folder name is
            // the assertion message, so a failure names the missing one.
            foreach (string d in new[] { "requests", "results", "staging", "previous" })
                Assert.True(Directory.Exists(Path.Combine(w.Root, d)), d);
            // A second --install must succeed too, and the single-line checks below prove it
            // neither created nor configured the service a second time.
            Assert.Equal(0, w.Run(EvleLia, "--install").Code);
            string[] lines = File.ReadAllLines(record);
            Assert.Single(lines, l => l.StartsWith("create ") && l.Contains("Mivador Update Service"));
            Assert.Single(lines, l => l.StartsWith("config "));
            Assert.Equal(0, w.Run(EvleLia, "--uninstall").Code);
            // After --uninstall the record file is gone.
            Assert.False(File.Exists(record));
        }
    }

    [Fact]
    public void Once_StagesProductAndBridge_AndDownloadsNothingAgain()
    {
        using (World w = World.Outdated())
        {
            // Settings that cannot be read are used as defaults, and left as they are.
            string settings = "{\"channel\": \"production\"\n \"maxKBps\": 4096}";
            Directory.CreateDirectory(w.Root);
            File.WriteAllText(Path.Combine(w.Root, "updater.json"), settings);
            Assert.Equal(0, w.Run(EvleLia, "--once").Code);
            // Compared as whole text: the run must neither rewrite nor repair the file, whose two
            // fields lack the comma between them.
            Assert.Equal(settings, World.Read(Path.Combine(w.Root, "updater.json")));
            // Both installers are staged under their published names, 2.0.0 for the product and
            // 0.1.14 for the bridge.
            Assert.True(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
            Assert.True(File.Exists(w.Staging("bridge-desktop-setup-0.1.14.exe")));
            string state = World.Read(Path.Combine(w.Root, "updater-state.json"));
            // The state file records each pending update by component code; after this one run the
            // product's entry must already say staged:true.
            Assert.Contains("\"pending\":{\"tallyplug\":{\"version\":\"2.0.0\",\"staged\":true", state);
            Assert.Contains("\"bridge\":{\"version\":\"0.1.14\"", state);
            // A second run finds both files staged and recorded, so it must log no download and
            // write back exactly the same state text.
            var again = w.Run(EvleLia, "--once");
            Assert.DoesNotContain("downloading", again.Output);
            Assert.Equal(state, World.Read(Path.Combine(w.Root, "updater-state.json")));
        }
    }

    [Fact]
    public void Once_FallsBackToManifest_AndDropsPendingOnceCurrent()
    {
        using (World w = World.Outdated())
        {
            // FreePort releases the port at once, so nothing listens there and the API call fails;
            // the manifest at EVLELIA_MANIFEST still offers 2.0.0.
            w.Env["EVLELIA_API"] = "https://localhost:" + World.FreePort() + "/api";
            var r = w.Run(EvleLia, "--once");
            Assert.Contains("update service not reachable", r.Output);
            Assert.True(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
            // Installing 2.0.0 directly makes the pending update current, so the next run must
            // drop it from the state file and delete its staged installer.
            w.Install("tallyplug-desktop-setup-2.0.0.exe");
            r = w.Run(EvleLia, "--once");
            Assert.Contains("tallyplug: staged update dropped", r.Output);
            Assert.DoesNotContain("\"tallyplug\"", World.Read(Path.Combine(w.Root, "updater-state.json")));
            Assert.False(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
        }
    }

    // The API's build is refused by Build.From, so the manifest answers instead.
    [Fact]
    public void IncompleteBuilds_AreRefused()
    {
        // Sixty-four hex characters, the length of a well-formed SHA-256, so the later cases fail
        // only on the field they break.
        string sha = new string('a', 64);
        // Each build breaks one rule: a hash that is not hex, no file_size, and a version that is
        // not numeric.
        foreach (string build in new[] {
            "{\"version\":\"2.0.0\",\"url\":\"https://x/a.exe\",\"sha256\":\"not-a-hash\",\"file_size\":10}",
            "{\"version\":\"2.0.0\",\"url\":\"https://x/a.exe\",\"sha256\":\"" + sha + "\"}",
            "{\"version\":\"two\",\"url\":\"https://x/a.exe\",\"sha256\":\"" + sha + "\",\"file_size\":10}" })
            using (World w = World.Outdated())
            {
                // Api replaces EVLELIA_API with a local listener that gives this answer to every
                // lookup; it is set before Run so the process sees it.
                w.Api("{\"status\":\"success\",\"update\":true,\"build\":" + build + "}");
                var r = w.Run(EvleLia, "--once");
                Assert.Contains("answered an incomplete build, trying the fallback", r.Output);
                // The file is still staged, from the manifest; the build text is the assertion
                // message, so a failure names its case.
                Assert.True(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")), build);
            }
    }

    [Fact]
    public void Apply_InstallsBridgeThenProduct_AndKeepsTheInstallers()
    {
        using (World w = World.Outdated())
        {
            // The first run stages 2.0.0 and 0.1.14, which the apply request below refers to.
            w.Run(EvleLia, "--once");
            // The request file is named apply-<product>-<version>.json and its body repeats
            // product and version; the next run processes it.
            w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0");
            var r = w.Run(EvleLia, "--once");
            Assert.Contains("\"status\":\"done\"", w.Result("apply-tallyplug-2.0.0.json"));
            // The bridge is installed first: its log line must come before the product's.
            Assert.True(r.Output.IndexOf("installing Bridge 0.1.14") < r.Output.IndexOf("installing tallyplug 2.0.0"), r.Output);
            Assert.Equal("0.1.14", w.Installed("Bridge"));
            Assert.Equal("2.0.0", w.Installed("TallyPlug"));
            // Applied installers are kept under previous/<code>/, which a later rollback draws on.
            Assert.True(File.Exists(Path.Combine(w.Root, "previous", "bridge", "bridge-desktop-setup-0.1.14.exe")));
            Assert.True(File.Exists(Path.Combine(w.Root, "previous", "tallyplug", "tallyplug-desktop-setup-2.0.0.exe")));
            // A handled request file is removed; only its result remains.
            Assert.False(File.Exists(Path.Combine(w.Root, "requests", "apply-tallyplug-2.0.0.json")));
        }
    }

    // The apply is accepted while the check loop waits on the lookup, which then offers 3.0.0; the
    // apply waits for another product's connection to the bridge meanwhile.
    [Fact]
    public void Apply_AcceptedDuringALookup_KeepsItsStagedBuild()
    {
        using (World w = World.Outdated())
        {
            // Stages 2.0.0 first, so the apply below has a staged build to install.
            w.Run(EvleLia, "--once");
            // With 3.0.0 on the server, a lookup now offers a newer build than the one the apply
            // asks for.
            w.Publish("tallyplug", "tallyplug-desktop-setup-3.0.0.exe");
            // Installs a further product named otherapp, whose program lands in
            // Programs/otherapp/otherapp.exe.
            w.Install("otherapp-desktop-setup-1.0.0.exe");
            // The file named by EVLELIA_CONNECTIONS_FAKE lists otherapp's program, the other
            // product's connection the apply has to wait for.
            File.WriteAllText(Path.Combine(w.Dir, "connections"), Path.Combine(w.Programs, "otherapp", "otherapp.exe") + "\n");
            w.Env["EVLELIA_CONNECTIONS_FAKE"] = Path.Combine(w.Dir, "connections");
            // No start delay, so the console run looks up at once, and a 600 s interval, so it
            // looks up only once during the test.
            w.Env["EVLELIA_START_DELAY"] = "0";
            w.Env["EVLELIA_INTERVAL_SEC"] = "600";
            // The handler runs on the listener thread before the answer is written, so the
            // service's lookup stays open while the apply request is filed and picked up.
            w.Api("{}", body =>
            {
                // Only the lookup for tallyplug is held; any other request gets its {} answer at
                // once.
                if (!body.Contains("\"tallyplug\"")) return;
                w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0");
                // Waits up to 30 s for the apply to report running; Until's result is ignored, so
                // the lookup is answered in any case.
                World.Until(() => w.Result("apply-tallyplug-2.0.0.json").Contains("\"running\""), 30);
            });
            w.Start(EvleLia, "--console");
            // Polls up to 60 s until the result carries a finishedAt string value.
            Assert.True(World.Until(() => w.Result("apply-tallyplug-2.0.0.json").Contains("finishedAt\":\""), 60));
            Assert.Contains("\"status\":\"done\"", w.Result("apply-tallyplug-2.0.0.json"));
            // 2.0.0, not 3.0.0: the build offered during the lookup must not replace the one the
            // accepted apply staged.
            Assert.Equal("2.0.0", w.Installed("TallyPlug"));
        }
    }

    [Fact]
    public void FailingInstaller_RollsBackToTheKeptOne_OrFailsWithNoneKept()
    {
        // Four bytes that cannot be started as a program, so an installer made of them fails.
        byte[] notAProgram = new byte[] { 1, 2, 3, 4 };
        using (World w = World.Outdated())
        {
            // Stages and applies 2.0.0, leaving its installer in previous/tallyplug for the
            // rollback.
            w.Run(EvleLia, "--once");
            w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0");
            w.Run(EvleLia, "--once");
            // Publishes a 3.0.0 that cannot run; the next run stages it.
            w.Publish("tallyplug", "tallyplug-desktop-setup-3.0.0.exe", notAProgram);
            w.Run(EvleLia, "--once");
            w.Request("apply-tallyplug-3.0.0.json", "tallyplug", "3.0.0");
            // The 3.0.0 installer fails; the service reinstalls the kept 2.0.0 and reports
            // rolledback.
            var r = w.Run(EvleLia, "--once");
            Assert.Contains("\"status\":\"rolledback\"", w.Result("apply-tallyplug-3.0.0.json"));
            Assert.Contains("tallyplug rollback succeeded", r.Output);
            Assert.Equal("2.0.0", w.Installed("TallyPlug"));

            // Marked bad for 7 days: not staged again, until the entry is past its date.
            r = w.Run(EvleLia, "--once");
            // The failed version is recorded as bad, so the next run refuses to stage it.
            Assert.Contains("3.0.0 was rolled back recently", r.Output);
            Assert.False(File.Exists(w.Staging("tallyplug-desktop-setup-3.0.0.exe")));
            // EVLELIA_NOW moves the service's clock eight days ahead, past the seven-day mark, so
            // the entry expires.
            w.Env["EVLELIA_NOW"] = DateTime.UtcNow.AddDays(8).ToString("o");
            w.Run(EvleLia, "--once");
            Assert.True(File.Exists(w.Staging("tallyplug-desktop-setup-3.0.0.exe")));
            // The expired entry is removed, leaving the bad map empty.
            Assert.Contains("\"bad\":{}", World.Read(Path.Combine(w.Root, "updater-state.json")));
        }
        using (World w = World.Outdated())
        {
            // A second machine where the published 2.0.0 itself cannot run and nothing was ever
            // applied, so previous/ holds no installer.
            w.Publish("tallyplug", "tallyplug-desktop-setup-2.0.0.exe", notAProgram);
            // The bridge's installer is removed from the server folder before anything is staged,
            // so no bridge build can be fetched.
            File.Delete(Path.Combine(w.Pub, "bridge", "bridge-desktop-setup-0.1.14.exe"));
            w.Run(EvleLia, "--once");
            w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0");
            var r = w.Run(EvleLia, "--once");
            // With no kept installer the apply ends as failed and TallyPlug stays at 1.0.0.
            Assert.Contains("\"status\":\"failed\"", w.Result("apply-tallyplug-2.0.0.json"));
            Assert.Contains("nothing to roll back to", r.Output);
            Assert.Equal("1.0.0", w.Installed("TallyPlug"));
        }
    }

    [Fact]
    public void Requests_NotMatchingTheirNameOrStagedFile_AreNotRun()
    {
        using (World w = World.Outdated())
        {
            w.Run(EvleLia, "--once");
            // The body says 2.0.1 while the file name says 2.0.0, so the request does not match
            // itself.
            w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.1");
            var r = w.Run(EvleLia, "--once");
            Assert.Contains("ignored: it does not match its own file name", r.Output);
            // The mismatched request is deleted and no result is written; Result gives an empty
            // string for a missing file.
            Assert.False(File.Exists(Path.Combine(w.Root, "requests", "apply-tallyplug-2.0.0.json")));
            Assert.Equal("", w.Result("apply-tallyplug-2.0.0.json"));

            // One appended byte makes the staged 2.0.0 fail its check at apply time.
            File.AppendAllText(w.Staging("tallyplug-desktop-setup-2.0.0.exe"), "x");
            w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0");
            r = w.Run(EvleLia, "--once");
            // The apply fails and TallyPlug stays at 1.0.0, while the same run downloads the
            // installer again.
            Assert.Contains("\"status\":\"failed\"", w.Result("apply-tallyplug-2.0.0.json"));
            Assert.Equal("1.0.0", w.Installed("TallyPlug"));
            // Only the output after the failed check is searched; if that message is absent,
            // IndexOf gives -1 and Substring throws, failing the test.
            string after = r.Output.Substring(r.Output.IndexOf("did not pass its check"));
            Assert.Contains("downloading tallyplug-desktop-setup-2.0.0.exe", after);
            // The fresh download replaced the altered file: its length is back to that of
            // World.Stub, one byte less.
            Assert.Equal(new FileInfo(World.Stub).Length, new FileInfo(w.Staging("tallyplug-desktop-setup-2.0.0.exe")).Length);
        }
    }

    [Fact]
    public void Download_ResumesAPrefix_AndDiscardsAnOverlongPart()
    {
        using (World w = World.Outdated())
        {
            // The whole installer as published; both part files below are made from it.
            byte[] whole = File.ReadAllBytes(World.Stub);
            Directory.CreateDirectory(Path.Combine(w.Root, "staging"));
            // A 1000-byte prefix is a valid start, so the download resumes at byte 1000 and
            // fetches the rest.
            File.WriteAllBytes(w.Staging("tallyplug-desktop-setup-2.0.0.exe.part"), whole.Take(1000).ToArray());
            // A part ten bytes longer than the file cannot be a prefix, so it is discarded and the
            // download starts over without a resume note.
            File.WriteAllBytes(w.Staging("bridge-desktop-setup-0.1.14.exe.part"), whole.Concat(new byte[10]).ToArray());
            var r = w.Run(EvleLia, "--once");
            Assert.Contains("downloading tallyplug-desktop-setup-2.0.0.exe (resuming from byte 1000)", r.Output);
            // The line must end right after the name, which shows the resume note was left out.
            Assert.Contains("downloading bridge-desktop-setup-0.1.14.exe" + Environment.NewLine, r.Output);
            // Both results must equal the published bytes exactly.
            Assert.Equal(whole, File.ReadAllBytes(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
            Assert.Equal(whole, File.ReadAllBytes(w.Staging("bridge-desktop-setup-0.1.14.exe")));
        }
    }

    // A full bridge is never replaced by a lite one; a lite one is moved to full at the same version.
    [Fact]
    public void BridgeEdition_FullIsKept_LiteMovesToFull()
    {
        string sha;
        // Lowercase hex SHA-256 of World.Stub: BitConverter gives dash-separated uppercase pairs,
        // so dashes are removed and the case lowered, the form the sha256 field carries.
        using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(World.Stub))).Replace("-", "").ToLowerInvariant();
        long size = new FileInfo(World.Stub).Length;
        // Case one: full 0.1.12 installed and a lite 0.1.14 offered, so the bridge is not staged
        // and needsBridge is false. Case two: lite 0.1.14 installed and full 0.1.14 offered, so it
        // is staged at the same version and needsBridge is true.
        foreach (var c in new[] { new { Installed = "0.1.12", Edition = "full", Offered = "lite", Staged = false },
                                  new { Installed = "0.1.14", Edition = "lite", Offered = "full", Staged = true } })
            using (World w = new World())
            {
                // A plain World with nothing installed; the registry the service reads comes from
                // this JSON file through EVLELIA_REGISTRY_FAKE, Edition value included.
                string registry = Path.Combine(w.Dir, "registry.json");
                File.WriteAllText(registry, "{\"TallyPlug\":{\"Version\":\"1.0.0\",\"InstallLocation\":\"" + w.Programs + "\"},"
                    + "\"Bridge\":{\"Version\":\"" + c.Installed + "\",\"InstallLocation\":\"" + w.Programs + "\",\"Edition\":\"" + c.Edition + "\"}}");
                w.Env["EVLELIA_REGISTRY_FAKE"] = registry;
                w.Publish("tallyplug", "tallyplug-desktop-setup-2.0.0.exe");
                w.Publish("bridge", "bridge-desktop-setup-0.1.14.exe");
                // Local function giving the url, sha256 and file_size fields for a file on this
                // World's server.
                string Build(string folder, string file) => "\"url\":\"" + w.Site + "/" + folder + "/" + file + "\",\"sha256\":\"" + sha + "\",\"file_size\":" + size;
                // The product build carries a nested bridge object with its own version, edition
                // and download fields.
                w.Api("{\"status\":\"success\",\"update\":true,\"build\":{\"version\":\"2.0.0\"," + Build("tallyplug", "tallyplug-desktop-setup-2.0.0.exe")
                    + ",\"bridge\":{\"version\":\"0.1.14\",\"edition\":\"" + c.Offered + "\"," + Build("bridge", "bridge-desktop-setup-0.1.14.exe") + "}}}");
                w.Run(EvleLia, "--once");
                Assert.True(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
                // The staged bridge and the needsBridge flag in the state must both agree with the
                // case.
                Assert.Equal(c.Staged, File.Exists(w.Staging("bridge-desktop-setup-0.1.14.exe")));
                Assert.Contains("\"needsBridge\":" + (c.Staged ? "true" : "false"), World.Read(Path.Combine(w.Root, "updater-state.json")));
            }
    }

    // A bridge that was running (EVLELIA_PROCESSES_FAKE) must answer on its port after its update.
    [Fact]
    public void RunningBridge_MustAnswerOnItsPort()
    {
        // Runs once with no bridge listening and once with the installed bridge started on the
        // port.
        foreach (bool answering in new[] { false, true })
            using (World w = World.Outdated())
            {
                // Where Install put the bridge: the installer copies itself there under the
                // bridge's file name.
                string bridge = Path.Combine(w.Programs, "Bridge", "Mivador Desktop Bridge.exe");
                // Lists the bridge as running through EVLELIA_PROCESSES_FAKE, so after the update
                // the service must find it answering again.
                File.WriteAllText(Path.Combine(w.Dir, "processes"), bridge + "\n");
                w.Env["EVLELIA_PROCESSES_FAKE"] = Path.Combine(w.Dir, "processes");
                // The service and the started bridge both read EVLELIA_BRIDGE_PORT; a free port
                // keeps this run apart from the fixed 13990.
                w.Env["EVLELIA_BRIDGE_PORT"] = World.FreePort().ToString();
                // The bridge program answers every connection with HTTP 200 until Dispose kills
                // it.
                if (answering) w.Start(bridge);
                w.Run(EvleLia, "--once");
                w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0");
                var r = w.Run(EvleLia, "--once");
                Assert.Contains("\"status\":\"" + (answering ? "done" : "failed") + "\"", w.Result("apply-tallyplug-2.0.0.json"));
                // Only the silent case logs that the bridge did not come back, with the port check
                // false and the process seen.
                Assert.Equal(!answering, r.Output.Contains("the bridge did not come back (answers: False, process: True)"));
            }
    }

    [Fact]
    public void CheckRequest_WhileConsoleRuns_IsDone_OrRunningThenOfflineWithTheServerDown()
    {
        using (World w = World.Outdated())
        {
            // A 600 s start delay keeps the timed check from running, so any check here comes from
            // a request file.
            w.Env["EVLELIA_START_DELAY"] = "600";
            Process console = w.Start(EvleLia, "--console");
            Assert.True(World.Until(() => w.Output(console).Contains("Mivador Update Service started"), 30));
            // A check request is a check-<id>.json file in requests; an empty object is enough as
            // its body.
            File.WriteAllText(Path.Combine(w.Root, "requests", "check-abcd1234.json"), "{}");
            Assert.True(World.Until(() => w.Result("check-abcd1234.json").Contains("\"done\""), 30));
            Assert.True(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
            // The server hangs: its port takes connections and never answers.
            foreach (int pid in World.Pids(w.Pub)) World.kill(pid, World.SIGKILL);
            // Takes over the server's port: the kernel accepts connections into the backlog, but
            // nothing ever answers them.
            TcpListener hung = new TcpListener(IPAddress.Loopback, new Uri(w.Site).Port);
            // Retries for up to 10 s until the killed server's socket releases the port.
            Assert.True(World.Until(() => { try { hung.Start(); return true; } catch (SocketException) { return false; } }, 10));
            File.WriteAllText(Path.Combine(w.Root, "requests", "check-efgh5678.json"), "{}");
            // The second check must report running within 5 s, then offline once the hung request
            // gives up.
            Assert.True(World.Until(() => w.Result("check-efgh5678.json").Contains("\"running\""), 5));
            Assert.True(World.Until(() => w.Result("check-efgh5678.json").Contains("\"offline\""), 60));
            hung.Stop();
        }
    }

    // Ctrl+C reaches a console program through its terminal: script gives it one.
    [Fact]
    public void Console_ChecksAfterTheStartDelay_UntilCtrlC()
    {
        using (World w = World.Outdated())
        {
            w.Env["EVLELIA_START_DELAY"] = "3";
            // script -q is quiet, -e passes on the child's exit code, -c runs the command inside a
            // pseudo-terminal; its own typescript goes to /dev/null.
            Process terminal = w.Start("script", "-qec", "mono \"" + EvleLia + "\" --console", "/dev/null");
            string log = Path.Combine(w.Root, "updater.log");
            Assert.True(World.Until(() => World.Read(log).Contains("Mivador Update Service started"), 30));
            // Right after start, within the 3 s delay, nothing is staged yet.
            Assert.False(File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")));
            Assert.True(World.Until(() => File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")), 60));
            // Finds the one mono process whose NUL-separated /proc cmdline runs EvleLia with
            // --console, and sends it SIGINT as Ctrl+C would.
            World.kill(World.Pids("mono\0" + EvleLia + "\0--console").Single(), World.SIGINT);
            // With -e, script's exit code 0 means the service itself exited 0 after the interrupt.
            Assert.Equal(0, w.Exit(terminal, 30));
        }
    }

    [Fact]
    public void Service_UnderMonoService_ChecksAndLogsItsStop()
    {
        using (World w = World.Outdated())
        {
            w.Env["EVLELIA_START_DELAY"] = "1";
            // mono-service writes the service's process id into this lock file.
            string lockFile = Path.Combine(w.Dir, "service.lock");
            // mono-service returns once the service runs in the background.
            Assert.Equal(0, w.Run("mono-service", "-l:" + lockFile, EvleLia).Code);
            Assert.True(World.Until(() => File.Exists(w.Staging("tallyplug-desktop-setup-2.0.0.exe")), 60));
            // SIGTERM to the pid from the lock file stops the service.
            World.kill(int.Parse(File.ReadAllText(lockFile).Trim()), World.SIGTERM);
            // The stop must reach updater.log.
            Assert.True(World.Until(() => World.Read(Path.Combine(w.Root, "updater.log")).Contains("Mivador Update Service stopped"), 30));
        }
    }
}
