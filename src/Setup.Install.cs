/*
 * Runs a printer setup batch from the form: it checks the inputs, may fetch monitoring
 * credentials, prepares a fresh work folder, then runs an elevated PowerShell script once per
 * checked row and stops at the first failure. Each script run reads its own config JSON and writes
 * a shared result.json, which is read back, copied per printer number and used to update the list
 * row. After a clean batch it may set up scan receiving, export a package and save the customer
 * profile. Credentials are always deleted in the finally block, including after early returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class Setup : Form
{
    /// <summary>
    /// With validation true the script gets -ValidateOnly and runs without elevation, no
    /// credentials are downloaded, and scan receiver setup and profile saving are skipped.
    /// </summary>
    async Task Install(bool validation)
    {
        lastAutoSaveMessage = "";
        BeginCustomerAttempt();
        try
        {
            ApplyProfileLock();
            // A false result ends the method, but the finally block still runs cleanup.
            bool loaded = await CheckSiteMonitoring(validation);
            if (!loaded) return;
            bool hasLocation = !String.IsNullOrWhiteSpace(tintecLocation.Text);
            // The agent is installed only when the option is checked, a location is entered and
            // siteHasTintec is false.
            bool installTintec = tintec.Checked && hasLocation && !siteHasTintec;
            if (tintec.Checked && !hasLocation)
                Note("업체/장소 미입력 → 모니터링 설치 없이 프린터만 설치합니다 (프로필 저장 안 함)" + Environment.NewLine);
            string loginLocation = MonitoringLocation(tintecLocation.Text, DateTime.Now);
            // An export folder is chosen only for a non-profile install (settings.Targets null)
            // with a location and savePackage checked; later steps only test it for null.
            string exportParent = settings.Targets == null && hasLocation && savePackage.Checked ?
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia", "Exports") : null;
            if (installTintec)
            {
                string credentialError = null;
                string profileId = CustomerTintec.ProfileId();
                if (profileId == null)
                    credentialError = "NAS 프로필 정보 없음";
                else if (!File.Exists(PackageSettings.Resolve("Tools/TnboxMpsInstaller_ko.msi")) || !File.Exists(PackageSettings.Resolve("Tools/TeldaTia.TnboxSetup.exe")))
                    credentialError = "모니터링 설치 파일이 프로필에 없음";
                else if (validation)
                    Note("모의 점검: 모니터링 계정은 받지 않음 (실제 설치 때만 받음)" + Environment.NewLine);
                else
                {
                    status.Text = "모니터링 계정 받는 중 (작업이 끝나면 바로 삭제)...";
                    try
                    {
                        tintecCredentials = await Task.Run(() => CustomerTintec.Download(profileId));
                    }
                    catch (Exception credEx) { credentialError = credEx.Message; }
                }
                // Any credential problem turns the agent off for this batch only, and printers are
                // still installed.
                if (credentialError != null)
                {
                    installTintec = false;
                    tintecCredentials = "";
                    Note("모니터링 설치 생략 (" + credentialError + ") → 프린터만 설치합니다" + Environment.NewLine);
                }
            }
            // On a real local run with the agent still on, the downloaded credential file must
            // exist before any printer work starts.
            if (installTintec && !validation && !IsRemote && !File.Exists(tintecCredentials))
                throw new FileNotFoundException("모니터링 계정 파일이 없습니다. 단독 설치 버튼을 이용하거나, 모니터링 옵션을 해제하고 프린터 설치를 진행하세요.", tintecCredentials);
            if (targets.Items.Count == 0)
            {
                // With the manual IP field hidden the user must add printers by searching;
                // otherwise Check() may fill the list.
                if (!ip.Visible) { MessageBox.Show(this, "[프린터 검색]으로 설치할 프린터를 먼저 추가하세요.\r\n(검색 창 아래 [수동 연결]에서 IP 뒷자리만 넣어 추가할 수도 있습니다.)", "설치할 프린터 없음"); return; }
                await Check();
                if (targets.Items.Count == 0) return;
            }
            RefreshTargets();
            var rows = new List<ListViewItem>();
            foreach (ListViewItem row in targets.Items) if (row.Checked) rows.Add(row);
            if (rows.Count == 0) { MessageBox.Show(this, "설치할 프린터를 체크하세요.\r\n(목록 왼쪽 네모 칸 · [전체 선택]으로 한 번에 체크)", "설치할 프린터 없음"); return; }
            // A row needs at least one print mode or the scan flag in column 4, so scan-only
            // installs are allowed.
            foreach (ListViewItem row in rows) if (RowModes(row).Length == 0 && !RowFlag(row, ColScan))
                throw new Exception(row.SubItems[1].Text + " (" + row.SubItems[2].Text + ") : SP / HQ / BK / CL 또는 스캔 중 하나 이상 켜 주세요." + Environment.NewLine + "(인쇄를 모두 끄고 스캔만 켜면 스캔만 설치합니다)");
            // Printer numbers must stay at or below 99; for example, start 95 with 6 checked rows
            // gives 95+6-1=100 and throws.
            if ((int)number.Value + rows.Count - 1 > 99) throw new Exception("설치 번호가 99를 넘습니다. 시작 번호를 낮추거나 체크를 줄이세요.");
            Busy(true, "저장된 드라이버와 설치 설정 준비 중...");
            log.Clear();
            foreach (ListViewItem row in rows) row.SubItems[3].Text = "대기";
            // A timestamp plus 8 hex characters of a GUID keeps each batch in its own work folder.
            work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia", "HP9010", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            recordPending = true;
            await Task.Run(() => Extract(work));
            logs.Enabled = true;
            WriteMonitoringNotes(work);
            ReadLog();
            // The settings snapshot is written as UTF-8 with a BOM, like the other files in the
            // work folder.
            File.WriteAllText(Path.Combine(work, "settings.json"), json.Serialize(settings), new UTF8Encoding(true));
            // Every checked IP goes into one file, so the single agent install can register all of
            // them.
            if (installTintec)
            {
                var tintecIPs = new List<string>();
                foreach (ListViewItem monitoringRow in rows)
                    tintecIPs.Add(monitoringRow.SubItems[1].Text);
                File.WriteAllLines(Path.Combine(work, "틴텍_등록대상IP.txt"), tintecIPs.ToArray(), new UTF8Encoding(true));
            }
            int success = 0; bool batchFailed = false;
            foreach (ListViewItem row in rows)
            {
                string ip = row.SubItems[1].Text; int number = int.Parse(row.Text);
                row.SubItems[3].Text = validation ? "점검 중" : "설치 중";
                var request = new Dictionary<string, object>();
                request.Add("PrintModes", RowModes(row));
                request.Add("ProfileInstall", settings.Targets != null);
                request.Add("ScanMode", SelectedScanMode);
                request.Add("ExpectedModel", settings.Find(row.SubItems[2].Text) != null ? row.SubItems[2].Text : "");
                request.Add("DataRoot", PackageSettings.BaseFolder);
                request.Add("SharedRoot", PackageSettings.SharedFolder);
                request.Add("CompanyId", company.Id);
                request.Add("IP", ip); request.Add("Number", number); request.Add("SP", RowFlag(row, ColSP)); request.Add("HQ", RowFlag(row, ColHQ)); request.Add("Scan", RowFlag(row, ColScan));
                // Because the loop breaks on the first failure, success equals the row index, so
                // only the last row gets Tintec true; with 3 rows that is index 2, where success
                // is 2. The agent is therefore installed once, after all other printers succeed.
                request.Add("Tintec", installTintec && success == rows.Count - 1); request.Add("TintecLocation", loginLocation); request.Add("TintecCredentialPath", tintecCredentials); request.Add("TintecIPFile", Path.Combine(work, "틴텍_등록대상IP.txt"));
                request.Add("Default", RowFlag(row, ColDef)); request.Add("TestPage", RowFlag(row, ColTest)); request.Add("PharmacyTrays", pharmacy.Checked);
                // Mono has no Windows SIDs (WindowsIdentity.User throws there): the script then gets "".
                string userSid; try { userSid = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { userSid = ""; }
                request.Add("UserSid", userSid);
                // ProfileMonitoring is added to every row's config, not just the last.
                if (installTintec) request["ProfileMonitoring"] = true;
                string configPath = Path.Combine(work, "config-" + number + ".json");
                File.WriteAllText(configPath, json.Serialize(request), new UTF8Encoding(true));
                string resultPath = Path.Combine(work, "result.json");
                // result.json is shared by all rows, so it is removed first; otherwise the
                // previous row's result could be read as this row's, and the check below depends
                // on it being absent.
                if (File.Exists(resultPath)) File.Delete(resultPath);
                status.Text = (validation ? "모의 점검 " : "설치 ") + (success + 1) + " / " + rows.Count + " · " + ip;
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
                start.Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(Path.Combine(work, "Install.ps1")) + " -ConfigPath " + Quote(configPath) + (validation ? " -ValidateOnly" : "");
                // The runas verb needs UseShellExecute true; the window is hidden either way.
                start.UseShellExecute = true; start.WindowStyle = ProcessWindowStyle.Hidden;
                if (!validation) start.Verb = "runas"; // 인쇄 설치는 관리자 권한이 필요하다
                try
                {
                    using (Process p = Process.Start(start))
                    {
                        // Polls every 600 ms to stream the script log, then reads once more after
                        // exit to catch the last lines.
                        while (!p.HasExited) { await Task.Delay(600); ReadLog(); }
                        ReadLog();
                        if (!File.Exists(resultPath)) throw new Exception("작업 결과를 받지 못했습니다.");
                        Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(resultPath));
                        // The model the script reports replaces column 2, and column 5 gets its
                        // driver name when settings knows that model.
                        if (result.ContainsKey("Model") && !String.IsNullOrWhiteSpace(Convert.ToString(result["Model"]))) { row.SubItems[2].Text = Convert.ToString(result["Model"]); var found = settings.Find(row.SubItems[2].Text); if (found != null) row.SubItems[5].Text = found.DriverName; }
                        // The per-number copy is kept because the next row overwrites result.json;
                        // the copy is made before any failure is thrown.
                        File.Copy(resultPath, Path.Combine(work, "result-" + number + ".json"), true);
                        // A nonzero exit code or Success false fails the row with the script's
                        // message.
                        if (p.ExitCode != 0 || !Convert.ToBoolean(result["Success"])) throw new Exception(Convert.ToString(result["Message"]));
                        if (result.ContainsKey("ScanSkipped") && Convert.ToBoolean(result["ScanSkipped"]))
                        {
                            row.SubItems[ColScan].Text = "스캔 없음";
                            log.AppendText(Environment.NewLine + ip + " · 스캔 기능이 없는 프린터라 스캔 설정을 건너뛰었습니다 (인쇄만 설치)" + Environment.NewLine);
                        }
                        // A pending native scan only shows a message; the row still counts as
                        // installed.
                        if (result.ContainsKey("NativeScan") && result["NativeScan"] != null)
                        {
                            var scanResult = result["NativeScan"] as Dictionary<string, object>;
                            if (scanResult != null && scanResult.ContainsKey("Pending") && Convert.ToBoolean(scanResult["Pending"]))
                                MessageBox.Show(this, Convert.ToString(scanResult["Message"]), "인쇄 설치 완료 · 스캔 장치 확인 필요");
                        }
                    }
                    row.SubItems[3].Text = validation ? "모의 점검 통과" : "설치 완료"; success++;
                }
                catch (Exception ex)
                {
                    row.SubItems[3].Text = "실패"; batchFailed = true; log.AppendText(Environment.NewLine + "오류: " + ip + " · " + ex.Message + Environment.NewLine);
                    MessageBox.Show(this, ip + " 작업 중단: " + ex.Message + "\n남은 장치는 실행하지 않습니다.", "작업 중단");
                    // Later rows are not run and keep their waiting status until the next step
                    // relabels them.
                    break;
                }
            }
            // Rows still marked waiting after a failure are relabelled as not run.
            if (batchFailed) foreach (ListViewItem row in rows) if (row.SubItems[3].Text == "대기") row.SubItems[3].Text = "미실행";
            var batchRows = new List<Dictionary<string, string>>();
            // The batch summary covers every checked row, including failed and not-run ones.
            foreach (ListViewItem row in rows) batchRows.Add(new Dictionary<string, string> { { "Number", row.Text }, { "IP", row.SubItems[1].Text }, { "Status", row.SubItems[3].Text } });
            File.WriteAllText(Path.Combine(work, "batch-result.json"), json.Serialize(batchRows), new UTF8Encoding(true));
            // Only rows marked as installed qualify, so a trial run leaves this list empty.
            var scanReceiverDone = rows.FindAll(x => x.SubItems[3].Text == "설치 완료");
            AnyRowScan(rows);
            if (!validation && !batchFailed)
            {
                await EnableScanReceivers(scanReceiverDone, rows);
            }
            // The export runs after any batch without failures, trial runs included, and uses the
            // current checkbox values, the first row's IP and the trimmed location.
            if (!batchFailed && exportParent != null)
            {
                status.Text = "배포 폴더 생성 중...";
                var saved = new List<SavedTarget>();
                foreach (ListViewItem row in rows) saved.Add(SaveRow(row));
                var options = new OptionDefaults { SP = sp.Checked, HQ = hq.Checked, Scan = scan.Checked, ScanMode = SelectedScanMode, PrintModes = SelectedPrintModes, Tintec = installTintec, DefaultPrinter = def.Checked, TestPage = testPage.Checked, PaperTray = pharmacy.Checked ? "pharmacy" : null, StartNumber = (int)number.Value, IP = saved[0].IP, Location = tintecLocation.Text.Trim() };
                string packageRoot = await Task.Run(() => DeploymentPackage.Create(exportParent, settings, company, options, saved));
                log.AppendText(Environment.NewLine + "배포 폴더 저장 완료: " + packageRoot + Environment.NewLine);
                Process.Start("explorer.exe", Quote(packageRoot));
            }
            if (!validation && !batchFailed)
            {
                // Without a location the profile is not saved, and the reason is shown in the
                // final status text.
                if (hasLocation)
                {
                    RememberInstalledProfile();
                    await AutoSaveCompany();
                }
                else lastAutoSaveMessage = "업체·장소 미입력 · 프로필 저장 생략";
            }
            // Summary example: 2 of 3 done before a stop reads "중단 · 2 / 3대 설치", with any
            // auto-save message appended.
            Busy(false, (batchFailed ? "중단 · " : "완료 · ") + success + " / " + rows.Count + (validation ? "대 모의 점검 (실제 설치하지 않음)" : "대 설치") + (lastAutoSaveMessage.Length > 0 ? " · " + lastAutoSaveMessage : ""));
            // Confirmation is shown only when the agent was installed on a real run with no
            // failures.
            if (installTintec && !validation && !batchFailed)
            {
                log.AppendText(Environment.NewLine + "모니터링 로그인·전체 IP 서버 등록 확인 완료 (설치장소: " + loginLocation + ")");
                MessageBox.Show(this, "모니터링 설치, 로그인 및 선택한 IP 전체 등록을 확인했습니다.\n거래처 번호 없음 / 설치장소: " + loginLocation + "\n열려 있던 티앤박스 화면은 다시 열면 목록이 갱신됩니다.", "모니터링 자동 설정 완료");
            }
        }
        catch (Exception ex) { Busy(false, "작업 중단"); log.AppendText(ex.Message + Environment.NewLine); MessageBox.Show(this, ex.Message, "설치 중단"); }
        finally { if (busy) Busy(false, "작업 종료"); CustomerTintec.Delete(); tintecCredentials = ""; }
    }
}
