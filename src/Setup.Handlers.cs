/*
 * Sets up part of the printer setup form: a lazily loaded table of model aliases, a button style,
 * the scan-to-computer display name, thin event handlers, and a probe of a typed printer address.
 * The display name starts as the saved receiver name or a suggestion built from this PC's IP. The
 * flags settingScanName and scanNameEdited keep that suggestion updating until the user types
 * their own name. ScanReceiverName turns whatever is in the box into the final name. The handlers
 * mostly forward to other members, and they rely on the shared busy, syncingChecks and
 * selectionCancel state to block actions that conflict.
 */
#pragma warning disable 618
using System;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;

internal partial class Setup : Form {
    #region AUTO MODELS
    internal static class AutoModels {
        public sealed class Entry {
            public string Id { get; set; }
            public string[] Aliases { get; set; }
        }

        static List<Entry> entries;

        public static List<Entry> All() {
            Find(""); // ensure loaded
            return entries ?? new List<Entry>();
        }

        /// <summary>
        /// Loads the embedded JSON only once, on first use. A single object without brackets is
        /// wrapped into a one-element array. A missing resource or a parse error leaves an empty
        /// list, so later calls return null rather than throwing. The match compares the normalized
        /// model against each normalized alias and returns the Id of the first entry that has any
        /// matching alias.
        /// </summary>
        public static string Find(string model) {
            if (entries == null) {
                entries = new List<Entry>();
                try {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AutoModels.json")) {
                        if (stream != null) using (var reader = new StreamReader(stream)) {
                            var text = reader.ReadToEnd().Trim();
                            if (!text.StartsWith("[")) text = "[" + text + "]";
                            entries = new JavaScriptSerializer().Deserialize<List<Entry>>(text) ?? new List<Entry>();
                        }
                    }
                } catch { }
            }
            var key = PackageSettings.Normalize(model);
            var hit = entries.FirstOrDefault(e => e.Aliases != null && e.Aliases.Any(a => PackageSettings.Normalize(a) == key));
            return hit == null ? null : hit.Id;
        }
    }
    /// <summary>
    /// Model substrings that UsesFolderScan looks for, ignoring case.
    /// </summary>
    static readonly string[] FolderScanModels = { "9120" };
    static readonly string ReceiverDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeldaTia", "Manager");

    /// <summary>고정 IP 설정 도구(TeldaTia_StaticIP)를 임시 폴더에 풀어 실행.</summary>
    void OpenStaticIp() {
        try {
            string tool = Path.Combine(Path.GetTempPath(), "TeldaTia_StaticIP.exe");
            // If the tool is already extracted and running, File.Create throws IOException and the
            // existing copy is started instead.
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("TeldaTia_StaticIP.exe")) {
                if (s == null) throw new Exception("고정 IP 도구가 이 버전에 들어 있지 않습니다.");
                try {
                    using (var fs = File.Create(tool)) { s.CopyTo(fs); }
                } catch (IOException) {
                    // 이미 풀려 있고 실행 중이면 그대로 사용
                }
            }
            Process.Start(new ProcessStartInfo(tool) {
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = true
            });
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "고정 IP 설정");
        }
    }

    /// <summary>주요 동작 버튼은 합의된 강조색과 마우스 반응을 사용합니다.</summary>
    static void Primary(Button b, Color accent) {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = accent;
        b.ForeColor = Color.White;
        b.UseVisualStyleBackColor = false;
        b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(accent, 0.15f);
        b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(accent, 0.05f);
        // A disabled button shows a fixed grey-blue, and the accent comes back when the button is
        // enabled again, because FlatStyle.Flat does not change the colour by itself.
        b.EnabledChanged += delegate {
            b.BackColor = b.Enabled ? accent : Color.FromArgb(190, 200, 214);
        };
    }
    #endregion

    #region 어드민 탭 UI
    sealed class SitePc {
        public string Pc = "";
        public bool SameNet, SameSite, Online, Installed, Running, Error;
    }

    void ConfigureAdminLayout() {
    }

    void AddRecentProfiles() {
    }

    void RememberInstalledProfile() {
    }

    void ConfigureAutoInstall() {
    }

    /// <summary>
    /// Matches substrings, so a model text such as "X-9120A" counts; a null model is treated as no
    /// text and returns false.
    /// </summary>
    static bool UsesFolderScan(string model) {
        foreach (var m in FolderScanModels)
            if ((model ?? "").IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    void ConfigureScanReceiver() {
        string existing = SavedReceiverName();
        // 기존에 수동 입력된 값이 아직 추천값(SCAN-xxx) 형식이 아니면 덮어쓰지 않는다
        // (식별이름 변경은 프린터의 '컴퓨터' 목록 등록 이름이 바뀌는 설정 작업).
        if (existing != null && !existing.Equals("SCAN-PC", StringComparison.OrdinalIgnoreCase)
            && !Regex.IsMatch(existing, @"^SCAN-\d{1,3}$")) {
            SetScanName(existing);
            scanNameEdited = true;
        } else {
            SetScanName(AutoScanName());
        }
        // Text set through SetScanName does not count as a user edit, because settingScanName is
        // true while it is being set.
        scanName.TextChanged += delegate {
            if (!settingScanName) scanNameEdited = true;
        };
        currentNetwork.SelectedIndexChanged += delegate {
            if (!scanNameEdited) SetScanName(AutoScanName());
        };
        scan.CheckedChanged += delegate {
            scanName.Enabled = scan.Checked && !busy;
        };
        scanName.Enabled = scan.Checked;
        new ToolTip().SetToolTip(scanName,
            "프린터 패널 '컴퓨터로 스캔' 목록에 보일 이름입니다.\r\n기본값은 PC IP 끝자리(예: SCAN-006). 영문·숫자를 권장합니다.");
    }

    /// <summary>
    /// Always set the box through this method, or the TextChanged handler will mark the suggestion
    /// as edited and stop it from updating automatically.
    /// </summary>
    void SetScanName(string value) {
        settingScanName = true;
        scanName.Text = value;
        settingScanName = false;
    }

    /// <summary>현재 선택한 네트워크의 PC IP 기반 추천 식별이름(SCAN-006 …).</summary>
    string AutoScanName() {
        try {
            var net = currentNetwork.SelectedItem as PrinterNetwork;
            string addr = net == null ? null : net.Address;
            if (!string.IsNullOrEmpty(addr)) {
                int last = int.Parse(addr.Substring(addr.LastIndexOf('.') + 1));
                return "SCAN-" + last.ToString("000");
            }
        } catch { }
        return "SCAN-PC";
    }

    /// <summary>이 PC에 이미 만들어 둔 수신 정보(C:\ProgramData\TeldaTia\Manager\scan-receiver.json)의 식별이름.</summary>
    static string SavedReceiverName() {
        try {
            string state = Path.Combine(ReceiverDir, "scan-receiver.json");
            // If the primary state file is missing, it looks for the same file in a ScanReceiver
            // folder next to ReceiverDir. Returns null when neither exists, when DisplayName is
            // blank, or when reading fails.
            if (!File.Exists(state))
                state = Path.Combine(Path.GetDirectoryName(ReceiverDir), "ScanReceiver", "scan-receiver.json");
            if (!File.Exists(state)) return null;
            var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(state, System.Text.Encoding.UTF8));
            object name;
            if (dict != null && dict.TryGetValue("DisplayName", out name)) {
                string s = Convert.ToString(name);
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// 프린터 IP와 같은 서브넷에 있는 이 PC의 IP 끝자리로 추천 식별이름을 만듭니다.
    /// </summary>
    static string ScanNameFromPrinter(string printerIp) {
        try {
            if (string.IsNullOrEmpty(printerIp)) return null;
            int cut = printerIp.LastIndexOf('.');
            string subnet = cut < 0 ? "" : printerIp.Substring(0, cut + 1);
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    if (ip.StartsWith(subnet, StringComparison.Ordinal))
                        return "SCAN-" + int.Parse(ip.Substring(ip.LastIndexOf('.') + 1)).ToString("000");
                }
            }
        } catch { }
        return null;
    }

    string ScanReceiverName() { return ScanReceiverName(null); }

    string ScanReceiverName(string printerIp) {
        // 입력칸 값이 출처.
        string n = new string((scanName.Text ?? "").Where(ch => ch != '"' && !char.IsControl(ch)).ToArray()).Trim();
        if (n.Length == 0) n = AutoScanName();
        // SCAN-PC is treated as a placeholder. It is replaced by the network suggestion, or by a
        // name matched from the printer's subnet, and stays unchanged only if both fail. The
        // parameterless overload passes null, so only the network suggestion applies.
        if (n.Equals("SCAN-PC", StringComparison.OrdinalIgnoreCase)) {
            string suggested = AutoScanName();
            if (suggested == "SCAN-PC") suggested = ScanNameFromPrinter(printerIp);
            if (!string.IsNullOrEmpty(suggested)) n = suggested;
        }
        // Caps the name at 16 characters, so "Reception-Desk-PC-01" becomes "Reception-Desk-P".
        return n.Length > 16 ? n.Substring(0, 16) : n;
    }

    static HashSet<string> AsStrings(Dictionary<string, object> res, string key) {
        var set = new HashSet<string>();
        object v;
        // A string is enumerable too, so it is excluded here and added as a single value instead
        // of character by character. A missing key gives an empty set.
        if (res.TryGetValue(key, out v) && v is System.Collections.IEnumerable && !(v is string))
            foreach (var x in (System.Collections.IEnumerable)v) set.Add(Convert.ToString(x));
        else if (v is string) set.Add((string)v);
        return set;
    }

    #endregion

    async void Check(object s, EventArgs e) { await Check(); }
    void FindPrinters(object s, EventArgs e) { FindPrinters(1, 254); }
    void FindPcPrinters(object s, EventArgs e) { FindPcPrinters(); }
    void Refresh(object s, EventArgs e) {
        RefreshTargets();
        // The two scan options are usable only while scanning is checked and no task is running.
        scanNaps.Enabled = scanVendor.Enabled = scan.Checked && !busy;
    }
    void SelectAll(object s, EventArgs e) {
        // Checking each row raises TargetChecked. The flag suppresses those per-row refreshes and
        // this handler's own re-entry, and one refresh runs after all rows are set.
        if (syncingChecks) return;
        syncingChecks = true;
        foreach (ListViewItem row in targets.Items) row.Checked = selectAll.Checked;
        syncingChecks = false;
        RefreshTargets();
    }
    void MoveUp(object s, EventArgs e) { MoveTarget(-1); }
    void MoveDown(object s, EventArgs e) { MoveTarget(1); }
    void TargetChecked(object s, ItemCheckedEventArgs e) {
        if (!syncingChecks) RefreshTargets();
    }
    void RemoveTarget(object s, EventArgs e) {
        foreach (ListViewItem row in targets.SelectedItems) targets.Items.Remove(row);
        RefreshTargets();
    }
    async void Run(object s, EventArgs e) { await Install(true); }
    async void InstallChecked(object s, EventArgs e) {
        // While a selection is in progress the same button acts as cancel. It is disabled until
        // the cancelled task clears selectionCancel.
        if (selectionCancel != null) {
            selectionCancel.Cancel();
            install.Enabled = false;
            status.Text = "취소 중...";
            return;
        }
        // Installation starts only if PrepareInstall and CustomerBeforeRun approve it.
        if (await PrepareInstall() && await CustomerBeforeRun()) await Install(false);
    }
    /// <summary>
    /// Does nothing until a work folder exists.
    /// </summary>
    void OpenFolder(object s, EventArgs e) { if (work != null) Process.Start("explorer.exe", Quote(work)); }
    static void ShowPrinters(object sender, EventArgs e) {
        Process.Start(new ProcessStartInfo {
            FileName = "explorer.exe",
            Arguments = "shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{A8A91A66-3A7D-4424-8D24-04E180695C7A}",
            UseShellExecute = true
        });
    }
    void Busy(object s, EventArgs e) { tintecLocation.Enabled = !busy; }
    void Company(object s, EventArgs e) { ApplyCompany(); }
    static void OpenSettings(object sender, EventArgs e) {
        Process.Start("notepad.exe", Quote(Path.Combine(PackageSettings.BaseFolder, "설정.json")));
    }
    void Closing(object s, FormClosingEventArgs e) {
        // Closing is refused while a task is running.
        if (busy) { e.Cancel = true; MessageBox.Show(this, "작업이 끝난 후 닫아 주세요."); }
    }
    void Unzip() { Extract(work); }
    static bool RowScan(ListViewItem r) { return RowFlag(r, ColScan); }

    void AddFoundTarget(string address, string model) {
        // Called from search work off the UI thread, so the row is added through OnUiThread.
        OnUiThread(delegate { AddTarget(address, model); });
    }
    void UpdatePrinterSearchProgress(int done) {
        OnUiThread(delegate {
            // The form may be closed before the queued update runs, so disposed controls are not
            // touched.
            if (IsDisposed) return;
            status.Text = "검색 중 " + done + "/254 · 발견 " + targets.Items.Count + "대";
        });
    }

    static CompanySuggestion Suggestion(CompanyProfile c) {
        return new CompanySuggestion { Name = c.Name, Local = c };
    }

    sealed class PickRow {
        public string IP;
        public string Text;
        /// <summary>
        /// List controls display this text while the IP stays available for lookup.
        /// </summary>
        public override string ToString() { return Text; }
    }

    sealed class ModelChoice {
        public ModelPackage Model;
        public override string ToString() { return Model.Aliases[0] + " · " + Model.DriverName; }
    }

    async System.Threading.Tasks.Task CheckCustomerInput() {
        try {
            // An invalid address throws before Busy is set; the finally block still resets the
            // busy state.
            var address = Address();
            Busy(true, "IP에서 프린터 모델 조회 중...");
            var model = await Task.Run(() => PrinterSearch.ReadModel(address));
            // Checks the print port with a 2500 ms limit. The result is recorded as a diagnostic
            // whether or not the model is identified.
            bool reachable = await PrinterSearch.CanPrint(address, 2500);
            SaveConnectionDiagnostic(address, model, reachable);
            if (PrinterSearch.IsIdentified(model)) {
                AddDetectedTarget(address, model);
                log.AppendText(address + " : " + model + " / 인쇄 포트 9100 " +
                    (reachable ? "응답" : "응답 없음 (실제 인쇄 연결 미확인)") + Environment.NewLine);
            } else {
                // An unidentified printer is still added if the print port answers, with a
                // placeholder model. If neither check succeeds, nothing is added and only the
                // warning is shown.
                if (reachable) AddDetectedTarget(address, "모델 미확인 (9100 포트 응답)");
                else MessageBox.Show(this, address + "에서 모델 조회와 인쇄 포트(9100) 응답을 받지 못했습니다.\r\n" +
                    "IP 입력칸은 검색 대상이며 프린터의 실제 IP를 변경하지 않습니다.\r\n" +
                    "프린터에 설정된 IP, PC 네트워크, 게스트 Wi-Fi/장치 격리 여부를 확인하세요.\r\n" +
                    "연결 진단 기록 위치는 하단 기록에 표시됩니다.", "프린터 연결 미확인");
                log.AppendText(address + (reachable ? ": 인쇄 포트 응답 확인, 자동 모델 식별 미확인." : ": 모델 조회 및 인쇄 포트 응답 없음. 설치 성공으로 판단하지 않습니다.") + Environment.NewLine);
            }
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "입력 확인");
        } finally { Busy(false, "연결 확인 종료"); }
    }

    static System.Func<string, bool> ModelNoScan = delegate(string m) { return false; };
}
