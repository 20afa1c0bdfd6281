/*
 * Tests FTP scan receive. Each test writes a receiver config with a newly chosen port, starts a
 * Receiver the way the tray does, uploads with FtpWebRequest, and in finally stops the receiver
 * and deletes the config. The tests cover saving without overwriting, refusing wrong or anonymous
 * logins, and reporting a port that is already in use. They reuse the config file and helpers of
 * TrayScanTests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// FTP scan receive of the tray (FtpReceiver started by Receiver.Start), on a free port each time.
public class TrayFtpTests
{
    /// <summary>
    /// Binding port 0 lets the OS choose a free port, which is then released for the receiver;
    /// another process could still take it in between.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// cfg is an anonymous object that is serialized into the config file; LoadConfig with no
    /// arguments reads it back.
    /// </summary>
    static Receiver Start(object cfg)
    {
        TrayScanTests.WriteConfig(cfg);
        var r = new Receiver(Receiver.LoadConfig(new string[0]));   // as ScanTray.Run starts it
        r.Start();
        return r;
    }

    static void Upload(int port, string name, string text, string user, string password)
    {
        // The upload goes under /scan/, yet the file is expected directly in SaveFolder.
        var req = (FtpWebRequest)WebRequest.Create("ftp://127.0.0.1:" + port + "/scan/" + name);
        req.Method = WebRequestMethods.Ftp.UploadFile;
        req.Credentials = new NetworkCredential(user, password);
        // In passive mode the client opens the data connection itself, so the receiver must answer
        // the passive-mode request.
        req.UsePassive = true;
        // With no proxy, a system proxy setting cannot intercept the loopback connection.
        req.Proxy = null;
        byte[] data = Encoding.UTF8.GetBytes(text);
        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        // ClosingData (226) means the server has accepted the whole file.
        using (var resp = (FtpWebResponse)req.GetResponse()) Assert.Equal(FtpStatusCode.ClosingData, resp.StatusCode);
    }

    [Fact]
    public void UploadsLandInTheSaveFolderWithoutOverwriting()
    {
        string folder = TrayScanTests.Folder();
        int port = FreePort();
        var r = Start(new { SaveFolder = folder, FtpPort = port, FtpUser = "scanner", FtpPassword = "24681357" });
        try
        {
            string saved = null;
            // Saved is invoked with each saved path, and the test keeps the last one.
            r.Saved = p => saved = p;
            Assert.True(r.FtpRunning);
            Upload(port, "문서.pdf", "first", "scanner", "24681357");
            // The same name is uploaded again, as anonymous; FtpAllowAnonymous is not set in this
            // config and the upload must still succeed. The second copy must get a _2 suffix
            // rather than overwrite the first.
            Upload(port, "문서.pdf", "second", "anonymous", "x");
            TrayScanTests.WaitFor(() => saved != null && saved.EndsWith("문서_2.pdf"));
            Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "문서.pdf")));
            Assert.Equal("second", File.ReadAllText(saved));
            // The receiver log sits beside the test binaries.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.log"));
            Assert.Contains("127.0.0.1 FTP 저장 완료: " + saved, log);
            Assert.Contains("사용자: scanner  비밀번호: 24681357", r.StatusText());
        }
        finally { r.Stop(); File.Delete(TrayScanTests.ConfigPath); }
    }

    [Fact]
    public void WrongPasswordAndAnonymousWhenOffAreRefused()
    {
        string folder = TrayScanTests.Folder();
        int port = FreePort();
        // Here anonymous logins are turned off explicitly.
        var r = Start(new { SaveFolder = folder, FtpPort = port, FtpUser = "scanner", FtpPassword = "24681357", FtpAllowAnonymous = false });
        try
        {
            foreach (var who in new[] { new[] { "scanner", "wrong" }, new[] { "anonymous", "x" } })
            {
                // A refused login surfaces as a WebException whose response carries NotLoggedIn
                // (530).
                var e = Assert.Throws<WebException>(() => Upload(port, "a.pdf", "x", who[0], who[1]));
                Assert.Equal(FtpStatusCode.NotLoggedIn, ((FtpWebResponse)e.Response).StatusCode);
            }
            // The folder may not exist at all; either way, nothing may have been saved.
            Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);
        }
        finally { r.Stop(); File.Delete(TrayScanTests.ConfigPath); }
    }

    [Fact]
    public void TakenPortLeavesFtpOffAndSaysWhy()
    {
        // The listener holds the port for the whole test, so the receiver's own bind on that port
        // fails.
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        int port = ((IPEndPoint)taken.LocalEndpoint).Port;
        var r = Start(new { SaveFolder = TrayScanTests.Folder(), FtpPort = port });
        try
        {
            string title = null, text = null;
            // Notify is assigned after Start, so the test relies on the notice being raised later
            // and waits for it.
            r.Notify = (a, b) => { title = a; text = b; };
            Assert.False(r.FtpRunning);
            Assert.Contains("FTP 수신 (WSD 안 되는 기종용): 꺼짐(포트 사용 중)", r.StatusText());
            TrayScanTests.WaitFor(() => title != null);
            Assert.Equal("FTP 스캔 수신 꺼짐", title);
            Assert.Contains("FTP 포트(" + port + ")", text);
        }
        finally { r.Stop(); taken.Stop(); File.Delete(TrayScanTests.ConfigPath); }
    }
}
