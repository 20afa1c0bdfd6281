/*
 * Tests the tray's page counting, the heartbeat, the site check and the nozzle-care offer. Many
 * private static members of Heartbeat, NozzleCare, SnmpModel and Setup are reached by reflection.
 * Tray puts a Receiver into Heartbeat's current field, and Pages raises a device's counters
 * through the control endpoint. WriteState and State write and read nozzle-care.json directly, so
 * each test sets up the days, months, models and addresses it needs. Every test that reads the
 * state file first writes or deletes it, and no test restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Page counts, heartbeat and nozzle-care test print of the tray (issue 8), against the SNMP printer
// stand-in (127.0.0.2 HP colour laser, 127.0.0.4 EPSON inkjet) and the heartbeat center stand-in.
public class CountTests
{
    /// <summary>
    /// Heartbeat, NozzleCare and Setup members reached here are private statics, so this one flag
    /// set serves every reflection lookup except the message box field.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia", "nozzle-care.json");

    /// <summary>The receiver Heartbeat.Start would keep, with these targets.</summary>
    static void Tray(string[] printers, string[] countOnly)
    {
        var cfg = new ReceiverConfig { DisplayName = "장수 시험", SaveFolder = Path.GetTempPath(), FtpEnabled = false };
        cfg.Printers.AddRange(printers);
        cfg.CountPrinters.AddRange(countOnly);
        // Overwriting the private static field makes Targets and Counters read this receiver's
        // Printers and CountPrinters, and the field keeps that value for later tests.
        typeof(Heartbeat).GetField("current", Private).SetValue(null, new Receiver(cfg));
    }

    static void Pages(string ip, int mono, int color)
    {
        // For example, mono 3 and colour 2 add 5 to the pages total that the next Counters call
        // reads.
        using (var web = new WebClient())
            web.UploadString("http://127.0.0.1:5398/pages?ip=" + ip + "&mono=" + mono + "&color=" + color, "");
    }

    static Dictionary<string, object> State() =>
        new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile));

    static void WriteState(object state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        File.WriteAllText(StateFile, new JavaScriptSerializer().Serialize(state));
    }

    [Fact]
    public void PageCountRowsComeFromSnmpThroughRecordAndMonthBases()
    {
        // With the state deleted, the first Record below becomes the month's first reading and
        // there is no record for last month.
        File.Delete(StateFile);
        Tray(new[] { "127.0.0.2" }, new[] { "127.0.0.4", "127.0.0.9" });
        // Scan printers come first, then the count-only ones, including the address where nothing
        // answers.
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.4", "127.0.0.9" }, Heartbeat.Targets());
        var first = Heartbeat.Counters();
        NozzleCare.Record(first);
        Pages("127.0.0.2", 3, 2);
        var now = Heartbeat.Counters();
        NozzleCare.Record(now);

        Assert.Equal(new[] { "127.0.0.2", "127.0.0.4" }, now.Select(x => (string)x["ip"]));   // .9 is silent: "응답 없음"
        var hp = now[0];
        Assert.Equal("HP Color LaserJet MFP M480f", hp["model"]);
        Assert.Equal("02:00:00:00:00:02", hp["mac"]);   // interface 2: the walk passes the empty loopback row
        Assert.Equal((long)hp["mono"] + (long)hp["color"], (long)hp["pages"]);
        long[] cur, prev;
        NozzleCare.MonthBases("02:00:00:00:00:02", out cur, out prev);
        // cur holds the pages, mono and colour of the month's first reading, plus the day it was
        // taken. After Pages(3, 2), that gives a month total of 5 pages, 3 of them mono.
        Assert.Equal(new[] { (long)first[0]["pages"], (long)first[0]["mono"], (long)first[0]["color"], DateTime.Now.Day }, cur);
        Assert.Equal(5, (long)hp["pages"] - cur[0]);   // the window's "이번 달 합계"
        Assert.Equal(3, (long)hp["mono"] - cur[1]);
        Assert.Null(prev);
        Assert.Equal("EPSON L6290 Series", now[1]["model"]);
    }

    [Fact]
    public void BeatReachesTheCenterAndTheSiteAnswerIsBuiltFromIt()
    {
        Tray(new[] { "127.0.0.2" }, new string[0]);
        // Beat is private, so it is invoked by reflection; it reports this PC to the center before
        // the site answer is read back.
        typeof(Heartbeat).GetMethod("Beat", Private).Invoke(null, null);
        Heartbeat.Report(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ip", "127.0.0.2" }, { "mac", "m" }, { "pages", 7L } } });
        // The installer's own question, as CheckSiteMonitoring asks it.
        var list = (System.Collections.IList)typeof(Setup).GetMethod("AskSiteTintec", Private).Invoke(null, new object[] { "", "" });
        // Single also fails the test when this PC appears more than once or not at all. The
        // entry's flags are public fields reached by reflection.
        var me = list.Cast<object>().Single(p => (string)p.GetType().GetField("Pc").GetValue(p) == Environment.MachineName);
        Func<string, bool> flag = name => (bool)me.GetType().GetField(name).GetValue(me);
        Assert.True(flag("Online") && flag("SameSite") && flag("SameNet"));
        Assert.False(flag("Running") || flag("Installed") || flag("Error"));   // no monitoring service here
    }

    /// <summary>
    /// Runs NozzleCare.Run on its own thread and answers its question with No; returns the
    /// question's text, or null when Run asked nothing.
    /// </summary>
    static string RunAndDecline(bool manual)
    {
        var done = new ManualResetEvent(false);
        // Run asks a modal question, so it runs on its own background thread while this thread
        // watches for the box; IsBackground keeps a stuck Run from holding the process open.
        new Thread(() => { NozzleCare.Run(null, manual); done.Set(); }) { IsBackground = true }.Start();
        var until = DateTime.Now.AddSeconds(20);
        // This polls every 100 ms. The test fails if no box appears within 20 seconds, and the
        // loop ends with null if Run finishes without asking.
        while (!done.WaitOne(100))
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.Contains("잉크 막힘 예방"));
            if (box == null) { Assert.True(DateTime.Now < until, "Run hangs"); continue; }
            // The question's text is read by reflection from the box's private msgbox_text field.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // The answer is set on the box's own thread through Invoke. Closing with No lets Run
            // return, and it must do so within 10 seconds.
            box.Invoke((Action)(() => { box.DialogResult = DialogResult.No; box.Close(); }));
            Assert.True(done.WaitOne(10000));
            return text;
        }
        return null;
    }

    [Fact]
    public void RunOffersOnlyLightlyUsedInkjetColourPrinters()
    {
        string Day(int back) => DateTime.Today.AddDays(-back).ToString("yyyy-MM-dd");
        // AskedMonth and CheckedMonth are empty, so the automatic run has not yet asked this
        // month.
        WriteState(new
        {
            Days = new Dictionary<string, object> {
                { "A", new Dictionary<string, long> { { Day(30), 1000 }, { Day(0), 1080 } } },   // inkjet, 80 pages: low
                { "B", new Dictionary<string, long> { { Day(30), 1000 }, { Day(0), 1150 } } },   // inkjet, 150 pages: busy
                { "C", new Dictionary<string, long> { { Day(30), 1000 }, { Day(0), 1001 } } },   // colour laser
                { "D", new Dictionary<string, long> { { Day(0), 5 } } } },                     // inkjet, no history yet
            Models = new Dictionary<string, string> { { "A", "EPSON L6290 Series" }, { "B", "HP OfficeJet Pro 9010" }, { "C", "HP Color LaserJet MFP M480f" }, { "D", "Canon PIXMA G3910" } },
            Ips = new Dictionary<string, string> { { "A", "127.0.0.4" }, { "B", "127.0.0.6" }, { "C", "127.0.0.2" }, { "D", "127.0.0.7" } },
            AskedMonth = "", CheckedMonth = "",
        });
        string auto = RunAndDecline(false);
        Assert.Contains("· EPSON L6290 Series (127.0.0.4) — 지난 한 달 80장", auto);
        Assert.DoesNotContain("127.0.0.6", auto);
        Assert.DoesNotContain("127.0.0.2", auto);
        Assert.DoesNotContain("127.0.0.7", auto);
        // The automatic run records the month it asked in as yyyy-MM, and declining does not clear
        // it.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM"), State()["AskedMonth"]);
        Assert.Null(RunAndDecline(false));                    // asked once this month

        // In manual mode B is offered despite its 150 pages. D, which has no history, is listed
        // without a page figure, so its line ends right after the address.
        string manual = RunAndDecline(true);                  // manual: usage does not matter, lasers still out
        Assert.Contains("(127.0.0.6) — 지난 한 달 150장", manual);
        Assert.Contains("· Canon PIXMA G3910 (127.0.0.7)\r\n", manual);
        Assert.DoesNotContain("127.0.0.2", manual);
    }

    [Fact]
    public void PrintingOnAPrinterWithoutAQueueIsSkipped()
    {
        // Mono has no WMI: QueueFor finds no queue, so the printer counts as not installed here.
        Assert.Null(typeof(NozzleCare).GetMethod("QueueFor", Private).Invoke(null, new object[] { "127.0.0.4" }));
    }

    [Fact]
    public void RecordKeeps70Days14MonthsAndTheMonthsFirstReading()
    {
        // This creates 75 past days with falling totals, e.g. 999 yesterday and 925 seventy-five
        // days back. With today's reading added, Record must keep 70: today and the 69 days before
        // it.
        var days = Enumerable.Range(1, 75).ToDictionary(i => DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd"), i => (long)(1000 - i));
        // This creates 14 past months whose first readings are {10·i, -1, -1, 1}. This month's
        // reading makes 15, so Record must drop the oldest.
        var months = Enumerable.Range(1, 14).ToDictionary(i => DateTime.Today.AddMonths(-i).ToString("yyyy-MM"), i => new long[] { 10 * i, -1, -1, 1 });
        WriteState(new { Days = new Dictionary<string, object> { { "M", days } }, Months = new Dictionary<string, object> { { "M", months } } });
        // The first reading carries mono and colour and becomes this month's base. The second has
        // pages only and replaces today's day total but not the base. In the third, one row has no
        // mac and one has no pages, and both are ignored.
        NozzleCare.Record(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "mac", "M" }, { "pages", 2000L }, { "mono", 1500L }, { "color", 500L } } });
        NozzleCare.Record(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "mac", "M" }, { "pages", 2100L } } });
        NozzleCare.Record(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "pages", 1L } }, new Dictionary<string, object> { { "mac", "N" } } });

        var st = State();
        var kept = (Dictionary<string, object>)((Dictionary<string, object>)st["Days"])["M"];
        Assert.Equal(70, kept.Count);
        Assert.Equal(2100, Convert.ToInt64(kept[DateTime.Today.ToString("yyyy-MM-dd")]));   // the day's last total
        Assert.False(kept.ContainsKey(DateTime.Today.AddDays(-70).ToString("yyyy-MM-dd")));
        var mons = (Dictionary<string, object>)((Dictionary<string, object>)st["Months"])["M"];
        Assert.Equal(14, mons.Count);
        Assert.False(mons.ContainsKey(DateTime.Today.AddMonths(-14).ToString("yyyy-MM")));
        long[] cur, prev;
        NozzleCare.MonthBases("M", out cur, out prev);
        Assert.Equal(new long[] { 2000, 1500, 500, DateTime.Now.Day }, cur);   // the later 2100 does not move it
        Assert.Single((Dictionary<string, object>)st["Days"]);   // entries without mac or pages are skipped
    }

    [Fact]
    public void MonthBasesTakesLastMonthAcrossTheYearEnd()
    {
        // Keys made from the clock as MonthBases reads them (in a January, last month is the
        // December before); the same month a year earlier is a decoy that must not be taken.
        string thisMonth = DateTime.Now.ToString("yyyy-MM"), lastMonth = DateTime.Now.AddMonths(-1).ToString("yyyy-MM");
        string decoy = DateTime.Now.AddMonths(-13).ToString("yyyy-MM");
        // Month arrays hold pages, mono, colour and the day of the month, e.g. this month's base
        // of 500 was taken on day 2.
        var mons = new Dictionary<string, long[]> { { thisMonth, new long[] { 500, 300, 200, 2 } }, { lastMonth, new long[] { 400, 250, 150, 1 } }, { decoy, new long[] { 1, 1, 0, 1 } } };
        WriteState(new { Months = new Dictionary<string, object> { { "M", mons } } });
        long[] cur, prev;
        NozzleCare.MonthBases("M", out cur, out prev);
        Assert.Equal(new long[] { 500, 300, 200, 2 }, cur);
        Assert.Equal(new long[] { 400, 250, 150, 1 }, prev);
        // An unknown mac gives a null cur.
        NozzleCare.MonthBases("unknown", out cur, out prev);
        Assert.Null(cur);
    }

    [Theory]
    [InlineData("HP Color LaserJet MFP M480f", false)]
    [InlineData("Canon iR-ADV C3530", false)]
    [InlineData("Canon iR 2425", false)]
    [InlineData("EPSON WF-C5790 Mono", false)]
    [InlineData("EPSON L6290 Series", true)]
    [InlineData("HP Smart Tank 580", true)]
    [InlineData("Canon G3910", true)]
    [InlineData("Samsung SL-X4300LX", false)]
    public void IsInkjetColorLeavesLasersOut(string model, bool inkjet)
    {
        Assert.Equal(inkjet, NozzleCare.IsInkjetColor(model));
    }

    /// <summary>
    /// The length is cast to a single byte, so only values shorter than 256 bytes are framed
    /// correctly; every reply built here is well within that.
    /// </summary>
    static byte[] Tlv(byte tag, params byte[][] parts)
    {
        byte[] value = parts.SelectMany(p => p).ToArray();
        return new[] { tag, (byte)value.Length }.Concat(value).ToArray();
    }

    [Fact]
    public void SnmpReplyWithAnotherRequestIdOrCutShortIsRefused()
    {
        // A small agent on a free loopback address: its answer carries the model "Stray 1" under
        // hrDeviceDescr.1, with the request's id (bytes 17..20 of the request) or id 1 less, or
        // without its last byte.
        bool echo = true, cut = false;
        // The agent binds its own loopback address on port 161, so the reads below reach it and no
        // other device.
        using (var agent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.61"), 161)))
        {
            // The loop runs until the end of the using block disposes the UdpClient, which makes
            // Receive throw; the empty catch then ends the thread quietly.
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        IPEndPoint from = null;
                        byte[] q = agent.Receive(ref from);
                        byte[] id = q.Skip(17).Take(4).ToArray();
                        // With echo off, the copied id's last byte is lowered by one (a 0 wraps to
                        // 255), so the reply's id differs from the one sent.
                        if (!echo) id[3]--;
                        byte[] oid = { 0x2B, 6, 1, 2, 1, 25, 3, 2, 1, 3, 1 };
                        byte[] reply = Tlv(0x30, Tlv(0x02, new byte[] { 0 }), Tlv(0x04, System.Text.Encoding.ASCII.GetBytes("public")),
                            Tlv(0xA2, Tlv(0x02, id), Tlv(0x02, new byte[] { 0 }), Tlv(0x02, new byte[] { 0 }),
                                Tlv(0x30, Tlv(0x30, Tlv(0x06, oid), Tlv(0x04, System.Text.Encoding.ASCII.GetBytes("Stray 1"))))));
                        // With cut set, the reply goes out one byte short, so its outer length
                        // promises more bytes than arrive.
                        agent.Send(reply, reply.Length - (cut ? 1 : 0), from);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            // The intact reply is read as the model, and each broken reply below must make both
            // ReadModel and Get return null.
            Assert.Equal("Stray 1", SnmpModel.ReadModel("127.0.0.61"));
            echo = false;
            Assert.Null(SnmpModel.ReadModel("127.0.0.61"));
            Assert.Null(SnmpModel.Get("127.0.0.61", true, "1.3.6.1.2.1.25.3.2.1.3"));
            echo = true; cut = true;
            Assert.Null(SnmpModel.ReadModel("127.0.0.61"));
            Assert.Null(SnmpModel.Get("127.0.0.61", true, "1.3.6.1.2.1.25.3.2.1.3"));
        }
    }
}
