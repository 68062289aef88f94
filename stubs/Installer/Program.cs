// Stand-in for the Mivador products' installers and programs. It acts by its own file name:
//   <code>-desktop-setup-<version>.exe  installs: copies itself as the program into
//                                       $MIVADOR_PROGRAMS/<Name>/ (default /tmp/mivador-programs)
//                                       and writes HKLM Software\Mivador\<Name>.
//   Mivador Desktop Bridge.exe          the bridge: answers HTTP on 127.0.0.1, port
//                                       EVLELIA_BRIDGE_PORT or 13990, until it is stopped.
//   TallyPlug.exe                       the product: appends its arguments to started.log
//                                       beside itself and exits.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        string name = Path.GetFileName(self);
        Match setup = Regex.Match(name, @"^([a-z0-9]+)-desktop-setup-([0-9.]+)\.exe$", RegexOptions.IgnoreCase);
        if (setup.Success) return Install(self, setup.Groups[1].Value.ToLowerInvariant(), setup.Groups[2].Value);
        if (name.Equals("Mivador Desktop Bridge.exe", StringComparison.OrdinalIgnoreCase)) return Bridge();
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "started.log"),
            name + " " + string.Join(" ", args) + "\n");
        return 0;
    }

    static int Install(string self, string code, string version)
    {
        string component = code == "bridge" ? "Bridge" : code == "tallyplug" ? "TallyPlug" : code;
        string exe = code == "bridge" ? "Mivador Desktop Bridge.exe" : component + ".exe";
        string dir = Path.Combine(Environment.GetEnvironmentVariable("MIVADOR_PROGRAMS") ?? "/tmp/mivador-programs", component);
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, exe);
        // A running program keeps its file open on Windows only; here the copy may simply replace it.
        File.Copy(self, target, true);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Mivador\" + component))
        {
            key.SetValue("Version", version);
            key.SetValue("InstallLocation", dir);
            key.SetValue("Exe", exe);
        }
        Console.WriteLine("installed " + component + " " + version + " into " + dir);
        return 0;
    }

    static int Bridge()
    {
        int port;
        if (!int.TryParse(Environment.GetEnvironmentVariable("EVLELIA_BRIDGE_PORT"), out port)) port = 13990;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException e) { Console.Error.WriteLine("bridge: port " + port + ": " + e.Message); return 1; }
        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    s.ReadTimeout = 2000;
                    s.Read(new byte[4096], 0, 4096);
                    s.Write(answer, 0, answer.Length);
                }
                catch (IOException) { }
            }
        }
    }
}
