/*
 * Receives network scans by subscribing this PC to each configured printer's scan service over
 * WS-Eventing, running a small HTTP listener for the device's notifications and, on a
 * ScanAvailableEvent, creating a scan job, pulling the JPEG pages and saving them as a PDF.
 * Subscriptions live in the subs dictionary, keyed by printer IP and guarded by gate. A one-minute
 * timer renews or retries them, while a WS-Discovery Hello listener and a network-address handler
 * trigger earlier re-registration. Start must run first, because it opens the listener that every
 * notification URL points at; Stop sets the stopping flag that all loops check. Alongside this it
 * can start an FTP receiver and add the PC to a copier address book through CanonRui, recording
 * each registration as a fingerprint in the config. All device calls go through Soap, which can
 * retry with a different WS-Addressing To value and remembers the one a device accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

// 스캔 수신 — 복합기(WSD 스캔)가 보낸 스캔을 받아 PDF로 저장.
// 흐름: PC -> 복합기(WS 스캔)          : 스캐너 서비스 찾기 -> 이벤트 구독
//       스캔 버튼 -> PC(HTTP 수신)      : ScanAvailableEvent(ScanIdentifier 전달)
//       PC -> 복합기(WS 스캔 제어)        : 작업 생성 -> 이미지 수신
internal sealed class Receiver
{
    /// <summary>
    /// XML namespace prefixes. NsEvt and NsScan are joined with a suffix such as "/Subscribe" or
    /// "/CreateScanJob" to form the SOAP Action header of each request.
    /// </summary>
    public const string NsSoap = "http://www.w3.org/2003/05/soap-envelope";
    public const string NsAddr = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    public const string NsEvt = "http://schemas.xmlsoap.org/ws/2004/08/eventing";
    public const string NsScan = "http://schemas.microsoft.com/windows/2006/08/wdp/scan";

    /// <summary>
    /// The log file sits next to the executable. Log appends to it and ignores write failures.
    /// </summary>
    static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.log");
    /// <summary>
    /// Set to the current time on every ScanAvailableEvent that HandleClient receives. It is public
    /// and static, so code outside this instance can read it.
    /// </summary>
    public static DateTime LastScanAt = DateTime.MinValue;             // 마지막 복합기 스캔 알림
    /// <summary>
    /// Static, so it is shared by every Receiver in the process. FindScannerService fills it when
    /// it rewrites a scanner URL to the printer's IP. Soap reads it when a device rejects the To
    /// header. All access locks on this dictionary.
    /// </summary>
    static readonly Dictionary<string, string> toAlias = new Dictionary<string, string>();    // 바꾼 스캐너 주소 → 기기가 알려 준 원래 주소
    /// <summary>
    /// Written only by SoapTo after an alternate To value succeeds, and read by Soap whenever the
    /// caller passes to == url. It is locked through toAlias, not through itself.
    /// </summary>
    static readonly Dictionary<string, string> toLearned = new Dictionary<string, string>();  // 기기 주소 → 받아 준 받는 주소(To)

    public readonly ReceiverConfig Config;
    /// <summary>
    /// The default no-op delegates let every path call Notify and Saved without a null check.
    /// </summary>
    public Action<string, string> Notify = (a, b) => { };               // (제목, 내용)
    public Action<string> Saved = p => { };                             // PDF 저장 완료 — 예약 출력용
    /// <summary>
    /// One entry per printer IP. A failed attempt also leaves an entry that holds LastError, so
    /// StatusText and RenewTick can tell "never tried" apart from "failed". Every read and write
    /// takes gate.
    /// </summary>
    readonly Dictionary<string, Subscription> subs = new Dictionary<string, Subscription>();
    readonly object gate = new object();
    TcpListener listener;
    Thread acceptThread;
    System.Threading.Timer renewTimer;
    /// <summary>
    /// Volatile because the accept thread, the Hello thread, timer callbacks and pool work items
    /// all poll it without a lock.
    /// </summary>
    volatile bool stopping;
    FtpReceiver ftp;
    /// <summary>
    /// IPs that EnsureCanonFtp skips unless force is true. RenewTick clears the set at minute 30 of
    /// each hour, and CheckPcIp clears it when the PC address changes.
    /// </summary>
    readonly HashSet<string> notCanon = new HashSet<string>();         // 캐논 기기 아님으로 확인
    public const string DefaultSaveFolder = @"C:\scan";                // 기본 저장 폴더(옛 바탕화면\스캔 설정도 이 경로로 바뀜)
    readonly HashSet<string> canonPending = new HashSet<string>();     // 연결 실패 → 기계 꺼졌는지 주기적으로 다시 시도
    readonly HashSet<string> busyNotified = new HashSet<string>();     // 실패를 이미 알린 기기(중복 알림 방지)
    readonly object canonGate = new object();
    /// <summary>
    /// Each address-change event increments this counter. Only the delayed work item whose captured
    /// value still equals it goes on to run CheckPcIp.
    /// </summary>
    int addrChangeSeq;                                                 // 네트워크 변경 이벤트 묶음용
    readonly object ipCheckGate = new object();
    UdpClient helloUdp;
    /// <summary>
    /// Last Hello time per printer IP, used to ignore repeated Hello messages from the same device
    /// for two minutes.
    /// </summary>
    readonly Dictionary<string, DateTime> helloSeen = new Dictionary<string, DateTime>();

    public Receiver(ReceiverConfig cfg) { Config = cfg; }

    /// <summary>
    /// Builds the config from scan-receiver.json, or from defaults when the file is missing or
    /// unreadable, then normalises it. It writes the file back only when a value was migrated or
    /// generated and the file already exists, or when a new FTP password was created, and never
    /// over a file it could not read.
    /// </summary>
    public static ReceiverConfig LoadConfig(string[] args)
    {
        var ser = new JavaScriptSerializer();
        ReceiverConfig c = null;
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.json");
        // A malformed file is only logged. The method carries on with a fresh default config and
        // never overwrites the bad file, so a manual fix keeps its printers and settings.
        bool unreadable = false;
        try { if (File.Exists(path)) c = ser.Deserialize<ReceiverConfig>(File.ReadAllText(path, Encoding.UTF8)); }
        catch (Exception e) { Log("설정 읽기 실패: " + e.Message); unreadable = true; }
        if (c == null) c = new ReceiverConfig();
        if (c.Printers == null) c.Printers = new List<string>();
        if (c.CanonFtp == null) c.CanonFtp = new List<string>();
        // Every command-line argument that parses as an IP address is added as a printer, and
        // duplicates are skipped. Non-IP arguments are ignored here.
        foreach (string a in args)
        {
            IPAddress dummy;
            if (IPAddress.TryParse(a, out dummy) && !c.Printers.Contains(a)) c.Printers.Add(a);
        }
        if (string.IsNullOrWhiteSpace(c.DisplayName)) c.DisplayName = "SCAN-PC";
        // The display name is capped at 32 characters before the numeric padding below runs.
        if (c.DisplayName.Length > 32) c.DisplayName = c.DisplayName.Substring(0, 32);
        bool changed = false;
        // Pads one- or two-digit names: "scan-7" becomes "SCAN-007" and "SCAN-12" becomes
        // "SCAN-012". Three-digit names do not match \d{1,2}, so they are left alone. The match
        // ignores case, but the rebuilt name always uses upper-case "SCAN-".
        var nm = Regex.Match(c.DisplayName, @"^SCAN-(\d{1,2})$", RegexOptions.IgnoreCase);
        if (nm.Success)
        {
            string fixedName = "SCAN-" + int.Parse(nm.Groups[1].Value).ToString("000");
            Log("표시 이름 3자리로 변경: " + c.DisplayName + " → " + fixedName);
            c.DisplayName = fixedName;
            changed = true;
        }
        // 옛 기본 저장 폴더(바탕화면\스캔) 또는 비어 있으면 → 새 폴더(C:\scan)로
        bool needSave = false;
        string oldDefault = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "스캔");
        // An empty save folder, the old desktop subfolder for this user, or any path ending in
        // that desktop subfolder name is moved to DefaultSaveFolder. Trailing backslashes are
        // trimmed before comparing.
        if (string.IsNullOrWhiteSpace(c.SaveFolder)
            || string.Equals(c.SaveFolder.TrimEnd('\\'), oldDefault, StringComparison.OrdinalIgnoreCase)
            || c.SaveFolder.TrimEnd('\\').EndsWith(@"\Desktop\스캔", StringComparison.OrdinalIgnoreCase))
        {
            c.SaveFolder = DefaultSaveFolder;
            // This only marks a save when the file already exists, so a first run without a config
            // file does not create one just for the folder migration.
            needSave = File.Exists(path);
        }
        if (changed && File.Exists(path)) needSave = true;
        // Non-positive ports fall back to the HTTP listener port 5390 and FTP port 21.
        if (c.Port <= 0) c.Port = 5390;
        if (c.FtpPort <= 0) c.FtpPort = 21;
        if (string.IsNullOrWhiteSpace(c.FtpUser)) c.FtpUser = "teldatia";
        if (string.IsNullOrWhiteSpace(c.FtpPassword))
        {
            var rb = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rb);
            // The four random bytes form a uint. Taking it modulo 89999999 gives 0–89999998, and
            // adding 10000000 gives an 8-digit number from 10000000 to 99999998. It is written to
            // the file so it stays the same on the next start.
            c.FtpPassword = (10000000 + BitConverter.ToUInt32(rb, 0) % 89999999).ToString();
            needSave = true;
        }
        // A failed write is silently ignored, and the in-memory config is still returned.
        if (needSave && !unreadable) { try { File.WriteAllText(path, ser.Serialize(c), Encoding.UTF8); } catch { } }
        return c;
    }

    // 바탕화면에 저장 폴더 바로가기를 한 번만 만든다 — 이미 스캔폴더.lnk가 있거나 사용자가 스캔폴더를 옮겼으면 건드리지 않음
    public static void EnsureDesktopShortcut(string folder)
    {
        try
        {
            // A shortcut in either the all-users or the current-user desktop counts as existing,
            // so a user who moved it to the other desktop does not get a second one.
            string publicLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "스캔폴더.lnk");
            string userLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "스캔폴더.lnk");
            if (File.Exists(publicLnk) || File.Exists(userLnk)) return;
            // The shell COM object is created late-bound by ProgID. If the ProgID is not
            // registered, the method quietly does nothing.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            object shell = Activator.CreateInstance(t);
            // CreateShortcut only builds the object in memory. The property sets below configure
            // it, and the file is written only when Save is invoked.
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { userLnk });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { folder });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "dortaren 스캔 저장 폴더" });
            lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { Application.ExecutablePath + ",0" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            Log("바탕화면 바로가기 만듦: " + userLnk + " → " + folder);
        }
        catch (Exception e) { Log("바탕화면 바로가기 실패: " + e.Message); }
    }

    public static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            // Each line is a local timestamp, a space and the text. The directory is created on
            // every call, so a deleted folder is recreated.
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    public void Start()
    {
        // The save folder is created before anything else. An invalid path throws out of Start
        // before the listener opens.
        Directory.CreateDirectory(Config.SaveFolder);
        EnsureDesktopShortcut(Config.SaveFolder);
        // 프린터 설치 도구 바로가기를 시작 메뉴에(처음 한 번만) — 스캔폴더.lnk와 같은 방식(옮긴 사용자 선택 존중)
        try
        {
            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "dortaren 프린터 설치.lnk");
            string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "dortaren 프린터 설치.lnk");
            if (!File.Exists(common) && !File.Exists(user))
            {
                // The Start-menu shortcut is created only when neither the common nor the per-user
                // one exists, the same rule EnsureDesktopShortcut follows.
                Shortcuts.Create(user, System.Windows.Forms.Application.ExecutablePath, "--install",
                    System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath),
                    System.Windows.Forms.Application.ExecutablePath, "dortaren 프린터 설치 / 추가");
                Log("시작 메뉴 바로가기 만듦: " + user);
            }
        }
        catch (Exception e) { Log("시작 메뉴 바로가기 실패: " + e.Message); }
        // 자동 시작 시점에 이전 인스턴스가 포트를 아직 안 놓았을 수 있음 — 약 8초 재시도
        for (int i = 0; ; i++)
        {
            try
            {
                // Up to 17 attempts (i = 0..16) with 500 ms between them, about 8 seconds of
                // retrying. On the 17th SocketException the exception propagates out of Start.
                listener = new TcpListener(IPAddress.Any, Config.Port);
                listener.Start();
                break;
            }
            catch (SocketException) { if (i >= 16) throw; Thread.Sleep(500); }
        }
        // A background thread, so it does not keep the process alive after the UI exits.
        acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "scan-http" };
        acceptThread.Start();
        Log("시작 (스캔 수신 v2.12): 표시 이름=" + Config.DisplayName + ", 포트=" + Config.Port + ", 프린터=" + string.Join(",", Config.Printers) + (Config.CountPrinters != null && Config.CountPrinters.Count > 0 ? ", 장수만=" + string.Join(",", Config.CountPrinters) : "") + ", 저장=" + Config.SaveFolder);
        // Subscribing does network I/O with timeouts, so it is queued and Start returns without
        // waiting for any printer.
        ThreadPool.QueueUserWorkItem(_ => ResubscribeAll());
        // The address-book pass runs 5 seconds after start. Because force is false, the "no copier
        // found" message is never shown from here.
        ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(5000); EnsureCanonFtp(false, true); });
        // The first tick comes after one minute and then every minute. RenewTick uses the
        // wall-clock minute of each tick to decide what to retry.
        renewTimer = new System.Threading.Timer(_ => RenewTick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        try { NetworkChange.NetworkAddressChanged += (o, ev) => OnAddressChanged(); }
        catch (Exception e) { Log("네트워크 변경 감지 등록 실패: " + e.Message); }
        // If binding UDP 3702 fails, only a log line is written, and re-registration depends on
        // the timer alone.
        StartHelloListener();
        if (Config.FtpEnabled)
        {
            try
            {
                // If FTP fails to start, ftp stays null, so FtpRunning reports false and
                // StatusText shows it as off.
                ftp = new FtpReceiver(this);
                ftp.Start();
                Log("FTP 수신 시작: 포트 " + Config.FtpPort + ", 사용자 " + Config.FtpUser);
            }
            catch (Exception e)
            {
                ftp = null;
                Log("FTP 수신 시작 실패(포트 " + Config.FtpPort + " 사용 중일 수 있음): " + e.Message);
                // The port-conflict notice is posted from a pool thread 4 seconds later, so Start
                // itself returns immediately.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(4000);
                    Notify("FTP 스캔 수신 꺼짐", "다른 프로그램이 FTP 포트(" + Config.FtpPort + ")를 쓰고 있습니다. 다른 FTP 서버 프로그램을 끄고 프린터 매니저를 다시 실행하세요.");
                });
            }
        }
    }

    public bool FtpRunning { get { return ftp != null; } }

    public void FtpSaved(string path, string from)
    {
        // Gives FTP uploads the same ending as WSD scans: log, balloon notice and the Saved
        // callback.
        Log(from + " FTP 저장 완료: " + path);
        Notify("스캔 저장 완료 (FTP)", Path.GetFileName(path));
        Saved(path);
    }

    public void Stop()
    {
        // The flag is set first, so every loop and pending work item sees it before the sockets it
        // waits on are closed.
        stopping = true;
        try { renewTimer.Dispose(); } catch { }
        // Closing the UDP client makes the blocked Receive on the Hello thread throw. The catch
        // there sees stopping and exits the loop.
        try { if (helloUdp != null) helloUdp.Close(); } catch { }
        List<Subscription> all;
        // A snapshot is taken under gate, and the network Unsubscribe calls run outside the lock,
        // so a slow device cannot block other threads that need gate.
        lock (gate) all = subs.Values.ToList();
        foreach (var s in all) try { Unsubscribe(s); } catch { }
        // Stopping the listener makes AcceptTcpClient throw, and AcceptLoop then exits because
        // stopping is already true.
        try { listener.Stop(); } catch { }
        try { if (ftp != null) ftp.Stop(); } catch { }
    }

    // 실행 파일 수정 시간 — 구버전과 구별용
    static string ExeTime()
    {
        // Shows the executable's last-write time in the status text, or "?" if it cannot be read.
        try { return File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm"); }
        catch { return "?"; }
    }

    public string StatusText()
    {
        // Builds the multi-line status text: program and file time, name, folder, one line per
        // printer, the count-only printers, the FTP settings when enabled, and the log path.
        var sb = new StringBuilder();
        sb.AppendLine("스캔 수신 프로그램 v2.12  (실행 파일: " + ExeTime() + ")");
        sb.AppendLine("표시 이름: " + Config.DisplayName);
        sb.AppendLine("저장 폴더: " + Config.SaveFolder);
        sb.AppendLine();
        lock (gate)
        {
            foreach (string ip in Config.Printers)
            {
                Subscription s;
                subs.TryGetValue(ip, out s);
                // "Registered" needs an entry with no LastError. Otherwise the line shows "not
                // registered", plus the error and last try time when present. The retry interval
                // is given as hourly for NoScanner devices and every 5 minutes for the rest,
                // matching RenewTick.
                sb.AppendLine(ip + " : " + (s != null && s.LastError == null
                    ? "등록됨 (" + s.Model + ", " + s.Expires.ToString("HH:mm") + "까지)"
                    : "미등록" + (s != null && s.LastError != null ? " - " + s.LastError + (s.LastTry != DateTime.MinValue ? " [" + s.LastTry.ToString("HH:mm") + " 시도, " + (s.NoScanner ? "1시간" : "5분") + "마다 다시 시도]" : "") : "")));
            }
            if (Config.CountPrinters != null)
                foreach (string ip in Config.CountPrinters) sb.AppendLine(ip + " : 장수 확인만 (스캔 등록 안 함)");
        }
        if (Config.FtpEnabled)
        {
            sb.AppendLine();
            sb.AppendLine("FTP 수신 (WSD 안 되는 기종용): " + (FtpRunning ? "동작 중" : "꺼짐(포트 사용 중)"));
            sb.AppendLine("  주소: " + string.Join(", ", LocalIps()) + "  포트: " + Config.FtpPort);
            // The FTP user and password are shown in plain text so they can be typed into the
            // device.
            sb.AppendLine("  사용자: " + Config.FtpUser + "  비밀번호: " + Config.FtpPassword);
        }
        sb.AppendLine();
        sb.AppendLine("기록: " + LogPath);
        return sb.ToString();
    }

    // 프린터 주소와 같은 대역의 PC 자기 주소(없으면 첫 주소) — 캐논 주소록 등록용
    public string PcIpFor(string printerIp)
    {
        var ips = LocalIps();
        // With no usable local address it throws. EnsureCanonFtp catches this and stops its whole
        // pass.
        if (ips.Count == 0) throw new IOException("PC 네트워크 주소를 찾지 못했습니다.");
        var targets = new List<string>();
        if (!string.IsNullOrEmpty(printerIp)) targets.Add(printerIp);
        targets.AddRange(Config.Printers);
        foreach (var target in targets)
        {
            // The prefix is everything up to and including the last dot. A string with no dot
            // gives an empty prefix, which every address matches.
            var pre = target.Substring(0, target.LastIndexOf('.') + 1);
            string hit = ips.FirstOrDefault(x => x.StartsWith(pre));
            if (hit != null) return hit;
        }
        return ips[0];
    }

    // 이 PC의 IPv4 주소들(꺼진 어댑터·루프백·169.254 제외)
    public static List<string> LocalIps()
    {
        // Returns an empty list rather than throwing if the adapter query fails. Callers treat an
        // empty list as "no network".
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not Up and loopback adapters are skipped, and only IPv4
                // addresses outside 169.254.x.x (link-local) are kept.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
                        list.Add(a.Address.ToString());
            }
        }
        catch { }
        return list;
    }

    // 설정 파일을 다시 읽어 프린터 목록・이름・캐논 주소록을 반영한다 — 수동으로 고친 뒤 '다시 실행'을 누를 때 씀
    public void ReloadConfig()
    {
        // A file that does not parse throws here, so the running config and subscriptions stay
        // as they are and the caller logs the failure.
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.json");
        if (File.Exists(path)) new JavaScriptSerializer().Deserialize<ReceiverConfig>(File.ReadAllText(path, Encoding.UTF8));
        // LoadConfig may rewrite the JSON while normalising it. The removed list is taken from the
        // old printer list before Config.Printers is replaced.
        var fresh = LoadConfig(new string[0]);
        var removed = Config.Printers.Where(p => !fresh.Printers.Contains(p)).ToList();
        Config.DisplayName = fresh.DisplayName;
        Config.SaveFolder = fresh.SaveFolder;
        // Port, FtpPort and FtpEnabled are not copied, so the running listeners keep the values
        // they started with.
        Config.Printers = fresh.Printers;
        Config.CountPrinters = fresh.CountPrinters ?? new List<string>();
        Config.OpenFolderAfterScan = fresh.OpenFolderAfterScan;
        Config.FtpUser = fresh.FtpUser;
        Config.FtpPassword = fresh.FtpPassword;
        Config.CanonFtp = fresh.CanonFtp;
        // Printers dropped from the file are removed from subs and unsubscribed. Their Unsubscribe
        // runs after the lock is released.
        foreach (string ip in removed)
        {
            Subscription s;
            lock (gate) { subs.TryGetValue(ip, out s); subs.Remove(ip); }
            if (s != null) try { Unsubscribe(s); } catch { }
        }
        Log("설정 다시 읽음: 이름=" + Config.DisplayName + ", 프린터=" + string.Join(",", Config.Printers));
        // Every remaining printer is resubscribed, which also picks up a changed DisplayName.
        ResubscribeAll();
        ThreadPool.QueueUserWorkItem(_ => EnsureCanonFtp(false, true));
    }

    public void SetDisplayName(string name)
    {
        // Unlike SaveConfig, this writes the file without a catch, so a write failure reaches the
        // caller before the resubscribe runs.
        Config.DisplayName = name;
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.json");
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(Config), Encoding.UTF8);
        Log("표시 이름 변경: " + name);
        ResubscribeAll();
        ThreadPool.QueueUserWorkItem(_ => EnsureCanonFtp(false, true));
    }

    // 캐논 iR(리모트 UI)에 FTP 주소록 항목 등록 — 실패한 기계는 다음 주기에 다시
    public void EnsureCanonFtp(bool force, bool tellNoCanon = true)
    {
        // Registers the PC in each printer's address book through CanonRui and records a
        // fingerprint per printer in Config.CanonFtp so later passes can skip it. force
        // re-registers every printer, including ones known not to support it, and decides whether
        // success and failure notices are shown.
        if (!Config.FtpEnabled || stopping) return;
        // TryEnter makes a second caller return at once instead of waiting, so overlapping
        // triggers from the timer, the address-change check and a reload collapse into one pass.
        if (!Monitor.TryEnter(canonGate)) return;   // 동시 호출 — 한 번만
        try
        {
            // The name sent to the device is capped at 24 characters, and the same capped name
            // goes into the fingerprint.
            string name = Config.DisplayName.Length > 24 ? Config.DisplayName.Substring(0, 24) : Config.DisplayName;
            var done = new List<string>();
            var failed = new List<string>();
            int handled = 0;
            foreach (string ip in Config.Printers.ToList())
            {
                // Printers already found not to support registration are skipped unless force is
                // set.
                if (!force && notCanon.Contains(ip)) continue;
                string host;
                try { host = PcIpFor(ip); }
                catch (Exception ex) { Log("캐논 주소록: PC 주소 확인 실패 - " + ex.Message); return; }
                string fp = ip + "|" + host + "|" + name;
                if (!force && Config.CanonFtp.Contains(fp)) { handled++; continue; }   // 이 이름·주소로 이미 등록함
                try
                {
                    // 예전 항목(이름/IP 바뀌기 전) — 예전 항목도 확인해 같은 이름이 두 개 생기지 않게 함
                    var olds = Config.CanonFtp.Where(k => k.StartsWith(ip + "|")).Select(k => k.Substring(k.LastIndexOf('|') + 1)).ToList();
                    string res = CanonRui.RegisterFtp(ip, name, host, olds, m => Log(ip + " " + m));
                    handled++;
                    // A printer that answers is no longer pending retry.
                    canonPending.Remove(ip);   // 꺼졌다 다시 켜진 기계가 됐음
                    // All old fingerprints for this printer are replaced by the current one under
                    // gate, then the config is saved to disk.
                    lock (gate) { Config.CanonFtp.RemoveAll(k => k.StartsWith(ip + "|")); Config.CanonFtp.Add(fp); }
                    SaveConfig();
                    Log(ip + " 캐논 주소록 " + (res == "exists" ? "이미 등록됨" : (res == "cleaned" ? "중복 항목 정리" : (res == "updated" ? "예전 항목 교체(이름/IP 변경)" : "등록 완료"))) + ": " + name + " → ftp://" + host + " (anonymous)");
                    // This reads as (res is neither "exists" nor "cleaned") or force. A forced run
                    // announces every success, while an unforced run announces only real
                    // registrations and replacements.
                    if (res != "exists" && res != "cleaned" || force) done.Add(ip);   // 정리만 한 건 알리지 않음
                }
                catch (CanonRuiException ex)
                {
                    // A failure whose message contains the no-response text marks the device as
                    // unsupported and does not count as handled, so a forced run with only such
                    // printers still shows the "no copier" message.
                    if (ex.Message.Contains("응답 없음")) { notCanon.Add(ip); continue; }   // 캐논 기기 아님
                    handled++;
                    // Busy failures go to canonPending and are retried every 5 minutes by
                    // RenewTick. Other failures go to notCanon and are rechecked at minute 30.
                    if (ex.Busy) canonPending.Add(ip); else notCanon.Add(ip);   // 연결 실패·한도면 꺼졌을 수 있으니 주기 재시도
                    Log(ip + " 캐논 주소록 등록 실패: " + ex.Message);
                    failed.Add(ip + ": " + ex.Message);
                }
                catch (Exception ex) { handled++; canonPending.Add(ip); Log(ip + " 캐논 주소록 등록 실패: " + ex.Message); failed.Add(ip + ": " + ex.Message); }
            }
            // A single notice lists every printer newly registered in this pass.
            if (done.Count > 0)
                Notify("스캔 수신처 등록 완료", "캐논 " + string.Join(", ", done) + " 주소록에 '" + name + "' 등록 → 스캔 후 전송 > 주소록에서 선택");
            // A failure is announced when forced, or when its exact "ip: message" text has not
            // been announced before. busyNotified is only ever added to here, so an unforced pass
            // repeats the same failure at most once.
            if (failed.Count > 0 && (force || failed.Any(f => !busyNotified.Contains(f))))
            {
                Notify("캐논 주소록 등록 실패", string.Join("\r\n", failed));
                foreach (string f in failed) busyNotified.Add(f);
            }
            // Shown only for a forced, user-triggered run where no printer answered as a supported
            // device.
            if (force && tellNoCanon && handled == 0)
                Notify("캐논 주소록", "등록된 프린터 중 캐논 iR(리모트 UI) 기계가 없습니다.");
        }
        finally { Monitor.Exit(canonGate); }
    }

    // ---- PC IP 변경 감지 (Wi-Fi↔유선, DHCP 재발급 등) ----

    void OnAddressChanged()
    {
        if (stopping) return;
        // Debounce example: three events in quick succession set the counter to 1, 2 and 3. Only
        // the work item that captured 3 still matches after its 10-second wait, so CheckPcIp runs
        // once.
        int my = Interlocked.Increment(ref addrChangeSeq);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(10000);   // 연결이 자리잡을 때까지 기다린 뒤, 마지막 사건으로부터만
            if (my == addrChangeSeq && !stopping) CheckPcIp("네트워크 변경 감지");
        });
    }

    // PC 주소가 달라졌으면 캐논 주소록·복합기 구독을 새 주소로 다시 등록
    public void CheckPcIp(string why)
    {
        // TryEnter drops a check that overlaps a running one. The Hello path and the timer will
        // catch up later.
        if (stopping || !Monitor.TryEnter(ipCheckGate)) return;
        try
        {
            // With no local address at all nothing is compared, so a briefly disconnected PC does
            // not trigger re-registration.
            if (LocalIps().Count == 0) return;
            // 캐논 주소록
            bool canonChanged = false;
            // Each fingerprint is split into printer, PC address and name. Entries with fewer than
            // three parts are ignored.
            foreach (string fpI in Config.CanonFtp.ToList())
            {
                var pt = fpI.Split('|');
                if (pt.Length < 3) continue;
                string cur;
                try { cur = PcIpFor(pt[0]); } catch { continue; }
                // This compares the recorded PC address with the one PcIpFor would choose now. Any
                // difference marks the address book for re-registration.
                if (cur != pt[1]) { Log("PC IP 변경 (" + why + "): " + pt[1] + " → " + cur + " → 캐논 " + pt[0] + " 주소록 다시 등록"); canonChanged = true; }
            }
            // notCanon is cleared first, so printers that were unreachable on the old network get
            // another chance. The call is unforced, which means fingerprints that still match are
            // skipped.
            if (canonChanged) { lock (canonGate) notCanon.Clear(); EnsureCanonFtp(false, true); }
            // 복합기 구독 (이 PC에서 잡힌 주소가 바뀌었으면)
            foreach (string ip in Config.Printers.ToList())
            {
                Subscription s;
                lock (gate) subs.TryGetValue(ip, out s);
                // Subscriptions without a manager URL or a recorded local address (failed
                // attempts) are left to RenewTick.
                if (s == null || s.ManagerUrl == null || s.LocalIp == null) continue;
                string cur;
                try { cur = LocalAddressFor(ip); } catch { continue; }
                // The subscription is renewed when the route to this printer now leaves from a
                // different local address, because the notify URL it holds points at the old one.
                if (cur != s.LocalIp) { Log("PC IP 변경 (" + why + "): " + s.LocalIp + " → " + cur + " → " + ip + " WSD 다시 등록"); SubscribeSafe(ip); }
            }
        }
        catch (Exception e) { Log("PC IP 확인 실패: " + e.Message); }
        finally { Monitor.Exit(ipCheckGate); }
    }

    // 복합기는 네트워크에 다시 붙을 때 '장치가 켜졌어요'(WS-Discovery Hello) 알림을 보냄 — 5분 주기를 기다리지 않고 바로 재등록
    void StartHelloListener()
    {
        try
        {
            var udp = new UdpClient();
            // Address reuse is set before Bind, so this socket can share UDP 3702 with other
            // WS-Discovery listeners on the same machine.
            udp.ExclusiveAddressUse = false;
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
            // Joining the WS-Discovery multicast group lets it receive the Hello announcements
            // devices multicast when they come online.
            udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            helloUdp = udp;
            var th = new Thread(() =>
            {
                while (!stopping)
                {
                    try
                    {
                        IPEndPoint ep = null;
                        // Receive blocks until a datagram arrives. When Stop closes the socket it
                        // throws, and the catch exits because stopping is set.
                        byte[] d = helloUdp.Receive(ref ep);
                        string ip = ep.Address.ToString();
                        // Datagrams from any address not in Config.Printers are dropped before
                        // decoding.
                        if (!Config.Printers.Contains(ip)) continue;
                        string x = Encoding.UTF8.GetString(d);
                        // Only messages whose text contains the Hello action are acted on. Probes
                        // and Bye messages fall through.
                        if (x.IndexOf("/discovery/Hello", StringComparison.Ordinal) < 0) continue;
                        lock (helloSeen)
                        {
                            DateTime last;
                            // A second Hello from the same printer within 2 minutes is ignored.
                            // Otherwise the time is recorded under the helloSeen lock.
                            if (helloSeen.TryGetValue(ip, out last) && DateTime.Now - last < TimeSpan.FromMinutes(2)) continue;
                            helloSeen[ip] = DateTime.Now;
                        }
                        Log(ip + " 프린터 켜짐 알림 받음 → 다시 등록");
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            // The first resubscribe runs after 15 seconds. After another 60
                            // seconds, a second try is made only if the printer still has no entry
                            // or its last attempt failed.
                            Thread.Sleep(15000);   // 네트워크·스캐너 서비스가 준비될 시간
                            if (!stopping) SubscribeSafe(ip);
                            Thread.Sleep(60000);   // 혹시 실패했으면 한 번 더
                            if (!stopping)
                            {
                                Subscription check;
                                lock (gate) subs.TryGetValue(ip, out check);
                                if (check == null || check.LastError != null) SubscribeSafe(ip);
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // Any other error pauses the thread for a second before listening again,
                        // so a persistent error cannot spin the CPU.
                        if (stopping) break;
                        Thread.Sleep(1000);
                    }
                }
            }) { IsBackground = true, Name = "HelloListener" };
            th.Start();
            Log("프린터 켜짐 알림 감지 시작 (UDP 3702)");
        }
        catch (Exception e) { Log("프린터 켜짐 알림 감지 못 함(5분마다 확인으로 대신): " + e.Message); }
    }

    /// <summary>
    /// Writes the whole current config. Failures are only logged, so callers carry on with the
    /// in-memory values.
    /// </summary>
    void SaveConfig()
    {
        try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.json"), new JavaScriptSerializer().Serialize(Config), Encoding.UTF8); }
        catch (Exception e) { Log("설정 저장 실패: " + e.Message); }
    }

    public void ResubscribeAll()
    {
        // The snapshot plus one pool item per printer lets a slow or offline printer time out
        // without delaying the others.
        foreach (string ip in Config.Printers.ToList())
        {
            ThreadPool.QueueUserWorkItem(_ => SubscribeSafe(ip));
        }
    }

    void RenewTick()
    {
        // Called once a minute by renewTimer. Every schedule below is keyed to the wall-clock
        // minute of the tick, not to elapsed time.
        if (stopping) return;
        // 캐논 기기 아님으로 본 기계는 매시 30분에 다시 확인, 연결 실패(꺼짐·한도)는 5분마다 재시도
        {
            DateTime now0 = DateTime.Now;
            // At minute 30, notCanon is cleared only if some printer is in it and has no recorded
            // fingerprint. Printers already registered do not trigger the hourly recheck.
            if (now0.Minute == 30 && Config.Printers.Any(ip => notCanon.Contains(ip) && !Config.CanonFtp.Any(k => k.StartsWith(ip + "|"))))
            {
                lock (canonGate) notCanon.Clear();
                ThreadPool.QueueUserWorkItem(_ => EnsureCanonFtp(false, true));
            }
        }
        // Pending (busy) address-book printers are retried on minutes divisible by 5.
        if (canonPending.Count > 0 && DateTime.Now.Minute % 5 == 0)
            ThreadPool.QueueUserWorkItem(_ => EnsureCanonFtp(false, true));
        // The loop runs over a copy, because ReloadConfig may replace Config.Printers while it
        // runs.
        var list = Config.Printers.ToList();
        foreach (string ip in list)
        {
            Subscription s;
            lock (gate) subs.TryGetValue(ip, out s);
            // Printers without a scan service are retried only on the tick at minute 0, i.e.
            // hourly.
            if (s != null && s.NoScanner)
            {
                // 스캔 기능 없는 정상 기계 — 1시간마다 다시 확인(나중에 스캔 앱이 깔릴 수 있으니)
                if (DateTime.Now.Minute == 0) SubscribeSafe(ip);
            }
            else if (s == null || s.LastError != null || s.ManagerUrl == null)
            {
                // 등록 실패 — 5분마다 다시 시도(매분 시도는 빈 장치에 부담)
                if (s != null && DateTime.Now.Minute % 5 != 0) continue;
                // A printer with no entry yet is subscribed on the first tick. One whose last
                // attempt failed waits for a minute divisible by 5.
                SubscribeSafe(ip);
            }
            else
            {
                // 만료 10분 전이면 바로, 아니면 5분마다 갱신
                if (s.Expires - DateTime.Now >= TimeSpan.FromMinutes(10) && DateTime.Now.Minute % 5 != 0) continue;
                // A live subscription is renewed on every tick once fewer than 10 minutes remain,
                // otherwise on minutes divisible by 5. For example, 8 minutes left renews now,
                // while 40 minutes left at minute 17 is skipped. If the renewal fails, the printer
                // is fully resubscribed.
                try { Renew(s); }
                catch (Exception e) { Log(ip + " 갱신 실패, 재등록: " + e.Message); SubscribeSafe(ip); }
            }
        }
    }

    void SubscribeSafe(string ip)
    {
        // Never throws. On failure it stores or updates an entry for the printer, so StatusText
        // and RenewTick can see the error and last try time.
        try { Subscribe(ip); }
        catch (Exception e)
        {
            Log(ip + " 등록 실패: " + e.Message);
            lock (gate)
            {
                Subscription s;
                // An existing entry keeps its other fields, including a ManagerUrl from an earlier
                // success, and only the error fields are updated.
                if (!subs.TryGetValue(ip, out s)) { s = new Subscription { PrinterIp = ip }; subs[ip] = s; }
                // NoScanner depends on the exact message text that FindScannerService throws when
                // a device has no scanner service. Changing that text changes the retry schedule.
                s.NoScanner = e.Message.Contains("스캐너 서비스 없음");
                s.LastTry = DateTime.Now;
                s.LastError = s.NoScanner ? "스캔 기능 없음" : e.Message;
            }
        }
    }

    void Subscribe(string ip)
    {
        Subscription prev;
        lock (gate) subs.TryGetValue(ip, out prev);
        // The previous subscription is cancelled first, so the device does not keep sending
        // notifications to an old path. Errors there are ignored.
        if (prev != null && prev.ManagerUrl != null) try { Unsubscribe(prev); } catch { }

        string model;
        // 1) 기기 상세 — Scanner(ScannerServiceType)의 전송 주소
        string scanner = FindScannerService(ip, out model);

        // 2) 우리 알림 받을 주소 — 연결 경로의 PC 쪽 주소
        string localIp = LocalAddressFor(ip);
        // A fresh random path per subscription lets HandleClient tell which subscription a
        // notification belongs to from the request path alone.
        string notifyPath = "/teldatia/" + Guid.NewGuid().ToString("N");
        string notifyTo = "http://" + localIp + ":" + Config.Port + notifyPath;
        // This value is sent as ClientContext in the subscription.
        string context = "Scan";   // 작업 생성 때 ClientContext로 보내 줄 값
        // 스캐너 서비스에 이벤트 구독 — 스캔 버튼을 누르면 알림 주소로 ScanAvailableEvent가 온다
        string subscribeBody =
            "<wse:Subscribe>" +
            "<wse:EndTo><wsa:Address>" + notifyTo + "</wsa:Address></wse:EndTo>" +
            "<wse:Delivery Mode=\"http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push\">" +
            "<wse:NotifyTo><wsa:Address>" + notifyTo + "</wsa:Address></wse:NotifyTo>" +
            "</wse:Delivery>" +
            "<wse:Expires>PT1H</wse:Expires>" +
            "<wse:Filter Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/Action\">http://schemas.microsoft.com/windows/2006/08/wdp/scan/ScanAvailableEvent</wse:Filter>" +
            "<sca:ScanDestinations><sca:ScanDestination><sca:ClientDisplayName>" + Esc(Config.DisplayName) + "</sca:ClientDisplayName><sca:ClientContext>" + context + "</sca:ClientContext></sca:ScanDestination></sca:ScanDestinations>" +
            "</wse:Subscribe>";
        // To equals the scanner URL here, so Soap may swap in a To value learned for this device
        // or retry with an alternate one.
        string resp = Soap(scanner, NsEvt + "/Subscribe", scanner, subscribeBody, null);

        // The new entry is built completely before it is stored, so other threads never see a
        // half-filled subscription.
        var sub = new Subscription
        {
            PrinterIp = ip,
            ScannerUrl = scanner,
            NotifyPath = notifyPath,
            Context = context,
            Model = model,
            LocalIp = localIp,
        };
        // 작업 생성 때 보낼 스캔 옵션 — 기기 상세에서 미리 읽어 둔다
        try { sub.Elements = GetElements(scanner); SaveDebug("elements_" + ip, sub.Elements); }
        catch (Exception e) { Log(ip + " 스캐너 정보 미리 읽기 실패(스캔 때 기본값 사용): " + e.Message); }
        // The SubscriptionManager block is cut from the reply, and its Address and Identifier are
        // read. If the block is missing, both are empty strings.
        var mgr = Regex.Match(resp, @"SubscriptionManager>(.*?)</[^>]*SubscriptionManager>", RegexOptions.Singleline).Groups[1].Value;
        sub.ManagerUrl = Tag(mgr, "Address");
        sub.ManagerId = Tag(mgr, "Identifier");

        // 응답의 Subscription Manager 주소가 다른 호스트(프린터 내부 주소 등)를 가리키면
        // 연결한 프린터 주소로 바꿔 쓴다
        if (sub.ManagerUrl != null && sub.ManagerUrl.StartsWith("http")
            && !SameHost(sub.ManagerUrl, ip))
            sub.ManagerUrl = ForceHost(sub.ManagerUrl, ip);
        // When the reply names no manager, renew and unsubscribe requests go to the scanner URL
        // itself.
        if (string.IsNullOrEmpty(sub.ManagerUrl)) sub.ManagerUrl = scanner;
        // 스캔 이벤트에 그대로 보내 줘야 하는 토큰(필수)
        sub.Token = TagRaw(resp, "DestinationToken");

        // The expiry is parsed from a duration ("PT1H") or an absolute time. If it is missing or
        // unparsable, one hour is used. The destination token above is read with TagRaw, so its
        // whitespace is kept exactly as the device sent it.
        sub.Expires = DateTime.Now + ParseDuration(Tag(resp, "Expires"), TimeSpan.FromHours(1));
        // 만료 시간 값이 이상해서 바로 끝나 알림이 안 오는 경우 → 5분 뒤로 보정
        if (sub.Expires < DateTime.Now.AddMinutes(2))
        {
            // For example, a device that answers with an expiry 30 seconds away is treated as 5
            // minutes, so the next tick (under 10 minutes left) renews it.
            Log(ip + " 만료 시간 응답 이상(" + Tag(resp, "Expires") + ") → 5분으로 보고 갱신");
            sub.Expires = DateTime.Now.AddMinutes(5);
        }
        SaveDebug("subscribe_" + ip, resp);
        // The entry is stored only after a successful Subscribe. A thrown error leaves the earlier
        // entry for SubscribeSafe to mark as failed.
        lock (gate) subs[ip] = sub;
        Log(ip + " 등록 완료 (" + model + ") 알림주소=" + notifyTo + " 만료=" + sub.Expires.ToString("HH:mm:ss") + (string.IsNullOrEmpty(sub.Token) ? " (토큰 없음)" : ""));
    }

    void Renew(Subscription s)
    {
        // Renew goes to the manager URL with the manager identifier in the header. It applies the
        // same expiry parsing and the same 2-minute floor as Subscribe.
        string resp = Soap(s.ManagerUrl, NsEvt + "/Renew", s.ManagerUrl, "<wse:Renew><wse:Expires>PT1H</wse:Expires></wse:Renew>", s.ManagerId);
        s.Expires = DateTime.Now + ParseDuration(Tag(resp, "Expires"), TimeSpan.FromHours(1));
        if (s.Expires < DateTime.Now.AddMinutes(2))
        {
            Log(s.PrinterIp + " 만료 시간 응답 이상(" + Tag(resp, "Expires") + ") → 5분으로 보고 갱신");
            s.Expires = DateTime.Now.AddMinutes(5);
        }
        Log(s.PrinterIp + " 갱신 완료 ~" + s.Expires.ToString("HH:mm:ss"));
    }

    void Unsubscribe(Subscription s)
    {
        // A subscription that never received a manager URL has nothing to cancel. Network errors
        // are logged and not rethrown.
        if (s.ManagerUrl == null) return;
        try { Soap(s.ManagerUrl, NsEvt + "/Unsubscribe", s.ManagerUrl, "<wse:Unsubscribe/>", s.ManagerId); Log(s.PrinterIp + " 등록 해제"); }
        catch (Exception e) { Log(s.PrinterIp + " 해제 실패: " + e.Message); }
    }

    // ---------- WSD 스캐너 탐색 (포트 3702) ----------

    static string FindScannerService(string ip, out string model)
    {
        // model stays empty if the device description carries neither ModelName nor FriendlyName.
        model = "";
        // Probe(ScanDeviceType) 응답에서 주소를 찾음 — 응답이 없으면 HP 3911 포트로 직접 조회
        string probe = Envelope(NsAddr2005 + "/Probe", "urn:schemas-xmlsoap-org:ws:2005:04:discovery",
            "<d:Probe><d:Types>wscn:ScanDeviceType</d:Types></d:Probe>");
        // Stays null until a ProbeMatch that belongs to this printer arrives.
        string probeResp = null;
        // 프린터로 가는 경로의 PC 주소에 묶고, 프린터 주소와 멀티캐스트로 번갈아 보냄
        IPAddress bindIp = IPAddress.Any;
        // Binding to the local address on the route to the printer makes probes leave from the
        // right adapter. If that fails, the socket binds to any address.
        try { bindIp = IPAddress.Parse(LocalAddressFor(ip)); } catch { }
        using (var udp = new UdpClient(new IPEndPoint(bindIp, 0)))
        {
            // Each Receive waits at most 1.2 seconds. A timeout throws SocketException, which ends
            // the current listening window early and moves on to the next send.
            udp.Client.ReceiveTimeout = 1200;
            byte[] data = Encoding.UTF8.GetBytes(probe);
            // Up to four sends: k=0 unicast to the printer, k=1 multicast, k=2 unicast, k=3
            // multicast. After each send it listens for up to 2 seconds, and the loop stops at the
            // first accepted ProbeMatch.
            for (int k = 0; k < 4 && probeResp == null; k++)
            {
                udp.Send(data, data.Length, new IPEndPoint(k % 2 == 0 ? IPAddress.Parse(ip) : IPAddress.Parse("239.255.255.250"), 3702));
                DateTime until = DateTime.Now.AddSeconds(2);
                while (DateTime.Now < until)
                {
                    try
                    {
                        IPEndPoint ep = null;
                        byte[] r = udp.Receive(ref ep);
                        string x = Encoding.UTF8.GetString(r);
                        // 다른 기기의 응답은 건너뜀
                        if (ep.Address.ToString() != ip && x.IndexOf("//" + ip + ":", StringComparison.Ordinal) < 0 && x.IndexOf("//" + ip + "/", StringComparison.Ordinal) < 0) continue;
                        if (x.Contains("ProbeMatch")) { probeResp = x; break; }
                    }
                    catch (SocketException) { break; }
                }
            }
        }
        string desc = null;
        if (probeResp == null)
        {
            // 일부 HP 기기는 WSD 탐색에 답하지 않고 3911 포트의 기기 상세만 직접 열어 줌
            string hpUrl = "http://" + ip + ":3911/";
            // With no probe reply, the device description is requested directly on port 3911 with
            // a WS-Transfer Get. Any error there is treated as no answer.
            try { desc = Soap(hpUrl, NsDT + "/Get", hpUrl, ""); }
            catch { desc = null; }
            if (desc == null || desc.IndexOf("ScannerServiceType", StringComparison.OrdinalIgnoreCase) < 0)
                throw new IOException("WSD 응답 없음 (프린터 WSD 스캔 기능 확인)");
            Log(ip + " WSD 탐색 답은 없지만 직접 접속 성공 (HP WSD 3911)");
            // A minimal fake probe reply is built, so the Address and XAddrs parsing below works
            // the same way for this path.
            probeResp = "<Address>" + hpUrl + "</Address><XAddrs>" + hpUrl + "</XAddrs>";
        }
        string scanService = Tag(probeResp, "Address");
        // XAddrs is a space-separated list. Entries with '[' (IPv6 literals) are dropped, and one
        // whose host is the printer IP is preferred over the first entry.
        var xaddrs = Tag(probeResp, "XAddrs").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(u => !u.Contains("[")).ToList();
        string xaddr = xaddrs.FirstOrDefault(u => SameHost(u, ip)) ?? xaddrs.FirstOrDefault();
        if (xaddr == null) throw new IOException("WSD 주소 없음");
        if (!SameHost(xaddr, ip))
        {
            Log(ip + " WSD 주소가 다른 곳을 가리킴(" + xaddr + ") → " + ip + " 로 바꿔 접속");
            xaddr = ForceHost(xaddr, ip);
        }
        // The description from port 3911 is reused. Otherwise it is fetched from the XAddr, with
        // the endpoint address from the probe as the To value.
        if (desc == null) desc = Soap(xaddr, NsDT + "/Get", scanService, ""); // 3911에서 이미 읽었으면 재사용
        model = Tag(desc, "ModelName");
        if (string.IsNullOrEmpty(model)) model = Tag(desc, "FriendlyName");
        // Each Hosted block is checked in order, and the first one whose Types contain a scanner
        // service type and whose Address is an http URL is returned.
        foreach (Match m in Regex.Matches(desc, @"<[^>]*:Hosted>(.*?)</[^>]*:Hosted>", RegexOptions.Singleline))
        {
            if (Tag(m.Value, "Types").IndexOf("ScannerServiceType", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string a = Tag(m.Value, "Address");
                if (a.StartsWith("http"))
                {
                    if (!SameHost(a, ip))
                    {
                        Log(ip + " 스캐너 주소가 다른 곳을 가리킴(" + a + ") → " + ip + " 로 바꿔 접속");
                        string orig = a;
                        a = ForceHost(a, ip);
                        // The rewritten URL maps back to the address the device announced, so Soap
                        // can retry with the original as To if the rewritten one is rejected.
                        lock (toAlias) toAlias[a] = orig;   // 바꾼 주소로 보냈다가 받는 주소 거절이 뜨면 원래 주소로 다시 시도
                    }
                    return a;
                }
            }
        }
        // SubscribeSafe matches this exact message text to set NoScanner, which switches the
        // printer to hourly retries.
        throw new IOException("스캐너 서비스 없음");
    }

    static bool SameHost(string url, string ip)
    {
        Uri u;
        // True only for an absolute URL whose host equals the IP, ignoring case. Malformed URLs
        // count as a different host.
        return Uri.TryCreate(url, UriKind.Absolute, out u) && string.Equals(u.Host, ip, StringComparison.OrdinalIgnoreCase);
    }

    static string ForceHost(string url, string ip)
    {
        try { var b = new UriBuilder(url) { Host = ip }; return b.Uri.AbsoluteUri; }
        catch { return url; }
    }

    // 프린터로 나가는 연결의 PC 쪽 IP 주소
    static string LocalAddressFor(string ip)
    {
        using (var s = new UdpClient())
        {
            // Connect on a UDP socket sends nothing. It makes the OS pick a route, and
            // LocalEndPoint then holds the source address for that route. Errors propagate to the
            // caller.
            s.Connect(ip, 3702); // 전송은 안 함, 경로만 정함
            return ((IPEndPoint)s.Client.LocalEndPoint).Address.ToString();
        }
    }

    // ---------- 수신 서버 ----------

    void AcceptLoop()
    {
        while (!stopping)
        {
            TcpClient c;
            // An exception while stopping ends the loop. Any other accept error is skipped and
            // accepting continues.
            try { c = listener.AcceptTcpClient(); }
            catch { if (stopping) break; continue; }
            // Each connection is handled on a pool thread, so one slow device does not hold up the
            // others.
            ThreadPool.QueueUserWorkItem(_ => HandleClient(c));
        }
    }

    void HandleClient(TcpClient c)
    {
        using (c)
        {
            try
            {
                // A read that stalls for 10 seconds throws and ends this request through the catch
                // below.
                c.ReceiveTimeout = 10000;
                var stream = c.GetStream();
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string path;
                // Reads the headers and the body (chunked or Content-Length) and returns the
                // request-target from the request line in path.
                byte[] body = HttpRead(stream, true, out path, headers);
                // 요청 줄이 절대 주소로 오면 경로만 꺼냄
                {
                    Uri pu;
                    if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out pu))
                        path = pu.AbsolutePath;
                }
                string text = Encoding.UTF8.GetString(body ?? new byte[0]);
                string remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
                {
                    // Only the last segment of the Action URI is logged, e.g.
                    // "ScanAvailableEvent".
                    string act = Tag(text, "Action");
                    Log("수신 " + remote + " " + path + " " + (body == null ? 0 : body.Length) + "바이트"
                        + ((act != "") ? " action=" + act.Substring(act.LastIndexOf('/') + 1) : ""));
                }
                // 진단용 — 수신한 이벤트 원문 보관
                try
                {
                    // Every received body is also written to the events folder under a name built
                    // from a millisecond timestamp and the sender IP. Failures there are ignored.
                    string edir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "events");
                    Directory.CreateDirectory(edir);
                    File.WriteAllText(Path.Combine(edir, DateTime.Now.ToString("MMdd_HHmmss_fff") + "_" + remote + ".xml"), text, Encoding.UTF8);
                }
                catch { }

                // 프린터 응답 규약 — 정상 응답은 "202"
                byte[] resp = Encoding.ASCII.GetBytes("HTTP/1.1 202 Accepted\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                // The 202 reply is written and flushed before the event is handled. The scan
                // itself runs on another pool item, so the reply never waits for it.
                stream.Write(resp, 0, resp.Length);
                stream.Flush();

                // The subscription is found by notify path first, then by sender IP. This still
                // works when a device posts to a different path.
                if (text.Contains("ScanAvailableEvent"))
                {
                    LastScanAt = DateTime.Now;
                    Subscription s;
                    lock (gate)
                        s = subs.Values.FirstOrDefault(x => x.NotifyPath == path)
                            ?? subs.Values.FirstOrDefault(x => x.PrinterIp == ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString());
                    // An event that matches no subscription is logged and dropped. No scan job is
                    // created.
                    if (s == null)
                    {
                        Log("알 수 없는 스캔 요청 경로: " + path);
                        return;
                    }
                    // The scan identifier is read untrimmed, because it is sent back exactly as
                    // received.
                    string scanId = TagRaw(text, "ScanIdentifier");
                    string input = Tag(text, "InputSource");
                    Log(s.PrinterIp + " 스캔 요청 수신 id=" + scanId + (input != "" ? " 원고=" + input : ""));
                    // The scan runs on its own pool item after this connection closes, so a long
                    // multi-page scan does not hold the socket.
                    ThreadPool.QueueUserWorkItem(_ => RunScan(s, scanId, input));
                }
                else if (text.Contains("SubscriptionEnd"))
                {
                    // 프린터가 구독을 끝냄 → 다시 등록
                    Log("프린터가 등록을 끝냄: " + path + " → 재등록");
                    Subscription s;
                    lock (gate) s = subs.Values.FirstOrDefault(x => x.NotifyPath == path);
                    // When the device ends a subscription, the printer is resubscribed straight
                    // away, not at the next timer tick.
                    if (s != null) ThreadPool.QueueUserWorkItem(_ => SubscribeSafe(s.PrinterIp));
                }
            }
            catch (Exception e) { Log("수신 처리 오류: " + e.Message); }
        }
    }

    void RunScan(Subscription s, string scanId, string eventInput)
    {
        // images ends up holding the pages from the first source that produced any, or stays empty
        // on failure.
        List<byte[]> images = new List<byte[]>();
        string error = null;
        try
        {
            string elems = s.Elements ?? "";
            // ADF support is judged by any element named ADF in the cached scanner elements. With
            // no cached elements, only the platen is tried.
            bool hasAdf = Regex.IsMatch(elems, @"<[^>]*:ADF>", RegexOptions.IgnoreCase);
            // 원고 선택 — 이벤트에 들어온 쪽, 없으면 ADF(있을 때) 다음 유리판 순으로 시도
            var sources = new List<string>();
            // A source named in the event is the only one tried. Otherwise the order is ADF (when
            // present) and then Platen.
            if (!string.IsNullOrEmpty(eventInput)) sources.Add(eventInput);
            else
            {
                if (hasAdf) sources.Add("ADF");
                sources.Add("Platen");
            }
            Exception lastErr = null;
            foreach (string src in sources)
            {
                // The first source that returns at least one page wins, and a later success clears
                // lastErr. Exceptions are logged per source, and the next source is tried.
                try { images = ScanWith(s, scanId, elems, src); if (images.Count > 0) { lastErr = null; break; } }
                catch (Exception e) { lastErr = e; Log(s.PrinterIp + " " + src + " 스캔 실패: " + e.Message); }
            }
            // With no pages, the last source error is reported, or a generic "no image" error if
            // every source returned zero pages without throwing.
            if (images.Count == 0) throw lastErr ?? new IOException("받은 이미지가 없습니다");
        }
        catch (Exception e) { error = e.Message; }
        // Failures end with a log line and a notice. Nothing is written to disk.
        if (error != null)
        {
            Log(s.PrinterIp + " 스캔 실패: " + error);
            Notify("스캔 실패", s.Model + ": " + error);
            return;
        }
        try
        {
            Directory.CreateDirectory(Config.SaveFolder);
            string name = "스캔_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The file name is a fixed prefix plus a yyyyMMdd_HHmmss timestamp. Unique adds a
            // numeric suffix when two scans fall in the same second.
            string file = Unique(Path.Combine(Config.SaveFolder, name + ".pdf"));
            // The collected JPEG pages are passed to PdfWriter.WriteJpegs in order.
            PdfWriter.WriteJpegs(file, images);
            Log(s.PrinterIp + " 저장 완료: " + file + " (" + images.Count + "쪽)");
            Notify("스캔 저장 완료", Path.GetFileName(file) + " · " + images.Count + "쪽");
            // Saved fires only after the PDF is written, with its full path.
            Saved(file);   // 예약 출력용
        }
        catch (Exception e)
        {
            Log("저장 실패: " + e.Message);
            Notify("스캔 저장 실패", e.Message);
        }
    }

    // 작업 생성 → 이미지 수신(최대 500장)
    List<byte[]> ScanWith(Subscription s, string scanId, string elems, string source)
    {
        // The ticket is the device's default document parameters, adjusted for this source. The
        // model is passed so the extra size block can be added for the models BuildTicket checks.
        string ticket = BuildTicket(elems, source, s.Model);
        string createBody =
            "<sca:CreateScanJobRequest><sca:ScanIdentifier>" + Esc(scanId) + "</sca:ScanIdentifier>" +
            (string.IsNullOrEmpty(s.Token) ? "" : "<sca:DestinationToken>" + Esc(s.Token) + "</sca:DestinationToken>") +
            "<sca:ScanTicket><sca:JobDescription><sca:JobName>TeldaTia Scan</sca:JobName><sca:JobOriginatingUserName>" + Esc(Config.DisplayName) + "</sca:JobOriginatingUserName><sca:JobInformation>TeldaTia</sca:JobInformation></sca:JobDescription>" + ticket + "</sca:ScanTicket></sca:CreateScanJobRequest>";
        string create = null;
        // 스캔 버튼 직후 잠깐은 프린터가 준비 중(NotAcceptingJobs, temporarily) → 1.5초 간격으로 몇 번 다시 시도
        for (int attempt = 1; ; attempt++)
        {
            // Up to six attempts. Only faults whose text mentions "temporarily" or
            // NotAcceptingJobs are retried, with a 1.5-second pause, i.e. at most 7.5 seconds of
            // waiting. Each failed body is saved with its error for diagnosis.
            try { create = Soap(s.ScannerUrl, NsScan + "/CreateScanJob", s.ScannerUrl, createBody); break; }
            catch (Exception e)
            {
                SaveDebug("createjob_" + s.PrinterIp + "_" + source + "_" + attempt, createBody + "\r\n\r\n<!-- " + e.Message + " -->");
                bool temp = e.Message.IndexOf("temporarily", StringComparison.OrdinalIgnoreCase) >= 0
                         || e.Message.IndexOf("NotAcceptingJobs", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!temp || attempt >= 6) throw;
                Log(s.PrinterIp + " 프린터가 아직 준비 중 → " + attempt + "번째 다시 시도");
                Thread.Sleep(1500);
            }
        }
        // Without a JobId no job exists, so the method throws. The JobToken is echoed back in
        // every RetrieveImage request.
        string jobId = Tag(create, "JobId");
        string token = Tag(create, "JobToken");
        if (jobId == "") throw new IOException("스캔 작업 생성 실패");
        Log(s.PrinterIp + " 작업 생성 " + source + " job=" + jobId);
        var images = new List<byte[]>();
        // Pages are requested one at a time with names Page1, Page2 and so on, up to 500.
        for (int m = 0; m < 500; m++)
        {
            // The JobId goes into the request as received, while the token is XML-escaped.
            string rr = "<sca:RetrieveImageRequest><sca:JobId>" + jobId + "</sca:JobId><sca:JobToken>" + Esc(token) + "</sca:JobToken><sca:DocumentDescription><sca:DocumentName>Page" + (m + 1) + "</sca:DocumentName></sca:DocumentDescription></sca:RetrieveImageRequest>";
            byte[] img;
            string fault;
            RetrieveImage(s.ScannerUrl, rr, out img, out fault);
            if (img == null)
            {
                // A fault on the very first page is an error, unless it is NoImagesAvailable. Any
                // empty reply after at least one page, or a NoImagesAvailable fault, ends the
                // document normally.
                if (images.Count == 0 && fault != null && !fault.Contains("NoImagesAvailable"))
                    throw new IOException(fault);
                break;
            }
            images.Add(img);
            Log(s.PrinterIp + " " + (m + 1) + "쪽 수신 " + img.Length + "바이트");
            // The platen delivers a single page, so retrieval stops after it.
            if (source == "Platen") break; // 유리판은 1장
        }
        return images;
    }

    // 기기 상세(스캐너 요소)
    static string GetElements(string scanner)
    {
        // Requests the description, configuration, status and default ticket in one call. The
        // reply text is cached in Subscription.Elements and read by RunScan and BuildTicket.
        return Soap(scanner, NsScan + "/GetScannerElements", scanner,
            "<sca:GetScannerElementsRequest><sca:RequestedElements>" +
            "<sca:Name>sca:ScannerDescription</sca:Name>" +
            "<sca:Name>sca:ScannerConfiguration</sca:Name>" +
            "<sca:Name>sca:ScannerStatus</sca:Name>" +
            "<sca:Name>sca:DefaultScanTicket</sca:Name>" +
            "</sca:RequestedElements></sca:GetScannerElementsRequest>");
    }

    // 스캔 옵션 — 기기 상세의 기본 옵션을 필요한 값만 보정(exif, 원고, 장수, 300dpi; HP는 A4 크기)
    static string BuildTicket(string elems, string source, string model = null)
    {
        // The backreference \1 makes the DocumentParameters tag use the same prefix as the
        // DefaultScanTicket tag. Group 2 is the inner XML of the default parameters.
        var m = Regex.Match(elems, @"<(\w+):DefaultScanTicket>.*?<\1:DocumentParameters>(.*?)</\1:DocumentParameters>", RegexOptions.Singleline);
        string dp = m.Groups[2].Value;
        // p is the device's own prefix, so every replacement below matches its tags. When no
        // default ticket is found, it is set to "sca" below.
        string p = Regex.Match(elems, @"<(\w+):DefaultScanTicket>", RegexOptions.Singleline).Groups[1].Value;
        // With no default ticket, a minimal one is used: exif, platen, RGB24, 300x300.
        if (dp == "")
        {
            p = "sca";
            dp = "<sca:Format>exif</sca:Format><sca:InputSource>Platen</sca:InputSource><sca:MediaSides><sca:MediaFront><sca:ColorProcessing>RGB24</sca:ColorProcessing><sca:Resolution><sca:Width>300</sca:Width><sca:Height>300</sca:Height></sca:Resolution></sca:MediaFront></sca:MediaSides>";
        }
        // The format is forced to exif and the input source to the chosen one. Tags that are
        // absent are left absent.
        dp = Regex.Replace(dp, "<" + p + ":Format>[^<]*<", "<" + p + ":Format>exif<");
        dp = Regex.Replace(dp, "<" + p + ":InputSource>[^<]*<", "<" + p + ":InputSource>" + source + "<");
        // 원고 개수(유리판=1, ADF=0 모두 전송)
        string images = (source == "Platen") ? "1" : "0";
        // The image count is 1 for the platen and 0 for the ADF. An existing ImagesToTransfer is
        // overwritten, otherwise it is inserted just before InputSource.
        if (dp.Contains(":ImagesToTransfer>")) dp = Regex.Replace(dp, "<" + p + ":ImagesToTransfer>[^<]*<", "<" + p + ":ImagesToTransfer>" + images + "<");
        else dp = Regex.Replace(dp, "(<" + p + ":InputSource>)", "<" + p + ":ImagesToTransfer>" + images + "</" + p + ":ImagesToTransfer>$1");
        // Resolution is set to 300x300 only when a Width of 300 appears anywhere in the scanner
        // elements. Otherwise the device default stays.
        if (Regex.IsMatch(elems, @"<\w+:Width>300</\w+:Width>"))
            dp = Regex.Replace(dp, "(<" + p + ":Resolution><" + p + ":Width>)\\d+(</" + p + ":Width><" + p + ":Height>)\\d+", "${1}300${2}300");
        // The size block is added only for the models matched by the model-name check, and only
        // when the ticket has no InputSize or ScanRegion yet.
        if ((model ?? "").IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0 && !dp.Contains(":InputSize>") && !dp.Contains(":ScanRegion>"))
        {
            dp = AddA4Size(dp, p, elems, source);
        }
        // The parameters element redeclares p with the scan namespace, so the prefix resolves
        // however the surrounding envelope names it.
        return "<" + p + ":DocumentParameters xmlns:" + p + "=\"http://schemas.microsoft.com/windows/2006/08/wdp/scan\">" + dp + "</" + p + ":DocumentParameters>";
    }

    // HP 기기용 — InputSize(입력 용지 크기)와 ScanRegion(스캔 영역)을 A4로 명시(Exposure 등 앞에 넣음)
    static string AddA4Size(string dp, string p, string elems, string source)
    {
        // The default size is used unless the device reports a smaller maximum.
        int maxW = 8268, maxH = 11693; // A4 = 8.27 x 11.69 인치 (1/1000인치)
        // The maximum size for the chosen source is read from the elements: ADFMaximumSize for the
        // ADF, PlatenMaximumSize otherwise.
        var mx = Regex.Match(elems, @"<\w+:" + (source == "ADF" ? "ADFMaximumSize" : "PlatenMaximumSize") + @">\s*<\w+:Width>(\d+)</\w+:Width>\s*<\w+:Height>(\d+)</\w+:Height>", RegexOptions.Singleline);
        if (mx.Success)
        {
            // Each side is clamped to the device maximum. For example, a maximum of 8500x11000
            // gives 8268x11000.
            maxW = Math.Min(maxW, int.Parse(mx.Groups[1].Value));
            maxH = Math.Min(maxH, int.Parse(mx.Groups[2].Value));
        }
        string ins = "<" + p + ":InputSize><" + p + ":InputMediaSize><" + p + ":Width>" + maxW + "</" + p + ":Width><" + p + ":Height>" + maxH + "</" + p + ":Height></" + p + ":InputMediaSize></" + p + ":InputSize>";
        var lead = Regex.Match(dp, "<" + p + ":(Exposure|Scaling|Rotation|MediaSides)[ >]");
        // InputSize goes before the first Exposure, Scaling, Rotation or MediaSides tag, or at the
        // end when none is present.
        dp = lead.Success ? dp.Insert(lead.Index, ins) : dp + ins;
        string region =
            "<" + p + ":ScanRegion><" + p + ":ScanRegionXOffset>0</" + p + ":ScanRegionXOffset><" + p + ":ScanRegionYOffset>0</" + p + ":ScanRegionYOffset><" +
            p + ":ScanRegionWidth>" + maxW + "</" + p + ":ScanRegionWidth><" + p + ":ScanRegionHeight>" + maxH + "</" + p + ":ScanRegionHeight></" + p + ":ScanRegion>";
        // The same full-page region is placed first inside every MediaFront and MediaBack.
        dp = Regex.Replace(dp, "(<" + p + ":Media(Front|Back)>)", "${1}" + region);
        return dp;
    }

    // RetrieveImage는 바이너리 이미지가 들어 있어 UTF-8 문자열 처리를 쓰지 않음
    static void RetrieveImage(string url, string body, out byte[] image, out string fault)
    {
        // Works on raw bytes, because the reply is multipart with a binary image part. Sets image
        // to the JPEG bytes, or fault to a short error text, and throws only on transport errors.
        image = null;
        fault = null;
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.Proxy = null;
        // The 120-second timeouts are longer than Soap's 15 seconds, because a page can take time
        // to scan and transfer.
        req.Timeout = 120000;
        req.ReadWriteTimeout = 120000;
        req.ContentType = "application/soap+xml; charset=utf-8";
        byte[] data = Encoding.UTF8.GetBytes(Envelope(NsScan + "/RetrieveImage", url, body));
        req.ContentLength = data.Length;
        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        HttpWebResponse resp;
        // An HTTP error status still carries a body (usually a SOAP fault), so it is read, not
        // thrown. Only a failure with no response at all is rethrown.
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) throw; }
        using (resp)
        {
            byte[] all;
            using (var st = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                st.CopyTo(ms);
                all = ms.ToArray();
            }
            string ct = resp.ContentType ?? "";
            // Without a boundary in Content-Type the reply is not multipart, so its text is
            // checked for a fault.
            var bm = Regex.Match(ct, @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (!bm.Success)
            {
                string text = Encoding.UTF8.GetString(all);
                fault = FaultText(text) ?? ("응답 형식 오류 " + (int)resp.StatusCode);
                return;
            }
            // Parts are scanned in order, and the first image found is returned.
            foreach (var part in Multipart(all, bm.Groups[1].Value))
            {
                // Each part's headers end at the first blank line. A part without one is skipped.
                int sep = IndexOf(part, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
                if (sep < 0) continue;
                string head = Encoding.ASCII.GetString(part, 0, sep);
                // An XML part that is not marked as image or octet data is checked for a fault. An
                // XML part without a fault (the normal response envelope) is skipped.
                if (head.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0 && head.IndexOf("Content-Type", StringComparison.OrdinalIgnoreCase) >= 0 && head.IndexOf("image", StringComparison.OrdinalIgnoreCase) < 0 && head.IndexOf("octet", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    string text = Encoding.UTF8.GetString(part, sep + 4, part.Length - sep - 4);
                    string f = FaultText(text);
                    if (f != null) { fault = f; return; }
                    continue;
                }
                int len = part.Length - sep - 4;
                if (len <= 0) continue;
                byte[] img = new byte[len];
                Buffer.BlockCopy(part, sep + 4, img, 0, len);
                // A part starting with FF D8 is taken as the image.
                if (img.Length > 4 && img[0] == 0xFF && img[1] == 0xD8) { image = img; return; }
                // Otherwise the bytes from the first FF D8 FF onward are kept, which drops any
                // leading bytes before the JPEG.
                int jpg = IndexOf(img, new byte[] { 0xFF, 0xD8, 0xFF }, 0);
                if (jpg >= 0) { image = new byte[img.Length - jpg]; Buffer.BlockCopy(img, jpg, image, 0, image.Length); return; }
            }
            // Multipart with no image and no fault becomes this fault, and ScanWith then treats it
            // as the end of the pages.
            fault = "이미지 없음";
        }
    }

    // 기기가 보낸 SOAP Fault를 짧은 글로 돌려줌(Fault가 아니면 null)
    static string FaultText(string xml)
    {
        // Any text containing "Fault" is treated as a fault. When several Value elements exist,
        // the last one is used, with the Text element after it.
        if (!xml.Contains("Fault")) return null;
        string v = Tag(xml, "Value");
        var mv = Regex.Matches(xml, @"<[^>]*:Value>([^<]*)<");
        if (mv.Count > 1) v = mv[mv.Count - 1].Groups[1].Value;
        string t = Tag(xml, "Text");
        return (v + " " + t).Trim();
    }

    /// <summary>
    /// Lazily yields each part's bytes between boundary delimiters. For "--B\r\nX\r\n--B--" it
    /// yields the single part "X".
    /// </summary>
    static IEnumerable<byte[]> Multipart(byte[] data, string boundary)
    {
        byte[] b = Encoding.ASCII.GetBytes("--" + boundary);
        int i = IndexOf(data, b, 0);
        while (i >= 0)
        {
            int start = i + b.Length;
            // A delimiter followed by "--" is the closing one and ends the sequence.
            if (start + 2 <= data.Length && data[start] == '-' && data[start + 1] == '-') break;
            // The line break after a delimiter is skipped when it starts with CR, and both CR and
            // LF are stepped over.
            if (start + 2 <= data.Length && data[start] == 13) start += 2;
            int next = IndexOf(data, b, start);
            int end = next < 0 ? data.Length : next;
            // The CRLF before the next delimiter belongs to the delimiter, not to the part, so it
            // is trimmed.
            if (end - 2 >= start && data[end - 2] == 13 && data[end - 1] == 10) end -= 2;
            var part = new byte[Math.Max(0, end - start)];
            Buffer.BlockCopy(data, start, part, 0, part.Length);
            yield return part;
            i = next;
        }
    }

    static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        // Plain byte-by-byte search. It returns -1 when the needle is not found or is longer than
        // the rest of the array.
        for (int i = from; i <= hay.Length - needle.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    // ---------- SOAP 송수신 ----------

    static string Envelope(string action, string to, string body, string identifier = null)
    {
        const string NS = "http://schemas.microsoft.com/windows/2006/08/wdp/scan";
        // Builds a SOAP 1.2 envelope with WS-Addressing To, Action, a new MessageID and an
        // anonymous ReplyTo, plus an optional eventing Identifier. The discovery prefixes are
        // declared only when the body contains a Probe.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:wse=\"http://schemas.xmlsoap.org/ws/2004/08/eventing\" xmlns:sca=\"" + NS + "\"" +
            (body.Contains("d:Probe") ? " xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:wscn=\"" + NS + "\"" : "") + ">" +
            "<soap:Header><wsa:To soap:mustUnderstand=\"1\">" + Esc(to) + "</wsa:To><wsa:Action soap:mustUnderstand=\"1\">" + action + "</wsa:Action><wsa:MessageID>urn:uuid:" + Guid.NewGuid() + "</wsa:MessageID><wsa:ReplyTo><wsa:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>" +
            (string.IsNullOrEmpty(identifier) ? "" : "<wse:Identifier>" + Esc(identifier) + "</wse:Identifier>") +
            "</soap:Header><soap:Body>" + body + "</soap:Body></soap:Envelope>";
    }

    const string NsDT = "http://schemas.xmlsoap.org/ws/2004/09/transfer";
    const string NsAddr2005 = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

    static string Soap(string url, string action, string to, string body, string identifier = null)
    {
        // A learned To value replaces the URL only when the caller used the URL itself as To.
        // Explicit To values such as a probe's endpoint address are sent as given.
        if (to == url)
        {
            string learned;
            lock (toAlias) { if (toLearned.TryGetValue(url, out learned)) to = learned; }   // 이 기기가 받아 준 받는 주소
        }
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.Proxy = null;
        // Normal requests time out after 15 seconds, both for connecting and for reading.
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.ContentType = "application/soap+xml; charset=utf-8";
        byte[] data = Encoding.UTF8.GetBytes(Envelope(action, to, body, identifier));
        req.ContentLength = data.Length;
        // A failed request write is rethrown as IOException with the URL appended, so logs show
        // which device failed.
        try { using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length); }
        catch (WebException e) { throw new IOException(e.Message + " (" + url + ")", e); }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) throw; }
        using (resp)
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            string text = sr.ReadToEnd();
            // Status 400 and above is an error. Only a DestinationUnreachable fault gets one retry
            // with another To value.
            if ((int)resp.StatusCode >= 400)
            {
                string fault = FaultText(text) ?? "";
                if (fault.IndexOf("DestinationUnreachable", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // 받는 주소 거절 → 기기가 가리키던 원래 주소로 한 번 더(예: 프린터 내부 주소)
                    string alt;
                    // The first choice is the original address recorded when the URL's host was
                    // rewritten.
                    lock (toAlias) toAlias.TryGetValue(to, out alt);
                    if (alt == null && to == url)
                    {
                        // 가리키는 주소가 없고 기기 포트가 80이 아니면(HP 등) 포트를 뺀 주소로
                        Uri u0;
                        if (Uri.TryCreate(url, UriKind.Absolute, out u0) && u0.Port != 80)
                            alt = new UriBuilder(u0) { Port = -1 }.Uri.AbsoluteUri;
                    }
                    // When the rejected To was not a URL (for example a urn endpoint), the device
                    // URL is tried as To.
                    if (alt == null && to != url && !to.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        alt = url; // 주소가 아닌 받는 주소를 거절하면 기기 주소로 다시 보냄
                    // At most one retry. SoapTo does not retry again, and an alternative equal to
                    // the rejected To is not sent.
                    if (alt != null && alt != to)
                    {
                        Log("받는 주소(To) 거절 → 다시 시도: " + to + " ⇒ " + alt);
                        return SoapTo(url, action, alt, body, identifier);
                    }
                }
                // The error text includes the status, the fault text and the To value that was
                // rejected.
                throw new IOException("장치 오류 " + (int)resp.StatusCode + ": " + fault + " [To=" + to + "]");
            }
            return text;
        }
    }

    // 다른 받는 주소(To)로 한 번 보냄 — 성공하면 이 기기에 맞는 받는 주소로 기억
    static string SoapTo(string url, string action, string to, string body, string identifier)
    {
        // Sends once with the given To value. Any error is thrown, with no further retries.
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.Proxy = null;
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.ContentType = "application/soap+xml; charset=utf-8";
        byte[] data = Encoding.UTF8.GetBytes(Envelope(action, to, body, identifier));
        req.ContentLength = data.Length;
        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) throw; }
        using (resp)
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            string text = sr.ReadToEnd();
            if ((int)resp.StatusCode >= 400)
                throw new IOException("장치 오류 " + (int)resp.StatusCode + ": " + (FaultText(text) ?? "") + " [To=" + to + "]");
            // A success records this To value for the URL, so later Soap calls with to == url use
            // it from the start.
            lock (toAlias) toLearned[url] = to;
            return text;
        }
    }

    // HTTP 메시지 읽기 (request=true면 요청 줄 파싱)
    static byte[] HttpRead(Stream s, bool request, out string path, Dictionary<string, string> headers)
    {
        // Headers are read byte by byte until CRLF CRLF, so no body bytes are consumed early.
        path = "";
        var head = new MemoryStream();
        int state = 0;
        // 헤더 끝(\r\n\r\n) 찾기
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) break;
            head.WriteByte((byte)b);
            // The state counts CR, LF, CR, LF in sequence: "\r\n\r\n" moves it through 1, 2, 3 and
            // 4. Any other byte resets it to 0, or to 1 if it is a CR.
            if (b == '\r' && (state == 0 || state == 2)) state++;
            else if (b == '\n' && (state == 1 || state == 3)) state++;
            else state = b == '\r' ? 1 : 0;
            if (state == 4) break;
            // Headers over 64 KB abort the request. End of stream simply stops reading with
            // whatever arrived.
            if (head.Length > 65536) throw new IOException("헤더 과다");
        }
        string text = Encoding.ASCII.GetString(head.ToArray());
        string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
        if (lines.Length > 0 && request)
        {
            // From "POST /path HTTP/1.1" the second space-separated token becomes path.
            string[] parts = lines[0].Split(' ');
            if (parts.Length > 1) path = parts[1];
        }
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            // Lines without a colon (the request line, the blank end) are skipped. A repeated
            // header keeps its last value.
            if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
        }
        var body = new MemoryStream();
        string te, cl;
        // Chunked transfer takes priority over Content-Length when both headers are present.
        if (headers.TryGetValue("Transfer-Encoding", out te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            while (true)
            {
                string sizeLine = ReadLine(s);
                // The size is hex, and any extension after ';' is ignored: "1a;x" gives 26. A
                // malformed line throws FormatException.
                int len = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
                // A zero-size chunk ends the body. One more line is read for the terminating blank
                // line, and multi-line trailers are not parsed.
                if (len == 0) { ReadLine(s); break; }
                ReadBody(s, body, len);
                ReadLine(s);
            }
        }
        else if (headers.TryGetValue("Content-Length", out cl))
        {
            // Without either header the body is empty. A non-numeric Content-Length throws.
            int len = int.Parse(cl);
            ReadBody(s, body, len);
        }
        // The returned body may be shorter than declared if the stream ended early.
        return body.ToArray();
    }

    // 본문을 작은 버퍼로 나눠 읽음 — 실제로 받은 만큼만 메모리에 둔다
    static void ReadBody(Stream s, MemoryStream body, int len)
    {
        // Stops quietly at end of stream, so a truncated body is returned as whatever arrived.
        if (len < 0) throw new IOException("본문 길이 오류");
        // The buffer is at most 8 KB, however large the declared length is.
        var buf = new byte[Math.Min(len, 8192)];
        int off = 0;
        while (off < len)
        {
            int n = s.Read(buf, 0, Math.Min(buf.Length, len - off));
            if (n <= 0) break;
            body.Write(buf, 0, n);
            off += n;
        }
    }

    /// <summary>
    /// Reads up to LF and drops every CR. Bytes become chars one to one, which is enough for the
    /// ASCII chunk-size lines.
    /// </summary>
    static string ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = s.ReadByte()) >= 0)
        {
            if (b == '\n') break;
            if (b != '\r') sb.Append((char)b);
        }
        return sb.ToString();
    }

    // ---------- XML 보조 ----------

    static string Tag(string xml, string local)
    {
        // Returns the trimmed, entity-decoded text of the first element with this local name under
        // any prefix, e.g. "PT1H" from "<wse:Expires>PT1H</wse:Expires>". Elements that contain
        // child elements do not match, so the result is "" for them, for missing tags and for null
        // input.
        if (xml == null) return "";
        var m = Regex.Match(xml, @"<(?:[\w-]+:)?" + local + @"(?:\s[^>]*)?>([^<]*)</(?:[\w-]+:)?" + local + ">");
        return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
    }

    static void SaveDebug(string name, string text)
    {
        try
        {
            // Debug files go to the same events folder as received events. The same name
            // overwrites the previous file.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "events");
            Directory.CreateDirectory(dir);
            // Colons in the name are replaced with underscores, because they are not allowed in
            // Windows file names.
            File.WriteAllText(Path.Combine(dir, name.Replace(":", "_") + ".xml"), text ?? "", Encoding.UTF8);
        }
        catch { }
    }

    static string TagRaw(string xml, string local)
    {
        if (xml == null) return "";
        // Same match as Tag, but without trimming, for tokens and identifiers that must be echoed
        // back byte for byte.
        var m = Regex.Match(xml, @"<(?:[\w-]+:)?" + local + @"(?:\s[^>]*)?>([^<]*)</(?:[\w-]+:)?" + local + ">");
        return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value) : "";
    }

    /// <summary>
    /// XML-escapes text for element content. Null becomes an empty string.
    /// </summary>
    static string Esc(string s) { return SecurityElement.Escape(s ?? ""); }

    // PT1H, 2026-07-07T12:00:00Z 형식 모두 처리
    static TimeSpan ParseDuration(string v, TimeSpan fallback)
    {
        // "PT1H" is parsed as one hour. An absolute time becomes its distance from now, which can
        // be negative. Callers then apply the 2-minute floor. Any other text returns the fallback.
        if (string.IsNullOrEmpty(v)) return fallback;
        try
        {
            if (v.StartsWith("P")) return System.Xml.XmlConvert.ToTimeSpan(v);
            DateTime dt;
            if (DateTime.TryParse(v, out dt)) return dt.ToUniversalTime() - DateTime.UtcNow;
        }
        catch { }
        return fallback;
    }

    // 같은 이름의 파일이 있으면 _2, _3 … 을 붙인 이름
    internal static string Unique(string path)
    {
        // If "scan.pdf" exists, "scan_2.pdf" is tried, then "scan_3.pdf", and so on, and the first
        // free name is returned.
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(dir, name + "_" + n + ext);
            if (!File.Exists(candidate)) return candidate;
        }
    }

}
