using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

// tallyplug-setup.exe, the setup stub, run as a process beside its setup files.
public class SetupTests
{
    /// <summary>
    /// Connects to 13990, the bridge program's port when EVLELIA_BRIDGE_PORT is unset, as in these
    /// tests; any connection means a bridge is listening.
    /// </summary>
    static bool BridgeAnswers()
    {
        try { using (new TcpClient("127.0.0.1", 13990)) return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Each start of the installed product adds one line; a missing log reads as empty and gives
    /// zero starts.
    /// </summary>
    static string[] Started(World w)
    {
        return World.Read(Path.Combine(w.Programs, "TallyPlug", "started.log")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Install_WithTheSplash_DownloadsTheLiteBridge_InstallsAndStartsBoth()
    {
        using (World w = new World())
        {
            // Only a lite bridge is on the server and none is bundled, so the setup must download
            // it.
            w.Publish("bridge-lite", "bridge-desktop-setup-0.1.13.exe");
            // Without /S the setup runs with its splash and must still exit 0.
            Assert.Equal(0, w.Run(w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe")).Code);
            Assert.Contains("downloading " + w.Site + "/bridge-lite/bridge-desktop-setup-0.1.13.exe", w.SetupLog);
            Assert.Equal("0.1.13", w.Installed("Bridge"));
            Assert.Equal("1.5.0", w.Installed("TallyPlug"));
            // The installed bridge is left running, answering on 13990.
            Assert.True(BridgeAnswers());
            // Waits up to 10 s for exactly one product start.
            Assert.True(World.Until(() => Started(w).Length == 1, 10));
        }
    }

    [Fact]
    public void SilentInstall_TakesANewerBundledBridge_OrTheFullManifestForAFullBridge()
    {
        using (World w = new World())
        {
            // Case one: a lite 0.1.12 is installed; the Edition value is added to Mono's
            // values.xml by hand.
            w.Install("bridge-desktop-setup-0.1.12.exe");
            string values = Path.Combine(w.Dir, "reg", "LocalMachine", "software", "mivador", "bridge", "values.xml");
            // Inserts the value before the closing tag of the XML file the Mono registry keeps for
            // the key.
            File.WriteAllText(values, File.ReadAllText(values).Replace("</values>", "<value name=\"Edition\" type=\"string\">lite</value></values>"));
            // The bundled 0.1.14 is newer than the installed lite one, so it is installed and
            // nothing is downloaded.
            Assert.Equal(0, w.Run(w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe", "bridge-desktop-setup-0.1.14.exe"), "/S").Code);
            Assert.Equal("0.1.14", w.Installed("Bridge"));
            Assert.Equal("1.5.0", w.Installed("TallyPlug"));
            Assert.DoesNotContain("downloading", w.SetupLog);
            Assert.True(World.Until(() => Started(w).Length == 1, 10));
        }
        using (World w = new World())
        {
            // Case two: 0.1.10 with no Edition value; the full folder offers 0.1.13 and the lite
            // one 0.1.15.
            w.Install("bridge-desktop-setup-0.1.10.exe");
            w.Publish("bridge", "bridge-desktop-setup-0.1.13.exe");
            w.Publish("bridge-lite", "bridge-desktop-setup-0.1.15.exe");
            Assert.Equal(0, w.Run(w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe", "bridge-desktop-setup-0.1.14.exe"), "/S").Code);
            // The bridge comes from the full manifest at 0.1.13, though the bundled 0.1.14 and the
            // lite 0.1.15 are both newer.
            Assert.Contains("downloading " + w.Site + "/bridge/bridge-desktop-setup-0.1.13.exe", w.SetupLog);
            Assert.Equal("0.1.13", w.Installed("Bridge"));
        }
    }

    [Fact]
    public void LaunchOnly_StartsTheCurrentProduct_WithOrWithoutABundle()
    {
        using (World w = new World())
        {
            w.Install("bridge-desktop-setup-0.1.13.exe");
            w.Install("tallyplug-desktop-setup-1.5.0.exe");
            string setup = w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe");
            // Product and bridge are current and the bundle holds the same 1.5.0, so the setup
            // only starts the product.
            Assert.Equal(0, w.Run(setup, "/S").Code);
            Assert.Contains("TallyPlug 1.5.0 is up to date, just starting it", w.SetupLog);
            // Without a bundled product setup, the installed product is still enough to start it.
            File.Delete(Path.Combine(Path.GetDirectoryName(setup), "tallyplug-desktop-setup-1.5.0.exe"));
            Assert.Equal(0, w.Run(setup, "/S").Code);
            Assert.Contains("TallyPlug is already installed, just starting it", w.SetupLog);
            Assert.DoesNotContain("exit code", w.SetupLog);
            // Two runs, two starts.
            Assert.True(World.Until(() => Started(w).Length == 2, 10));
        }
    }

    // The update service and the stub meet in their default data folder.
    [Fact]
    public void WaitUpdate_WaitsForTheServiceToApply_ThenStartsTheProduct()
    {
        // The default data folder both programs use when EVLELIA_ROOT is not set.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Mivador", "updater");
        using (World w = World.Outdated())
        {
            // A leftover folder from an earlier run would carry old requests and results.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            // A null value removes EVLELIA_ROOT from the children's environment, so both fall back
            // to that folder.
            w.Env["EVLELIA_ROOT"] = null;
            try
            {
                w.Run(World.EvleLia, "--once");
                // Started, not run: --wait-update blocks until the service writes the result for
                // TallyPlug 2.0.0.
                Process wait = w.Start(w.SetupFolder(), "--wait-update", "TallyPlug", "2.0.0");
                Assert.True(World.Until(() => w.SetupLog.Contains("waiting for the update of TallyPlug 2.0.0"), 30));
                Assert.False(wait.HasExited);
                // The request goes into the default folder, which the first --once created.
                w.Request("apply-tallyplug-2.0.0.json", "tallyplug", "2.0.0", root);
                w.Run(World.EvleLia, "--once");
                // The apply run writes a done result, after which the waiting setup starts the
                // product and exits 0.
                Assert.Equal(0, w.Exit(wait, 60));
                Assert.Contains("update result: done", w.SetupLog);
                Assert.Equal("2.0.0", w.Installed("TallyPlug"));
                Assert.True(World.Until(() => Started(w).Length == 1, 10));
            }
            finally { Directory.Delete(root, true); }
        }
    }

    [Fact]
    public void WithoutAProductSetup_AsksToKeepTheFilesTogether_AndExits2()
    {
        using (World w = new World())
        {
            // SetupFolder with no names gives a folder holding only the setup program and its
            // library; exit code 2 reports that case.
            Assert.Equal(2, w.Run(w.SetupFolder(), "/S").Code);
            Assert.Contains("Please keep all the setup files together", w.SetupLog);
        }
    }

    // With no bridge installed the download is retried without end: the log says why.
    [Fact]
    public void BridgeDownload_RefusesAPlainHttpManifestAndAnOldBridge()
    {
        // Case one: downloads point at plain http, which is refused. Case two: downloads stay on
        // https, but the published lite bridge 0.1.11 is below the 0.1.12 minimum.
        foreach (var c in new[] { new { Downloads = "http://localhost:1", Bridge = "0.1.13", Says = "manifest address is not https" },
                                  new { Downloads = (string)null, Bridge = "0.1.11", Says = "published bridge 0.1.11 is older than the required 0.1.12" } })
            using (World w = new World())
            {
                // A null Downloads keeps World's https Site.
                if (c.Downloads != null) w.Env["SETUPSTUB_DOWNLOADS"] = c.Downloads;
                w.Publish("bridge-lite", "bridge-desktop-setup-" + c.Bridge + ".exe");
                // Started, not run: with no bridge installed the retries never end, and Dispose
                // kills the process.
                w.Start(w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe"), "/S");
                // The log is the assertion message, to show why no retry line came within 30 s.
                Assert.True(World.Until(() => w.SetupLog.Contains("retrying in 2 s"), 30), w.SetupLog);
                Assert.Contains(c.Says, w.SetupLog);
                // No bridge was ever installed.
                Assert.Null(w.Installed("Bridge"));
            }
    }

    [Fact]
    public void BridgeDownload_ResumesAPrefix_AndDiscardsWrongBytes()
    {
        byte[] whole = File.ReadAllBytes(World.Stub);
        foreach (bool right in new[] { true, false })
            using (World w = new World())
            {
                w.Publish("bridge-lite", "bridge-desktop-setup-0.1.13.exe");
                // A part file in TMPDIR: either the true first 1000 bytes, or 1000 zero bytes that
                // only the final check catches.
                File.WriteAllBytes(Path.Combine(w.Dir, "tmp", "bridge-desktop-setup-0.1.13.exe.part"), right ? whole.Take(1000).ToArray() : new byte[1000]);
                Assert.Equal(0, w.Run(w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe"), "/S").Code);
                // Both cases resume from byte 1000; only the check against the published size and
                // SHA-256 tells them apart.
                Assert.Contains("bridge-desktop-setup-0.1.13.exe from byte 1000", w.SetupLog);
                Assert.Equal(!right, w.SetupLog.Contains("does not match the published size/SHA-256, discarding"));
                // In both cases the bridge ends installed at 0.1.13.
                Assert.Equal("0.1.13", w.Installed("Bridge"));
            }
    }

    [Fact]
    public void BundledSetups_HighestVersionWins_AndANonVersionIsSkipped()
    {
        using (World w = new World())
        {
            // Versions compare by number: 1.10.0 beats 1.5.0 and 0.1.13 beats 0.1.9, where a text
            // comparison would pick the other.
            string setup = w.SetupFolder("tallyplug-desktop-setup-1.5.0.exe", "tallyplug-desktop-setup-1.10.0.exe",
                "bridge-desktop-setup-0.1.9.exe", "bridge-desktop-setup-0.1.13.exe");
            // A name whose version part is not a number; its three bytes could not run, so it must
            // be skipped.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(setup), "tallyplug-desktop-setup-beta.exe"), new byte[] { 1, 2, 3 });
            Assert.Equal(0, w.Run(setup, "/S").Code);
            Assert.Equal("1.10.0", w.Installed("TallyPlug"));
            Assert.Equal("0.1.13", w.Installed("Bridge"));
        }
    }
}
