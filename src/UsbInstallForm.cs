/*
 * Lists the USB printers and print queues that a bundled PowerShell script reports, and preselects
 * the machine model the script guesses. Every script call goes through Run. Run writes a JSON
 * config into a temporary folder for this window, starts PowerShell (elevated through runas when
 * the app lacks admin rights), copies the script's log into the text box and reads back a JSON
 * result. Install first makes sure the chosen model's drivers are available; if not, it downloads
 * a package named after the model and points dataRoot, sharedRoot and dataSettings at it. The busy
 * flag, set through Busy, keeps detection, installation and closing from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using static Setup;

// USB 프린터 설치 화면.

sealed class UsbInstallForm : Form
{
    readonly PackageSettings settings; readonly ListBox found; readonly ComboBox model; readonly CheckBox makeDefault, testPage, scan;
    /// <summary>
    /// work is a per-window temp folder holding the script, config, log and result files; busy is
    /// true while a script call or download is running.
    /// </summary>
    readonly Button detect, install, close; readonly TextBox log; readonly Label status; readonly string work; bool busy;
    /// <summary>
    /// These start at the built-in package folders; Install resets them on every run, swaps in a
    /// downloaded package when needed, and Run sends both roots to every script call.
    /// </summary>
    string dataRoot = PackageSettings.BaseFolder; string sharedRoot = PackageSettings.SharedFolder; PackageSettings dataSettings;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Combo box entry: ToString supplies the visible text, while Id is what gets compared with the
    /// script's guess and sent as ModelId.
    /// </summary>
    sealed class Item { public string Id; public string Text; public override string ToString() { return Text; } }

    // USB/MSI/x86/임베디드 스캐너 덩어리 패키지를 빼고 드라이버 INF가 아는 실제 설치 파일만 유지
    public static bool SkipForUsb(string rel, HashSet<string> msiNames)
    {
        // Separators are unified first so the folder test matches either style; the folder name
        // must sit between two slashes, so "pkg/x86/a.inf" is skipped but a top-level "x86/a.inf"
        // is not.
        string norm = rel.Replace('\\', '/');
        string name = Path.GetFileName(norm); string ext = Path.GetExtension(name).ToLowerInvariant();
        if (Regex.IsMatch(norm, @"/(x86|i386|ia64|arm64|licensing|utils|HPEasyStart|Scan)/", RegexOptions.IgnoreCase)) return true;
        if (ext == ".msi" || ext == ".mst" || ext == ".lnk") return true;
        // A cab is dropped when it starts with Full_ or when its lowercased base name is in
        // msiNames; "Setup.cab" is skipped when msiNames holds "setup", so callers must pass
        // lowercase names.
        if (ext == ".cab" && (name.StartsWith("Full_", StringComparison.OrdinalIgnoreCase) || msiNames.Contains(Path.GetFileNameWithoutExtension(name).ToLowerInvariant()))) return true;
        if (name.Equals("HP-DQEX5.exe", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public UsbInstallForm(PackageSettings s)
    {
        settings = s;
        Text = "USB 프린터 설치 · 드라이버 잡기";
        Font = new Font("맑은 고딕", 9.5f);
        ClientSize = new Size(620, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;

        // Places a full-width label at the given vertical position.
        Action<string, int> lbl = (t, y) => Controls.Add(new Label { Text = t, Left = 16, Top = y, Width = 580, Height = 22 });
        lbl("연결된 USB 프린터 (USB 케이블을 꽂고 프린터를 켠 뒤 [다시 감지])", 12);
        found = new ListBox(); found.SetBounds(16, 36, 588, 96); Controls.Add(found);

        lbl("설치할 기계 (그 기계 전용 드라이버 사용 · Drivers\\모델 폴더)", 142);
        model = new ComboBox(); model.DropDownStyle = ComboBoxStyle.DropDownList; model.SetBounds(16, 166, 588, 28); Controls.Add(model);
        // Starts as the passed settings so scan template lookups work before any download replaces
        // it.
        dataSettings = s;
        // Models from settings are added first, then AutoModels entries; ids drops later
        // duplicates, so a settings entry wins over an AutoModels entry with the same Id, and each
        // group is sorted only within itself.
        var ids = new HashSet<string>();
        foreach (var m in (s.Models ?? new List<ModelPackage>()).OrderBy(m => m.Id)) if (ids.Add(m.Id))
            model.Items.Add(new Item { Id = m.Id, Text = m.Id + "  ·  " + (m.Aliases != null && m.Aliases.Length > 0 ? m.Aliases[0] : "") });
        foreach (var e in AutoModels.All().OrderBy(e => e.Id)) if (ids.Add(e.Id))
            model.Items.Add(new Item { Id = e.Id, Text = e.Id + "  ·  " + (e.Aliases != null && e.Aliases.Length > 0 ? e.Aliases[0] : "") });

        makeDefault = new CheckBox { Text = "기본 프린터로 지정" }; makeDefault.SetBounds(16, 202, 170, 24); makeDefault.Checked = true; Controls.Add(makeDefault);
        testPage = new CheckBox { Text = "테스트 페이지 인쇄" }; testPage.SetBounds(196, 202, 170, 24); testPage.Checked = true; Controls.Add(testPage);
        scan = new CheckBox { Text = "스캔 (NAPS2 · PC에서 스캔)" }; scan.SetBounds(376, 202, 228, 24); scan.Checked = true; Controls.Add(scan);

        detect = new Button { Text = "다시 감지" }; detect.SetBounds(16, 236, 120, 40); Controls.Add(detect);
        install = new Button { Text = "USB 설치 (드라이버 넣고 잡기)" }; install.SetBounds(144, 236, 330, 40);
        install.BackColor = Color.FromArgb(27, 99, 175); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat; Controls.Add(install);
        close = new Button { Text = "닫기" }; close.SetBounds(482, 236, 122, 40); Controls.Add(close);

        status = new Label(); status.SetBounds(16, 284, 588, 22); Controls.Add(status);
        log = new TextBox(); log.Multiline = true; log.ScrollBars = ScrollBars.Vertical; log.ReadOnly = true; log.SetBounds(16, 308, 588, 236); Controls.Add(log);

        detect.Click += async (a, b) => await Detect();
        install.Click += async (a, b) => await Install();
        close.Click += (a, b) => Close();
        // Closing is refused while busy so the temp folder is not deleted under a running script;
        // otherwise the folder is removed and any error is ignored, for example when Script never
        // created it.
        FormClosing += (a, b) => { if (busy) { b.Cancel = true; return; } try { Directory.Delete(work, true); } catch { } };

        // Only a path here; Script creates the folder on first use, and eight GUID hex characters
        // keep separate windows apart.
        work = Path.Combine(Path.GetTempPath(), "TeldaTia_USB_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Shown += async (a, b) => await Detect();
    }

    // 기본 회사 프로필에서 해당 기계의 스캔 템플릿을 찾고, 없으면 첫 번째 스캔 템플릿을 씁니다.
    string ScanTemplateFor(string id)
    {
        // dataSettings is preferred because after a download it holds the downloaded package's
        // settings.
        PackageSettings st = dataSettings ?? settings;
        if (st == null || st.Companies == null) return null;
        // Uses the default company, falling back to the first company when no Id matches.
        CompanyProfile c = st.Companies.FirstOrDefault(x => x.Id == st.DefaultCompany) ?? st.Companies.FirstOrDefault();
        if (c == null || c.Profiles == null) return null;
        // The model's own template wins; otherwise the first non-blank template in the
        // dictionary's enumeration order is used, and null only when none exists, which Install
        // treats as an error when scanning.
        PrintProfile p; if (c.Profiles.TryGetValue(id, out p) && p != null && !string.IsNullOrWhiteSpace(p.ScanTemplate)) return p.ScanTemplate.Replace('\\', '/');
        var first = c.Profiles.Values.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(x.ScanTemplate));
        return first == null ? null : first.ScanTemplate.Replace('\\', '/');
    }

    static string InfDir(PackageSettings st, string id)
    {
        ModelPackage m = st == null || st.Models == null ? null : st.Models.FirstOrDefault(x => x.Id == id);
        if (m != null && !string.IsNullOrWhiteSpace(m.Inf))
        {
            // A path such as "Drivers\ModelA\x.inf" yields "Drivers/ModelA"; fewer than three
            // segments or another first segment falls back to "Drivers/" plus the id.
            string[] p = m.Inf.Replace('\\', '/').Split('/'); if (p.Length >= 3 && p[0].Equals("Drivers", StringComparison.OrdinalIgnoreCase)) return "Drivers/" + p[1];
        }
        return "Drivers/" + id;
    }

    static bool HasDir(string root, string rel)
    {
        // Returns false for a null root or when building or checking the path throws.
        try { return root != null && Directory.Exists(Path.Combine(root, rel.Replace('/', '\\'))); } catch { return false; }
    }

    string DriverDir(PackageSettings st, string id)
    {
        // The folder of the model's INF in st, for example "Drivers/HP", else "Drivers/" + id.
        return InfDir(st, id);
    }

    /// <summary>
    /// Makes the buttons, model picker and scan box read-only while running; the default and test
    /// page boxes stay enabled.
    /// </summary>
    void Busy(bool v, string msg) { busy = v; detect.Enabled = install.Enabled = close.Enabled = model.Enabled = scan.Enabled = !v; status.Text = msg; }

    string Script()
    {
        // Recreates the folder and re-extracts the embedded script on every call, overwriting any
        // earlier copy.
        Directory.CreateDirectory(work);
        string p = Path.Combine(work, "UsbInstall.ps1");
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("UsbInstall.ps1")) using (var f = File.Create(p)) s.CopyTo(f);
        return p;
    }

    async Task<Dictionary<string, object>> Run(string mode, Dictionary<string, object> cfg)
    {
        string script = Script();
        string cfgPath = Path.Combine(work, "usb-" + mode + ".json");
        string result = Path.Combine(work, "usb-result.json");
        string logPath = Path.Combine(work, "usb.log");
        // A stale result is removed so a leftover file cannot pass as this run's output, which the
        // existence check after exit relies on.
        if (File.Exists(result)) File.Delete(result);
        // These keys are written into the caller's dictionary, so cfg is modified in place.
        cfg["DataRoot"] = dataRoot; cfg["SharedRoot"] = sharedRoot;
        cfg["ResultPath"] = result; cfg["LogPath"] = logPath;
        // Written as UTF-8 with a byte order mark.
        File.WriteAllText(cfgPath, Json.Serialize(cfg), new UTF8Encoding(true));
        var psi = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -ConfigPath \"" + cfgPath + "\" -Mode " + mode, UseShellExecute = false, CreateNoWindow = true };
        bool adm = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        // Elevation through runas requires shell execution, so no output can be captured and the
        // script reports only through the log and result files; if the prompt is declined,
        // Process.Start throws and the caller's catch shows it.
        if (!adm) { psi.UseShellExecute = true; psi.CreateNoWindow = false; psi.WindowStyle = ProcessWindowStyle.Hidden; psi.Verb = "runas"; }
        // Reads only the bytes past shown, opening with ReadWrite sharing while the script keeps
        // writing; if the log grew from 120 to 200 bytes, only the last 80 are appended, and read
        // errors just wait for the next tick.
        long shown = 0; Action pump = () => { try { if (!File.Exists(logPath)) return; using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { if (fs.Length <= shown) return; fs.Seek(shown, SeekOrigin.Begin); string t = new StreamReader(fs, Encoding.UTF8).ReadToEnd(); shown = fs.Length; log.AppendText(t.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)); } } catch { } };
        // Polls every 500 ms with await so the window stays responsive, and pumps once more after
        // exit to catch the final lines.
        using (var proc = Process.Start(psi)) { while (!proc.HasExited) { await Task.Delay(500); pump(); } pump(); }
        if (!File.Exists(result)) throw new Exception("작업 결과를 받지 못했습니다.");
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
    }

    /// <summary>
    /// The JSON may carry a single object or an array: one dictionary becomes a one-item list, an
    /// array keeps only its dictionary elements, and a missing or null key gives an empty list.
    /// </summary>
    static List<Dictionary<string, object>> Rows(Dictionary<string, object> r, string key)
    {
        var list = new List<Dictionary<string, object>>(); object o;
        if (!r.TryGetValue(key, out o) || o == null) return list;
        var d = o as Dictionary<string, object>; if (d != null) { list.Add(d); return list; }
        var ie = o as IEnumerable; if (ie != null) foreach (object x in ie) { var dd = x as Dictionary<string, object>; if (dd != null) list.Add(dd); }
        return list;
    }

    // 꽂힌 USB 프린터/드라이버/인쇄대기열 감지
    async Task Detect()
    {
        // Guards against re-entry because both Shown and the button start detection.
        if (busy) return;
        Busy(true, "USB 프린터 찾는 중...");
        found.Items.Clear();
        try
        {
            var models = new List<Dictionary<string, object>>();
            var ids = new HashSet<string>();
            // Uses the same order and de-duplication as the combo box, so a guessed Id can match
            // an item; aliases are sent for the script to guess with.
            foreach (ModelPackage m in settings.Models ?? new List<ModelPackage>()) if (ids.Add(m.Id)) models.Add(new Dictionary<string, object> { { "Id", m.Id }, { "Aliases", m.Aliases ?? new string[0] } });
            foreach (AutoModels.Entry e in AutoModels.All()) if (ids.Add(e.Id)) models.Add(new Dictionary<string, object> { { "Id", e.Id }, { "Aliases", e.Aliases ?? new string[0] } });

            var j = await Run("detect", new Dictionary<string, object> { { "Models", models } });
            var devs = Rows(j, "Devices"); var qs = Rows(j, "Queues");
            // Only a Status of exactly "OK" is shown as driver present.
            foreach (var d in devs) found.Items.Add("장치 · " + d["Name"] + "  [" + (Convert.ToString(d["Status"]) == "OK" ? "드라이버 잡힘" : "드라이버 없음") + "]");
            foreach (var q in qs) found.Items.Add("프린터 · " + q["Name"] + "  ·  " + q["DriverName"] + "  (" + q["PortName"] + ")");
            if (found.Items.Count == 0) found.Items.Add("연결된 USB 프린터가 없습니다 — 드라이버만 먼저 넣어 둘 수 있습니다");

            // 감지된 기계를 목록에서 선택합니다
            string guess = j.ContainsKey("Guess") ? Convert.ToString(j["Guess"]) : "";
            // An empty or unmatched guess leaves the current selection unchanged.
            if (guess != "")
                foreach (Item it in model.Items)
                    if (it.Id == guess) { model.SelectedItem = it; break; }
            Busy(false, guess != "" ? "감지된 기계: " + guess : "기계를 골라 [USB 설치]를 누르세요");
        }
        catch (Exception ex) { Busy(false, "감지 실패: " + ex.Message); }
    }

    // 드라이버를 넣고 그 기계를 확실히 잡기
    async Task Install()
    {
        if (busy) return;
        Item it = model.SelectedItem as Item;
        if (it == null) { MessageBox.Show(this, "설치할 기계를 고르세요.", "USB 프린터 설치"); return; }
        Busy(true, "준비 중...");
        log.AppendText(Environment.NewLine);
        try
        {
            // Each run starts from the built-in folders so an earlier download does not carry over
            // to the next model.
            dataRoot = PackageSettings.BaseFolder; sharedRoot = PackageSettings.SharedFolder; dataSettings = settings;
            // Downloads when the model is missing from settings or its Drivers folder is absent
            // under BaseFolder, so an Id that exists only in AutoModels always downloads.
            if (settings.Models == null || settings.Models.FirstOrDefault(m => m.Id == it.Id) == null || !Directory.Exists(Path.Combine(PackageSettings.BaseFolder, DriverDir(settings, it.Id).Replace('/', '\\'))))
            {
                status.Text = "드라이버 자료 받는 중 (자동설치_" + it.Id + ")...";
                string name = "자동설치_" + it.Id; var client = new NasClient();
                // Download runs on a pool thread, so progress text is marshalled to the UI with
                // BeginInvoke; errors, such as a destroyed handle, are ignored.
                Action<string> prog = t => { try { BeginInvoke((Action)(() => status.Text = t)); } catch { } };
                string root = await Task.Run(() => {
                    // Matches on normalized names, and the exception thrown here reaches the catch
                    // below as the status message.
                    NasItem match = client.Search(name).FirstOrDefault(p => PackageSettings.Normalize(p.name) == PackageSettings.Normalize(name));
                    if (match == null) throw new Exception(it.Id + " 기계의 설치 자료(" + name + ")가 아직 NAS에 없습니다. 담당자에게 문의해 주세요.");
                    return client.Download(match, prog, null);
                });
                // After a download the script reads drivers from the downloaded root with no
                // shared root, and the package's settings file drives the model and scan template
                // lookups.
                dataRoot = root; sharedRoot = null; dataSettings = Json.Deserialize<PackageSettings>(File.ReadAllText(Path.Combine(root, "설정.json")));
                log.AppendText("드라이버 자료 받음: " + name + Environment.NewLine);
            }
            string drv = DriverDir(dataSettings, it.Id);
            string tmpl = ScanTemplateFor(it.Id);
            ModelPackage pm = dataSettings != null && dataSettings.Models != null ? dataSettings.Models.FirstOrDefault(m => m.Id == it.Id) : null;
            // A model unknown to dataSettings gets a bare package holding only its Id.
            if (pm == null) pm = new ModelPackage { Id = it.Id };
            bool hasScan = scan.Checked && !pm.IsNoScan();
            if (scan.Checked && !hasScan) log.AppendText("스캔 기능이 없는 기종 → 스캔 설치는 건너뜀" + Environment.NewLine);
            // Stops before any script run when scanning is wanted but no template exists anywhere.
            if (hasScan && tmpl == null) throw new Exception("설정.json 에 스캔 설정(ScanTemplate)이 하나도 없어 USB 스캔 프로필을 만들 수 없습니다.");

            status.Text = "USB 설치 중 · " + it.Id;
            var j = await Run("install", new Dictionary<string, object> {
                { "ModelId", it.Id }, { "DriverDir", drv }, { "Default", makeDefault.Checked }, { "TestPage", testPage.Checked }, { "Scan", hasScan }, { "ScanTemplate", tmpl ?? "" } });
            bool success = Convert.ToBoolean(j["Success"]); string msg = Convert.ToString(j["Message"]);
            Busy(false, (success ? "완료 · " : "실패 · ") + msg);
            if (!success) MessageBox.Show(this, msg, "USB 프린터 설치");
            // Runs detection again so the list shows the new queue.
            await Detect();
        }
        catch (Exception ex)
        {
            Busy(false, "실패 · " + ex.Message);
            MessageBox.Show(this, ex.Message, "USB 프린터 설치");
        }
    }
}
