/*
 * Tells the heartbeat center that this PC's tray is alive and what it sees. Start sets a timer
 * that posts a beat (PC name, target printers, last scan time, FTP state, monitoring service
 * state) every few minutes to the center AskSiteTintec asks, with the same headers. Once a day
 * the timer also checks for a tray update (an update started signals the tray's exit event so the
 * batch can swap the exe), reads the printers' page counters over SNMP, keeps them through
 * NozzleCare.Record, reports them, and offers the monthly nozzle-care test print. Targets,
 * Counters and Report are also used by the page-count window. Every network failure is swallowed:
 * the tray must keep receiving scans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// 하트비트 — 이 PC 의 트레이가 살아 있음을 센터에 알리고, 하루 한 번 프린터 장수를 모아 보냅니다.
static class Heartbeat
{
    const string Center = "https://heartbeat.example:5443";
    /// <summary>
    /// Printer MIB prtMarkerLifeCount of the first marker: the total pages the engine printed.
    /// </summary>
    const string LifeCount = "1.3.6.1.2.1.43.10.2.1.4.1.1";
    /// <summary>
    /// IF-MIB ifPhysAddress column; walked until the first six-byte, non-zero address.
    /// </summary>
    const string PhysAddress = "1.3.6.1.2.1.2.2.1.6";
    /// <summary>
    /// Mono and colour impression counters under the PWG enterprise arc (chosen without a MIB at
    /// hand to check them); only devices that split their counts answer them, and a device that
    /// knows neither answers the pair with an error.
    /// </summary>
    const string MonoCount = "1.3.6.1.4.1.2699.1.4.1.4.2.1.2.1.1";
    const string ColorCount = "1.3.6.1.4.1.2699.1.4.1.4.2.1.4.1.1";
    /// <summary>
    /// First beat 10 seconds after start, then one every 5 minutes.
    /// </summary>
    const int FirstBeat = 10000, BeatEvery = 5 * 60 * 1000;

    static Receiver current;
    static Timer timer;
    /// <summary>
    /// Day ("yyyy-MM-dd") of the last daily pass; empty until the first one runs.
    /// </summary>
    static string dailyDone = "";
    /// <summary>
    /// Set with Interlocked so a slow beat or an open nozzle-care prompt never starts a second
    /// copy of itself.
    /// </summary>
    static int beating, daily;

    public static void Start(Receiver receiver)
    {
        current = receiver;
        timer = new Timer(delegate { Tick(); }, null, FirstBeat, BeatEvery);
    }

    static void Tick()
    {
        if (Interlocked.Exchange(ref beating, 1) == 0)
        {
            try { Beat(); }
            catch (Exception e) { Receiver.Log("하트비트 실패: " + e.Message); }
            finally { Interlocked.Exchange(ref beating, 0); }
        }
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (dailyDone == today || Interlocked.Exchange(ref daily, 1) != 0) return;
        try
        {
            dailyDone = today;
            // 업데이트를 시작했으면 트레이를 닫아 배치가 exe 를 바꿀 수 있게 합니다.
            if (AutoUpdate.Tray())
            {
                Receiver.Log("새 버전으로 업데이트합니다");
                using (EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.AutoReset, ScanTray.ExitEvent)) exit.Set();
                return;
            }
            List<Dictionary<string, object>> c = Counters();
            NozzleCare.Record(c);
            if (c.Any(x => x.ContainsKey("pages"))) Report(c);
            // 한 달에 한 번 — 사용량이 적은 잉크젯 컬러 프린터에 막힘 예방 인쇄를 권합니다.
            if (NozzleCare.NeedMonthlyCheck())
            {
                NozzleCare.Run(current, false);
                NozzleCare.MarkChecked();
            }
        }
        catch (Exception e) { Receiver.Log("하루 점검 실패: " + e.Message); }
        finally { Interlocked.Exchange(ref daily, 0); }
    }

    /// <summary>
    /// One beat: who this PC is, which printers it serves, when it last received a scan, whether
    /// its FTP receiver runs and whether the monitoring service is installed and running.
    /// </summary>
    static void Beat()
    {
        Receiver r = current;
        bool tintecRunning;
        Process[] running = Process.GetProcessesByName("TnboxMpsMonitoringApp");
        foreach (Process p in running) p.Dispose();
        tintecRunning = running.Length > 0;
        Post("/api/heartbeat/beat", new Dictionary<string, object> {
            { "pc", Environment.MachineName },
            { "user", Environment.UserName },
            { "version", "v2.12" },
            { "name", r == null ? "" : r.Config.DisplayName ?? "" },
            { "ips", Receiver.LocalIps() },
            { "printers", Targets() },
            { "lastScan", Receiver.LastScanAt == DateTime.MinValue ? "" : Receiver.LastScanAt.ToString("yyyy-MM-dd HH:mm:ss") },
            { "ftp", r == null || !r.Config.FtpEnabled ? "사용 안 함" : r.FtpRunning ? "동작 중" : "꺼짐" },
            { "tintec", new Dictionary<string, object> { { "installed", Setup.LocalTintecInstalled() }, { "running", tintecRunning } } } });
    }

    /// <summary>
    /// Scan printers first, then count-only printers, each address once. Without a started tray
    /// the settings file is read.
    /// </summary>
    public static List<string> Targets()
    {
        ReceiverConfig cfg = current != null ? current.Config : Receiver.LoadConfig(new string[0]);
        List<string> all = new List<string>();
        foreach (string ip in cfg.Printers.Concat(cfg.CountPrinters ?? new List<string>()))
            if (!string.IsNullOrEmpty(ip) && !all.Contains(ip)) all.Add(ip);
        return all;
    }

    /// <summary>
    /// One entry per answering target with ip, model, mac and pages, plus mono and color when the
    /// device splits its count. A target that answers nothing gets no entry, which the page-count
    /// window shows as "응답 없음".
    /// </summary>
    public static List<Dictionary<string, object>> Counters()
    {
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        foreach (string ip in Targets())
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["ip"] = ip;
            var life = SnmpModel.Get(ip, false, LifeCount);
            if (life == null) continue;   // 응답 없음
            if (life.Count == 1 && life[0].Value is long) row["pages"] = life[0].Value;
            string model = SnmpModel.ReadModel(ip);
            if (model != null) row["model"] = model;
            // 인터페이스 표에서 첫 번째 실제 MAC 주소
            string oid = PhysAddress;
            for (int i = 0; i < 8; i++)
            {
                var next = SnmpModel.Get(ip, true, oid);
                if (next == null || next.Count != 1 || !next[0].Key.StartsWith(PhysAddress + ".", StringComparison.Ordinal)) break;
                oid = next[0].Key;
                byte[] mac = next[0].Value as byte[];
                if (mac != null && mac.Length == 6 && mac.Any(b => b != 0))
                {
                    row["mac"] = string.Join(":", mac.Select(b => b.ToString("X2")));
                    break;
                }
            }
            var split = SnmpModel.Get(ip, false, MonoCount, ColorCount);
            if (split != null && split.Count == 2 && split[0].Value is long && split[1].Value is long)
            {
                row["mono"] = split[0].Value;
                row["color"] = split[1].Value;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Sends the readings to the heartbeat center; a failure is logged and otherwise ignored.
    /// </summary>
    public static void Report(List<Dictionary<string, object>> counters)
    {
        try
        {
            Post("/api/heartbeat/counters", new Dictionary<string, object> {
                { "pc", Environment.MachineName }, { "counters", counters } });
        }
        catch (Exception e) { Receiver.Log("장수 보고 실패: " + e.Message); }
    }

    /// <summary>
    /// POSTs JSON with the headers AskSiteTintec uses; a status other than 2xx throws.
    /// </summary>
    static void Post(string route, Dictionary<string, object> data)
    {
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Center + route);
        request.Method = "POST"; request.Timeout = 8000; request.ReadWriteTimeout = 8000;
        request.ContentType = "application/json"; request.Headers["X-SDS-Beat"] = "YOUR_BEAT_KEY";
        request.UserAgent = "TeldaTia-Setup/v2.12";
        request.ContentLength = body.Length;
        using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { }
    }
}
