/*
 * Receives scans in the tray, keeps itself current and starts the tray safely. AutoUpdate asks the
 * update server for the newest build's hash and size, downloads it beside the running exe, checks
 * it, and hands the exe replacement to a temporary batch script that relaunches the program with
 * the same arguments plus a no-update marker. ScanTray picks tray mode from the arguments, holds a
 * per-session named mutex so only one tray runs, and starts the receiver, heartbeat and
 * TrayContext. A background thread waits on two named events that other processes signal to reload
 * settings or exit. Exit is marshalled to the UI thread so the process really ends and the batch
 * can move the exe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Shortcuts
{
    public const string AdminName = "dortaren 프린터 관리자";

    /// <summary>관리자 바로가기가 걸어 둔 실행기(런처) 폴더.</summary>
    private static string LauncherDir { get {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TeldaTia", "AdminLauncher");
    } }

    /// <summary>UNC(\\서버\..) 또는 매핑된 네트워크 드라이브(Z:\..)의 경로인지.</summary>
    public static bool IsNetworkPath(string path) {
        // A leading double backslash counts as UNC; otherwise the drive root decides, so "Z:\docs"
        // is network only when Z: is a mapped drive. A relative path has an empty root and gives
        // false, and any exception (null, bad path) also gives false.
        try {
            if (path.StartsWith("\\\\")) return true;
            string root = System.IO.Path.GetPathRoot(path);
            return !String.IsNullOrEmpty(root)
                && new System.IO.DriveInfo(root).DriveType == System.IO.DriveType.Network;
        } catch { return false; }
    }

    /// <summary>
    /// Uses late-bound COM through reflection, so no interop assembly is needed. If the ProgID is
    /// not registered it returns without creating anything; COM errors after that propagate to the
    /// caller.
    /// </summary>
    public static void Create(string lnk, string target, string arguments,
        string workDir, string icon, string description)
    {
        // WScript.Shell COM (내장).
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { arguments ?? "" });
        if (!String.IsNullOrEmpty(workDir))
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
        // With no icon given the target itself is used, and ",0" selects its first icon, e.g.
        // "C:\app.exe,0".
        st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { (icon ?? target) + ",0" });
        st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { description ?? "" });
        st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
    }
}


/// <summary>
/// 설치/트레이 모드 공용 자동 업데이트.
///
/// - Profile: 센터(/profile-setup/*)의 버전을 물어 새 버전이면 내려받아
///   프로그램을 바꿔 끼우고 자기 자신을 다시 띄운다. 검사는 3초 제한, 다운로드는 20초 제한.
/// - Tray: 설치본(이 exe == 설치 폴더의 exe)이 트레이로 시작할 때만 검사한다.
///   다른 위치에서 실행한 경우는 개발/시험용이라 손대지 않는다.
///   실패해도 조용히 원래 동작 — 자동 업데이트 때문에 스캔 수신이 멈추면 안 된다.
///
/// 실행 중인 exe는 지워지지 않으므로(파일 잠금, 바꿔치기만 가능) 실제 교체는
/// 기존 파일을 .old로 옮긴 뒤 임시 배치로 제자리에 넣는 식으로 한다.
/// 교체가 끝나면 배치가 새 exe를 같은 인자로 다시 띄운다.
/// </summary>
internal static class AutoUpdate
{
    /// <summary>자기 자신이 띄우는 프로그램에 붙이는 표식 — 다시 업데이트하지 않게 한다(무한 반복 방지).</summary>
    public const string NoUpdateArg = "--no-update";

    // 업데이트 서버. 프로그램 자신(Application.ExecutablePath)을 교체하므로
    // 설치 마법사(GUI) / 트레이 구분 없이 각자의 exe 를 바꾼다.
    private const string Center = "https://updates.example:5443";

    // ---------- 설치 마법사(GUI) 모드 ----------
    /// <summary>true를 돌려주면 업데이트를 시작하고 호출자는 종료한다(= 새 버전이 맡는다).</summary>
    public static bool Profile(string[] args) {
        // The download goes to a sibling ".new" file, which every failure path deletes so no
        // half-downloaded file is left behind.
        string self = Application.ExecutablePath, next = self + ".new";
        try {
            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string json;
            using (WebResponse r = Request("/profile-setup/info", 3000).GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                json = s.ReadToEnd();
            Dictionary<string, object> info =
                new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // Lower-cased so it compares equal to Sha256(), which returns lower-case hex. A
            // missing key throws, which the catch turns into "no update".
            string sha = Convert.ToString(info["sha256"]).ToLowerInvariant();
            long size = Convert.ToInt64(info["size"]);
            // Sanity bounds: a SHA-256 hex string is exactly 64 characters, and a size outside
            // 100,000 to 50,000,000 bytes is rejected before anything is downloaded.
            if (sha.Length != 64 || size < 100000 || size > 50000000) return false;
            if (Sha256(self) == sha) return false;                                 // 이미 최신

            using (WebResponse r = Request("/profile-setup/download", 20000).GetResponse())
            using (Stream s = r.GetResponseStream())
            using (FileStream f = File.Create(next))
                s.CopyTo(f);

            // 받은 파일의 크기·해시·원래 파일 이름·버전이 맞을 때만 바꿔 끼운다.
            Version cur = Ver(self), got = Ver(next);
            bool ok = new FileInfo(next).Length == size
                   && Sha256(next) == sha
                   && String.Equals(Original(next), "LanneDor.exe", StringComparison.OrdinalIgnoreCase)
                   && got != null && (cur == null || got > cur);
            if (!ok) { TryDelete(next); return false; }
            // True means the batch is already running; the caller has to exit, because the batch
            // keeps retrying until this exe is unlocked.
            return Swap(self, next, args);
        } catch { TryDelete(next); return false; }
    }

    /// <summary>트레이 모드는 설치본일 때만 검사 — 개발 중인 exe를 건드려 빌드를 망치지 않는다.</summary>
    public static bool Tray() {
        // Only the installed copy updates itself. GetFullPath normalises both paths and the
        // comparison ignores case, so a copy run from any other folder returns false.
        try {
            if (!String.Equals(Path.GetFullPath(Application.ExecutablePath),
                               Path.GetFullPath(ScanTray.InstalledExe),
                               StringComparison.OrdinalIgnoreCase)) return false;
        } catch { return false; }
        // Passing "--tray" makes the relaunched exe come back in tray mode rather than the setup
        // screen.
        return Profile(new [] { "--tray" });
    }

    /// <summary>
    /// Returns null when there is no FileVersion or it cannot be parsed as a Version, which Profile
    /// treats as "unknown".
    /// </summary>
    private static Version Ver(string path) {
        try { string v = FileVersionInfo.GetVersionInfo(path).FileVersion;
              return String.IsNullOrEmpty(v) ? null : new Version(v); } catch { return null; }
    }
    private static string Original(string path) {
        try { return FileVersionInfo.GetVersionInfo(path).OriginalFilename ?? ""; } catch { return ""; }
    }
    /// <summary>
    /// Hashes the whole file and returns 64 lower-case hex characters with no dashes. IO errors are
    /// not caught here; Profile's catch handles them.
    /// </summary>
    private static string Sha256(string path) {
        using (FileStream f = File.OpenRead(path))
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>실행 중인 exe는 .old로 옮기고 새것을 자리에 넣은 뒤 다시 띄우는 임시 배치를 건다.</summary>
    private static bool Swap(string self, string next, string[] args) {
        // The script name carries the process id, so two instances updating at once do not
        // overwrite each other's script.
        string old = self + ".old", cmd = Path.Combine(Path.GetTempPath(),
            "teldatia_update_" + Process.GetCurrentProcess().Id + ".cmd");
        StringBuilder tail = new StringBuilder();
        // Each argument is quoted with embedded quotes removed so it cannot break the batch
        // quoting; {"--tray"} becomes ` "--tray" --no-update`, and the marker stops the relaunched
        // exe from updating again.
        foreach (string a in args) tail.Append(" \"").Append(a.Replace("\"", "")).Append("\"");
        tail.Append(" ").Append(NoUpdateArg);
        // The script waits one second and tries to move the running exe to ".old", retrying about
        // 30 times while this process still locks it. It then moves ".new" into place, or moves
        // ".old" back if that fails, starts the exe, and deletes ".old" and itself (%~f0). It is
        // written as UTF-8 without a BOM under code page 65001 so non-ASCII paths survive.
        File.WriteAllText(cmd,
            "@echo off\r\nchcp 65001 >nul\r\nset /a n=0\r\n" +
            ":wait\r\ntimeout /t 1 /nobreak >nul\r\n" +
            "move /y \"" + self + "\" \"" + old + "\" >nul 2>&1 || (set /a n+=1 & if %n% lss 30 goto wait)\r\n" +
            "move /y \"" + next + "\" \"" + self + "\" >nul 2>&1 || move /y \"" + old + "\" \"" + self + "\" >nul 2>&1\r\n" +
            "start \"\" \"" + self + "\"" + tail + "\r\n" +
            "del \"" + old + "\" >nul 2>&1\r\ndel \"%~f0\" >nul 2>&1\r\n",
            new UTF8Encoding(false));
        // Runs the script through cmd.exe from the system folder by full path, in a hidden window.
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                                           "/c \"" + cmd + "\"")
            { WorkingDirectory = Environment.SystemDirectory, UseShellExecute = true,
              WindowStyle = ProcessWindowStyle.Hidden });
        return true;
    }

    /// <summary>
    /// The same timeout covers getting the response and reading its stream. Proxy null sends
    /// requests directly, bypassing any system proxy.
    /// </summary>
    private static HttpWebRequest Request(string route, int timeout) {
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(Center + route);
        q.Timeout = timeout; q.ReadWriteTimeout = timeout; q.Proxy = null;
        q.UserAgent = "LanneDor/v2.12";
        return q;
    }
}

/// <summary>수신기 설정.</summary>
public sealed class ReceiverConfig
{
    public string DisplayName;                              // 프린터에 보일 받는 곳 이름
    public string SaveFolder;
    public List<string> Printers = new List<string>();      // 스캔 수신처
    public List<string> CountPrinters = new List<string>(); // 장수 조회 대상
    /// <summary>
    /// Default receive port when the settings do not override it; the lists below start empty,
    /// never null.
    /// </summary>
    public int Port = 5390;
    public bool OpenFolderAfterScan;
    public bool FtpEnabled = true;                          // FTP 스캔 수신
    public int FtpPort = 21;
    public bool FtpAllowAnonymous = true;                   // 익명 로그인 허용
    public string FtpUser;                                  // FTP 계정
    public string FtpPassword;
    public List<string> CanonFtp = new List<string>();      // 캐논 FTP 수신처
}

/// <summary>dortaren 스캔 수신 — 트레이 모드(상시 수신).</summary>
internal static class ScanTray
{
    /// <summary>
    /// The "Local\" prefix puts these kernel objects in the current logon session, so each
    /// signed-in user gets a separate tray instance and signals.
    /// </summary>
    public const string TrayMutex = "Local\\TeldaTia.Manager.Tray";
    public const string ReloadEvent = "Local\\TeldaTia.Manager.Reload";
    public const string ExitEvent = "Local\\TeldaTia.Manager.Exit";

    public static string InstalledExe { get {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TeldaTia", "Manager", "TeldaTia_Manager.exe");
    } }

    /// <summary>트레이 모드가 이미 돌고 있는지.</summary>
    public static bool IsRunning() {
        // Only checks that the mutex exists; the handle is disposed at once so this check never
        // keeps the mutex alive.
        Mutex m;
        if (Mutex.TryOpenExisting(TrayMutex, out m)) { m.Dispose(); return true; }
        return false;
    }

    /// <summary>--tray면 트레이, --install이면 설치 화면. 인자 없이 설치본을 띄우면 트레이가 없을 때만 트레이.</summary>
    public static bool ShouldRunTray(string[] args) {
        // "--tray" wins over "--install" when both are given. Any other non-empty argument list
        // returns false, so the installed exe started with only "--no-update" does not enter tray
        // mode.
        if (Array.IndexOf(args, "--tray") >= 0) return true;
        if (Array.IndexOf(args, "--install") >= 0) return false;
        try {
            // With no arguments, the installed exe opens the tray only if no tray is already
            // running.
            if (args.Length == 0 && String.Equals(Path.GetFullPath(Application.ExecutablePath),
                                                  Path.GetFullPath(InstalledExe),
                                                  StringComparison.OrdinalIgnoreCase))
                return !IsRunning();
        } catch { }
        return false;
    }

    public static void Run() {
        bool created;
        // initiallyOwned only takes effect when the mutex is newly created; otherwise this
        // instance must wait for the current owner.
        using (Mutex mutex = new Mutex(true, TrayMutex, out created)) {
            if (!created) {
                // 이전 인스턴스(교체 중)가 나갈 때까지 잠시 기다린다.
                bool got = false;
                // Waits up to 20 s for an instance being replaced to end. An abandoned mutex means
                // the owner exited without releasing it; ownership still passes to this thread, so
                // it counts as acquired.
                try { got = mutex.WaitOne(20000); } catch (AbandonedMutexException) { got = true; }
                if (!got) return;
            }
            Receiver receiver = new Receiver(Receiver.LoadConfig(new string[0]));
            try { receiver.Start(); }
            catch (SocketException e) {
                Receiver.Log("수신 포트를 열지 못함: " + e.Message);
                // When the port cannot be opened, the program relaunches itself once with
                // "--again", and that marker prevents an endless relaunch loop.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "--again") < 0) {
                    try {
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--tray --again")
                            { UseShellExecute = true });
                        Receiver.Log("프로그램을 다시 켭니다");
                    } catch { }
                }
                // Released explicitly so the relaunched instance can take the mutex without
                // waiting out its 20-second timeout.
                try { mutex.ReleaseMutex(); } catch { }
                return;
            }
            Heartbeat.Start(receiver);
            TrayContext ctx = new TrayContext(receiver);
            // Opens or creates the named auto-reset events; each Set wakes exactly one wait.
            EventWaitHandle reload = new EventWaitHandle(false, EventResetMode.AutoReset, ReloadEvent);
            EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEvent);
            // 설정 다시 읽기 / 종료 신호를 기다리는 스레드.
            Thread signal = new Thread(() => {
                try {
                    // WaitAny returns 0 for reload, so settings are reloaded and the loop waits
                    // again. Any other index leaves the loop and means exit. Reload errors are
                    // logged so one bad reload does not end the loop.
                    while (WaitHandle.WaitAny(new WaitHandle[] { reload, exit }) == 0) {
                        try { receiver.ReloadConfig(); }
                        catch (Exception e) { Receiver.Log("설정 다시 읽기 실패: " + e.Message); }
                    }
                    Receiver.Log("종료 신호 받음 (프로그램 교체)");
                    ctx.RequestExit();
                } catch { }
            }) { IsBackground = true, Name = "tray-signal" };
            signal.Start();
            // Blocks until ExitThread is called on the context; the receiver is stopped
            // afterwards, and the mutex is released as the using block ends.
            Application.Run(ctx);
            receiver.Stop();
        }
    }
}

/// <summary>
/// 트레이(작업표시줄) 앱. 종료 요청은 동기화 컨텍스트로 UI 스레드에 보낸다.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon icon = new NotifyIcon();
    private readonly Receiver receiver;
    /// <summary>
    /// The UI thread's context, which RequestExit uses to run the exit on the thread that owns the
    /// icon.
    /// </summary>
    private SynchronizationContext sync;
    private System.Threading.Timer promoteTimer;
    private int promoteTries;

    /// <summary>
    /// Builds the menu, wires the receiver callbacks, and starts a timer that tries to pin the icon
    /// to the visible taskbar area.
    /// </summary>
    public TrayContext(Receiver r) {
        receiver = r;
        icon.Icon = LoadTrayIcon();
        icon.Text = "dortaren 스캔 수신 v2.12";
        icon.Visible = true;
        // 트레이 메뉴
        var menu = new ContextMenuStrip();
        var install = menu.Items.Add("프린터 설치 / 추가...", null, delegate { OpenInstaller(); });
        install.Font = new Font(install.Font, FontStyle.Bold);
        menu.Items.Add("-");
        menu.Items.Add("스캔 폴더 열기", null, delegate { OpenFolder(); });
        menu.Items.Add("상태 보기", null, delegate { MessageBox.Show(receiver.StatusText(), "dortaren 스캔 수신"); });
        menu.Items.Add("프린터 장수 보기", null, delegate { PageCountWindow.Show(); });
        menu.Items.Add("표시 이름 바꾸기...", null, delegate { Rename(); });
        // Long jobs run on pool or separate threads so the menu and message loop stay responsive.
        menu.Items.Add("잉크 막힘 예방 테스트 인쇄...", null, delegate { ThreadPool.QueueUserWorkItem(delegate { NozzleCare.Run(receiver, true); }); });
        menu.Items.Add("스캔 다시 등록", null, delegate { receiver.ResubscribeAll(); ThreadPool.QueueUserWorkItem(delegate { receiver.EnsureCanonFtp(true, false); }); });
        // 폴더 스캔 수신처 수정 — 메뉴가 열릴 때 엡슨 외 수신처가 있을 때만 보인다.
        ToolStripItem folderItem = menu.Items.Add("폴더 스캔 수신처 수정", null, delegate {
            // The message box has no owner window because it is shown from a pool thread, not the
            // UI thread.
            ThreadPool.QueueUserWorkItem(delegate {
                var log = FolderScanStore.FixAll(true);
                foreach (string m in log) Receiver.Log(m);
                MessageBox.Show(log.Count == 0 ? "수정할 수신처가 없습니다." : String.Join("\n", log.ToArray()),
                    "폴더 스캔 수신처 수정", MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            });
        });
        menu.Items.Add("안 쓰는 스캔 수신처 지우기...", null, delegate {
            // STA is required for any Windows Forms dialog the cleanup shows on its own thread;
            // IsBackground keeps it from holding the process open at exit.
            Thread t = new Thread(delegate() { QuickSetCleanup.Run(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        });
        folderItem.Visible = false;
        // Visibility is recomputed on every open, so newly added entries appear without a restart;
        // if loading fails the item stays hidden.
        menu.Opening += delegate {
            bool any = false;
            try { foreach (FolderScanStore.Entry e in FolderScanStore.Load()) if (e.Kind != "epson") any = true; } catch { }
            folderItem.Visible = any;
        };
        menu.Items.Add("-");
        // The icon is hidden before ExitThread so it does not linger in the notification area
        // after the process ends.
        menu.Items.Add("종료", null, delegate { icon.Visible = false; ExitThread(); });
        icon.ContextMenuStrip = menu;

        // Read after the menu control has been created, because Windows Forms installs its
        // synchronization context on this thread at that point.
        sync = SynchronizationContext.Current;
        // 왼쪽 클릭에도 메뉴를 띄운다(NotifyIcon의 비공개 ShowContextMenu 호출).
        icon.MouseUp += delegate(object s, MouseEventArgs e) {
            // If the private method cannot be found or invoked, a left click does nothing instead
            // of throwing.
            if (e.Button == MouseButtons.Left)
                try { typeof(NotifyIcon).GetMethod("ShowContextMenu",
                         BindingFlags.Instance | BindingFlags.NonPublic).Invoke(icon, null); }
                catch { }
        };
        // Balloon errors are swallowed so a notification can never break the receiver that raised
        // it.
        receiver.Notify = delegate(string title, string text) {
            try { icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info); } catch { }
        };
        // The saved path is ignored; the option only decides whether the scan folder opens.
        receiver.Saved = delegate(string path) {
            if (receiver.Config.OpenFolderAfterScan) OpenFolder();
        };
        // Windows 11은 트레이 아이콘을 숨김 영역("^")에 넣는다 — NotifyIconSettings 의 IsPromoted 를 켜서
        // 작업표시줄에 보이게 한다. 등록 정보가 늦게 생길 수 있어 몇 번 간격을 두고 다시 본다.
        promoteTimer = new System.Threading.Timer(delegate { PromoteTrayIcon(); }, null, 3000, 20000);
    }

    // 프린터 화면에 보일 받는 곳 이름 바꾸기.
    private void Rename() {
        // A modal, top-most dialog. The text box limits input to 32 characters; the value is
        // trimmed, an empty name is rejected, and any character above 127 (e.g. Hangul) needs a
        // Yes before saving.
        using (Form f = new Form()) {
            f.Text = "프린터에 보일 이름"; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false;
            f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterScreen;
            f.ClientSize = new Size(380, 150); f.Font = new Font("Malgun Gothic", 9f); f.TopMost = true; f.Icon = icon.Icon;
            Label lb = new Label(); lb.Text = "프린터 패널의 '컴퓨터로 스캔' 목록에 보일 이름\r\n(영문·숫자 권장, 최대 32자)"; lb.Left = 16; lb.Top = 14; lb.Width = 350; lb.Height = 36;
            TextBox tb = new TextBox(); tb.Left = 16; tb.Top = 56; tb.Width = 348; tb.Text = receiver.Config.DisplayName; tb.MaxLength = 32;
            Button ok = new Button(); ok.Text = "저장 후 다시 등록"; ok.Left = 150; ok.Top = 98; ok.Width = 130; ok.DialogResult = DialogResult.OK;
            Button cancel = new Button(); cancel.Text = "취소"; cancel.Left = 288; cancel.Top = 98; cancel.Width = 76; cancel.DialogResult = DialogResult.Cancel;
            f.Controls.AddRange(new Control[] { lb, tb, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
            if (f.ShowDialog() != DialogResult.OK) return;
            string name = tb.Text.Trim();
            if (name.Length == 0) { MessageBox.Show("이름을 입력하세요.", "dortaren 스캔 수신"); return; }
            // 영문 외 글자는 일부 프린터 화면에서 깨질 수 있어 경고 후 받아 준다.
            if (name.Any(delegate(char ch) { return ch > 127; })
                && MessageBox.Show("한글 등 영문 외 글자는 일부 프린터 화면에서 깨져 보일 수 있습니다. 그대로 저장할까요?",
                    "dortaren 스캔 수신", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try {
                // Failures from saving or re-registering are shown to the user instead of
                // propagating to the menu handler.
                receiver.SetDisplayName(name);
                icon.ShowBalloonTip(4000, "표시 이름 변경", "'" + name + "'(으)로 프린터에 다시 등록합니다.", ToolTipIcon.Info);
            } catch (Exception e) { MessageBox.Show("저장 실패: " + e.Message, "dortaren 스캔 수신"); }
        }
    }

    /// <summary>
    /// Loads the embedded "scan.ico" at the small-icon size; a missing resource or a bad icon falls
    /// back to the stock application icon.
    /// </summary>
    public static Icon LoadTrayIcon() {
        // exe에 리소스로 넣은 스캐너 아이콘(scan.ico).
        try {
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("scan.ico"))
                if (st != null) return new Icon(st, SystemInformation.SmallIconSize);
        } catch { }
        return SystemIcons.Application; // 안전망
    }

    /// <summary>종료 신호 — UI 스레드에서 끝낸다(교체기가 .old 를 지우려면 완전히 나가야 한다).</summary>
    public void RequestExit() {
        Action quit = delegate {
            try { icon.Visible = false; } catch { }
            ExitThread();
        };
        if (sync != null) { sync.Post(delegate { quit(); }, null); return; }
        Application.Exit();
    }

    /// <summary>
    /// A separate "--install" process makes ShouldRunTray return false there, so the setup screen
    /// opens while this tray keeps receiving.
    /// </summary>
    private void OpenInstaller() {
        // 프린터 설치/추가는 새 프로세스(--install)에서 설치 화면만 띄운다.
        try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--install")
              { UseShellExecute = true }); }
        catch (Exception e) { MessageBox.Show("설치 화면을 열지 못했습니다: " + e.Message, "dortaren 프린터 매니저"); }
    }

    /// <summary>
    /// The timer calls this at 3 s and then every 20 s. After six tries, or on the tick after the
    /// program's entry is found (promoteTries set to 99), it disposes the timer. A missing settings
    /// key just waits for the next try.
    /// </summary>
    void PromoteTrayIcon() {
        if (++promoteTries > 6) { try { promoteTimer.Dispose(); } catch { } return; }
        try {
            using (Microsoft.Win32.RegistryKey nis = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Control Panel\NotifyIconSettings", true)) {
                if (nis == null) return;
                foreach (string k in nis.GetSubKeyNames()) {
                    using (Microsoft.Win32.RegistryKey e = nis.OpenSubKey(k, true)) {
                        if (e == null) continue;
                        string p = e.GetValue("ExecutablePath") as string;
                        if (p == null || !p.EndsWith(Path.GetFileName(Application.ExecutablePath),
                                StringComparison.OrdinalIgnoreCase)) continue;
                        // IsPromoted=1: 숨김 영역에서 작업표시줄로 올린다(처음 한 번만 — 사용자가 다시 숨기면 그대로 둔다).
                        bool first = !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tray-shown.flag"));
                        if (first) {
                            e.SetValue("IsPromoted", 1, Microsoft.Win32.RegistryValueKind.DWord);
                            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tray-shown.flag"),
                                                    DateTime.Now.ToString("s")); } catch { }
                            Receiver.Log("작업표시줄 아이콘 표시 설정");
                        }
                        promoteTries = 99; // 등록된 항목을 찾았으니 반복 끝
                    }
                }
            }
        } catch { }
    }

    /// <summary>
    /// Creating the folder first keeps Explorer from failing on a path that does not exist yet; a
    /// null or invalid SaveFolder is silently ignored.
    /// </summary>
    private void OpenFolder() {
        try { Directory.CreateDirectory(receiver.Config.SaveFolder);
              Process.Start("explorer.exe", "\"" + receiver.Config.SaveFolder + "\""); }
        catch { }
    }

    /// <summary>
    /// Disposing the NotifyIcon removes it from the notification area.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) icon.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>프린터에 보낸 이벤트 구독.</summary>
internal sealed class Subscription
{
    /// <summary>
    /// One record per printer; DateTime fields stay at DateTime.MinValue and NoScanner stays false
    /// until set.
    /// </summary>
    public string PrinterIp;
    public string ScannerUrl;   // 스캐너 서비스 주소
    public string ManagerUrl;   // 이벤트 구독 매니저 주소
    public string ManagerId;
    public string Token;
    public string Context;
    public string NotifyPath;
    public string Model;
    public string Elements;     // EventElements 목록
    public string LocalIp;
    public DateTime LastTry;
    public DateTime Expires;
    public string LastError;
    public bool NoScanner;
}
