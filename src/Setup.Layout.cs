/*
 * Builds the whole installer window in code and connects its controls to the install workflow.
 * Picking a saved profile copies its option defaults into the checkboxes. Printers are added by
 * address or by network search into an ordered, checkable target list, and each checked row gets a
 * sequential number counted from the start value. Layout uses absolute coordinates, and the
 * constructor later shifts whole groups downward to insert rows, so positions written early are
 * not final. A shared busy flag and the syncingChecks guard decide which controls are enabled and
 * stop check-change handlers from re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class Setup : Form
{
    GroupBox ManualGroup;
    TextBox manualLast = new TextBox { MaxLength = 15 };
    Button manualAdd = new Button();
    TextBox companySearch = new TextBox();
    StableSuggestionList companySuggestions = new StableSuggestionList { IntegralHeight = false };
    System.Windows.Forms.Timer companySearchTimer = new System.Windows.Forms.Timer { Interval = 350 };
    string lastAutoSaveMessage = "";

    CheckedListBox pickList = new CheckedListBox { CheckOnClick = true, IntegralHeight = false, ScrollAlwaysVisible = true };
    CheckBox pickAll = new CheckBox { Text = "전체 선택", Checked = true };

    /// <summary>
    /// Starting value only: ApplyCompany replaces it when the settings name a credential file, then
    /// passes it through FindCredentialFile.
    /// </summary>
    string tintecCredentials = @"Z:\프린터자동설치_자료공유설정\휘_티앤박스\하_티엔박스_아이디_비번.txt";

    JavaScriptSerializer json = new JavaScriptSerializer();
    List<string> monitoringNotes = new List<string>();
    Label feedbackNotice = new Label();
    ComboBox currentNetwork = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    Button refreshNetwork = new Button();
    List<Button> recentButtons = new List<Button>();
    TextBox scanName = new TextBox { MaxLength = 16 };

    public Setup()
    {
        // An already-loaded PackageSettings.Current is reused, so the file is read from disk only
        // when nothing is loaded yet.
        settings = PackageSettings.Current ?? PackageSettings.Load();
        Text = "에스디셀컴퓨터 · 프린터 매니저 v0.20";
        ClientSize = new Size(720, 845);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 10);
        BackColor = Color.FromArgb(245, 248, 252);
        AutoScaleMode = AutoScaleMode.Dpi;
        LabelAt("dortaren 프린터 매니저", 28, 23, 650, 40, 21);
        LabelAt("에스디셀컴퓨터  |  드라이버 · 인쇄 설정 · 전용 스캔", 30, 68, 650, 30, 10);

        // 연결
        LabelAt("1. 프린터 연결", 28, 110, 640, 30, 13);
        LabelAt("프린터 IPv4 주소", 30, 151, 160, 28);
        ip.SetBounds(196, 148, 230, 29);
        ip.Text = "";
        Controls.Add(ip);
        ButtonAt(check, "연결 확인 후 추가", 446, 144, 242);
        check.Click += async (s, e) => await CheckCustomerInput();
        ButtonAt(findAll, "입력 IP 대역 검색 (1~254)", 30, 185, 320);
        findAll.Height = 32;
        ButtonAt(findRange, "PC 네트워크 검색", 368, 185, 320);
        findRange.Height = 32;
        // The first three octets come from the address typed in the IP box, so a malformed address
        // stops the search before any probing.
        findAll.Click += (s, e) => FindPrinters(1, 254);
        findRange.Click += (s, e) => FindPcPrinters();

        // 위치
        LabelAt("2. 설치 구성", 28, 229, 640, 30, 13);
        LabelAt("프린터 번호", 30, 270, 155, 28);
        number.SetBounds(196, 267, 80, 29);
        number.Minimum = 1; number.Maximum = 99; number.Value = 1;
        Controls.Add(number);
        var namePreview = LabelAt("이름: 번호_SP/HQ/BK/CL_모델_제조사", 294, 270, 390, 25, 9);
        number.ValueChanged += (s, e) => { namePreview.Text = "시작 번호: " + number.Value + " · 모델별 이름 자동 생성"; RefreshTargets(); };

        // 프린트 설정
        Box(sp, "일반 인쇄(SP) — 업체별 프로필 / 미지정 시 드라이버 기본값", 30, 309, true);
        Box(hq, "고급 인쇄(HQ) — 업체별 프로필 / 미지정 시 드라이버 기본값", 30, 341, true);
        Box(scan, "스캔 설치", 30, 373, true);
        // The scan sub-options follow both the scan checkbox and the busy flag, so they stay off
        // during a running job even if scan is checked.
        scan.CheckedChanged += (s, e) => { RefreshTargets(); scanNaps.Enabled = scanVendor.Enabled = scan.Checked && !busy; };
        Box(def, "첫 장치를 기본 프린터로 지정 (일반 우선)", 30, 405, true);
        def.Width = 390;

        // 모니터링
        Box(testPage, "설치 후 테스트 페이지 인쇄", 430, 373, true);
        testPage.Width = 258;
        Box(tintec, "모니터링 최초 설치·등록", 430, 405, true);
        tintec.Width = 258;

        // 대상 순서와 스캔 구분
        LabelAt("설치 순서 · 맨 위 장치가 스캔 대상", 30, 435, 270, 20, 9);
        selectAll.Text = "전체 선택"; selectAll.SetBounds(304, 432, 90, 24); selectAll.Checked = true;
        Controls.Add(selectAll);
        selectAll.CheckedChanged += (s, e) =>
        {
            // Set and cleared around the loop so that each item's ItemChecked event skips
            // RefreshTargets; the list is renumbered once at the end.
            if (syncingChecks) return;
            syncingChecks = true;
            foreach (ListViewItem item in targets.Items) item.Checked = selectAll.Checked;
            syncingChecks = false;
            RefreshTargets();
        };
        ButtonAt(moveUp, "위로", 398, 432, 85); moveUp.Height = 24;
        ButtonAt(moveDown, "아래로", 489, 432, 85); moveDown.Height = 24;
        ButtonAt(removeTarget, "선택 제거", 580, 432, 108); removeTarget.Height = 24;
        moveUp.Click += (s, e) => MoveTarget(-1);
        moveDown.Click += (s, e) => MoveTarget(1);
        targets.SetBounds(30, 460, 658, 100);
        targets.View = View.Details; targets.CheckBoxes = true;
        targets.ItemChecked += (s, e) => { if (!syncingChecks) RefreshTargets(); };
        // MouseDown records whether the press is a double-click, and ItemCheck then keeps the old
        // value, so double-clicking a row never flips its checkbox.
        bool dbl = false;
        targets.MouseDown += (s, e) => dbl = (e.Clicks > 1);
        targets.MouseUp += (s, e) => dbl = false;
        targets.ItemCheck += (s, e) => { if (dbl) e.NewValue = e.CurrentValue; };
        targets.FullRowSelect = true; targets.MultiSelect = false; targets.HideSelection = false;
        targets.Columns.Add("번호", 50); targets.Columns.Add("IP 주소", 135); targets.Columns.Add("모델", 165);
        targets.Columns.Add("상태", 100); targets.Columns.Add("스캔", 70); targets.Columns.Add("자동 드라이버", 120);
        Controls.Add(targets);
        SetupOptionColumns();
        // 실행
        removeTarget.Click += (s, e) =>
        {
            foreach (ListViewItem one in targets.SelectedItems) targets.Items.Remove(one);
            RefreshTargets();
        };
        ButtonAt(dry, "모의 점검", 30, 570, 145);
        ButtonAt(install, "설치 시작", 191, 570, 300);
        ButtonAt(logs, "기록 폴더", 507, 570, 181);
        install.BackColor = Color.FromArgb(27, 99, 175); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat;
        logs.Enabled = false;
        dry.Click += async (s, e) => { await Install(true); };
        install.Click += InstallChecked;
        // The folder opens only after work has been assigned; until then the click does nothing.
        logs.Click += (s, e) => { if (work != null) Process.Start("explorer.exe", Quote(work)); };
        progress.SetBounds(30, 625, 658, 8); Controls.Add(progress);
        status.SetBounds(30, 644, 658, 26); status.Text = "준비됨"; Controls.Add(status);
        log.SetBounds(30, 679, 658, 70);
        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
        log.BackColor = Color.White;
        Controls.Add(log);
        LabelAt("같은 이름은 삭제 후 재설치 · Ready Print 및 기본 프린터 자동 관리 끄기", 30, 757, 660, 21, 8);
        var printerList = new Button();
        var removePrinters = new Button();
        ButtonAt(printerList, "프린터 목록 (옛날 화면)", 30, 788, 320);
        ButtonAt(removePrinters, "프린터 삭제 (PDF·FAX 제외)", 368, 788, 320);
        printerList.Click += (s, e) => Process.Start(new ProcessStartInfo("explorer.exe", "shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{A8A91A66-3A7D-4424-8D24-04E180695C7A}") { UseShellExecute = true });
        // Controls at or below y=432 move down 34 pixels to make room for the location row placed
        // at 437, and the client height grows by the same 34 (845 to 879).
        foreach (Control control in Controls) if (control.Top >= 432) control.Top += 34;
        ClientSize = new Size(720, 879);
        LabelAt("업체명 / 설치장소", 30, 437, 145, 25);
        tintecLocation.SetBounds(180, 435, 508, 27); tintecLocation.MaxLength = 80;
        tintecLocation.Enabled = true; Controls.Add(tintecLocation);
        tintec.CheckedChanged += (s, e) => tintecLocation.Enabled = !busy;
        // A second shift of 40 pixels clears space for the profile search row at 108; the height
        // grows from 879 to 919.
        foreach (Control control in Controls) if (control.Top >= 110) control.Top += 40;
        ClientSize = new Size(720, 919);
        LabelAt("프로필 검색", 30, 108, 150, 27);
        companyBox.SetBounds(196, 105, 305, 29); companyBox.DropDownStyle = ComboBoxStyle.DropDownList;
        Controls.Add(companyBox);
        foreach (var one in settings.Companies) companyBox.Items.Add(one);
        companyBox.SelectedIndexChanged += (s, e) => ApplyCompany();
        // Setting SelectedItem raises SelectedIndexChanged, so the handler attached just above
        // runs ApplyCompany for the default profile.
        foreach (CompanyProfile one in companyBox.Items) if (one.Id == settings.DefaultCompany) { companyBox.SelectedItem = one; break; }
        var editFile = new Button();
        ButtonAt(editFile, "설정 파일 열기", 520, 104, 168);
        editFile.Height = 31; editFile.Visible = false;
        editFile.Click += (s, e) => Process.Start("notepad.exe", Quote(Path.Combine(PackageSettings.BaseFolder, "설정.json")));
        // A third shift of 34 pixels frees the row at 638 for the package checkbox; the height
        // goes from 919 to 953.
        foreach (Control control in Controls) if (control.Top >= 644) control.Top += 34;
        Box(savePackage, "다른 PC용 배포 폴더 만들기 (선택 시 생성)", 30, 638, false);
        ClientSize = new Size(720, 953);
        AutoScroll = true;
        // Saved targets are loaded as rows with their stored per-row options, which allows
        // installing without reaching a live printer.
        if (settings.Targets != null)
        {
            // 설치 USB나 도우미 계정에서도 바로 보이는 현재 폴더에는 기본적으로 만들지 않는다.
            savePackage.Checked = false;
            savePackage.Visible = false;
            foreach (var one in settings.Targets)
                AddTarget(one.IP, one.Model, one);
            status.Text = "저장된 프로필로 설치합니다. 프린터 연결 없이 사전 설치할 수 있습니다.";
        }
        Text = "dortaren · 프로필 설치용 v2.12";
        // 설치USB 및 메신저 설치 화면은 설치 도구만 표시한다.
        editFile.Visible = false; removePrinters.Visible = false; savePackage.Visible = false; savePackage.Checked = false;
        // Runs before the Configure calls and again after them, so the lock has the last word on
        // enabled and visible states those calls set.
        ApplyProfileLock();
        AddNasProfiles();
        ConfigureCustomerLayout();
        AddCustomerFeedback();
        ConfigureAdminLayout();
        AddRecentProfiles();
        ConfigureScanChoices();
        ConfigurePrintColorChoices();
        ConfigureMonitoringOpen();
        ConfigureCurrentNetwork();
        ConfigureAutoInstall();
        ConfigureScanReceiver();
        ConfigureCompactAdmin();
        ApplyProfileLock();
        // Without saved targets, the install and dry-run buttons stay disabled until a profile is
        // chosen.
        if (settings.Targets == null) { install.Enabled = false; dry.Enabled = false; status.Text = "프로필 검색창에서 업체를 찾아 선택하세요."; }
        // Closing is cancelled while busy, so the form cannot be closed in the middle of a run.
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show(this, "작업이 끝난 후 닫아 주세요."); } };
    }
    private void ConfigureScanChoices()
    {
    }


    void ApplyProfileLock()
    {
        // Every control in the array below is disabled here whatever the busy state. Only the
        // target list, the selection boxes, the network controls and the monitoring buttons follow
        // busy.
        currentNetwork.Enabled = refreshNetwork.Enabled = !busy;
        openMonitoring.Visible = manualMonitoring.Visible = settings.Targets == null;
        openMonitoring.Enabled = manualMonitoring.Enabled = !busy;
        if (settings.Targets != null) { tintec.Enabled = false; tintec.Visible = false; }
        foreach (Control one in new Control[] { pharmacy, bk, cl, ip, number, sp, hq, scan, def, testPage, tintec, check, findAll, findRange, removeTarget, moveUp, moveDown, companyBox, savePackage, tintecLocation })
            one.Enabled = false;
        targets.Enabled = selectAll.Enabled = !busy;
        pickList.Enabled = pickAll.Enabled = !busy;
        // In profile-less mode, install becomes available only once pendingPick holds a choice,
        // and the dry run stays off.
        if (settings.Targets == null) { install.Enabled = pendingPick != null && !busy; dry.Enabled = false; }
    }
    void ApplyCompany()
    {
        company = (CompanyProfile)companyBox.SelectedItem;
        // A cleared selection leaves every control as it was.
        if (company == null) return;
        OptionDefaults d = company.Defaults;
        // The value "wsd" sets wsdScanOnly and leaves scanVendor checked, because scanNaps is
        // checked only for "naps2".
        wsdScanOnly = (d.ScanMode == "wsd");
        scanNaps.Checked = d.ScanMode == "naps2";
        scanVendor.Checked = !scanNaps.Checked;
        // 정책에 없으면 첫 모델 기본값
        if (String.IsNullOrEmpty(d.ScanMode))
        {
            var model = settings.Targets != null && settings.Targets.Count > 0 ? settings.Find(settings.Targets[0].Model) : null;
            scanNaps.Checked = model == null || (model.Id != "gx7092" && model.Id != "gx7192" && model.Id != "amc400" && model.Id != "amc4000" && model.Id != "c5790" && model.Id != "c5890" && model.Id != "emc800" && model.Id != "l15160");
            scanVendor.Checked = !scanNaps.Checked;
        }
        // A PrintModes array overrides the SP and HQ booleans whenever it is present. BK and CL
        // can only be turned on through that array.
        sp.Checked = d.PrintModes == null ? d.SP : Array.IndexOf(d.PrintModes, "SP") >= 0;
        hq.Checked = d.PrintModes == null ? d.HQ : Array.IndexOf(d.PrintModes, "HQ") >= 0;
        bk.Checked = d.PrintModes != null && Array.IndexOf(d.PrintModes, "BK") >= 0;
        cl.Checked = d.PrintModes != null && Array.IndexOf(d.PrintModes, "CL") >= 0;
        scan.Checked = d.Scan;
        tintec.Checked = d.Tintec;
        def.Checked = d.DefaultPrinter;
        // A missing TestPage value counts as on.
        testPage.Checked = d.TestPage ?? true;
        pharmacy.Checked = d.PaperTray == "pharmacy";
        // With saved targets, the profile IP is used as given, with null shown as empty. Without
        // them, that exact address is shown as an empty box.
        ip.Text = settings.Targets != null || d.IP != "192.168.0.242" ? d.IP ?? "" : "";
        // NumericUpDown throws when assigned a value outside 1 to 99, so StartNumber must fall in
        // that range.
        number.Value = d.StartNumber;
        tintecLocation.Text = d.Location ?? "";
        ApplySelectedNetworkIp();
        // Relative credential paths are resolved through PackageSettings.Resolve, while rooted
        // paths are kept as they are.
        if (!String.IsNullOrWhiteSpace(settings.CredentialFile))
            tintecCredentials = Path.IsPathRooted(settings.CredentialFile) ? settings.CredentialFile : PackageSettings.Resolve(settings.CredentialFile);
        tintecCredentials = FindCredentialFile(tintecCredentials);
        RefreshTargets();
    }


    void FindPrinters(int first, int last)
    {
        if (busy) return;
        try
        {
            string address = Address();
            string prefix = address.Substring(0, address.LastIndexOf('.') + 1);
            SearchPrefix(prefix, first, last);
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "프린터 검색"); }
    }
    void AddTarget(string address, string model) { AddTarget(address, model, null); }
    void AddTarget(string address, string model, SavedTarget saved)
    {
        // Rows are matched by IP address in column 1. Adding an address already listed updates
        // that row's model and driver text instead of adding a duplicate.
        foreach (ListViewItem row in targets.Items)
        {
            if (row.SubItems[1].Text == address)
            {
                row.SubItems[2].Text = model;
                row.SubItems[5].Text = PrinterSearch.DriverForModel(model) ?? "드라이버 미지원";
                // Stored options replace the row's current options only when a saved target is
                // supplied.
                if (saved != null) { InitRowOptions(row, saved); SyncOptionBoxes(); }
                return;
            }
        }
        // Keeps ItemChecked from renumbering while the new checked row is half set up;
        // RefreshTargets runs once explicitly afterwards.
        syncingChecks = true;
        // Column order is number, IP, model, status, scan, driver; other code reads the cells by
        // these indexes.
        var item = new ListViewItem(new[] { "", address, model, "대기", "", PrinterSearch.DriverForModel(model) ?? "드라이버 미지원" });
        item.Checked = true;
        targets.Items.Add(item);
        InitRowOptions(item, saved);
        syncingChecks = false;
        RefreshTargets();
        SyncOptionBoxes();
    }
    void MoveTarget(int direction)
    {
        if (busy) return;
        // Moves only with exactly one row selected, and a move past either end does nothing.
        if (targets.SelectedItems.Count != 1) return;
        ListViewItem item = targets.SelectedItems[0];
        int newIndex = item.Index + direction;
        if (newIndex < 0 || newIndex >= targets.Items.Count) return;
        targets.Items.Remove(item);
        targets.Items.Insert(newIndex, item);
        item.Selected = true;
        item.Focused = true;
        // Numbers follow list order, so every move must be followed by a renumber.
        RefreshTargets();
        item.EnsureVisible();
        targets.Focus();
    }
    void RefreshTargets()
    {
        // Counts checked rows only. With start 5 and rows checked, unchecked, checked, the rows
        // read "5", "제외", "6"; with start 98 and three checked rows they read 98, 99, "초과".
        int active = 0;
        foreach (ListViewItem item in targets.Items)
        {
            if (item.Checked)
            {
                int value = (int)number.Value + active;
                item.Text = value <= 99 ? value.ToString() : "초과";
                active++;
            }
            else item.Text = "제외";
        }
        bool all = targets.Items.Count > 0 && active == targets.Items.Count;
        // The select-all box is updated under the guard so its handler does not re-check every
        // row.
        if (selectAll.Checked != all) { syncingChecks = true; selectAll.Checked = all; syncingChecks = false; }
    }
    static string Quote(string s) { return "\"" + s + "\""; }
    static string FindCredentialFile(string preferred)
    {
        // An exception while checking the preferred path is ignored, and the search moves on to
        // the fallback folders.
        try { if (File.Exists(preferred)) return preferred; } catch { }
        // Tries each root in order with two file names and returns the first file that exists. If
        // none is found, the preferred path is returned even though it is missing.
        string[] roots = { PackageSettings.BaseFolder, PackageSettings.SharedFolder, AppDomain.CurrentDomain.BaseDirectory };
        foreach (string root in roots)
        {
            if (String.IsNullOrEmpty(root)) continue;
            foreach (string name in new[] { "틴텍_계정.txt", "틴텍_계정.txt.txt" })
            {
                string candidate = Path.Combine(root, name);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return preferred;
    }
    static bool CloseMonitoringWindows(out string remaining)
    {
        foreach (string name in new[] { "TeldaTia.TnboxOpen", "TnboxMpsMonitoringApp" })
            foreach (Process process in Process.GetProcessesByName(name)) using (process)
            {
                try
                {
                    process.CloseMainWindow();
                    // Each process gets 5 seconds to exit after a close request. Only processes
                    // under the first name are killed when they overrun; the second name is left
                    // running.
                    if (!process.WaitForExit(5000) && name == "TeldaTia.TnboxOpen")
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch { }
            }
        var remainingNames = new List<string>();
        // Processes are enumerated again after the close attempts. The result is true only if none
        // remain, and remaining holds one name per surviving process, so a name can appear more
        // than once.
        foreach (string name in new[] { "TeldaTia.TnboxOpen", "TnboxMpsMonitoringApp" })
            foreach (Process process in Process.GetProcessesByName(name)) using (process)
                remainingNames.Add(name);
        remaining = String.Join(", ", remainingNames.ToArray());
        return remainingNames.Count == 0;
    }
    string Address()
    {
        string value = ip.Text.Trim();
        string[] part = value.Split('.');
        // Accepts exactly four dot-separated parts, each one to three digits with a value of 0 to
        // 255.
        if (part.Length != 4) throw new Exception("IPv4 주소를 네 자리로 입력하세요. 예: 192.168.0.242");
        int[] address = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (part[i].Length < 1 || part[i].Length > 3) throw new Exception("IPv4 주소를 확인하세요.");
            foreach (char c in part[i]) if (c < '0' || c > '9') throw new Exception("IP에는 숫자와 점만 입력하세요.");
            if (!Int32.TryParse(part[i], out address[i]) || address[i] > 255) throw new Exception("IP 각 자리는 0~255여야 합니다.");
        }
        // Rejects a first octet of 0, 127, or 224 and above.
        if (address[0] == 0 || address[0] == 127 || address[0] >= 224) throw new Exception("사용 가능한 프린터 IPv4 주소가 아닙니다.");
        return String.Join(".", address);
    }
}
