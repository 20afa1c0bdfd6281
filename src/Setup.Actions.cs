/*
 * Holds the main setup form's behaviour for installing printers and the monitoring service. The
 * printer target list keeps one row per device. Its option cells are kept in step with the header
 * checkboxes through SetFlag, RowFlag and SyncOptionBoxes, which share the optionSync guard.
 * Install and validation runs write the rows into per-row config files, lock the form with
 * Busy(true), do the work in a script per row and unlock it afterwards. AskSiteTintec asks the
 * central heartbeat service which office PCs are online and running the service; Check and
 * CheckSiteTintec turn that reply into log lines. Network refresh and printer search fill the IP
 * box and add rows through AddDetectedTarget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

internal partial class Setup : Form
{
    /// <summary>
    /// Locks or unlocks every interactive control according to value, switches the progress bar
    /// between marquee and blocks, and shows message in the status line. The scan combo boxes stay
    /// usable only while unlocked and scanning is checked.
    /// </summary>
    void Busy(bool value, string message)
    {
        busy = value;
        Control[] btns = new Control[] {
            pharmacy, bk, cl, ip, number, sp, hq,
            scan, def, testPage, tintec, check, install, dry, findAll, findRange, targets,
            selectAll, removeTarget, moveUp, moveDown, companyBox, savePackage,
            manualLast, manualAdd
        };
        foreach (Control c in btns) c.Enabled = !value;
        // 잠금 중엔 옵션 동기화에 깨지지 않도록 스캔 콤보박스도 개별 잠금·해제
        scanNaps.Enabled = scanVendor.Enabled = !value && scan.Checked;
        scanName.Enabled = !value && scan.Checked;
        progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        status.Text = message;
        tintecLocation.Enabled = !value;
        companySearch.Enabled = !value;
        companySuggestions.Visible = false;
        // Only locking increments searchGeneration and stops the company search timer; unlocking
        // leaves both alone.
        if (value) { searchGeneration++; companySearchTimer.Stop(); }
        // ApplyProfileLock runs last, so whatever it enables or disables overrides the blanket
        // enable above.
        ApplyProfileLock();
    }

    // ───────────────────────── actions ─────────────────────────
    async Task Check()
    {
        // Logs the local status first, then asks the server on a worker thread. When a PC list
        // comes back, this machine's entry is folded into the local status text and every other PC
        // becomes a "SITE" detail entry. The method always ends with Busy(false), even when the
        // server returned nothing.
        Log("■ 모니터링 서비스 확인");
        string local = LocalMonitoringStatus();
        string siteNetwork = "확인 전";
        Log("로컬 모니터링 서비스: " + local);
        Log("같은 사무실 자동 관리: " + siteNetwork);
        string company = SelectedCompanyJson();
        string location = tintecLocation.Text.Trim();
        // AskSiteTintec blocks for up to its 8-second timeouts and returns null on any failure, so
        // it runs through Task.Run and null means no web detection.
        var list = await Task.Run(() => AskSiteTintec(company, location));
        if (list != null)
        {
            siteNetwork = "송출 PC 사용";
            string status = "로컬: " + LocalMonitoringStatus();
            var parts = new List<string>();
            foreach (var pc in list)
            {
                string detail = "송출 " + (pc.SameNet ? "우선 확인" : "후보") + " · 등록 " + (pc.Installed ? "확인" : "확인 전") + "/실행 " + (pc.Running ? "확인" : "확인 전");
                // This machine is matched by name, ignoring case, so its entry is reported as the
                // current PC and left out of the list of other PCs.
                if (pc.Pc.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    status += " · 현재 SITE" + pc.Pc + " " + (pc.Running ? "송출 확인" : pc.Error ? "확인 불가" : "송출 미확인");
                    continue;
                }
                parts.Add("SITE" + pc.Pc + " " + detail);
            }
            local = status;
            if (parts.Count > 0) local += " · 웹 감지: " + string.Join(", ", parts);
        }
        // Recomputes LocalTintecInstalled rather than reusing the earlier text, so the summary
        // reflects the file check alone.
        string summary = (LocalTintecInstalled() ? "로컬 모니터링 서비스 확인" : "로컬 모니터링 서비스가 확인되지 않은 PC를 포함한 사무실") + " · 같은 사무실 자동 관리 " + siteNetwork + " · 센터 접수는 모니터링 서비스가 맡습니다.";
        Log("로컬 모니터링 서비스: " + local);
        Log("같은 사무실 자동 관리: " + siteNetwork);
        Log("판단: " + (LocalTintecInstalled() ? "이 PC에 모니터링 서비스가 확인되었습니다." : "이 PC에서 모니터링 서비스가 확인되지 않았습니다. 포함된 서비스 설치가 필요합니다."));
        Log("판단: 같은 사무실 자동 관리와 센터 접수 담당은 설치된 서비스가 확정하며 웹사이트는 상태 표시만 합니다.");
        Busy(false, summary); Log("완료");
    }

    void ReadLog()
    {
        try
        {
            string logPath = Path.Combine(work, "install.log");
            if (File.Exists(logPath))
            {
                // FileShare.ReadWrite and Delete let the log be read while another writer still
                // holds it open; an IOException leaves the log box unchanged.
                using (FileStream stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream))
                {
                    log.Text = reader.ReadToEnd();
                }
                log.SelectionStart = log.TextLength;
                log.ScrollToCaret();
            }
        }
        catch (IOException) { }
    }

    // ───────────────────────── 스캔 열 ● 표시 ─────────────────────────
    // 스캐너 없는 모델(ModelNoScan)은 '스캔' 열에 두지 않는다.
    static bool RowNoScan(ListViewItem row) { try { return row.SubItems.Count > 2 && ModelNoScan(row.SubItems[2].Text); } catch { return false; } }
    /// <summary>
    /// A cell counts as on when it holds "●". The scan column also counts "수신 등록" as on, and it is
    /// always off for models that ModelNoScan reports as having no scanner. Columns past the row's
    /// sub-items read as off.
    /// </summary>
    static bool RowFlag(ListViewItem row, int col)
    {
        if (row.SubItems.Count <= col) return false;
        if (col == ColScan && RowNoScan(row)) return false;
        string v = row.SubItems[col].Text; return v == OptOn || (col == ColScan && v == "수신 등록");
    }
    /// <summary>
    /// Columns 6 to 9 map to SP, HQ, BK and CL in that fixed order. For example, dots in columns 7
    /// and 9 give {"HQ","CL"}.
    /// </summary>
    static string[] RowModes(ListViewItem row)
    {
        List<string> modes = new List<string>();
        if (RowFlag(row, ColSP)) modes.Add("SP");
        if (RowFlag(row, ColHQ)) modes.Add("HQ");
        if (RowFlag(row, ColBK)) modes.Add("BK");
        if (RowFlag(row, ColCL)) modes.Add("CL");
        return modes.ToArray();
    }
    /// <summary>
    /// Pads the row with empty sub-items up to col so the write never goes out of range. A request
    /// to turn scan on for a no-scan model is stored as off.
    /// </summary>
    static void SetFlag(ListViewItem row, int col, bool on) { while (row.SubItems.Count <= col) row.SubItems.Add("");
        if (col == ColScan && on && RowNoScan(row)) on = false;
        row.SubItems[col].Text = on ? OptOn : OptOff; }
    IEnumerable<ListViewItem> AllRows()
    {
        return targets.Items.Cast<ListViewItem>();
    }
    // 주어진 행 중 하나라도 스캔이면 true
    bool AnyRowScan(IEnumerable<ListViewItem> rows)
    {
        // Uses RowFlag, so rows with no-scan models never count.
        return rows.Any(r => RowFlag(r, ColScan));
    }
    void SetupOptionColumns()
    {
        // RowNoScan depends on this delegate, so this method must run before rows are flagged. The
        // delegate returns false while settings or its model list is missing, or when the model is
        // not found.
        ModelNoScan = m => { ModelPackage mm = settings == null || settings.Models == null ? null : settings.Find(m); return mm != null && mm.IsNoScan(); };
        foreach (string col in new[] { "SP", "HQ", "BK", "CL", "기본", "테스트" })
        {
            targets.Columns.Add(col, 40, HorizontalAlignment.Center);
        }
        targets.Columns[ColScan].TextAlign = HorizontalAlignment.Center; // 스캔 칸: 수신 등록 표시
        // There are twelve widths, so the list must hold twelve columns after the six added above,
        // or the indexer throws.
        int[] widths = new int[] { 36, 100, 124, 72, 38, 90, 32, 32, 32, 32, 36, 40 };
        for (int c = 0; c < widths.Length; c++) targets.Columns[c].Width = widths[c];
        // Sets on-screen order only; the sub-item indexes used everywhere else stay the same.
        // Columns appear as 0, 1, 2, then the mode columns, scan, default, test, then 3 and 5 at
        // the end.
        int[] order = new int[] { 0, 1, 2, ColSP, ColHQ, ColBK, ColCL, ColScan, ColDef, ColTest, 3, 5 };
        for (int d = 0; d < order.Length; d++) targets.Columns[order[d]].DisplayIndex = d;

        targets.MouseClick += (s, e) => ToggleCell(e.Location);
        targets.ColumnClick += (s, e) => ToggleColumn(e.Column);
        // A header box writes its state into that column on every row and then resyncs the boxes.
        // The optionSync check stops the CheckState changes made by SyncOptionBoxes from
        // triggering a second bulk write.
        Action<CheckBox, int> allBox = (box, col) => box.CheckedChanged += (s, e) =>
        {
            if (optionSync) return;
            foreach (ListViewItem row in AllRows()) SetFlag(row, col, box.Checked);
            SyncOptionBoxes();
        };
        allBox(sp, ColSP);
        allBox(hq, ColHQ);
        allBox(bk, ColBK);
        allBox(cl, ColCL);
        allBox(testPage, ColTest);
        // 스캔·기본은 체크된 행 중 첫 한 대에만 ●
        Action<CheckBox, int> firstBox = (box, col) => box.CheckedChanged += (s, e) =>
        {
            if (optionSync) return;
            // Only the first checked row where the flag actually sticks gets the dot. If that
            // row's model has no scanner, SetFlag leaves it off, done stays false, and the next
            // checked row receives it.
            bool done = false;
            foreach (ListViewItem row in AllRows())
            {
                bool next = box.Checked && !done && row.Checked;
                SetFlag(row, col, next);
                if (next && RowFlag(row, col)) done = true;
            }
            SyncOptionBoxes();
        };
        firstBox(scan, ColScan);
        firstBox(def, ColDef);
    }
    /// <summary>
    /// sp.Enabled serves as the lock test because Busy and the profile lock disable it. Clicks
    /// outside the option columns are ignored.
    /// </summary>
    void ToggleCell(Point p)
    {
        if (busy || !sp.Enabled) return;
        ListViewHitTestInfo hit = targets.HitTest(p);
        if (hit.Item == null || hit.SubItem == null) return;
        int idx = hit.Item.SubItems.IndexOf(hit.SubItem);
        if (idx != ColSP && idx != ColHQ && idx != ColBK && idx != ColCL && idx != ColScan && idx != ColDef && idx != ColTest) return;
        ListViewItem row = hit.Item;
        bool on = !RowFlag(row, idx);
        // Turning the default on first clears it on every row, so at most one row is the default.
        if (idx == ColDef && on) foreach (ListViewItem r in AllRows()) SetFlag(r, ColDef, false);
        SetFlag(row, idx, on);
        // Turning any option on also checks the row, so the option is applied to a selected
        // target.
        if (on && !row.Checked) row.Checked = true;
        SyncOptionBoxes();
    }
    /// <summary>
    /// Acts on the checked rows, or on all rows when none are checked. Ordinary columns turn on for
    /// every row if any row is off, and off for every row otherwise.
    /// </summary>
    void ToggleColumn(int col)
    {
        if (busy || !sp.Enabled) return;
        if (col != ColSP && col != ColHQ && col != ColBK && col != ColCL && col != ColScan && col != ColDef && col != ColTest) return;
        List<ListViewItem> rows = AllRows().Where(r => r.Checked).ToList();
        if (rows.Count == 0) rows = AllRows().ToList();
        if (rows.Count == 0) return;
        // For the default column, a click turns it on only when none of the rows has it, and then
        // only on the first row. Otherwise the default is cleared everywhere.
        bool on = col == ColDef ? !rows.Any(r => RowFlag(r, col)) : rows.Any(r => !RowFlag(r, col));
        if (col == ColDef) { foreach (ListViewItem r in AllRows()) SetFlag(r, ColDef, false); if (on) SetFlag(rows[0], ColDef, true); }
        else foreach (ListViewItem r in rows) SetFlag(r, col, on);
        SyncOptionBoxes();
    }
    // 헤더 체크는 체크된 행 기준(없으면 전체 행): 모두 켜져 있으면 완전 체크
    void SyncOptionBoxes()
    {
        // Compares the checked rows, or all rows when none are checked. Mode and test boxes become
        // tri-state: for example, SP on in 2 of 3 rows gives Indeterminate. Scan and default boxes
        // are checked when any row has the flag. With no rows at all, the boxes are left
        // unchanged.
        optionSync = true;
        try
        {
            List<ListViewItem> rows = AllRows().Where(r => r.Checked).ToList();
            if (rows.Count == 0) rows = AllRows().ToList();
            Action<CheckBox, int, bool> refresh = (box, col, any) =>
            {
                if (rows.Count == 0) return;
                int n = rows.Count(r => RowFlag(r, col));
                box.CheckState = any ? (n > 0 ? CheckState.Checked : CheckState.Unchecked) : (n == rows.Count ? CheckState.Checked : n == 0 ? CheckState.Unchecked : CheckState.Indeterminate);
            };
            refresh(sp, ColSP, false);
            refresh(hq, ColHQ, false);
            refresh(bk, ColBK, false);
            refresh(cl, ColCL, false);
            refresh(testPage, ColTest, false);
            refresh(scan, ColScan, true);
            refresh(def, ColDef, true);
            scanNaps.Enabled = scanVendor.Enabled = scan.Checked && !busy;
            scanName.Enabled = scan.Checked && !busy;
        }
        finally { optionSync = false; }
    }
    // 행의 옵션 칸 초기값: 저장값이 있으면 그 값, 없으면 헤더 체크 상태를 따른다.
    // 스캔·기본은 다른 행에 없을 때만 켜고, 기본 프린터는 한 대만 남긴다.
    void InitRowOptions(ListViewItem row, SavedTarget saved)
    {
        // A non-null PrintModes marks stored options. Scan and default are on only when explicitly
        // true, and a missing TestPage falls back to the header box.
        if (saved != null && saved.PrintModes != null)
        {
            SetFlag(row, ColSP, saved.PrintModes.Contains("SP"));
            SetFlag(row, ColHQ, saved.PrintModes.Contains("HQ"));
            SetFlag(row, ColBK, saved.PrintModes.Contains("BK"));
            SetFlag(row, ColCL, saved.PrintModes.Contains("CL"));
            SetFlag(row, ColScan, saved.Scan == true);
            SetFlag(row, ColDef, saved.Default == true);
            SetFlag(row, ColTest, saved.TestPage ?? testPage.Checked);
        }
        else
        {
            SetFlag(row, ColSP, sp.Checked);
            SetFlag(row, ColHQ, hq.Checked);
            SetFlag(row, ColBK, bk.Checked);
            SetFlag(row, ColCL, cl.Checked);
            SetFlag(row, ColTest, testPage.Checked);
            // For new rows, scan and default follow the header only when no other row already has
            // them.
            SetFlag(row, ColScan, scan.Checked && !AllRows().Any(r => r != row && RowFlag(r, ColScan)));
            SetFlag(row, ColDef, def.Checked && !AllRows().Any(r => r != row && RowFlag(r, ColDef)));
        }
        // Whichever branch set the default, every other row loses it, keeping a single default
        // printer.
        if (RowFlag(row, ColDef)) foreach (ListViewItem r in AllRows()) if (r != row) SetFlag(r, ColDef, false);
    }
    // 행을 저장할 값: IP·모델·출력 모드(순서대로)·스캔·기본·테스트
    SavedTarget SaveRow(ListViewItem row)
    {
        // PrintModes comes from RowModes, so stored modes are always in SP, HQ, BK, CL order.
        return new SavedTarget
        {
            IP = row.SubItems[1].Text,
            Model = row.SubItems[2].Text,
            PrintModes = RowModes(row),
            Scan = RowFlag(row, ColScan),
            Default = RowFlag(row, ColDef),
            TestPage = RowFlag(row, ColTest)
        };
    }

    // 암호 확인에 성공했을 때만 USB 설치 도구를 엽니다.
    void OpenUsbInstall()
    {
        // An exception from either dialog is shown as a message and stops the action instead of
        // propagating.
        try
        {
            using (UsbPasswordForm password = new UsbPasswordForm())
                if (password.ShowDialog(this) != DialogResult.OK) return;
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "USB 프린터 설치"); return; }
        try { using (UsbInstallForm usb = new UsbInstallForm(settings)) usb.ShowDialog(this); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "USB 프린터 설치"); }
    }

    /// <summary>
    /// Entered text wins after trimming. Blank input gives a six-digit value of two-digit month,
    /// day and 24-hour hour, formatted with the invariant culture.
    /// </summary>
    static string MonitoringLocation(string entered, DateTime now)
    {
        if (!string.IsNullOrWhiteSpace(entered)) return entered.Trim();
        return now.ToString("MMddHH", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Starts the process without a shell or window and polls every 250 ms with Task.Delay, so an
    /// awaiting UI thread is not blocked. It returns the exit code, and errors from Start propagate
    /// to the caller.
    /// </summary>
    static async Task<int> RunMonitoringProcess(string exe, string args, string directory)
    {
        using (Process process = new Process())
        {
            process.StartInfo.FileName = exe; process.StartInfo.Arguments = args; process.StartInfo.WorkingDirectory = directory; process.StartInfo.UseShellExecute = false; process.StartInfo.CreateNoWindow = true;
            process.Start();
            while (!process.HasExited)
            {
                await Task.Delay(250);
            }
            return process.ExitCode;
        }
    }

    /// <summary>
    /// The note is kept without trailing line breaks for the later file write, while the log box
    /// receives the raw text.
    /// </summary>
    void Note(string text)
    {
        monitoringNotes.Add(text.TrimEnd(new char[] { '\r', '\n' }));
        log.AppendText(text);
    }

    void Log(string text)
    {
        log.AppendText(text + Environment.NewLine);
    }

    /// <summary>
    /// Installed comes from the file check alone; running means a TnboxMpsMonitoringApp process
    /// exists on this PC.
    /// </summary>
    string LocalMonitoringStatus()
    {
        if (!LocalTintecInstalled()) return "설치 안 됨";
        Process[] running = Process.GetProcessesByName("TnboxMpsMonitoringApp");
        foreach (Process p in running) p.Dispose();
        return running.Length > 0 ? "설치됨 · 실행 중" : "설치됨 · 실행 안 됨";
    }

    /// <summary>
    /// The company value sent to the heartbeat center, as CheckSiteMonitoring computes it.
    /// </summary>
    string SelectedCompanyJson()
    {
        return company == null ? "" : company.Name;
    }

    /// <summary>
    /// Index of the target row whose IP column equals address, or -1.
    /// </summary>
    int Find(string address)
    {
        foreach (ListViewItem row in targets.Items) if (row.SubItems[1].Text == address) return row.Index;
        return -1;
    }

    void WriteMonitoringNotes(string folder)
    {
        if (monitoringNotes.Count == 0) return;
        // Appends all notes as lines to install.log in the given folder, UTF-8 without a
        // byte-order mark. Write errors are ignored, and an empty list writes nothing.
        try { System.IO.File.AppendAllText(Path.Combine(folder, "install.log"), String.Join(Environment.NewLine, monitoringNotes.ToArray()) + Environment.NewLine, new UTF8Encoding(false)); }
        catch { }
    }

    internal static bool LocalTintecInstalled()
    {
        // ProgramW6432 names the 64-bit Program Files folder even from a 32-bit process. Unset
        // roots are skipped, and the first root holding the service executable at the fixed
        // relative path returns true.
        string[] roots = new string[] {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        foreach (string root in roots)
        {
            if (string.IsNullOrEmpty(root)) continue;
            if (File.Exists(Path.Combine(root, "Tinteccnc\\TnboxMps\\TnboxMpsMonitoringService.exe"))) return true;
        }
        return false;
    }

    /// <summary>
    /// POSTs the company, location and machine name as JSON and reads the "pcs" array from the
    /// reply. Any exception, or a missing or non-list "pcs", returns null, while an empty array
    /// returns an empty list.
    /// </summary>
    static List<SitePc> AskSiteTintec(string companyName, string location)
    {
        try
        {
            // OR-ing in TLS 1.2 keeps protocols already enabled; failure to set it is ignored.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> { { "company", companyName ?? "" }, { "location", location ?? "" }, { "pc", Environment.MachineName } }));
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://heartbeat.example:5443/api/heartbeat/site");
            request.Method = "POST"; request.Timeout = 8000; request.ReadWriteTimeout = 8000;
            request.ContentType = "application/json"; request.Headers["X-SDS-Beat"] = "YOUR_BEAT_KEY";
            request.UserAgent = "TeldaTia-Setup/v2.12";
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            string text;
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
            var data = serializer.Deserialize<Dictionary<string, object>>(text);
            object rawPcs;
            if (data == null || !data.TryGetValue("pcs", out rawPcs) || !(rawPcs is System.Collections.IEnumerable)) return null;
            var pcs = new List<SitePc>();
            foreach (object item in (System.Collections.IEnumerable)rawPcs)
            {
                var pc = item as Dictionary<string, object>; if (pc == null) continue;
                // A flag is true only for a JSON boolean true; a missing key or a missing "tintec"
                // object gives false for installed, running and error.
                Func<Dictionary<string, object>, string, bool> flag = delegate (Dictionary<string, object> values, string key) { object value; return values != null && values.TryGetValue(key, out value) && value is bool && (bool)value; };
                object name, rawTintec; pc.TryGetValue("pc", out name); pc.TryGetValue("tintec", out rawTintec);
                var tintec = rawTintec as Dictionary<string, object>;
                pcs.Add(new SitePc { Pc = Convert.ToString(name), SameNet = flag(pc, "sameNet"), SameSite = flag(pc, "sameSite"), Online = flag(pc, "online"), Installed = flag(tintec, "installed"), Running = flag(tintec, "running"), Error = flag(tintec, "error") });
            }
            return pcs;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns false only when the server query fails, and logOnly suppresses the dialog in that
    /// case. Otherwise it logs one line per relevant PC and returns true.
    /// </summary>
    async Task<bool> CheckSiteTintec(bool logOnly)
    {
        Log("같은 사무실 자동 관리를 확인합니다.");
        string company = SelectedCompanyJson();
        string location = tintecLocation.Text.Trim();
        var pcs = await Task.Run(() => AskSiteTintec(company, location));
        if (pcs == null)
        {
            Log("자동 관리 확인: 자동 확인 실패");
            if (!logOnly) MessageBox.Show(this, "현재 PC의 자동 관리는 확인되지 않았습니다. 최신 프로그램으로 먼저 실행해 주세요.", "같은 사무실 자동 관리");
            return false;
        }
        List<SitePc> sameNetwork = new List<SitePc>();
        // Keeps same-site PCs and this machine. If none qualify, the next line falls back to every
        // PC that is not same-site.
        foreach (SitePc pc in pcs) if (pc.SameSite || pc.Pc.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) sameNetwork.Add(pc);
        if (sameNetwork.Count == 0) foreach (SitePc pc in pcs) if (!pc.SameSite) sameNetwork.Add(pc);
        var summary = new List<string>();
        foreach (SitePc pc in sameNetwork)
        {
            string action;
            // Action priority: running, then installed, then whether the IP box's address is
            // already a target row, then not managed.
            if (pc.Running) action = "관리 확인";
            else if (pc.Installed) action = "다시 확인";
            else if (Find(ip.Text.Trim()) >= 0) action = "추가 작업 없음";
            else action = "관리 대상 아님";
            string prefix = pc.SameSite && !pc.SameNet ? "같은 사무실 · 보안망 제외" : pc.SameNet ? (pc.Online ? "같은 사무실 자동 · 연결됨" : "같은 사무실 자동") : pc.Online ? "확인 대상 · 연결됨" : "확인 대상";
            summary.Add((pc.Pc.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? "현재 PC" : "SITE" + pc.Pc) + " " + (pc.Running ? "모니터링 서비스 확인" : "서비스 확인 중") + " · " + prefix + " · " + action);
        }
        string siteLine = "같은 사무실 자동 관리: " + (summary.Count > 0 ? String.Join(" · ", summary.ToArray()) + " · " : "") + "관리에 필요한 서비스가 확인되었습니다";
        Log(siteLine);
        Log("트잉 접수고: 사무실의 모든 서비스가 함께 확인·저장합니다. 웹은 상태 표시만 합니다.");
        return true;
    }

    /// <summary>
    /// Appends the host part 242 to the selected network's Prefix in the IP box. It does nothing
    /// while busy, during a list refresh, or when settings.Targets is present.
    /// </summary>
    void ApplySelectedNetworkIp()
    {
        if (busy || refreshingNetworks || settings.Targets != null) return;
        PrinterNetwork network = currentNetwork.SelectedItem as PrinterNetwork;
        if (network != null) ip.Text = network.Prefix + "242";
    }

    void ConfigureCurrentNetwork()
    {
    }

    void RefreshCurrentNetwork()
    {
        if (!networkControlsReady || busy) return;
        PrinterNetwork previous = currentNetwork.SelectedItem as PrinterNetwork;
        try
        {
            var found = PrinterNetwork.Active();
            string previousList = string.Join("|", currentNetwork.Items.Cast<object>().Select(n => n.ToString()).ToArray());
            string foundList = string.Join("|", found.Select(n => n.ToString()).ToArray());
            // When the address list is unchanged and non-empty, the method returns early so the
            // user's current selection is untouched.
            if (previousList == foundList && found.Count > 0) return;
            // refreshingNetworks blocks ApplySelectedNetworkIp while items are replaced and
            // selection changes fire; finally clears it even after an error.
            refreshingNetworks = true;
            currentNetwork.Items.Clear();
            foreach (PrinterNetwork network in found) currentNetwork.Items.Add(network);
            // The previous entry is restored by matching both name and address; otherwise the
            // first network is selected, or a placeholder text when none are found.
            PrinterNetwork selected = previous == null ? null : found.FirstOrDefault(n => n.Name == previous.Name && n.Address == previous.Address);
            if (selected != null) currentNetwork.SelectedItem = selected;
            else if (found.Count > 0) currentNetwork.SelectedIndex = 0;
            else { currentNetwork.Items.Add("연결된 IPv4 없음 · 네트워크 연결을 확인하세요"); currentNetwork.SelectedIndex = 0; }
            refreshingNetworks = false;
            PrinterNetwork selectedNetwork = currentNetwork.SelectedItem as PrinterNetwork;
            // The IP box is rewritten only when the selected address actually changed.
            if (selectedNetwork != null && (previous == null || previous.Address != selectedNetwork.Address)) ApplySelectedNetworkIp();
        }
        catch { currentNetwork.Items.Clear(); currentNetwork.Items.Add("PC IP 확인 실패 · 새로고침을 눌러 주세요"); currentNetwork.SelectedIndex = 0; }
        finally { refreshingNetworks = false; }
    }

    void FindPcPrinters()
    {
        InlinePrinterSearch(null);
    }

    void OnUiThread(Action act)
    {
        if (this.IsDisposed || !this.IsHandleCreated) return;
        try
        {
            // Posts asynchronously and checks disposal again when the action runs. An
            // InvalidOperationException, raised if the handle goes away between the check and the
            // call, is swallowed, so the action is silently dropped.
            this.BeginInvoke((Action)(() => { if (!this.IsDisposed) act(); }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Opens a search dialog over the host range first to last and adds each device the user
    /// selects.
    /// </summary>
    void SearchPrefix(string prefix, int first, int last)
    {
        using (PrinterSearch search = new PrinterSearch(prefix, first, last))
        {
            if (search.ShowDialog(this) == DialogResult.OK)
            {
                foreach (string[] device in search.SelectedDevices) AddDetectedTarget(device[0], device[1]);
            }
        }
    }

    /// <summary>
    /// Models that settings.Find recognises are added directly. Otherwise a modal picker asks for
    /// the model; OK stays disabled until one is chosen, and Cancel adds nothing.
    /// </summary>
    void AddDetectedTarget(string address, string model)
    {
        ModelPackage known = settings.Find(model);
        if (known != null)
        {
            AddTarget(address, model);
            return;
        }
        using (Form select = new Form { Text = "설치할 프린터 모델 선택", ClientSize = new Size(650, 205), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
        {
            Label label = new Label { Text = address + " · " + model + "\r\n기기 라벨을 확인하고 정확한 모델을 선택하세요. 선택은 자동 모델 확인 성공을 뜻하지 않습니다.", Left = 15, Top = 15, Width = 620, Height = 65 };
            ComboBox choice = new ComboBox { Left = 15, Top = 90, Width = 620, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (ModelPackage item in settings.Models) choice.Items.Add(new ModelChoice { Model = item });
            choice.SelectedIndex = -1;
            Button ok = new Button { Text = "선택 모델로 추가", Left = 335, Top = 145, Width = 180, Enabled = false, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "취소", Left = 530, Top = 145, Width = 105, DialogResult = DialogResult.Cancel };
            choice.SelectedIndexChanged += delegate { ok.Enabled = choice.SelectedIndex >= 0; };
            select.Controls.AddRange(new Control[] { label, choice, ok, cancel });
            select.AcceptButton = ok; select.CancelButton = cancel;
            if (select.ShowDialog(this) != DialogResult.OK) return;
            ModelPackage selected = ((ModelChoice)choice.SelectedItem).Model;
            AddTarget(address, selected.Aliases[0]);
            // Every row with this address is labelled as manually assigned, and the log records
            // that identification was not confirmed.
            foreach (ListViewItem item in targets.Items) if (item.SubItems[1].Text == address) item.SubItems[3].Text = "모델 수동 지정";
            log.AppendText(address + " : 사용자가 지정한 모델 " + selected.Aliases[0] + " (자동 식별 미확인)" + Environment.NewLine);
        }
    }
}
