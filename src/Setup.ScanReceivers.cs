/*
 * Runs the full install from the form, then passes the installed printers to an elevated
 * PowerShell script that registers them for scan receiving or for page-count checks. OnRun copies
 * the checked printers into the install targets before calling Install. EnableScanReceivers takes
 * the plan rows and all rows, and picks addresses whose status column shows a completed install. It
 * passes them to the script as arguments, waits for it to exit, then reads its JSON result file to
 * log messages and mark each plan row. All rows share one column layout: index 1 holds the
 * address, 3 the install status and 4 the registration outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class Setup : Form {
    private delegate bool MonitoringWindowCallback(IntPtr window, IntPtr parameter);

    // ---- 설치 실행: 전체 설치 ----
    private async void OnRun(object s, EventArgs ev) {
        // Waits first, then re-checks busy and IsDisposed, because the form may have closed or
        // another run may have started during the delay.
        await Task.Delay(600);
        if (busy || IsDisposed) return;
        SyncPickToTargets();           // 체크한 프린터를 설치 대상으로 반영
        await Install(false);
    }

    /// <summary>
    /// Completed addresses in plan become scan targets. Completed addresses that appear only in
    /// everything become count-only targets. For example, plan {A,B} and everything {A,B,C}, all
    /// completed, give ips A,B and counts C.
    /// </summary>
    private async Task EnableScanReceivers(List<ListViewItem> plan, List<ListViewItem> everything) {
        List<string> ips = plan.Where(r => r.SubItems[3].Text == "설치 완료")
                               .Select(r => r.SubItems[1].Text).Distinct().ToList();
        List<string> counts = everything.Where(r => r.SubItems[3].Text == "설치 완료")
                                        .Select(r => r.SubItems[1].Text)
                                        .Distinct()
                                        .Where(v => !ips.Contains(v))
                                        .ToList();
        var folders = new List<string>();
        // When nothing completed, the script is never started and no elevation prompt appears.
        if (ips.Count == 0 && counts.Count == 0) return;
        // The name comes from the first scan address, or from the first count-only address when
        // there are no scan targets.
        string displayName = ScanReceiverName(ips.Count > 0 ? ips[0] : counts[0]);
        status.Text = ips.Count > 0 ? "스캔 수신 프로그램 설치 중 (" + displayName + ")..." : "프린터 매니저 설치 중 (장수 확인)...";
        if (ips.Count > 0)
            log.AppendText(Environment.NewLine + "스캔 수신: 설치한 프린터 " + ips.Count + "대의 스캐너를 확인해 '" + displayName + "'(으)로 등록합니다..." + Environment.NewLine);
        else
            log.AppendText(Environment.NewLine + "프린터 매니저: 스캔 없이 설치한 프린터 " + counts.Count + "대를 장수 확인 대상으로 등록합니다..." + Environment.NewLine);
        string setup = Path.Combine(work, "ScanReceiverSetup.ps1");
        string source = Path.Combine(work, "TeldaTia_Manager.exe");
        string result = Path.Combine(work, "scan-receiver-result.json");
        var psi = new ProcessStartInfo();
        psi.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                    @"WindowsPowerShell\v1.0\powershell.exe");
        // Each list switch is added only when its list is non-empty, so a run with only count
        // targets passes no -Printers argument.
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(setup)
                      + (ips.Count > 0 ? " -Printers " + Quote(string.Join(",", ips)) : "")
                      + " -DisplayName " + Quote(displayName) + " -Source " + Quote(source)
                      + " -ResultPath " + Quote(result)
                      + (folders.Count > 0 ? " -FolderOnly " + Quote(string.Join(",", folders)) : "")
                      + (counts.Count > 0 ? " -CountOnly " + Quote(string.Join(",", counts)) : "");
        psi.UseShellExecute = true;        // 관리자 권한(UAC) 상승
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // The runas verb needs UseShellExecute set to true, so output can't be redirected and
        // results come back only through the JSON file.
        psi.Verb = "runas";
        try {
            await Task.Run(() => {
                // This blocks a pool thread, not the UI thread, until the script exits. If the
                // user refuses elevation, Process.Start throws and the catch below logs it.
                using (Process p = Process.Start(psi)) { p.WaitForExit(); }
            });
            // A missing result file, for example when the script stopped before writing it, is
            // treated as a failure.
            if (!File.Exists(result)) throw new Exception("결과를 받지 못했습니다.");
            var summary = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result, Encoding.UTF8));
            log.AppendText("스캔 수신: " + Convert.ToString(summary["Message"]) + Environment.NewLine);
            // Details is logged item by item only when it is a collection. A plain string is
            // excluded because string is itself IEnumerable and would print one character per
            // line.
            if (summary.TryGetValue("Details", out var details) && details is IEnumerable items && !(details is string))
                foreach (var item in items) log.AppendText("  " + Convert.ToString(item) + Environment.NewLine);

            var registered = AsStrings(summary, "Registered");
            var skipped = AsStrings(summary, "Skipped");
            // Only plan rows are walked, so count-only rows are never marked. Rows found in
            // neither list keep their current column 4 text.
            foreach (ListViewItem row in plan) {
                if (registered.Contains(row.SubItems[1].Text)) row.SubItems[ColScan].Text = "수신 등록";
                else if (skipped.Contains(row.SubItems[1].Text)) row.SubItems[ColScan].Text = "스캔 없음";
            }
        } catch (Exception ex) {
            // 실패해도 프로필 설치는 유효 — 경고만
            log.AppendText("스캔 수신 설치 실패: " + ex.Message + Environment.NewLine);
        }
    }

}
