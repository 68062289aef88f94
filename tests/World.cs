/*
 * Builds and tears down one test's machine. The constructor makes its folders, fills Env with the
 * paths and addresses every child program reads, starts the python https update server on a free
 * localhost port and, once per test process, adds that server's certificate to Mono's user trust
 * store. Start copies Env into each child and keeps the child's merged output and a two-signal
 * stream-end counter in per-process maps, which Output, Exit and Run read; Env changes reach only
 * processes started later. Dispose kills every started process and every process whose command
 * line holds Dir.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The setup stub's bridge always answers on port 13990, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test's machine: its own data folder, registry, program folder, temp folder, sc.exe records
// and update server (stubs/update_server.py over https://localhost). Dispose ends every process
// it started and every one started below its folder.
sealed class World : IDisposable
{
    /// <summary>
    /// The folder the test assembly runs from, where EvleLia.exe, tallyplug-setup.exe, libuser32.so
    /// and mivador-stub.exe are looked up.
    /// </summary>
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string EvleLia = Path.Combine(Bin, "EvleLia.exe");
    public static readonly string Stub = Path.Combine(Bin, "mivador-stub.exe");
    /// <summary>
    /// Walks up from Bin to the folder with Mivador.slnx; its stubs folder supplies
    /// update_server.py and goes first on PATH.
    /// </summary>
    static readonly string Repo = FindRepo(Bin);
    /// <summary>
    /// Shared by every World as HOME and as the server's certificate folder, so the certificate is
    /// trusted once for all tests.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), "mivador-tests-home");
    /// <summary>
    /// Set after the first cert-sync and never reset.
    /// </summary>
    static bool trusted;

    /// <summary>
    /// A fresh folder per World, named by eight hex digits of a new Guid; Pids and Dispose find its
    /// processes by this path.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mivador-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    public readonly string Site;
    /// <summary>
    /// Set only when Api is called; Dispose closes it.
    /// </summary>
    HttpListener api;

    public string Root { get { return Path.Combine(Dir, "root"); } }
    public string Pub { get { return Path.Combine(Dir, "pub"); } }
    public string Programs { get { return Path.Combine(Dir, "prog"); } }
    /// <summary>
    /// The setup program writes its log into TMPDIR, which Env points at Dir/tmp.
    /// </summary>
    public string SetupLog { get { return Read(Path.Combine(Dir, "tmp", "mivador-setup.log")); } }

    public World()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        Directory.CreateDirectory(Pub);
        int port = FreePort();
        // The server speaks https, so its certificate must be trusted before any child downloads.
        Site = "https://localhost:" + port;
        Env["HOME"] = Home;
        // Mono keeps its registry as a file tree under this path, which Installed and SetupTests
        // read directly.
        Env["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "reg");
        Env["MIVADOR_PROGRAMS"] = Programs;
        Env["TMPDIR"] = Path.Combine(Dir, "tmp");
        Env["SC_SERVICES"] = Path.Combine(Dir, "sc");
        // Programs in the stubs folder are found before any of the same name elsewhere on PATH.
        Env["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        Env["EVLELIA_ROOT"] = Root;
        // Api replaces this value when a test serves its own answers.
        Env["EVLELIA_API"] = Site + "/api/product/build/latest.php";
        Env["EVLELIA_MANIFEST"] = Site + "/download/";
        Env["EVLELIA_FAST"] = "1";
        Env["SETUPSTUB_DOWNLOADS"] = Site;
        Env["SETUPSTUB_TEST_FAST"] = "1";
        // The server takes its port, the folder it publishes and the folder holding its
        // certificate.
        Process server = Start("python3", Path.Combine(Repo, "stubs", "update_server.py"), port.ToString(), Pub, Path.Combine(Home, "cert"));
        // Fails with the server's output if it does not report serving within 30 s.
        Assert.True(Until(() => Output(server).Contains("serving"), 30), Output(server));
        // Locking around the flag lets only one World run cert-sync.
        lock (Home)
        {
            // cert-sync --user adds the certificate to the user store under HOME, which all
            // children share through Env.
            if (!trusted) Assert.Equal(0, Exit(Start("cert-sync", "--user", Path.Combine(Home, "cert", "cert.pem")), 120));
            trusted = true;
        }
    }

    // TallyPlug 1.0.0 and bridge 0.1.12 installed; TallyPlug 2.0.0 and bridge 0.1.14 published.
    public static World Outdated()
    {
        World w = new World();
        w.Install("tallyplug-desktop-setup-1.0.0.exe");
        w.Install("bridge-desktop-setup-0.1.12.exe");
        w.Publish("tallyplug", "tallyplug-desktop-setup-2.0.0.exe");
        w.Publish("bridge", "bridge-desktop-setup-0.1.14.exe");
        return w;
    }

    /// <summary>
    /// Trims a trailing slash first, since GetDirectoryName of a path ending in '/' returns that
    /// same path and the loop would not move up.
    /// </summary>
    static string FindRepo(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "Mivador.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port; it is released before returning, so the caller
        // binds it later.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool Until(Func<bool> done, int seconds)
    {
        // Checks done before each deadline test, every 100 ms, so a condition that turns true at
        // the very end still counts; gives false once a failing check finds the deadline passed.
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(100); }
        return true;
    }

    /// <summary>
    /// A missing file reads as empty, so Contains checks wait or fail instead of throwing.
    /// </summary>
    public static string Read(string file) { return File.Exists(file) ? File.ReadAllText(file) : ""; }

    // Starts a program (a .exe under mono) with this world's settings; a null setting is removed.
    public Process Start(string program, params string[] args)
    {
        List<string> all = args.ToList();
        // A .exe runs under mono, its path becoming mono's first argument.
        if (program.EndsWith(".exe")) { all.Insert(0, program); program = "mono"; }
        // Each argument is wrapped in double quotes so paths with spaces, such as the bridge's
        // file name, stay one argument.
        ProcessStartInfo psi = new ProcessStartInfo(program, string.Join(" ", all.Select(a => "\"" + a + "\"")));
        psi.UseShellExecute = false;
        // Both outputs are captured; stdin is redirected too, so a child never reads the test
        // runner's input.
        psi.RedirectStandardOutput = psi.RedirectStandardError = psi.RedirectStandardInput = true;
        // Values are set in the child's environment; a null removes the variable the child would
        // inherit.
        foreach (KeyValuePair<string, string> kv in Env)
            if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key); else psi.EnvironmentVariables[kv.Key] = kv.Value;
        Process p = new Process { StartInfo = psi };
        StringBuilder output = new StringBuilder();
        // Signalled once by each stream when it ends, which arrives as a null Data.
        CountdownEvent ends = new CountdownEvent(2);
        // Registered before the start, so Output and Exit work as soon as the process exists.
        outputs[p] = output;
        streamEnds[p] = ends;
        // stdout and stderr handlers can run on different threads, so appends lock the shared
        // builder; lines are merged in arrival order.
        DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); else ends.Signal(); };
        p.OutputDataReceived += add;
        p.ErrorDataReceived += add;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    readonly Dictionary<Process, StringBuilder> outputs = new Dictionary<Process, StringBuilder>();
    readonly Dictionary<Process, CountdownEvent> streamEnds = new Dictionary<Process, CountdownEvent>();

    /// <summary>
    /// Snapshot under the same lock; only processes started through this World are known.
    /// </summary>
    public string Output(Process p) { StringBuilder b = outputs[p]; lock (b) return b.ToString(); }

    public int Exit(Process p, int seconds = 120)
    {
        // Fails the test with the output so far if the process outlives the timeout.
        Assert.True(p.WaitForExit(seconds * 1000), "still running: " + Output(p));
        // A program that it started, such as the bridge, may hold its output open.
        streamEnds[p].Wait(3000);
        // The exit code is returned even if the streams did not end within those 3 s.
        return p.ExitCode;
    }

    // Runs a program to its end and gives its exit code and output.
    public (int Code, string Output) Run(string program, params string[] args)
    {
        // Start, then Exit with its default 120 s wait.
        Process p = Start(program, args);
        int code = Exit(p);
        return (code, Output(p));
    }

    // Runs the installer stand-in under this setup file name, as the update service would.
    public void Install(string setupName)
    {
        // The setup program picks its action from its own file name, so a copy named as a setup
        // file installs that component.
        string file = Path.Combine(Dir, "installers", setupName);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.Copy(Stub, file, true);
        // Runs with /S and must exit 0, or the test fails here.
        Assert.Equal(0, Run(file, "/S").Code);
    }

    // The version that the registry shows for a component, or null.
    public string Installed(string name)
    {
        // The Mono registry file for the component's key under LocalMachine/software/mivador, path
        // parts lowercased.
        string values = Read(Path.Combine(Dir, "reg", "LocalMachine", "software", "mivador", name.ToLowerInvariant(), "values.xml"));
        // Takes the Version value's text; null when the key or value is absent.
        Match m = Regex.Match(values, "name=\"Version\"\\s+type=\"string\">([^<]*)<");
        return m.Success ? m.Groups[1].Value : null;
    }

    // Puts the installer stand-in, or the given bytes, on the update server as folder/name.
    public void Publish(string folder, string name, byte[] content = null)
    {
        string file = Path.Combine(Pub, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Without content the published file is a copy of World.Stub, so it installs when run;
        // given bytes make a broken or altered build.
        if (content == null) File.Copy(Stub, file, true); else File.WriteAllBytes(file, content);
    }

    // A folder holding tallyplug-setup.exe with libuser32.so and the given setups beside it.
    public string SetupFolder(params string[] setups)
    {
        // Always Dir/setup: repeated calls add files to it without removing earlier ones.
        string dir = Path.Combine(Dir, "setup");
        Directory.CreateDirectory(dir);
        // The setup program and its library are copied fresh from Bin on every call.
        foreach (string f in new[] { "tallyplug-setup.exe", "libuser32.so" }) File.Copy(Path.Combine(Bin, f), Path.Combine(dir, f), true);
        // Each setup name gets a copy of World.Stub, which installs what that name says.
        foreach (string s in setups) File.Copy(Stub, Path.Combine(dir, s), true);
        return Path.Combine(dir, "tallyplug-setup.exe");
    }

    public void Request(string name, string product, string version, string root = null)
    {
        // File.WriteAllText does not create folders, so the requests folder must exist first; the
        // tests make it with an earlier --once run.
        File.WriteAllText(Path.Combine(root ?? Root, "requests", name), "{\"product\":\"" + product + "\",\"version\":\"" + version + "\"}");
    }

    /// <summary>
    /// Empty string when no result has been written yet.
    /// </summary>
    public string Result(string name, string root = null) { return Read(Path.Combine(root ?? Root, "results", name)); }

    public string Staging(string name) { return Path.Combine(Root, "staging", name); }

    // An update API at http://127.0.0.1 that answers every request with the given JSON, after
    // handing the request's body to ahead, if given.
    public void Api(string json, Action<string> ahead = null)
    {
        // A new port per call; only the last listener is kept in api.
        int port = FreePort();
        api = new HttpListener();
        api.Prefixes.Add("http://127.0.0.1:" + port + "/");
        api.Start();
        // Only processes started after this call use the listener.
        Env["EVLELIA_API"] = "http://127.0.0.1:" + port + "/";
        // A background thread, so a listener left waiting never keeps the test run alive.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // When Dispose closes the listener, GetContext throws and the catch below ends
                    // the thread.
                    HttpListenerContext c = api.GetContext();
                    // ahead runs before the answer is written, so it can hold the caller's request
                    // open for as long as it takes.
                    if (ahead != null) ahead(new StreamReader(c.Request.InputStream).ReadToEnd());
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    // No status is set, so each answer goes out as 200.
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    // Process ids whose command line (its arguments ended by \0) holds the given text.
    public static IEnumerable<int> Pids(string text)
    {
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            int pid;
            string cmd;
            // Only numeric /proc entries are processes.
            if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
            // A process can end between listing and reading; its entry is then skipped.
            try { cmd = File.ReadAllText(Path.Combine(d, "cmdline")); } catch (Exception) { continue; }
            // A substring test, so text spanning NUL-joined arguments can match.
            if (cmd.Contains(text)) yield return pid;
        }
    }

    /// <summary>
    /// kill from libc sends a signal to a process id; callers ignore its result.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    public static extern int kill(int pid, int signal);
    /// <summary>
    /// Linux signal numbers.
    /// </summary>
    public const int SIGINT = 2, SIGKILL = 9, SIGTERM = 15;

    public void Dispose()
    {
        // Closing the listener ends the API thread.
        if (api != null) api.Close();
        // Kills each process this World started that still runs.
        foreach (Process p in outputs.Keys) if (!p.HasExited) kill(p.Id, SIGKILL);
        // Then kills every process whose command line mentions Dir, such as programs started from
        // its folders by others; ToList ends the /proc scan before any kill.
        foreach (int pid in Pids(Dir).ToList()) kill(pid, SIGKILL);
        // Deletion failures are ignored, so a file still held open cannot fail the test.
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
