/*
 * Tests WSD scan receive in Receiver and ScanTray against stub printers that are controlled over a
 * local HTTP port. Private Receiver helpers are also called by reflection: ticket building, image
 * retrieval from multipart replies, HTTP reading, duration parsing and config loading, along with
 * PdfWriter's page sizing. The integration tests write scan-receiver.json, start a receiver, poll
 * with WaitFor, and in finally stop the receiver and delete the config. Serve fakes a device
 * endpoint that answers with canned raw HTTP replies in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The tray's WSD scan receive against the stand-in printers of stubs/printer (wsd.py): 127.0.0.5 and
// 127.0.0.2 are HP scanners, 127.0.0.3 has no scan service. Each test uses its own display name,
// because the stand-in keeps its subscribers for the whole run.
public class TrayScanTests
{
    /// <summary>
    /// The config sits beside the test binaries, where LoadConfig reads it. The FTP tests share it,
    /// so runs must not overlap.
    /// </summary>
    internal static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.json");

    /// <summary>
    /// The anonymous object's property names must match ReceiverConfig, because LoadConfig reads
    /// the file back into that type.
    /// </summary>
    internal static string WriteConfig(object cfg)
    {
        File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(cfg), Encoding.UTF8);
        return ConfigPath;
    }

    /// <summary>
    /// Only builds a unique path; the folder itself is not created here.
    /// </summary>
    internal static string Folder() { return Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N")); }

    /// <summary>
    /// Polls every 200 ms and fails once the given number of seconds has passed.
    /// </summary>
    internal static void WaitFor(Func<bool> ok, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!ok()) { Assert.True(DateTime.Now < until, "timed out"); Thread.Sleep(200); }
    }

    /// <summary>A control command of the printer stand-in (the scan button, the subscriber list).</summary>
    static string Control(string command, string ip, string query = "")
    {
        // Posts an empty body to the stub's control port. query is appended verbatim, so a
        // non-empty one must begin with &.
        using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            return wc.UploadString("http://127.0.0.1:5398/" + command + "?ip=" + ip + query, "");
    }

    /// <summary>
    /// A text match on the stub's JSON listing; it relies on exactly one space after the colon.
    /// </summary>
    static bool Subscribed(string ip, string name) { return Control("wsd", ip).Contains("\"name\": \"" + name + "\""); }

    static Receiver StartReceiver(string name, string folder, params string[] printers)
    {
        WriteConfig(new { DisplayName = name, SaveFolder = folder, Printers = printers, FtpEnabled = false });
        var r = new Receiver(Receiver.LoadConfig(new string[0]));   // as ScanTray.Run starts it
        r.Start();
        return r;
    }

    /// <summary>
    /// Calls a private static Receiver method. Out parameters are written back into args, which the
    /// RetrieveImage and HttpRead tests read, and exceptions arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    static object Call(string method, params object[] args)
    {
        return typeof(Receiver).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    [Fact]
    public void AdfScanBecomesOnePdfWithAllPages()
    {
        // A unique display name keeps this test apart from subscriptions left over from earlier
        // runs.
        string folder = Folder(), name = "T-ADF-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var r = StartReceiver(name, folder, "127.0.0.5");
        try
        {
            string saved = null;
            r.Saved = p => saved = p;
            // The device may post as soon as it has the subscription: wait until the receiver holds it too.
            WaitFor(() => Subscribed("127.0.0.5", name) && r.StatusText().Contains("127.0.0.5 : 등록됨"));
            // Presses the stub's scan button for a three-page ADF scan addressed to this name; 202
            // means the stub accepted the request.
            Assert.Contains("\"status\": 202", Control("scan", "127.0.0.5", "&source=ADF&pages=3&to=" + name));
            WaitFor(() => saved != null, 60);
            Assert.Matches(@"^스캔_\d{8}_\d{6}(_\d+)?\.pdf$", Path.GetFileName(saved));
            string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(saved));
            Assert.StartsWith("%PDF-", pdf);
            // Each scanned sheet must give one page object and one JPEG stream.
            Assert.Equal(3, Regex.Matches(pdf, @"/Type /Page\b").Count);
            Assert.Equal(3, Regex.Matches(pdf, "/DCTDecode").Count);
            // Page points are pixels × 72 / dpi, so 595.2 × 841.68 corresponds to 2480 × 3507
            // pixels at 300 dpi.
            Assert.Contains("/MediaBox [0 0 595.2 841.68]", pdf);   // HP: A4 asked for, 300 dpi
        }
        finally { r.Stop(); File.Delete(ConfigPath); }
    }

    [Fact]
    public void StatusListsRegisteredAndUnregisteredPrinters()
    {
        var r = StartReceiver("T-STATUS", Folder(), "127.0.0.5", "127.0.0.3");
        try
        {
            // The two printers finish at different times, so each status line is awaited on its
            // own.
            WaitFor(() => r.StatusText().Contains("127.0.0.3 : 미등록"));
            WaitFor(() => r.StatusText().Contains("127.0.0.5 : 등록됨"));
            string s = r.StatusText();
            Assert.Matches(@"127\.0\.0\.5 : 등록됨 \(HP Color LaserJet MFP M480f, \d\d:\d\d까지\)", s);
            // No scan service: marked so and retried hourly instead of every 5 minutes.
            Assert.Matches(@"127\.0\.0\.3 : 미등록 - 스캔 기능 없음 \[\d\d:\d\d 시도, 1시간마다 다시 시도\]", s);
        }
        finally { r.Stop(); File.Delete(ConfigPath); }
    }

    [Fact]
    public void RenameSavesAndSubscribesUnderTheNewName()
    {
        // The new name reuses the old name's random suffix.
        string old = "T-OLD-" + Guid.NewGuid().ToString("N").Substring(0, 8), fresh = "T-NEW-" + old.Substring(6);
        var r = StartReceiver(old, Folder(), "127.0.0.5");
        try
        {
            WaitFor(() => Subscribed("127.0.0.5", old));
            // SetDisplayName must both resubscribe under the new name and save it to the config
            // file.
            r.SetDisplayName(fresh);
            WaitFor(() => Subscribed("127.0.0.5", fresh) && !Subscribed("127.0.0.5", old));
            Assert.Equal(fresh, Receiver.LoadConfig(new string[0]).DisplayName);
        }
        finally { r.Stop(); File.Delete(ConfigPath); }
    }

    [Fact]
    public void TrayReloadsOnItsEventAndEndsOnExit()
    {
        // Mono's Windows Forms posts every SynchronizationContext message to the thread that first
        // made one in the AppDomain (here, whichever test showed a form first), so the tray runs in
        // a fresh AppDomain where its own thread is that first one, as in the program.
        var domain = AppDomain.CreateDomain("tray", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        // The instance lives in the new domain and the call goes through a proxy. Returning a
        // string carries any failure text back across the domain boundary, and "" means the test
        // passed.
        var run = (TrayRun)domain.CreateInstanceAndUnwrap(typeof(TrayRun).Assembly.FullName, typeof(TrayRun).FullName);
        Assert.Equal("", run.ReloadThenExit());
    }

    public class TrayRun : MarshalByRefObject
    {
        public string ReloadThenExit()
        {
            string name = "T-EV-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            WriteConfig(new { DisplayName = name, SaveFolder = Folder(), Printers = new[] { "127.0.0.5", "127.0.0.2" }, FtpEnabled = false });
            // The tray runs on its own STA thread, as it does in the program.
            var tray = new Thread(ScanTray.Run);
            tray.SetApartmentState(ApartmentState.STA);
            tray.Start();
            try
            {
                EventWaitHandle reload = null, exit = null;
                // The named events exist only once the tray has created them; opening them gives
                // handles the test can signal.
                WaitFor(() => EventWaitHandle.TryOpenExisting(ScanTray.ReloadEvent, out reload) && EventWaitHandle.TryOpenExisting(ScanTray.ExitEvent, out exit));
                WaitFor(() => Subscribed("127.0.0.5", name) && Subscribed("127.0.0.2", name));
                Assert.True(ScanTray.IsRunning());
                // 127.0.0.5 is taken out of the file: the Reload event unsubscribes it, 127.0.0.2 stays.
                WriteConfig(new { DisplayName = name, SaveFolder = Folder(), Printers = new[] { "127.0.0.2" }, FtpEnabled = false });
                // Extracts the notify address of this name's subscription on the second printer;
                // it changes when the tray subscribes again.
                Func<string> notify2 = () => Regex.Match(Control("wsd", "127.0.0.2"), "\"name\": \"" + name + "\", \"notify\": \"([^\"]+)").Groups[1].Value;
                string before = notify2();
                reload.Set();
                WaitFor(() => !Subscribed("127.0.0.5", name));
                WaitFor(() => notify2() != before && notify2() != "");   // 127.0.0.2 subscribed again,
                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.log"), now = notify2();
                WaitFor(() => File.ReadAllText(log).Contains("알림주소=" + now));   // and the tray holds it
                // A file broken by a manual edit is neither applied nor overwritten by the next Reload.
                string broken = "{\"DisplayName\": \"" + name + "\" \"Printers\": []}";
                // Recording the log length means only lines written after this point are searched.
                int logged = File.ReadAllText(log).Length;
                File.WriteAllText(ConfigPath, broken);
                reload.Set();
                // Waits for the reload-failure line that follows the broken file.
                WaitFor(() => File.ReadAllText(log).Substring(logged).Contains("설정 다시 읽기 실패"));
                Assert.Equal(broken, File.ReadAllText(ConfigPath));
                // The failed reload must keep the existing subscription.
                Assert.True(Subscribed("127.0.0.2", name));
                exit.Set();
                Assert.True(tray.Join(30000), "tray still running after the Exit event");
                Assert.False(ScanTray.IsRunning(), "mutex still held");
                // Exit must also remove the tray's subscription from the device.
                Assert.False(Subscribed("127.0.0.2", name), "still subscribed: " + Control("wsd", "127.0.0.2"));
                return "";
            }
            catch (Exception e) { return e.ToString(); }
            finally
            {
                EventWaitHandle left;
                // On a failing path the tray may still be alive; signalling Exit keeps its thread
                // from outliving the test.
                if (tray.IsAlive && EventWaitHandle.TryOpenExisting(ScanTray.ExitEvent, out left)) { left.Set(); tray.Join(30000); }
                File.Delete(ConfigPath);
            }
        }
    }

    /// <summary>
    /// Device capabilities used by the ticket tests: 300 as the resolution width, platen maximum
    /// 8500 × 11690, ADF maximum 8000 × 14000, and a default ticket of jfif at 200 dpi.
    /// </summary>
    const string Elements =
        "<sca:ScannerConfiguration><sca:Platen><sca:PlatenResolutions><sca:Widths><sca:Width>300</sca:Width></sca:Widths></sca:PlatenResolutions>" +
        "<sca:PlatenMaximumSize><sca:Width>8500</sca:Width><sca:Height>11690</sca:Height></sca:PlatenMaximumSize></sca:Platen>" +
        "<sca:ADF><sca:ADFFront><sca:ADFMaximumSize><sca:Width>8000</sca:Width><sca:Height>14000</sca:Height></sca:ADFMaximumSize></sca:ADFFront></sca:ADF></sca:ScannerConfiguration>" +
        "<sca:DefaultScanTicket><sca:DocumentParameters><sca:Format>jfif</sca:Format><sca:InputSource>Platen</sca:InputSource>" +
        "<sca:Exposure><sca:AutoExposure>true</sca:AutoExposure></sca:Exposure><sca:MediaSides><sca:MediaFront><sca:ColorProcessing>RGB24</sca:ColorProcessing>" +
        "<sca:Resolution><sca:Width>200</sca:Width><sca:Height>200</sca:Height></sca:Resolution></sca:MediaFront></sca:MediaSides></sca:DocumentParameters></sca:DefaultScanTicket>";

    [Fact]
    public void BuildTicketSetsSourceCountResolutionAndHpA4()
    {
        // For this model, the format becomes exif, Platen asks for one image, the 200 dpi default
        // rises to the listed 300, and no InputSize is added.
        string platen = (string)Call("BuildTicket", Elements, "Platen", "Canon");
        Assert.Contains("<sca:Format>exif</sca:Format><sca:ImagesToTransfer>1</sca:ImagesToTransfer><sca:InputSource>Platen</sca:InputSource>", platen);
        Assert.Contains("<sca:Width>300</sca:Width><sca:Height>300</sca:Height>", platen);
        Assert.DoesNotContain("InputSize", platen);
        // HP: A4 (8268 x 11693) clamped to the ADF maximum, before Exposure, and a region in MediaFront.
        string adf = (string)Call("BuildTicket", Elements, "ADF", "HP Color LaserJet MFP M480f");
        // ADF asks for 0 images, that is, every page in the feeder.
        Assert.Contains("<sca:ImagesToTransfer>0</sca:ImagesToTransfer><sca:InputSource>ADF</sca:InputSource>", adf);
        // A4 width 8268 exceeds the ADF maximum 8000 and is cut to it; height 11693 is under 14000
        // and stays.
        Assert.Contains("<sca:InputMediaSize><sca:Width>8000</sca:Width><sca:Height>11693</sca:Height></sca:InputMediaSize></sca:InputSize><sca:Exposure>", adf);
        Assert.Contains("<sca:MediaFront><sca:ScanRegion><sca:ScanRegionXOffset>0</sca:ScanRegionXOffset><sca:ScanRegionYOffset>0</sca:ScanRegionYOffset><sca:ScanRegionWidth>8000</sca:ScanRegionWidth><sca:ScanRegionHeight>11693</sca:ScanRegionHeight></sca:ScanRegion>", adf);
        // No default ticket from the device: the minimal one, under the sca prefix.
        string none = (string)Call("BuildTicket", "", "ADF", null);
        // With no device elements and a null model, the ticket is built from scratch and declares
        // the sca namespace itself.
        Assert.StartsWith("<sca:DocumentParameters xmlns:sca=\"http://schemas.microsoft.com/windows/2006/08/wdp/scan\"><sca:Format>exif</sca:Format><sca:ImagesToTransfer>0</sca:ImagesToTransfer><sca:InputSource>ADF</sca:InputSource>", none);
    }

    /// <summary>Serves each raw HTTP reply once on a free port and returns its URL.</summary>
    static string Serve(params byte[][] replies)
    {
        // Listening starts before the URL is returned, so a client can connect at once.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        new Thread(() =>
        {
            foreach (var reply in replies)
                using (var c = l.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
                    // Each request must carry Content-Length, since its body is skipped by that
                    // count.
                    int len = int.Parse(Regex.Match(head.ToString(), @"Content-Length: (\d+)").Groups[1].Value);
                    for (int i = 0; i < len; i++) s.ReadByte();
                    // One reply is sent per connection, in order, so the four RetrieveImage calls
                    // below meet the four replies in turn.
                    s.Write(reply, 0, reply.Length);
                }
            l.Stop();
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/scan";
    }

    static byte[] Http(string status, string contentType, byte[] body)
    {
        // Connection: close together with Content-Length lets the client read exactly one body.
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        return head.Concat(body).ToArray();
    }

    static byte[] Parts(params string[] parts)
    {
        // ISO-8859-1 maps each char from 0 to 255 onto one byte, so the \xFF\xD8 chars of a string
        // become those bytes. Each part is framed as --B CRLF part CRLF and closed by --B--.
        return Encoding.GetEncoding("ISO-8859-1").GetBytes(string.Concat(parts.Select(p => "--B\r\n" + p + "\r\n")) + "--B--\r\n");
    }

    [Fact]
    public void RetrieveImageTellsImagesFromFaults()
    {
        const string Fault = "<s:Envelope><s:Body><s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>wscn:ClientErrorNoImagesAvailable</s:Value></s:Subcode></s:Code><s:Reason><s:Text>none left</s:Text></s:Reason></s:Fault></s:Body></s:Envelope>";
        string jpeg = "\xFF\xD8\xFF\xE0JFIF-page";
        string url = Serve(
            Http("400 Bad Request", "application/soap+xml", Encoding.UTF8.GetBytes(Fault)),
            Http("200 OK", "multipart/related; boundary=\"B\"", Parts("Content-Type: application/xop+xml\r\n\r\n" + Fault)),
            Http("200 OK", "multipart/related; boundary=B", Parts("Content-Type: application/xop+xml\r\n\r\n<ok/>", "Content-Type: application/binary\r\n\r\nJUNK" + jpeg)),
            Http("200 OK", "multipart/related; boundary=B", Parts("Content-Type: application/xop+xml\r\n\r\n<ok/>")));
        var results = new List<object[]>();
        for (int i = 0; i < 4; i++)
        {
            // The arguments are the URL and request body, then two out slots for the image bytes
            // and the error text.
            var args = new object[] { url, "<r/>", null, null };
            Call("RetrieveImage", args);
            results.Add(args);
        }
        Assert.Equal("wscn:ClientErrorNoImagesAvailable none left", results[0][3]);   // plain SOAP fault: last Value + Text
        Assert.Equal("wscn:ClientErrorNoImagesAvailable none left", results[1][3]);   // fault in the XML part
        // The JUNK prefix before the JPEG start marker is dropped.
        Assert.Equal(jpeg, Encoding.GetEncoding("ISO-8859-1").GetString((byte[])results[2][2]));   // bytes before FF D8 FF dropped
        Assert.Null(results[2][3]);
        Assert.Equal("이미지 없음", results[3][3]);
        Assert.Null(results[3][2]);
        // The closing delimiter ends the parts; the CRLF before a delimiter is not part of the body.
        var parts = ((IEnumerable<byte[]>)Call("Multipart", Encoding.ASCII.GetBytes("--B\r\nX\r\n--B--\r\n--B\r\nY\r\n"), "B")).ToList();
        Assert.Equal(new[] { "X" }, parts.Select(p => Encoding.ASCII.GetString(p)));
    }

    [Fact]
    public void PdfPagesTakeSizeAndColoursFromTheJpegHeaders()
    {
        // Headers only: JFIF at 100 dots/cm (254 dpi) then SOF0 1270 x 2540, one component; SOF2
        // without JFIF (300 dpi), three components.
        byte[] gray = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 2, 0, 100, 0, 100, 0, 0,
                        0xFF, 0xC0, 0, 11, 8, 0x09, 0xEC, 0x04, 0xF6, 1, 1, 0x11, 0, 0xFF, 0xD9 };
        byte[] rgb = { 0xFF, 0xD8, 0xFF, 0xC2, 0, 17, 8, 0x01, 0x2C, 0x02, 0x58, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0, 0xFF, 0xD9 };
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        PdfWriter.WriteJpegs(path, new List<byte[]> { gray, rgb });
        string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        // The first image gives 1270 × 72 / 254 = 360 and 2540 × 72 / 254 = 720 points.
        Assert.Contains("/MediaBox [0 0 360 720]", pdf);
        Assert.Contains("/Width 1270 /Height 2540 /ColorSpace /DeviceGray", pdf);
        // The second image gives 600 × 72 / 300 = 144 and 300 × 72 / 300 = 72 points.
        Assert.Contains("/MediaBox [0 0 144 72]", pdf);
        Assert.Contains("/Width 600 /Height 300 /ColorSpace /DeviceRGB", pdf);
        // startxref must hold the byte offset of the xref table; with ASCII, the char index equals
        // the byte offset.
        Assert.Matches(@"startxref\n" + pdf.IndexOf("xref\n0 ", StringComparison.Ordinal) + @"\n%%EOF", pdf);
        // Data without a JPEG header is refused rather than written as a page.
        Assert.Throws<InvalidDataException>(() => PdfWriter.WriteJpegs(path, new List<byte[]> { Encoding.ASCII.GetBytes("%PDF-no jpeg") }));
    }

    [Fact]
    public void HttpReadTakesChunkedBodiesBeforeContentLength()
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Chunked framing wins over Content-Length 3. Chunk 5 gives "hello", hex A gives the 10
        // chars " scanned!!", and 0 ends the body, for 15 chars in all; the ;ext=1 extension is
        // ignored.
        var s = new MemoryStream(Encoding.ASCII.GetBytes("POST /teldatia/x HTTP/1.1\r\nContent-Length: 3\r\nTransfer-Encoding: chunked\r\n\r\n5;ext=1\r\nhello\r\nA\r\n scanned!!\r\n0\r\n\r\n"));
        // The arguments are the stream, true for a request, an out slot for the request path, and
        // the header dictionary to fill.
        var args = new object[] { s, true, null, headers };
        byte[] body = (byte[])Call("HttpRead", args);
        Assert.Equal("hello scanned!!", Encoding.ASCII.GetString(body));
        Assert.Equal("/teldatia/x", args[2]);
        headers.Clear();
        // A response is read to exactly Content-Length, so 4 bytes give "abcd" and "ef" is left
        // unread.
        args = new object[] { new MemoryStream(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\nabcdef")), false, null, headers };
        Assert.Equal("abcd", Encoding.ASCII.GetString((byte[])Call("HttpRead", args)));
        Assert.Equal("", args[2]);
        // "zz" is not a hex chunk size, so the read throws.
        Assert.Throws<TargetInvocationException>(() => Call("HttpRead", new MemoryStream(Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\nzz\r\n")), true, null, headers));
    }

    [Fact]
    public void ParseDurationReadsDurationsAndTimes()
    {
        var fb = TimeSpan.FromMinutes(7);
        Assert.Equal(TimeSpan.FromHours(1), Call("ParseDuration", "PT1H", fb));
        Assert.Equal(TimeSpan.FromSeconds(3590), Call("ParseDuration", "PT3590S", fb));
        // A date-time yields the time left until that moment in UTC, and a past moment yields a
        // negative span; anything unparsable yields the fallback.
        var left = (TimeSpan)Call("ParseDuration", DateTime.UtcNow.AddMinutes(30).ToString("yyyy-MM-ddTHH:mm:ssZ"), fb);
        // The range allows for the seconds the format drops and the time spent between the two
        // calls.
        Assert.InRange(left.TotalMinutes, 29, 30.1);
        Assert.True(((TimeSpan)Call("ParseDuration", "2020-01-01T00:00:00Z", fb)) < TimeSpan.Zero);
        Assert.Equal(fb, Call("ParseDuration", "P-bad", fb));
        Assert.Equal(fb, Call("ParseDuration", "soon", fb));
        Assert.Equal(fb, Call("ParseDuration", null, fb));
    }

    [Fact]
    public void LoadConfigMigratesNameAndFolderAndKeepsTheFtpPassword()
    {
        try
        {
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "스캔");
            WriteConfig(new { DisplayName = "scan-7", SaveFolder = desktop, FtpPassword = "12345678" });
            // Printer addresses given as arguments replace the config's list, and a value that is
            // not an IP address is dropped.
            var c = Receiver.LoadConfig(new[] { "127.0.0.9", "not-an-ip" });
            // "scan-7" becomes "SCAN-007": upper case, with the number padded to three digits.
            Assert.Equal("SCAN-007", c.DisplayName);
            Assert.Equal(Receiver.DefaultSaveFolder, c.SaveFolder);
            Assert.Equal(new[] { "127.0.0.9" }, c.Printers);
            // The migrated values are written back to the file, and the FTP password survives that
            // rewrite.
            var saved = new JavaScriptSerializer().Deserialize<ReceiverConfig>(File.ReadAllText(ConfigPath));
            Assert.Equal("SCAN-007", saved.DisplayName);
            Assert.Equal("12345678", saved.FtpPassword);
            // Three digits and an old-style folder under another user's Desktop.
            WriteConfig(new { DisplayName = "SCAN-123", SaveFolder = @"D:\Users\kim\Desktop\스캔\" });
            c = Receiver.LoadConfig(new string[0]);
            Assert.Equal("SCAN-123", c.DisplayName);
            Assert.Equal(Receiver.DefaultSaveFolder, c.SaveFolder);
            // A missing password is made once (8 digits) and kept on the next load.
            Assert.Matches(@"^[1-9]\d{7}$", c.FtpPassword);
            Assert.Equal(c.FtpPassword, Receiver.LoadConfig(new string[0]).FtpPassword);
            // A file that does not parse gives the defaults and is left for a manual fix.
            string broken = "{\"Printers\": [\"127.0.0.9\"] \"FtpPassword\": \"12345678\"}";
            File.WriteAllText(ConfigPath, broken);
            // The missing comma makes the JSON invalid, so the defaults apply (no printers) and
            // the file is left as it was.
            Assert.Empty(Receiver.LoadConfig(new string[0]).Printers);
            Assert.Equal(broken, File.ReadAllText(ConfigPath));
        }
        finally { File.Delete(ConfigPath); }
    }
}
