using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Issue 9: self-update at the installer's start and in the tray, against the update center
/// stand-in (stubs/center/updates.py offers data/profile-setup/LanneDor.exe) and the cmd.exe
/// stand-in (records the swap script in WINDOWS_RECORDS). The program runs as its own process,
/// since AutoUpdate swaps the running exe (Application.ExecutablePath).
/// </summary>
[Collection("center")]
public class UpdateTests : IDisposable
{
    static readonly System.Collections.Generic.List<string> Made = new System.Collections.Generic.List<string>();
    public void Dispose() { foreach (string d in Made) try { Directory.Delete(d, true); } catch (IOException) { } Made.Clear(); }

    static readonly string Offer = Path.Combine(ProfileTests.Data, "profile-setup");
    static readonly byte[] Build = File.ReadAllBytes(typeof(Setup).Assembly.Location);

    /// <summary>This build with its version resource strings changed (same length), as another build would carry them.</summary>
    static byte[] Variant(params string[] pairs)
    {
        string text = Encoding.Unicode.GetString(Build);
        for (int i = 0; i < pairs.Length; i += 2) text = text.Replace(pairs[i], pairs[i + 1]);
        return Encoding.Unicode.GetBytes(text);
    }

    sealed class Run
    {
        public string Folder, Exe; public bool Exited; public int Pid;
        public string Log { get { string f = Path.Combine(Folder, "cmd.exe.log"); return File.Exists(f) ? File.ReadAllText(f) : null; } }
    }

    /// <summary>
    /// Offers a build (and optionally a published record) on the update center, starts a copy of
    /// this build with args and waits until it exits or its window is up (the window writes its
    /// feedback journal when it is built); then ends it and withdraws the offer. "unshare" runs it
    /// in namespaces of its own: -n (no network: the center is down) or -m with the run's folder
    /// mounted over the install folder (the installed copy, seen by no other process).
    /// </summary>
    static Run Start(byte[] offered, string record, string args, string unshare = null)
    {
        Run run = new Run { Folder = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N")) };
        run.Exe = Path.Combine(run.Folder, "LanneDor.exe");
        Directory.CreateDirectory(run.Folder);
        Made.Add(run.Folder);
        string installed = Path.GetDirectoryName(Path.GetDirectoryName(ScanTray.InstalledExe));
        if (unshare == "-m")
        {
            run.Exe = ScanTray.InstalledExe;
            Directory.CreateDirectory(installed);
            Directory.CreateDirectory(Path.Combine(run.Folder, "Manager"));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            File.WriteAllText(Path.Combine(run.Folder, "Manager", "scan-receiver.json"), "{\"SaveFolder\":\"" + run.Folder + "\",\"Port\":" + port + ",\"FtpEnabled\":false}");
        }
        File.WriteAllBytes(run.Exe.Replace(installed, run.Folder), Build);
        Directory.CreateDirectory(Offer);
        try
        {
            if (offered != null) File.WriteAllBytes(Path.Combine(Offer, "LanneDor.exe"), offered);
            if (record != null) File.WriteAllText(Path.Combine(Offer, "info.json"), record);
            string mono = "\"" + run.Exe + "\" " + args;
            ProcessStartInfo psi = unshare == null ? new ProcessStartInfo("mono", mono)
                : new ProcessStartInfo("unshare", unshare + " sh -c '" + (unshare == "-m" ? "mount --bind " + run.Folder + " " + installed + " && " : "") + "exec mono " + mono + "'");
            psi.UseShellExecute = false;
            foreach (string v in new[] { "XDG_DATA_HOME", "TMPDIR", "WINDOWS_RECORDS" }) psi.EnvironmentVariables[v] = run.Folder;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            string journal = Path.Combine(run.Folder, "TeldaTia", "Feedback");
            using (Process p = Process.Start(psi))
            {
                run.Pid = p.Id;
                for (int i = 0; i < 600 && !p.HasExited && !(Directory.Exists(journal) && Directory.GetFiles(journal).Length > 0); i++) Thread.Sleep(100);
                run.Exited = p.HasExited && p.ExitCode == 0;
                if (!p.HasExited) p.Kill();
            }
        }
        finally
        {
            File.Delete(Path.Combine(Offer, "LanneDor.exe"));
            File.Delete(Path.Combine(Offer, "info.json"));
        }
        return run;
    }

    static void AssertSwapStarted(Run run, string relaunch)
    {
        Assert.True(run.Exited);
        // cmd.exe runs on after the program has left.
        for (int i = 0; i < 100 && run.Log == null; i++) Thread.Sleep(100);
        string script = Path.Combine(run.Folder, "teldatia_update_" + run.Pid + ".cmd");
        Assert.Contains("\"args\": [\"/c\", \"" + script + "\"]", run.Log);
        string text = File.ReadAllText(script);
        Assert.Contains("move /y \"" + run.Exe + "\" \"" + run.Exe + ".old\"", text);
        Assert.Contains("move /y \"" + run.Exe + ".new\" \"" + run.Exe + "\"", text);
        Assert.Contains("start \"\" \"" + run.Exe + "\"" + relaunch + "\r\n", text);
    }

    [Fact]
    public void InstallerStartSwapsInANewerBuildAndExits()
    {
        byte[] newer = Variant("2.12.0.0", "2.13.0.0");
        Run run = Start(newer, null, "--only 127.0.0.2");
        AssertSwapStarted(run, " \"--only\" \"127.0.0.2\" --no-update");
        Assert.Equal(newer, File.ReadAllBytes(run.Exe + ".new"));
    }

    [Fact]
    public void TheInstalledTraySwapsInANewerBuildAndExits()
    {
        Run run = Start(Variant("2.12.0.0", "2.13.0.0"), null, "--tray", "-m");
        AssertSwapStarted(run, " \"--tray\" --no-update");
    }

    [Fact]
    public void NoSwapWhenTheOfferIsRefusedOrTheCenterIsDown()
    {
        string sha;
        using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(Variant("2.12.0.0", "2.13.0.0"))).Replace("-", "").ToLowerInvariant();
        var cases = new[]
        {
            new { what = "same build", offered = Build, record = (string)null, offline = false },
            new { what = "wrong size", offered = Variant("2.12.0.0", "2.13.0.0"), record = "{\"sha256\":\"" + sha + "\",\"size\":" + (Build.Length + 1) + "}", offline = false },
            new { what = "other original name", offered = Variant("2.12.0.0", "2.13.0.0", "LanneDor.exe", "LanneDoX.exe"), record = (string)null, offline = false },
            new { what = "not newer", offered = Variant("2.12.0.0", "2.11.0.0"), record = (string)null, offline = false },
            new { what = "center has nothing", offered = (byte[])null, record = (string)null, offline = false },
            new { what = "center down", offered = Variant("2.12.0.0", "2.13.0.0"), record = (string)null, offline = true },
        };
        foreach (var c in cases)
        {
            Run run = Start(c.offered, c.record, "--only 127.0.0.2", c.offline ? "-n" : null);
            Assert.False(run.Exited, c.what);
            Assert.False(File.Exists(run.Exe + ".new"), c.what);
            Assert.Null(run.Log);
            Assert.Empty(Directory.GetFiles(run.Folder, "*.cmd"));
        }
    }

    [Fact]
    public void TrayCheckLeavesACopyOutsideTheInstallFolderAlone()
    {
        Directory.CreateDirectory(Offer);
        File.WriteAllBytes(Path.Combine(Offer, "LanneDor.exe"), Variant("2.12.0.0", "2.13.0.0"));
        try { Assert.False(AutoUpdate.Tray()); }
        finally { File.Delete(Path.Combine(Offer, "LanneDor.exe")); }
        Assert.False(File.Exists(System.Windows.Forms.Application.ExecutablePath + ".new"));
    }
}
