/*
 * Runs the customer-facing printer setup form: it finds a company profile through a search box,
 * picks which saved printers to install, captures a deployment package, keeps a feedback file for
 * each install attempt, and replaces the running executable with a newer copy from the shared
 * folder. FeedbackJournal owns one file per attempt. SaveFeedback rewrites that file from
 * FeedbackText, and a 750 ms timer calls it whenever log or status text has set feedbackDirty. The
 * pick list mirrors settings.Targets by IP, SyncPickToTargets copies its checks onto the targets
 * list, and syncingPick stops check events from feeding back into each other. LoadStartup either
 * loads saved settings or builds placeholder settings in memory.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
using System.ServiceProcess;

/// <summary>
/// Owns one feedback text file whose path is fixed at construction; Save replaces the whole content
/// on every call rather than appending to it.
/// </summary>
internal sealed class FeedbackJournal
{
    public string FilePath { get; private set; }

    public FeedbackJournal(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("기록 폴더가 없습니다.");
        Directory.CreateDirectory(folder);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // A seconds-resolution stamp plus 8 hex characters from a new GUID keeps two attempts
        // started in the same second apart, giving names of the form yyyyMMdd-HHmmss-xxxxxxxx.txt.
        string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        string path = Path.Combine(folder, stamp + "-" + suffix + ".txt");
        // CreateNew throws IOException if the name already exists, so an existing file is never
        // overwritten; callers catch IOException and carry on without a journal.
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            // Writing just the UTF-8 byte-order mark makes the file exist, marked as UTF-8, before
            // the first Save.
            byte[] preamble = new UTF8Encoding(true).GetPreamble();
            stream.Write(preamble, 0, preamble.Length);
        }
        FilePath = path;
    }

    public void Save(string content)
    {
        if (string.IsNullOrEmpty(FilePath)) throw new InvalidOperationException("기록 파일이 아직 준비되지 않았습니다.");
        // WriteAllText truncates and rewrites the file with a BOM; null content yields a file
        // holding only the BOM.
        File.WriteAllText(FilePath, content ?? "", new UTF8Encoding(true));
    }
}




// ============================================================================
// 설치
// ============================================================================

partial class Setup : Form
{
    /// <summary>
    /// Writes one JSON snapshot per connection check: the target address, the model reply, the
    /// connected flag stored as Port9100, and every active network with name, address, mask and
    /// gateway flag. Any exception is only logged, so the caller's flow continues.
    /// </summary>
    void SaveConnectionDiagnostic(string address, string model, bool connected)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TeldaTia", "NetworkDiagnostics");
            Directory.CreateDirectory(folder);
            // Six GUID hex characters after the timestamp keep files from repeated checks within
            // the same second distinct.
            string path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
            File.WriteAllText(path, json.Serialize(new
            {
                TargetIP = address,
                ModelResponse = model,
                Port9100 = connected,
                Networks = PrinterNetwork.Active().Select(delegate(PrinterNetwork n)
                {
                    return new { Name = n.Name, Address = n.Address, Mask = n.Mask, HasGateway = n.HasGateway };
                }).ToArray()
            }), new UTF8Encoding(true));
            log.AppendText("연결 진단 기록: " + path + Environment.NewLine);
        }
        catch (Exception ex)
        {
            log.AppendText("연결 진단 기록 실패: " + ex.Message + Environment.NewLine);
        }
    }

    /// <summary>
    /// Only the exact pair "--profile-folder &lt;path&gt;" redirects BaseFolder; any other argument
    /// count leaves it unchanged. With a settings file present, settings are loaded and the default
    /// company may be renamed from the NAS profile file; otherwise in-memory settings with one
    /// placeholder company and no models are built and not saved.
    /// </summary>
    static void LoadStartup(string[] args)
    {
        if (args.Length == 2 && args[0] == "--profile-folder")
        {
            PackageSettings.BaseFolder = Path.GetFullPath(args[1]);
        }
        if (File.Exists(Path.Combine(PackageSettings.BaseFolder, "설정.json")))
        {
            PackageSettings.Load();
            string nasProfile = Path.Combine(PackageSettings.BaseFolder, "NAS_프로필.json");
            if (File.Exists(nasProfile))
            {
                NasItem item = new JavaScriptSerializer().Deserialize<NasItem>(File.ReadAllText(nasProfile));
                if (item != null && !string.IsNullOrWhiteSpace(item.name))
                {
                    // First throws InvalidOperationException when no company has the
                    // DefaultCompany id, so loaded settings must contain that company.
                    CompanyProfile current = PackageSettings.Current.Companies.First(delegate(CompanyProfile x)
                    {
                        return x.Id == PackageSettings.Current.DefaultCompany;
                    });
                    current.Name = item.name;
                    current.Defaults.Location = item.name;
                }
            }
            // Returning here keeps the placeholder settings below for the case where no settings
            // file exists.
            return;
        }
        PackageSettings.Current = new PackageSettings
        {
            SchemaVersion = 1,
            DefaultCompany = "nas",
            CredentialFile = "",
            Models = new List<ModelPackage>(),
            Companies = new List<CompanyProfile>
            {
                new CompanyProfile
                {
                    Id = "nas",
                    Name = "NAS에서 프로필을 선택하세요",
                    Defaults = new OptionDefaults { StartNumber = 1, SP = true, IP = "192.168.0.8" },
                    Profiles = new Dictionary<string, PrintProfile>()
                }
            }
        };
    }

    protected override Point ScrollToControl(Control activeControl)
    {
        // Returning the current display origin for the search box and suggestion list keeps the
        // scrollable form from jumping when either gains focus.
        if (activeControl == companySuggestions || activeControl == companySearch)
            return DisplayRectangle.Location;
        return base.ScrollToControl(activeControl);
    }

    // 업체 선택
    //   업체 버튼 대신 업체 검색 상자를 사용한다.
    void AddNasProfiles()
    {
        // The search box takes over the company box's role; suggestions sit just below it and are
        // brought to the front so they overlap the controls underneath.
        companyBox.Visible = false;

        companySearch.SetBounds(196, 105, 492, 29);
        companySearch.MaxLength = 80;
        companySearch.AccessibleName = "프로필 검색";
        Controls.Add(companySearch);

        companySuggestions.SetBounds(196, 136, 492, 140);
        companySuggestions.Visible = false;
        companySuggestions.AccessibleName = "프로필 검색 결과";
        Controls.Add(companySuggestions);
        companySuggestions.BringToFront();
        // 검색 상자에는 선택한 업체만 보인다.
        if (company != null && company.Id != "nas" && company.Name != "기본")
        {
            companySearch.Text = company.Name;
        }

        // 새 글자는 기다리던 요청을 바로 취소한다.
        companySearch.TextChanged += delegate
        {
            // While fillingSearch is set, text changes are ignored entirely, including the
            // generation bump, so filling the box from code starts no search.
            if (fillingSearch) return;
            // 안내는 사용자가 실제로 글을 지운 경우만 시작 상태로 돌린다.
            if (companySearch.Text.Trim().Length == 0 &&
                (status.Text.StartsWith("검색 결과 없음") || status.Text.StartsWith("검색 연결 실패")))
            {
                status.Text = "준비됨";
            }
            // Each real edit bumps searchGeneration, stops the debounce timer and hides the
            // suggestions; the timer restarts only when no install is busy and the trimmed text is
            // non-empty.
            searchGeneration++;
            companySearchTimer.Stop();
            companySuggestions.Visible = false;
            if (!busy && !companySuggestions.Visible && companySearch.Text.Trim().Length > 0)
            {
                companySearchTimer.Start();
            }
        };
        companySearchTimer.Tick += CompanySearchTimerTick;
        companySearch.KeyDown += CompanySearchKeyDown;
        companySuggestions.Click += CompanySuggestionsClick;
        companySuggestions.KeyDown += CompanySuggestionsKeyDown;
        MouseDown += delegate { companySuggestions.Visible = false; };
        // Only controls already in Controls at this point get the hide-on-click handler.
        foreach (Control control in Controls)
        {
            if (control != companySearch && control != companySuggestions)
                control.MouseDown += delegate { companySuggestions.Visible = false; };
        }
        Deactivate += delegate { companySuggestions.Visible = false; };
        // Pressing on the suggestion list bumps the generation and stops the timer, so a click on
        // a suggestion is not followed by a timed search for the current text.
        companySuggestions.MouseDown += delegate
        {
            searchGeneration++;
            companySearchTimer.Stop();
        };
        FormClosed += delegate { companySearchTimer.Dispose(); };
    }

    void ReportNas(string message)
    {
        // The token is captured at call time, so messages queued before the selection was
        // cancelled are dropped when they reach the form's thread.
        System.Threading.CancellationToken token = selectionCancel == null
            ? System.Threading.CancellationToken.None : selectionCancel.Token;
        if (!IsDisposed)
        {
            BeginInvoke(new Action(delegate
            {
                if (IsDisposed || token.IsCancellationRequested) return;
                status.Text = message;
                // For a message such as "묶음 다운로드 42.5%", 42.5 × 10 = 425 on the 0–1000 bar. The
                // pattern needs exactly one decimal digit, so "42%" updates only the text and
                // leaves the bar as it was.
                Match match = Regex.Match(message, @"^(?:묶음 다운로드|압축 해제) (\d+\.\d)%");
                if (match.Success)
                {
                    // InvariantCulture makes the '.' parse the same under any system locale.
                    double percent = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    progress.Style = ProgressBarStyle.Continuous;
                    progress.Minimum = 0;
                    progress.Maximum = 1000;
                    progress.Value = Math.Max(0, Math.Min(1000, (int)Math.Round(percent * 10)));
                }
            }));
        }
    }

    /// <summary>
    /// Validates and snapshots the checked rows and the options now, then returns a delegate that
    /// only builds the package later and reads no controls. A checked row whose model column
    /// (SubItems[2]) is unknown to settings throws, as does having no checked row at all.
    /// </summary>
    Func<string> CaptureNasPackage(string name)
    {
        List<SavedTarget> saved = new List<SavedTarget>();
        foreach (ListViewItem row in targets.Items)
        {
            if (!row.Checked) continue;
            if (settings.Find(row.SubItems[2].Text) == null) throw new Exception("프린터 모델을 확인하세요.");
            saved.Add(SaveRow(row));
        }
        if (saved.Count == 0) throw new Exception("설치 대상이 없습니다. 설치할 프린터를 체크하세요.");
        OptionDefaults options = new OptionDefaults
        {
            SP = sp.Checked,
            HQ = hq.Checked,
            Scan = scan.Checked,
            ScanMode = SelectedScanMode,
            PrintModes = SelectedPrintModes,
            Tintec = tintec.Checked,
            DefaultPrinter = def.Checked,
            TestPage = testPage.Checked,
            PaperTray = pharmacy.Checked ? "pharmacy" : null,
            StartNumber = (int)number.Value,
            IP = saved[0].IP,
            Location = name,
            AutoInstall = true
        };
        // Round-tripping through the serializer gives a separate profile object, so renaming it
        // leaves the selected company's name unchanged.
        CompanyProfile profile = json.Deserialize<CompanyProfile>(json.Serialize(company));
        profile.Name = name;
        return delegate
        {
            return DeploymentPackage.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TeldaTia", "NASUpload"), settings, profile, options, saved, true);
        };
    }

    async System.Threading.Tasks.Task AutoSaveCompany()
    {
    }

    void FillPick(IEnumerable<SavedTarget> list, HashSet<string> only)
    {
        // syncingPick keeps the ItemCheck handler from queuing an update for every added row. A
        // null `only` checks all rows; otherwise only rows whose IP is in the set are checked.
        syncingPick = true;
        pickList.Items.Clear();
        foreach (SavedTarget row in list)
        {
            pickList.Items.Add(new PickRow { IP = row.IP, Text = row.Model + "  ·  " + row.IP },
                only == null || only.Contains(row.IP));
        }
        syncingPick = false;
        UpdatePickAll();
    }

    List<string> PickedIps()
    {
        List<string> ips = new List<string>();
        foreach (PickRow row in pickList.CheckedItems) ips.Add(row.IP);
        return ips;
    }

    void UpdatePickAll()
    {
        if (IsDisposed) return;
        syncingPick = true;
        // The box is checked only when the list is non-empty and every row is checked. syncingPick
        // stops its CheckedChanged handler from re-applying that state to all rows. The label then
        // reads, for example, "(2/3)".
        pickAll.Checked = pickList.Items.Count > 0 && pickList.CheckedItems.Count == pickList.Items.Count;
        syncingPick = false;
        pickAll.Text = "전체 선택 (" + pickList.CheckedItems.Count + "/" + pickList.Items.Count + ")";
    }

    void SyncPickToTargets()
    {
        // An empty pick list leaves the targets untouched; otherwise each target row is checked
        // exactly when its IP column (SubItems[1]) is picked, and all other rows are unchecked.
        if (pickList.Items.Count == 0) return;
        HashSet<string> picked = new HashSet<string>(PickedIps());
        foreach (ListViewItem row in targets.Items) row.Checked = picked.Contains(row.SubItems[1].Text);
    }
    async System.Threading.Tasks.Task<bool> CustomerBeforeRun()
    {
        if (settings == null) return false;
        List<SavedTarget> checkedRows = new List<SavedTarget>();
         foreach (ListViewItem row in targets.Items) if (row.Checked) checkedRows.Add(SaveRow(row));
        // With nothing checked, the status tells apart "no saved targets" from "targets exist but
        // none checked", and the run is refused.
        if (checkedRows.Count == 0)
         {
             status.Text = settings.Targets != null && settings.Targets.Count > 0 ? "프린터 선택" : "설치 대상 없음";
             MessageBox.Show(this, "설치 대상이 없습니다. 프린터를 선택하거나 살펴본 뒤 체크하세요.", "설치 대상 없음"); return false;
         }
         // AutoInstall is persisted before returning true, so the saved settings record the choice
         // before installation proceeds.
         settings.AutoInstall = true; PackageSettings.Save();
         return true;
    }

    void ConfigureCustomerLayout()
    {
        SuspendLayout();
        // Every existing control is hidden first; only the controls re-shown below appear in the
        // compact layout.
        foreach (Control control in Controls) control.Visible = false;
        AutoScroll = false;
        ClientSize = new Size(620, 423);
        Text = "한울 · 프린터 설치 v2.12";

        LabelAt("한울 프린터 설치", 26, 22, 565, 36, 20);
        LabelAt("업체를 검색해 고른 뒤, 설치할 프린터를 체크하세요.", 28, 64, 376, 25, 10F);
        Button usb = new Button();
        usb.Text = "USB 연결 프린터 설치";
        usb.TabIndex = 5;
        usb.SetBounds(412, 58, 180, 34);
        usb.Click += delegate { OpenUsbInstall(); };
        Controls.Add(usb);
        usb.BringToFront();

        Panel body = new Panel { Left = 20, Top = 102, Width = 580, Height = 284, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(body);
        Label choose = LabelAt("업체 프로필로 설치", 34, 110, 400, 26, 11F);
        choose.Font = new Font(Font.FontFamily, 11F, FontStyle.Bold);
        LabelAt("업체 검색", 34, 144, 84, 24, 10F);

        companySearch.SetBounds(120, 141, 466, 29);
        companySearch.Visible = true;
        companySuggestions.SetBounds(120, 172, 466, 140);
        companySuggestions.BringToFront();
        // 저장된 업체의 이름은 처음부터 실제 업체명으로 보여 준다.
        bool profileReady = settings.Targets != null && settings.Targets.Count > 0;
        pickTitle = LabelAt(profileReady ? "선택한 업체: " + company.Name : "선택한 업체가 없습니다.", 34, 178, 400, 25, 10F);
        pickTitle.AutoEllipsis = true;
        pickAll.SetBounds(440, 176, 150, 26);
        pickAll.Visible = true;
        Controls.Add(pickAll);
        pickList.SetBounds(34, 204, 552, 120);
        pickList.AccessibleName = "설치할 프린터";
        pickList.Visible = true;
        Controls.Add(pickList);
        // ItemCheck fires before the check state changes, so UpdatePickAll is deferred with
        // BeginInvoke to count the new state.
        pickList.ItemCheck += delegate { if (!syncingPick && IsHandleCreated) BeginInvoke(new Action(UpdatePickAll)); };
        pickAll.CheckedChanged += delegate
        {
            if (syncingPick) return;
            syncingPick = true;
            for (int i = 0; i < pickList.Items.Count; i++) pickList.SetItemChecked(i, pickAll.Checked);
            syncingPick = false;
            UpdatePickAll();
        };
        if (profileReady)
        {
            FillPick(settings.Targets,
                String.IsNullOrEmpty(onlyIps) ? null : new HashSet<string>(onlyIps.Split(',')));
        }
        else
        {
            UpdatePickAll();
        }
        install.SetBounds(34, 330, 552, 44);
        install.Visible = true; install.Enabled = profileReady;
        // Sending the bordered panel to the back keeps it behind the controls that are placed on
        // the form over it.
        body.SendToBack();
        progress.SetBounds(28, 400, 564, 8);
        progress.Visible = true;
        status.SetBounds(28, 416, 564, 58);
        status.Visible = true;
        status.AutoEllipsis = true;

        status.Text = profileReady ? "드라이버 준비 완료 · 설치할 것만 체크하고 설치 시작을 눌러 주세요."
            : "프로필 검색창에서 업체를 찾아 선택하세요.";
        companySearch.TabIndex = 1;
        companySuggestions.TabIndex = 2;
        pickList.TabIndex = 3; install.TabIndex = 4;
        companySuggestions.BringToFront();

        if (!profileReady)
            Shown += delegate { companySearch.Focus(); };
        // When an automatic run was requested and a profile is ready, installation of the checked
        // rows starts as soon as the form is shown.
        if (goRequested && profileReady)
            Shown += InstallChecked;
        ResumeLayout(false);
    }

    string FeedbackText()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(Text);
        sb.AppendLine("기록 시각: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // The placeholder "nas" company counts as no selection.
        sb.AppendLine("선택한 업체: " + (company == null || company.Id == "nas" ? "미선택" : company.Name));
        if (settings.Targets != null) foreach (SavedTarget row in settings.Targets) sb.AppendLine("설치 대상: " + row.Model + " / " + row.IP);
        sb.AppendLine("진행 상태: " + status.Text);
        sb.AppendLine();
        sb.AppendLine("설치 진행 내역 / 오류");
        sb.AppendLine(log.Text);
        return sb.ToString();
    }

    /// <summary>
    /// feedbackDirty is cleared only after a successful save. File and access errors are reported
    /// on the notice label, and any other exception is rethrown.
    /// </summary>
    void SaveFeedback()
    {
        if (feedbackJournal == null) return;
        try { feedbackJournal.Save(FeedbackText()); feedbackDirty = false; }
        catch (Exception ex)
        {
            if (ex is IOException || ex is UnauthorizedAccessException)
                feedbackNotice.Text = "기록 파일 저장 실패 · 아래 내용 복사 또는 화면 사진으로 전달해 주세요.";
            else throw;
        }
    }

    // 설치 1회마다 새 기록 파일을 만든다. 만들지 못해도 설치 자체는 계속한다.
    void BeginCustomerAttempt()
    {
        // The previous attempt's file is saved before the journal is replaced, and the log is
        // cleared only afterwards, so each file keeps its own attempt's log. If the new file can't
        // be created, the journal stays null and later saves do nothing.
        SaveFeedback();
        try
        {
            feedbackJournal = new FeedbackJournal(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TeldaTia", "Feedback"));
        }
        catch (Exception ex)
        {
            if (ex is IOException || ex is UnauthorizedAccessException)
            {
                feedbackJournal = null;
                feedbackNotice.Text = "기록 파일 저장 실패 · 내용 복사 또는 화면 사진으로 전달해 주세요.";
            }
            else throw;
        }
        log.Clear();
        feedbackDirty = true;
    }

    void AddCustomerFeedback()
    {
        // The shift moves every block up by 42 px, so for example the log's top becomes 569 − 42 =
        // 527 and the client height 718.
        int shift = -42;
        ClientSize = new Size(620, 760 + shift);
        // 상태문은 두 줄 고정 높이를 유지하고, 기록창 직전까지만 겹치지 않게 한다.
        status.Height = 34;

        progress.AccessibleName = "설치 진행 상태";
        LabelAt("설치 안내: 업체 선택 → 설치할 프린터 체크 → 설치 시작 → 권한 요청 시 예 → 완료까지 대기", 28, 496 + shift, 564, 24, 9F);
        feedbackNotice.SetBounds(28, 522 + shift, 564, 43);
        feedbackNotice.Text = "오류가 나면 아래 내용이 보이도록 화면을 찍어 담당자에게 보내 주세요.\n내용 복사 또는 기록 폴더의 텍스트 파일로도 전달할 수 있습니다.";
        Controls.Add(feedbackNotice);

        log.SetBounds(28, 569 + shift, 564, 128);
        log.Visible = true;
        log.AccessibleName = "설치 진행 내역 및 오류";

        Button copy = new Button(); ButtonAt(copy, "내용 복사", 28, 708 + shift, 170);
        copy.Click += delegate
        {
            // Saving first means the file on disk matches what is copied to the clipboard.
            try { SaveFeedback(); Clipboard.SetText(FeedbackText()); feedbackNotice.Text = "설치 내역을 복사했습니다. 담당자에게 붙여넣어 보내 주세요."; }
            catch (Exception ex) { MessageBox.Show(this, "복사하지 못했습니다. 화면을 찍어 보내 주세요.\n" + ex.Message, "설치 기록"); }
        };
        Button folder = new Button(); ButtonAt(folder, "기록 폴더", 216, 708 + shift, 170);
        folder.Click += delegate
        {
            SaveFeedback();
            // The folder path is quoted so that paths with spaces reach Explorer as one argument.
            if (feedbackJournal != null) Process.Start("explorer.exe", Quote(Path.GetDirectoryName(feedbackJournal.FilePath)));
            else MessageBox.Show(this, "기록 파일을 만들지 못했습니다. 내용 복사 또는 화면 사진을 이용해 주세요.", "설치 기록");
        };

        try
        {
            feedbackJournal = new FeedbackJournal(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TeldaTia", "Feedback"));
            SaveFeedback();
        }
        catch (Exception ex)
        {
            if (ex is IOException || ex is UnauthorizedAccessException)
                feedbackNotice.Text = "기록 폴더를 만들 수 없습니다. 내용 복사 또는 화면 사진을 이용해 주세요.";
            else throw;
        }

        log.TextChanged += delegate { feedbackDirty = true; };
        status.TextChanged += delegate { feedbackDirty = true; };
        feedbackTimer = new System.Windows.Forms.Timer();
        feedbackTimer.Interval = 750;
        // Saves happen at most every 750 ms, and only after log or status text changed; closing
        // the form saves one last time.
        feedbackTimer.Tick += delegate { if (feedbackDirty) SaveFeedback(); };
        feedbackTimer.Start();
        FormClosed += delegate { SaveFeedback(); feedbackTimer.Dispose(); };
    }

    void ConfigureCompactAdmin()
    {
    }

    // ----- 최신 버전 업데이트 -----
    static System.Version FileVer(string path)
    {
        // Returns null when the file has no version string or the string is not a valid version,
        // so callers treat the version as unknown.
        try { string v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion; return string.IsNullOrEmpty(v) ? null : new System.Version(v); }
        catch { return null; }
    }

    void UpdateFromNas()
    {
        try
        {
            string current = Application.ExecutablePath;
            List<string> candidates = new List<string>();
            // Candidates are tried in order: the path recorded by the launcher, then the UNC
            // share, then the mapped drive; the first one that exists wins.
            try { string launcher=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TeldaTia","AdminLauncher","launch-target.txt"); if(File.Exists(launcher)) candidates.Add(File.ReadAllText(launcher).Trim()); } catch {}
            candidates.Add(@"\\s\Computer\Printer_Server\Admin\TeldaTia_Printer_Admin.exe");
            candidates.Add(@"Z:\Printer_Server\Admin\TeldaTia_Printer_Admin.exe");
            string arrived = null; foreach (string candidate in candidates)
            {
                try { if (!String.IsNullOrEmpty(candidate) && File.Exists(candidate)) { arrived = candidate; break; } } catch {}
            }
            if (arrived == null)
            {
                MessageBox.Show(this, "NAS 에 연결되지 않아 최신 버전을 확인할 수 없습니다.\r\n\r\n사무실 밖이면 홈페이지 관리자 다운로드(휴대폰 승인)로 받으세요:\r\nhttps://printer-setup.example:5443/download",
                    "최신 버전 업데이트");
                return;
            }
            // If the found file is the running executable itself, the shared copy is already what
            // is running.
            if (string.Equals(Path.GetFullPath(arrived), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "이미 NAS 의 최신 버전(v2.12)을 실행 중입니다.", "최신 버전 업데이트");
                return;
            }
            System.Version mine = FileVer(current);
            System.Version theirs = FileVer(arrived);
            if (theirs == null)
            {
                string server = "";
                try { using (File.OpenRead(arrived)) { } server = "파일은 열리지만 버전 정보가 없습니다."; } catch (Exception ex) { server = ex.Message; }
                MessageBox.Show(this, "NAS 프로그램을 읽지 못했고, 인터넷으로도 받지 못했습니다.\r\n" + arrived + "\r\n이유: " + server + "\r\n\r\n홈페이지 관리자 다운로드(휴대폰 승인)로 받으세요:\r\nhttps://printer-setup.example:5443/download",
                    "최신 버전 업데이트");
                return;
            }
            // Minor is padded to two digits, so 2.5 shows as "v2.05".
            string v = "v" + theirs.Major + "." + theirs.Minor.ToString("00");
            // When this executable's own version is unknown, the update is offered instead of
            // being skipped.
            if (mine != null && theirs <= mine)
            {
                MessageBox.Show(this, "이미 최신 버전입니다. (현재 v2.12 · NAS " + v + ")", "최신 버전 업데이트");
                return;
            }
            if (MessageBox.Show(this, "새 버전이 있습니다.\r\n\r\n현재 v2.12 → 최신 " + v + "\r\n\r\n" +
                "업데이트하면 프로그램이 닫혔다가 새 버전으로 다시 열립니다. 진행할까요?",
                "최신 버전 업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // 실행 중인 자신을 직접 덮어쓸 수 없어, 프로그램이 종료된 뒤
            // 작성한 파일을 정해진 위치로 옮긴다.
            string folder = Path.GetDirectoryName(current);
            string incoming = current + ".new", backup = current + ".old";
            File.Copy(arrived, incoming, true);
            // The copied file must carry a version and be at least 100000 bytes, or the update
            // stops before any script is written.
            if (FileVer(incoming) == null || new FileInfo(incoming).Length < 100000)
                throw new Exception("내려받은 파일이 올바르지 않습니다.");
            string cmd = Path.Combine(Path.GetTempPath(), "teldatia_admin_update.cmd");
            // The script retries moving the running file to .old once a second, up to 30 times,
            // until the process has exited. It then moves .new into place, or restores .old if
            // that move fails, restarts the program and deletes the backup. chcp 65001 together
            // with BOM-less UTF-8 lets cmd read non-ASCII paths without a stray BOM before @echo.
            File.WriteAllText(cmd, "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "set /a n=0\r\n" +
                ":wait\r\n" +
                "timeout /t 1 /nobreak >nul\r\n" +
                "move /y \"" + current + "\" \"" + backup + "\" >nul 2>&1 || (set /a n+=1 & if %n% lss 30 goto wait)\r\n" +
                "move /y \"" + incoming + "\" \"" + current + "\" >nul 2>&1 || move /y \"" + backup + "\" \"" + current + "\" >nul 2>&1\r\n" +
                "start \"\" \"" + current + "\"\r\n" +
                "del \"" + backup + "\" >nul 2>&1\r\n",
                new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c \"" + cmd + "\"")
                { WorkingDirectory = Environment.SystemDirectory, UseShellExecute = false, CreateNoWindow = true });
            // Exiting releases the executable file so the script's move can succeed.
            Application.Exit();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "업데이트하지 못했습니다: " + ex.Message, "최신 버전 업데이트");
        }
    }
}
