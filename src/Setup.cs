/*
 * Starts the profile setup tool and holds the main form's shared state, window-restore logic and
 * layout helpers. Main handles its own switches in a fixed order: the tray check runs before
 * elevation, elevation before self-update, and self-update before the remaining switches are
 * parsed and the form is built. Switches that only steer startup are removed from args, so later
 * checks see only what is left. Values read from switches are stored in static fields because no
 * form exists yet when Main parses them. The mode getters turn check boxes and radio buttons into
 * plain strings.
 */
using Microsoft.Win32;
using DirectoryServices = System.DirectoryServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class Setup : Form {
    /// <summary>
    /// Column indexes of the target table. Each option column is addressed by its fixed position,
    /// so reordering the columns means changing these numbers.
    /// </summary>
    private const int ColScan = 4, ColSP = 6, ColHQ = 7, ColBK = 8, ColCL = 9, ColDef = 10, ColTest = 11;
    private const string OptOn = "●", OptOff = "";  // 표 안 클릭 표시
    private const int PickGrow = 70, Lift = 112;
    public const string AutoProfilePrefix = "자동설치_";
    public const string AutoPlaceholderIp = "192.168.0.245";
    private TextBox ip = new TextBox(), log = new TextBox(), tintecLocation = new TextBox();
    private ListView targets = new ListView(); private Button removeTarget = new Button(), moveUp = new Button(), moveDown = new Button();
    private NumericUpDown number = new NumericUpDown();
    private CheckBox savePackage = new CheckBox(), bk = new CheckBox(), cl = new CheckBox();
    private RadioButton scanNaps = new RadioButton(), scanVendor = new RadioButton(); private bool wsdScanOnly;
    private CheckBox sp = new CheckBox(), hq = new CheckBox(), scan = new CheckBox(), def = new CheckBox(), tintec = new CheckBox(), testPage = new CheckBox(), pharmacy = new CheckBox();
    private Button findAll = new Button(), findRange = new Button(), check = new Button(), install = new Button(), dry = new Button(), logs = new Button(), openMonitoring = new Button(), manualMonitoring = new Button();
    private Label status = new Label();
    private ProgressBar progress = new ProgressBar();
    private string work;
    private bool busy, recordPending, fillingSearch;
    private CheckBox selectAll = new CheckBox();
    private bool syncingChecks;
    private ComboBox companyBox = new ComboBox();
    private PackageSettings settings;
    private CompanyProfile company;                 // 현재 선택된 업체 프로필
    private bool optionSync;
    private bool siteNoTintec, siteHasTintec;

    private System.Threading.CancellationTokenSource printerSearchCts;
    private bool networkControlsReady, refreshingNetworks;

    private System.Threading.CancellationTokenSource selectionCancel;
    private int searchGeneration;


    /// <summary>
    /// Static because Main fills it from the --only value before any Setup instance exists. It
    /// stays null when the switch is absent or has no following value.
    /// </summary>
    private static string onlyIps;   // 특정 프린터만 검증
    /// <summary>
    /// Set only when --go appears among the arguments left after the earlier switches are stripped.
    /// </summary>
    private static bool goRequested;

    private Label pickTitle;
    private bool syncingPick;                        // 선택 토글 재귀 방지
    private CompanySuggestion pendingPick;

    private FeedbackJournal feedbackJournal;
    private System.Windows.Forms.Timer feedbackTimer;
    private bool feedbackDirty;

    private bool scanNameEdited, settingScanName;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(MonitoringWindowCallback callback, IntPtr parameter);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, System.Text.StringBuilder text, int count);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Returns true as soon as any process with that name is running, even if none of its windows
    /// had a matching title. A true result therefore does not prove that a window was shown.
    /// </summary>
    private bool RestoreMonitoring() {
        Process[] openers = Process.GetProcessesByName("TeldaTia.TnboxOpen");
        if (openers.Length == 0) return false;
        foreach (Process opener in openers) {
            // The id is copied out before enumeration, so the callback compares against a plain
            // value and the process object can be disposed afterwards.
            int id = opener.Id;
            EnumWindows(delegate(IntPtr window, IntPtr unused) {
                uint ownerId;
                GetWindowThreadProcessId(window, out ownerId);
                // Returning true keeps EnumWindows walking, so windows that belong to other
                // processes are skipped.
                if (ownerId != id) return true;
                StringBuilder title = new StringBuilder(128);
                // Titles longer than the 128-character buffer are cut off, and the exact match
                // below would then fail.
                GetWindowText(window, title, title.Capacity);
                // 숨김 상태에서도 창을 복원함.
                if (title.ToString() != "TNBox" && title.ToString() != "TnBoxAgent") return true;
                // Command 9 restores the window to its normal size and position. Returning false
                // then stops the walk after the first match.
                ShowWindow(window, 9);
                SetForegroundWindow(window);
                return false;
            }, IntPtr.Zero);
            opener.Dispose();
        }
        return true;
    }

    private void ConfigureMonitoringOpen() {
    }
    /// <summary>
    /// Modes come out in the fixed order SP, HQ, BK, CL, whatever order the boxes were clicked in.
    /// With nothing checked the array is empty.
    /// </summary>
    private string[] SelectedPrintModes {
        get {
            List<string> modes = new List<string>();
            if (sp.Checked) modes.Add("SP");
            if (hq.Checked) modes.Add("HQ");
            if (bk.Checked) modes.Add("BK");
            if (cl.Checked) modes.Add("CL");
            return modes.ToArray();
        }
    }
    private void ConfigurePrintColorChoices() {
    }

    /// <summary>
    /// wsdScanOnly overrides both radio buttons. Otherwise a checked scanNaps gives naps2, and
    /// anything else, including neither button checked, gives native.
    /// </summary>
    private string SelectedScanMode {
        get {
            if (wsdScanOnly) return "wsd";
            return scanNaps.Checked ? "naps2" : "native";
        }
    }
    private bool IsRemote { get { return false; } }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // --auto is dropped before anything else reads args, so it never reaches the tray check or
        // the elevated relaunch.
        args = Array.FindAll(args, delegate (string x) { return x != "--auto"; });
        if (ScanTray.ShouldRunTray(args)) {
            ScanTray.Run();
            return;
        }
        // These two switches are removed only after the tray check has seen them, so an elevated
        // relaunch does not carry them.
        args = Array.FindAll(args, delegate (string x) { return x != "--install" && x != "--tray"; });
        // Without administrator rights the program restarts itself through the runas verb. This
        // instance always exits, whether or not the relaunch happened.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            // Each argument is wrapped in quotes with any inner quotes removed, so the arguments a
            // b and x become "a b" "x" and spaces survive the relaunch.
            string a = string.Join(" ", Array.ConvertAll(args, delegate (string x) { return "\"" + x.Replace("\"", "") + "\""; }));
            // A Win32Exception, such as the one thrown when the elevation prompt is declined, is
            // swallowed and the program simply ends.
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, a) { UseShellExecute = true, Verb = "runas" }); }
            catch (Win32Exception) { }
            return;
        }
        // 새 버전이 있으면 받아 교체 후 스스로 다시 실행
        bool noUpdate = Array.IndexOf(args, "--no-update") >= 0;
        // --no-update is read first and then stripped, so it does not count toward the argument
        // checks that follow.
        args = Array.FindAll(args, delegate (string x) { return x != "--no-update"; });
        // Updating is skipped for --no-update and when the first argument is --extract-only. When
        // AutoUpdate.Profile returns true, this instance exits at once.
        if (!noUpdate && !(args.Length > 0 && args[0] == "--extract-only")) { if (AutoUpdate.Profile(args)) return; }
        if (args.Length == 2 && args[0] == "--extract-only") { Extract(args[1]); return; }
        int ip = Array.IndexOf(args, "--auto-ip");
        // A value after --auto-ip is required. A trailing --auto-ip with no value stays in args
        // untouched.
        if (ip >= 0 && ip + 1 < args.Length) {
            // Both the switch and its value are dropped, and the value is discarded. For example,
            // with args --auto-ip, V, --go the new array holds only --go.
            string[] aa = new string[args.Length - 2]; int k = 0;
            for (int i = 0; i < args.Length; i++)
                if (i != ip && i != ip + 1) aa[k++] = args[i];
            args = aa;
        }
        // 지정한 IP 프린터만 대상으로 확인
        int o = Array.IndexOf(args, "--only");
        // Both the switch and its value leave args. The value is kept verbatim in onlyIps and is
        // not parsed here.
        if (o >= 0 && o + 1 < args.Length) {
            onlyIps = args[o + 1];
            List<string> l = new List<string>(args); l.RemoveRange(o, 2); args = l.ToArray();
        }
        if (Array.IndexOf(args, "--go") >= 0) {
            goRequested = true;
            args = Array.FindAll(args, delegate (string x) { return x != "--go"; });
        }
        try {
            LoadStartup(args);
            // When targets are configured, exactly one company profile must be present. Any other
            // count is reported by the catch below, as is any failure from LoadStartup or the
            // form.
            if (PackageSettings.Current.Targets != null && PackageSettings.Current.Companies.Count != 1)
                throw new Exception("프로필 설정을 확인하세요.");
            Application.Run(new Setup());
        } catch (Exception x) { MessageBox.Show(x.Message, "설정 확인"); }
    }

    /// <summary>
    /// Writes the embedded scripts and helper programs into dest. Existing files with the same
    /// names are overwritten because File.Create truncates them.
    /// </summary>
    private static void Extract(string dest) {
        Directory.CreateDirectory(dest);
        // Install.ps1 and the five scripts below are required. If one of those resources is
        // absent, GetManifestResourceStream gives null and CopyTo throws, and the files written
        // before it stay in place.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Install.ps1"))
        using (FileStream f = File.Create(Path.Combine(dest, "Install.ps1"))) s.CopyTo(f);
        foreach (string n in new string[] { "PrinterCleanup.ps1", "NativeScan.ps1", "DeviceReinstall.ps1", "PrintOptions.ps1", "ScanReceiverSetup.ps1" })
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n)) using (FileStream f = File.Create(Path.Combine(dest, n))) s.CopyTo(f);
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TeldaTia.TnboxSetup.exe")) {
            // This program is optional. Without the resource, no file is written for it.
            if (s != null) using (FileStream f = File.Create(Path.Combine(dest, "TeldaTia.TnboxSetup.exe"))) s.CopyTo(f);
        }
        string managerPath = Path.Combine(dest, "TeldaTia_Manager.exe");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TeldaTia_Manager.exe")) {
            // When the manager resource is absent, a copy of the running executable takes its name
            // and overwrites any existing file.
            if (s != null) using (FileStream f = File.Create(managerPath)) s.CopyTo(f);
            else File.Copy(Application.ExecutablePath, managerPath, true);
        }
    }

    private Label LabelAt(string text, int x, int y, int w, int h, float size = 10) {
        // Each helper adds the control to the form itself, so callers only need to keep the
        // returned or passed reference.
        Label l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("맑은 고딕", size), ForeColor = Color.FromArgb(30, 45, 65) };
        Controls.Add(l); return l;
    }
    private void Box(CheckBox b, string text, int x, int y, bool value) {
        // Every check box gets a fixed 610 by 27 box, and only its position and initial state
        // vary.
        b.Text = text; b.SetBounds(x, y, 610, 27); b.Checked = value; Controls.Add(b);
    }
    private void ButtonAt(Button b, string text, int x, int y, int w) {
        // Buttons share a fixed height of 38, and the caller chooses the width.
        b.Text = text; b.SetBounds(x, y, w, 38); Controls.Add(b);
    }
}
