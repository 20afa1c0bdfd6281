/*
 * Holds the main setup form's behaviour for installing printers and the monitoring service. The
 * printer target list keeps one row per device. Its option cells are kept in step with the header
 * checkboxes through SetFlag, RowFlag and SyncOptionBoxes, which share the optionSync guard.
 * Install and validation runs copy the rows into Install.TargetSelection values, lock the form
 * with Busy(true), do the work on a worker thread and unlock it afterwards. AskSiteTintec asks the
 * central heartbeat service which office PCs are online and running the service; Check,
 * CheckSiteTintec and InstallMonitoringStandalone turn that reply into log lines or a PC selection
 * screen. Network refresh and printer search fill the IP box and add rows through
 * AddDetectedTarget.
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

    async Task Run(bool validation)
    {
        // When Install.IsUsable rejects the selected network entry, the run stops with a message
        // before any rows are read or the form is locked.
        if (!Install.IsUsable(currentNetwork))
        {
            MessageBox.Show(this, "현재 PC의 프린터 네트워크가 연결되지 않았습니다. 네트워크 케이블을 확인한 뒤 새로고침해 주세요.", "PC IP 확인");
            return;
        }
        if (validation)
        {
            // Validation needs two source files. The PPD is looked up directly in FilesFolder,
            // while the DLL is looked up in its subfolder, for example FilesFolder\우성
            // BK\TnboxMpsXpsP.dll. If either is missing, nothing is installed.
            foreach (string required in new string[] { "19010486.PPD", "TnboxMpsXpsP.dll" })
            {
                bool bkFile = string.Equals(required, "TnboxMpsXpsP.dll", StringComparison.OrdinalIgnoreCase);
                if (!File.Exists(Path.Combine(settings.FilesFolder, bkFile ? "우성 BK\\" : "", required)))
                {
                    MessageBox.Show(this, "인증서버에 필요한 원본 파일이 없습니다:\r\n" + required + "\r\n파일을 확인한 뒤 다시 시도해 주세요.", "인증 설치 실패");
                    return;
                }
            }
        }
        ArrayList selections = new ArrayList();
        // Every row is read, checked or not. SubItems[1] holds the IP address and SubItems[2] the
        // model name.
        foreach (ListViewItem row in targets.Items)
        {
            string ip = row.SubItems[1].Text;
            if (validation && Regex.IsMatch(ip, @"\.254$"))
            {
                row.SubItems[4].Text = "인증 제외(.254 서버)"; row.EnsureVisible();
                continue;
            }
            // Validation only handles the row marked as default; the other rows get an exclusion
            // note and are skipped.
            bool def = RowFlag(row, ColDef);
            if (validation && !def) { row.SubItems[4].Text = "인증 제외(기본 프린터 아님)"; row.EnsureVisible(); continue; }
            bool isScan = RowFlag(row, 4) && !validation; // 스캐너가 없는 모델은 항상 제외
            // Outside validation, the mode string joins the row's modes in fixed order and adds
            // TEST when test printing is on. For example, SP and BK with a test page gives
            // "SP,BK,TEST". Scanner arguments are filled only for rows with the scan flag, and the
            // last argument is true only for validation rows that are the default.
            selections.Add(new Install.TargetSelection(
                row.SubItems[1].Text,
                row.SubItems[2].Text,
                mapping.Checked,
                validation ? "," : string.Join(",", RowModes(row)) + (RowFlag(row, ColTest) ? ",TEST" : ""),
                isScan ? scanName.Checked : false,
                isScan ? scanNaps.Text : null,
                isScan ? scanVendor.Text : null,
                validation && def
            ));
        }
        // In install mode with no rows at all, a row is created from the IP box using the first
        // alias of the first model, and the last row in the list is taken to be that new row. This
        // needs settings.Models to be non-empty.
        if (selections.Count == 0 && !validation)
        {
            AddDetectedTarget(ip.Text.Trim(), settings.Models[0].Aliases[0]);
            ListViewItem row = targets.Items[targets.Items.Count - 1];
            selections.Add(new Install.TargetSelection(
                row.SubItems[1].Text, row.SubItems[2].Text, mapping.Checked, string.Join(",", RowModes(row)) + (RowFlag(row, ColTest) ? ",TEST" : ""),
                false, null, scanNaps.Text, RowFlag(row, ColDef)));
        }
        // Copies the untyped ArrayList into a typed array for the read-only collection that
        // Install.Selected receives.
        Install.TargetSelection[] chosen = (Install.TargetSelection[])selections.ToArray(typeof(Install.TargetSelection));
        if (chosen.Length == 0)
        {
            MessageBox.Show(this, validation ? "변경할 .14 PC 또는 .242 프린터가 없습니다." : "최소 한 대를 선택하세요.", validation ? "인증 변경" : "프린터 설치");
            return;
        }
        // The form is locked only after every early return above, so a refused run never leaves
        // the controls disabled.
        Busy(true, validation ? "인증 여부를 확인하고 변경하는 중입니다." : "설치 준비 중입니다.");
        Log(validation ? "■ 인증 변경" : "■ 자동 설치");
        // Progress and RequestScanner are passed to the worker as callbacks, and the result only
        // chooses the final status text.
        bool ok = await Task.Run(() => Install.Selected(work, settings.FilesFolder, validation, check.Checked, new ReadOnlyCollection<Install.TargetSelection>(chosen), Progress, RequestScanner));
        Busy(false, ok ? "완료 · 설치 기록을 확인하세요" : "확인 필요 · 결과 창과 변경 내역을 확인하세요");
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
        if (col == 4 && RowNoScan(row)) return false;
        string v = row.SubItems[col].Text; return v == "●" || (col == 4 && v == "수신 등록");
    }
    /// <summary>
    /// Columns 6 to 9 map to SP, HQ, BK and CL in that fixed order. For example, dots in columns 7
    /// and 9 give {"HQ","CL"}.
    /// </summary>
    static string[] RowModes(ListViewItem row)
    {
        List<string> modes = new List<string>();
        if (RowFlag(row, 6)) modes.Add("SP");
        if (RowFlag(row, 7)) modes.Add("HQ");
        if (RowFlag(row, 8)) modes.Add("BK");
        if (RowFlag(row, 9)) modes.Add("CL");
        return modes.ToArray();
    }
    /// <summary>
    /// Pads the row with empty sub-items up to col so the write never goes out of range. A request
    /// to turn scan on for a no-scan model is stored as off.
    /// </summary>
    static void SetFlag(ListViewItem row, int col, bool on) { while (row.SubItems.Count <= col) row.SubItems.Add("");
        if (col == 4 && on && RowNoScan(row)) on = false;
        row.SubItems[col].Text = on ? "●" : ""; }
    IEnumerable<ListViewItem> AllRows()
    {
        return targets.Items.Cast<ListViewItem>();
    }
    // 주어진 행 중 하나라도 스캔이면 true
    bool AnyRowScan(IEnumerable<ListViewItem> rows)
    {
        // Uses RowFlag, so rows with no-scan models never count.
        return rows.Any(r => RowFlag(r, 4));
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
        targets.Columns[4].TextAlign = HorizontalAlignment.Center; // 스캔 칸: 수신 등록 표시
        // There are twelve widths, so the list must hold twelve columns after the six added above,
        // or the indexer throws.
        int[] widths = new int[] { 36, 100, 124, 72, 38, 90, 32, 32, 32, 32, 36, 40 };
        for (int c = 0; c < widths.Length; c++) targets.Columns[c].Width = widths[c];
        // Sets on-screen order only; the sub-item indexes used everywhere else stay the same.
        // Columns appear as 0, 1, 2, then the mode columns, scan, default, test, then 3 and 5 at
        // the end.
        int[] order = new int[] { 0, 1, 2, 6, 7, 8, 9, 4, ColDef, ColTest, 3, 5 };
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
        allBox(sp, 6);
        allBox(hq, 7);
        allBox(bk, 8);
        allBox(cl, 9);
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
        firstBox(scan, 4);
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
        if (idx != 6 && idx != 7 && idx != 8 && idx != 9 && idx != 4 && idx != ColDef && idx != ColTest) return;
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
        if (col != 6 && col != 7 && col != 8 && col != 9 && col != 4 && col != ColDef && col != ColTest) return;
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
            refresh(sp, 6, false);
            refresh(hq, 7, false);
            refresh(bk, 8, false);
            refresh(cl, 9, false);
            refresh(testPage, ColTest, false);
            refresh(scan, 4, true);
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
            SetFlag(row, 6, saved.PrintModes.Contains("SP"));
            SetFlag(row, 7, saved.PrintModes.Contains("HQ"));
            SetFlag(row, 8, saved.PrintModes.Contains("BK"));
            SetFlag(row, 9, saved.PrintModes.Contains("CL"));
            SetFlag(row, 4, saved.Scan == true);
            SetFlag(row, ColDef, saved.Default == true);
            SetFlag(row, ColTest, saved.TestPage ?? testPage.Checked);
        }
        else
        {
            SetFlag(row, 6, sp.Checked);
            SetFlag(row, 7, hq.Checked);
            SetFlag(row, 8, bk.Checked);
            SetFlag(row, 9, cl.Checked);
            SetFlag(row, ColTest, testPage.Checked);
            // For new rows, scan and default follow the header only when no other row already has
            // them.
            SetFlag(row, 4, scan.Checked && !AllRows().Any(r => r != row && RowFlag(r, 4)));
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
            Scan = RowFlag(row, 4),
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
    /// Replaces the whole form with a monitoring-service selection screen. It sets busy directly
    /// instead of calling Busy, queries the server with an empty location, and then builds a list
    /// of PCs and buttons whose install button hands over to RunInstallationProgress.
    /// </summary>
    async Task InstallMonitoringStandalone()
    {
        busy = true;
        note.Text = "기본 업체를 확인하는 중입니다…";
        monitoringNotes.Clear();

        string company = SelectedCompanyJson();
        string location = "";
        var pcs = await Task.Run(() => AskSiteTintec(company, ""));
        if (pcs == null)
        {
            note.Text = "사무실 PC 확인 실패 · 로컬 설치를 계속할 수 있습니다";
            if (MessageBox.Show(this, "같은 사무실 PC 목록을 확인하지 못했습니다.\r\n\r\n이 PC에서 모니터링 서비스 설치만 진행할까요?", "모니터링 서비스 설치", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { busy = false; return; }
            // If the server cannot be reached and the user agrees, the list becomes this machine
            // alone, marked as on the same network.
            pcs = new List<SitePc> { new SitePc { Pc = System.Environment.MachineName, SameNet = true } };
        }
        // Every PC starts with the same time-based location value, which the location box can
        // later overwrite.
        location = MonitoringLocation("", DateTime.Now);
        foreach (var selected in pcs) selected.Location = location;
        // Sorts this machine first, then online PCs, then by name ignoring case. For example, the
        // order THIS, B (online), A (offline) is kept as it is.
        pcs.Sort((leftPc, rightPc) =>
        {
                    bool pc = leftPc.Pc.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase), oldPc = rightPc.Pc.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                    if (pc != oldPc) return pc ? -1 : 1;
                    if (leftPc.Online != rightPc.Online) return leftPc.Online ? -1 : 1;
                    return StringComparer.OrdinalIgnoreCase.Compare(leftPc.Pc, rightPc.Pc);
        });

        // These counts of same-network PCs that are online, installed and running decide which
        // rows are pre-checked and what the recommended button picks.
        var sameNetwork = new List<SitePc>();
        int activeSameNetwork = 0, installedSameNetwork = 0, runningSameNetwork = 0;
        foreach (var selected in pcs)
        {
            if (selected.SameNet && selected.Online) activeSameNetwork++;
            if (selected.SameNet && selected.Installed) installedSameNetwork++;
            if (selected.SameNet && selected.Running) runningSameNetwork++;
        }
        foreach (var selected in pcs) if (selected.SameNet) sameNetwork.Add(selected);
        // When no PC shares this network, every PC is treated as a candidate.
        if (sameNetwork.Count == 0) sameNetwork.AddRange(pcs);

        // Removes all previous controls, so the setup screen is gone for the rest of this form's
        // life.
        this.Controls.Clear();
        var title = new Label { Text = "모니터링 서비스 설치 · " + (pcs.Count == 1 ? "이 PC" : sameNetwork.Count + "대 선택됨"), ForeColor = Theme.Header, Font = new Font("맑은 고딕", 16, FontStyle.Bold), Left = 20, Top = 14, Width = 700 };
        var sub = new Label { Text = (pcs.Count == 1 ? "이 PC에 포함된 서비스 설치 파일을 적용합니다." : "웹 감지를 참고해 설치할 PC를 확인하고 지정하세요."), ForeColor = Theme.Muted, Font = Theme.Font, Left = 23, Top = 46, Width = pcs.Count == 1 ? 700 : 845, Height = 38 };
        var companyLbl = new Label { Text = "기본 업체", ForeColor = Theme.Ink, Font = new Font(Theme.Font, FontStyle.Bold), Left = pcs.Count == 1 ? 575 : 940, Top = pcs.Count == 1 ? 18 : 14, Width = 80 };
        // Only the file name part of the company value is shown. For example, a value ending in
        // "\abc.json" shows "abc", and "default" shows a no-suggestion text in warning colour.
        string companyName = Path.GetFileNameWithoutExtension(company);
        var companyInfo = new Label { Text = (companyName == "default" ? "제안 없음" : companyName), ForeColor = (companyName == "default" ? Theme.Warning : Theme.Ink), Font = Theme.Font, Left = pcs.Count == 1 ? 660 : 1025, Top = pcs.Count == 1 ? 20 : 16, Width = pcs.Count == 1 ? 185 : 180, Tag = "company" };
        var locationLbl = new Label { Text = "지점 식별값", ForeColor = Theme.Ink, Font = new Font(Theme.Font, FontStyle.Bold), Left = pcs.Count == 1 ? 20 : 940, Top = pcs.Count == 1 ? 18 : 45, Width = 100 };
        var locationInput = new CueTextBox { Cue = "MMddHH", Left = pcs.Count == 1 ? 125 : 1025, Top = pcs.Count == 1 ? 14 : 41, Width = pcs.Count == 1 ? 115 : 180, Font = Theme.Font, Text = location, MaxLength = 100 };
        // The closure carries the last applied value in location. PCs whose value equals it, or
        // where both are blank, take the new text; any PC holding a different value marks the
        // update as incomplete in the note.
        Action applyLocation = () =>
        {
            string previous = location ?? "";
            location = locationInput.Text.Trim();
            bool updatedAll = true;
            foreach (var selected in pcs) if (selected.Location == previous || (string.IsNullOrWhiteSpace(selected.Location) && string.IsNullOrWhiteSpace(previous))) selected.Location = location; else updatedAll = false;
            if (!updatedAll) { locationInput.Text = location; note.Text = "다른 지점 값이 있는 PC가 있어 전체 변경을 중단했습니다"; }
            else note.Text = string.IsNullOrWhiteSpace(location) ? "지점 식별값을 비우면 사용 불가일 때 서버가 입력칸을 자동으로 채웁니다" : "선택한 PC에 동일한 지점 식별값을 지정했습니다";
        };
        // The value is applied on every keystroke, and trimmed and applied again when the box
        // loses focus.
        locationInput.TextChanged += delegate { applyLocation(); };
        locationInput.Leave += delegate { locationInput.Text = locationInput.Text.Trim(); applyLocation(); };
        // OwnerDraw is on only to draw centred bold headers; items and sub-items use default
        // drawing.
        var list = new ListView { Left = 20, Top = 90, Width = pcs.Count == 1 ? 700 : 845, Height = 300, View = View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true, HideSelection = false, OwnerDraw = true, Font = Theme.Font, ForeColor = Theme.Ink, BackColor = Color.White };
        list.Columns.Add("PC", 85); list.Columns.Add("연결", 100, HorizontalAlignment.Center); list.Columns.Add("같은 네트워크", 100, HorizontalAlignment.Center); list.Columns.Add("감지된 서비스", 160, HorizontalAlignment.Center); list.Columns.Add("설치 실행", 100, HorizontalAlignment.Center); list.Columns.Add("지점번호", 140, HorizontalAlignment.Center); list.Columns.Add("상태", 180);
        list.DrawColumnHeader += delegate (object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawBackground();
            TextFormatFlags centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Theme.Bold, e.Bounds, Color.Black, centered);
        };
        list.DrawItem += delegate (object sender, DrawListViewItemEventArgs e) { e.DrawDefault = true; };
        list.DrawSubItem += delegate (object sender, DrawListViewSubItemEventArgs e) { e.DrawDefault = true; };
        // Column i is shown at position copyTo[i]. Status, column 6, moves to the front; PC moves
        // to second; and the install-run and branch-number columns swap places.
        int[] copyWith = { 0, 1, 2, 3, 4, 5, 6 }, copyTo = { 1, 2, 3, 5, 6, 4, 0 };
        for (int i = 0; i < copyWith.Length; i++) list.Columns[copyWith[i]].DisplayIndex = copyTo[i];
        foreach (var selected in pcs)
        {
            string detected = "송출 " + (selected.SameNet ? (activeSameNetwork > 1 ? "우선 확인" : "지원") : "후보") + " · " + (selected.Installed ? "확인" : "확인 전");
            // A row is pre-checked when it is the only PC or on the same network, and, with
            // several PCs, when either no same-network PC is online or fewer are installed or
            // running than are online. For example, with 3 online, 3 installed and 2 running, 2 <
            // 3, so same-network rows are checked.
            var item = new ListViewItem(new[] { "SITE" + selected.Pc, selected.Online ? "연결" : "확인 어려움", selected.SameNet ? "현재 접속 PC" : selected.Online ? "확인됨" : "확인 안 됨", detected, "확인됨", selected.Location, selected.Running ? "실행 확인" : selected.Error ? "확인 실패" : "실행 확인 전" }) { Tag = selected, Checked = (pcs.Count == 1 || selected.SameNet) && (pcs.Count > 1 || (activeSameNetwork == 0 || installedSameNetwork < activeSameNetwork) || runningSameNetwork < activeSameNetwork), ForeColor = selected.Running ? Theme.Success : Theme.Ink };
            list.Items.Add(item);
        }
        Panel monitoringActions = new Panel { Left = 20, Top = 420, Width = list.Width, Height = 56 };
        var selectAll = new CueButton { Text = "선택", Cue = "모든 PC를 한 번에 선택합니다.", Left = 20, Top = 20, Width = 110, Height = 38, Font = Theme.Font };
        var selectRecommended = new CueButton { Text = "권장 설치", Cue = "같은 네트워크와 로컬 PC를 우선 선택합니다.", Left = 140, Top = 20, Width = 140, Height = 38, Font = Theme.Font };
        var cancel = new CueButton { Text = "취소", Cue = "설치를 중단하고 이전 화면으로 돌아갑니다.", Left = 510, Top = 20, Width = 110, Height = 38, Font = Theme.Menu };
        var okButton = new CueButton { Text = "설치 실행", Cue = "선택한 PC에 모니터링 서비스 설치를 시작합니다.", Left = 640, Top = 20, Width = 120, Height = 38, Font = Theme.Bold };
        Theme.StylePrimary(okButton);
        cancel.BackColor = Theme.Panel; cancel.ForeColor = Theme.Ink; cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor = Theme.Border; cancel.Cursor = Cursors.Hand;
        monitoringActions.Controls.AddRange(new Control[] { selectAll, selectRecommended, cancel, okButton });
        // Select-all checks every row. With several PCs, the recommended button checks
        // same-network rows only if no same-network PC has the service installed, and only this
        // machine unless more than one same-network PC is online. With a single PC, both buttons
        // check it.
        EventHandler selectListItems = (s, e) =>
        {
            bool selectingAll = s == selectAll;
            foreach (ListViewItem item in list.Items)
            {
                if (!selectingAll && pcs.Count > 1) item.Checked = (item.Tag as SitePc) != null && (item.Tag as SitePc).SameNet && installedSameNetwork == 0 && ((item.Tag as SitePc).Pc.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) || activeSameNetwork > 1);
                else item.Checked = selectingAll || pcs.Count == 1;
            }
            list.Select();
        };
        selectAll.Click += selectListItems; selectRecommended.Click += selectListItems;
        // Clicks with nothing checked are ignored; otherwise the session is refreshed and the
        // theme applied before installation progress starts.
        okButton.Click += delegate { if (list.CheckedItems.Count == 0) return; RefreshCenterSession(); ApplyDarkTheme(this); RunInstallationProgress(); };
        cancel.Click += delegate { Close(); };
        this.Controls.AddRange(new Control[] { title, sub, companyLbl, companyInfo, locationLbl, locationInput, list, monitoringActions }); Theme.ApplyTheme(this);
        // With several PCs, focus goes to the list; a single-PC screen focuses Cancel.
        this.ActiveControl = pcs.Count > 1 ? list : (Control)cancel;
        busy = false;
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

    void WriteMonitoringNotes(string folder)
    {
        if (monitoringNotes.Count == 0) return;
        // Appends all notes as lines to install.log in the given folder, UTF-8 without a
        // byte-order mark. Write errors are ignored, and an empty list writes nothing.
        try { System.IO.File.AppendAllText(Path.Combine(folder, "install.log"), String.Join(Environment.NewLine, monitoringNotes.ToArray()) + Environment.NewLine, new UTF8Encoding(false)); }
        catch { }
    }

    static bool LocalTintecInstalled()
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

    /// <summary>
    /// Runs the search over the selected network's prefix, or otherPrefix. The network counts as
    /// manual when nothing was detected or when otherPrefix differs from the prefix of the address
    /// in the IP box.
    /// </summary>
    async void InlinePrinterSearch(string otherPrefix)
    {
        PrinterNetwork network = currentNetwork.SelectedItem as PrinterNetwork;
        if (busy || !IPAddress.TryParse(ip.Text.Trim(), out System.Net.IPAddress ignored) || (network == null && otherPrefix == null) || number.SelectedIndex >= 0)
        {
            MessageBox.Show(this, exam.text() + exam.real().net, exam.text() + exam.real().find);
            return;
        }
        string prefix = network != null ? network.Prefix : otherPrefix;
        string basePrefix = PrinterNetwork.LocalPrefix(ip.Text.Trim());
        bool manualNetwork = network == null || (otherPrefix != null && prefix != basePrefix);
        Busy(true, "연결된 프린터를 찾는 중…");
        List<Install.DetectedDevice> found = await Task.Run(() => Install.DetectKnownDevices(prefix));
        if (!IsDisposed && !Disposing && IsHandleCreated) 
        {
            Busy(false, "검색 완료 · 선택한 대상을 확인하세요");
        }
        // The IP box and target number are captured before the dialog opens; if either changes
        // while it is open, or the form is busy, the chosen devices are discarded.
        string requestedIp = ip.Text.Trim();
        int requestedTargetIndex = number.SelectedIndex;
        // The dialog covers hosts 1 to 254 and is preloaded with the worker's results.
        using (PrinterSearch result = new PrinterSearch(prefix, 1, 254))
        {
            result.LoadResults(found);
            result.Text = "검색된 모든 프린터 선택 · 체크한 " + result.SelectedDevices.Count + "대 추가";
            result.okButton.Text = "선택한 " + result.SelectedDevices.Count + "대 추가";
            result.InlineNetworkMode(manualNetwork);
            if (result.ShowDialog(this) == DialogResult.OK)
            {
                if (!string.Equals(ip.Text.Trim(), requestedIp, StringComparison.OrdinalIgnoreCase) || number.SelectedIndex != requestedTargetIndex || busy)
                {
                    MessageBox.Show(this, "검색하는 동안 IP 또는 대상 번호가 바뀌었습니다. 처음부터 다시 검색하세요.");
                    return;
                }
                // A manually chosen network becomes both the shared SelectedNetwork and the combo
                // selection before the rows are added.
                if (manualNetwork) { PrinterNetwork.SelectedNetwork = result.SelectedNetwork; currentNetwork.SelectedItem = result.SelectedNetwork; }
                foreach (string[] device in result.SelectedDevices) AddDetectedTarget(device[0], device[1]);
            }
        }
    }

    async void ManualAddTarget()
    {
        IPAddress address;
        string value = manualIp.Text.Trim();
        // Accepts only IPv4 text that does not end in .254; an address already in the list is
        // refused next.
        if (busy || !IPAddress.TryParse(value, out address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || value.EndsWith(".254"))
        {
            MessageBox.Show(this, "지원하지 않는 IP 주소입니다.", "설치 대상 추가");
            return;
        }
        if (Find(value) >= 0)
        {
            MessageBox.Show(this, "이미 목록에 있는 주소(" + value + ")입니다.", "설치 대상 추가");
            return;
        }
        Busy(true, "새 장비를 식별하는 중…");
        Install.DetectedDevice detected = await Task.Run(() => Install.DetectKnownDevice(value));
        Busy(false, "초기화 완료 · 새 장비를 확인하세요");
        // An unidentified device is added under the first alias of the first model and labelled
        // for manual selection.
        if (detected.Model.Length > 0) AddDetectedTarget(value, detected.Model);
        else AddDetectedTarget(value, settings.Models[0].Aliases[0]);
        for (int item = 0; item < targets.Items.Count; item++)
        {
            if (targets.Items[item].SubItems[1].Text == value)
            {
                TargetEntry entry = targets.Items[item] as TargetEntry;
                if (entry != null) entry.Saved.Manual = true;
                targets.Items[item].SubItems[3].Text = detected.Model.Length > 0 ? detected.Model + " · 식별됨" : settings.Models[0].Aliases[0] + " · 직접 선택해야 합니다";
                targets.Items[item].Checked = true;
                InitRowOptions(targets.Items[item], entry == null ? null : entry.Saved);
                targets.EnsureVisible(item);
                break;
            }
        }
        // After a successful identification, the box keeps the detected address; otherwise it is
        // cleared.
        manualIp.Text = detected.Model.Length > 0 ? detected.Address : "";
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
