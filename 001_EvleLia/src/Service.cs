/*
 * Runs an updater either as a Windows service or from the command line, and registers or removes
 * that service through sc.exe. Main picks a mode from the first argument, compared
 * case-insensitively: install or uninstall, a single run, a console run that Ctrl+C ends, a usage
 * message when interactive, or otherwise hand-off to the service control manager. Each mode loads
 * Cfg before building an Updater. The service path does this in OnStart. Any exception reaching
 * Main is logged and gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using EvleLia;

internal sealed class UpdaterService : ServiceBase
{
    private Updater updater;

    public UpdaterService()
    {
        ServiceName = "EvleLia";
        CanStop = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        Cfg.Load();
        updater = new Updater();
        updater.StartBackground();
    }

    protected override void OnStop()
    {
        // Join after Stop waits for the background work to end before the stop is logged.
        if (updater != null) { updater.Stop();
            updater.Join(); }
        Log.Info("Mivador Update Service stopped");
    }
}

internal static class Program
{
    private static int Sc(string args)
    {
        if (Env.Flag("EVLELIA_SC_DRYRUN"))
        {
            Console.WriteLine("sc.exe " + args);
            // In a dry run, query reports 1 so Install takes the create branch, and every other
            // command reports success.
            return args.StartsWith("query") ? 1 : 0;
        }
        // Output is redirected and read to the end before waiting, so the child cannot block on a
        // full pipe.
        var psi = new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit(30000);
            Log.Info("sc " + args.Split(' ')[0] + " returned " + p.ExitCode);
            return p.ExitCode;
        }
    }

    private static int Install()
    {
        var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // The path is wrapped in escaped quotes so a path containing spaces survives sc's argument
        // parsing.
        var binPath = "binPath= \"\\\"" + exe + "\\\"\" start= auto obj= LocalSystem DisplayName= \"Mivador Update Service\"";
        int q = Sc("query EvleLia");
        // A query exit code of 0 means the service exists, so it is reconfigured rather than
        // created again.
        int rc = Sc((q == 0 ? "config " : "create ") + "EvleLia " + binPath);
        if (rc != 0) return rc;
        Sc("description EvleLia \"Keeps Mivador products up to date in the background.\"");
        // Restarts after 60000 ms on each of the first three failures, and resets the failure
        // count after 86400 seconds.
        Sc("failure EvleLia reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        return 0;
    }

    private static int Uninstall()
    {
        Sc("stop EvleLia");
        if (!Env.Flag("EVLELIA_SC_DRYRUN")) Thread.Sleep(3000);
        Sc("delete EvleLia");
        return 0;
    }

    private static int Main(string[] args)
    {
        var arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        try
        {
            if (arg == "--install" || arg == "--uninstall")
            {
                Cfg.Load();
                Log.Echo = true;
                if (arg == "--install") { new Updater().EnsureFolders(); return Install(); }
                return Uninstall();
            }
            if (arg == "--once")
            {
                Cfg.Load();
                Log.Echo = true;
                new Updater().RunOnce();
                return 0;
            }
            if (arg == "--console")
            {
                Cfg.Load();
                Log.Echo = true;
                var u = new Updater();
                // Setting Cancel keeps the process alive so the wait and Join below can finish.
                Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) { e.Cancel = true; u.Stop(); };
                u.StartBackground();
                u.WaitUntilStopped();
                u.Join();
                return 0;
            }
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Mivador Update Service. Options: --console, --once, --install, --uninstall");
                return 0;
            }
            ServiceBase.Run(new UpdaterService());
            return 0;
        }
        catch (Exception e)
        {
            // The inner try stops a failing logger from escaping the handler.
            try { Log.Info("fatal: " + e.Message); } catch { }
            return 1;
        }
    }
}
