/*
 * Drives a type-ahead company picker. A timer tick runs FindCompanies, which matches locally known
 * companies by normalized substring and then merges in remote search results, where a remote name
 * replaces any local entry that normalizes to the same text. Click and key handlers route to
 * ChooseCompany, which either selects the local profile or calls PreviewCompany to load the remote
 * company's printer list into the pick list and remember it in pendingPick. PrepareInstall then
 * passes the ticked addresses to DownloadCompany, which starts this executable again with the
 * downloaded folder and closes the form. The busy and searchGeneration fields are shared guards
 * that block reentry and discard stale search results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class Setup : Form {
    async void CompanySearchTimerTick(object sender, EventArgs e) {
        // Stopping the timer first means a tick starts only one search, even if the await outlasts
        // the interval.
        companySearchTimer.Stop();
        await FindCompanies();
    }

    async void CompanySearchKeyDown(object sender, KeyEventArgs e) {
        // Focus moves into the list only when it has items, so index 0 is always valid here.
        if (e.KeyCode == Keys.Down && companySuggestions.Visible && companySuggestions.Items.Count > 0) {
            companySuggestions.Focus();
            companySuggestions.SelectedIndex = 0;
            e.SuppressKeyPress = true;
        } else if (e.KeyCode == Keys.Return && companySuggestions.Visible && companySuggestions.SelectedItem != null) {
            e.SuppressKeyPress = true;
            await ChooseCompany(null);
        } else if (e.KeyCode == Keys.Escape) {
            companySuggestions.Visible = false;
            e.SuppressKeyPress = true;
        }
    }

    async void CompanySuggestionsClick(object sender, EventArgs e) {
        await ChooseCompany(null);
    }

    async void CompanySuggestionsKeyDown(object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.Return) {
            e.SuppressKeyPress = true;
            await ChooseCompany(null);
        } else if (e.KeyCode == Keys.Escape) {
            companySuggestions.Visible = false;
            companySearch.Focus();
        }
    }

    async Task FindCompanies() {
        if (busy || IsDisposed) return;
        // ChooseCompany increments searchGeneration, so a search that finishes after a choice sees
        // a mismatch and drops its results.
        int generation = searchGeneration;
        string query = companySearch.Text.Trim();
        if (query.Length == 0) return;
        // Local entries with Id "nas" are never offered, and both sides are normalized before the
        // substring test.
        List<CompanySuggestion> results = settings.Companies
            .Where(c => c.Id != "nas" && PackageSettings.Normalize(c.Name).Contains(PackageSettings.Normalize(query)))
            .Select(c => new CompanySuggestion { Name = c.Name, Local = c })
            .ToList();
        try {
            List<NasItem> remote = await Task.Run(() => new NasClient().Search(query));
            if (IsDisposed || busy || generation != searchGeneration) return;
            foreach (NasItem item in remote) {
                // Names starting with AutoProfilePrefix are skipped. Any other remote item
                // replaces a local suggestion with the same normalized name, so a company is
                // listed once, as its remote entry.
                if (item.name == null || !item.name.StartsWith(AutoProfilePrefix)) {
                    results.RemoveAll(r => PackageSettings.Normalize(r.Name) == PackageSettings.Normalize(item.name));
                    results.Add(new CompanySuggestion { Name = item.name, Remote = item });
                }
            }
        } catch (Exception e) {
            // When the remote search fails but is still current, local matches are still shown
            // below with the error in the status.
            if (IsDisposed || busy || generation != searchGeneration) return;
            status.Text = "검색 연결 실패 · " + e.Message;
        }
        companySuggestions.Items.Clear();
        foreach (CompanySuggestion s in results) companySuggestions.Items.Add(s);
        // For example, 3 results with Font.Height 12 give 3 × 18 + 8 = 62 pixels, and the height
        // is always clamped to the range 32 to 160.
        companySuggestions.Height = Math.Min(160, Math.Max(32, results.Count * (Font.Height + 6) + 8));
        // The list is shown only while focus is still in the box or the list, so a late result
        // does not pop up after the user has moved on.
        companySuggestions.Visible = results.Count > 0 && (companySearch.ContainsFocus || companySuggestions.ContainsFocus);
        companySuggestions.BringToFront();
        // An existing connection-failure message is kept rather than replaced by the no-results
        // text.
        if (results.Count == 0 && !status.Text.StartsWith("검색 연결 실패"))
            status.Text = "검색 결과 없음 · \"" + query + "\" 이름을 다시 확인하세요.";
    }

    async Task ChooseCompany(CompanySuggestion selected) {
        if (busy) return;
        selected = selected ?? companySuggestions.SelectedItem as CompanySuggestion;
        if (selected == null) return;
        searchGeneration++;
        companySearchTimer.Stop();
        // fillingSearch is true only around this programmatic Text assignment.
        fillingSearch = true;
        companySearch.Text = selected.Name;
        fillingSearch = false;
        companySuggestions.Visible = false;
        // A local profile is selected in companyBox with no remote call.
        if (selected.Local != null) {
            companyBox.SelectedItem = selected.Local;
            tintecLocation.Text = selected.Name;
            companySearch.Focus();
            return;
        }
        await PreviewCompany(selected);
    }

    async Task DownloadCompany(CompanySuggestion selected, string only) {
        if (busy) return;
        // The token stays reachable through selectionCancel for the whole download, and the
        // finally block disposes it and sets it to null.
        selectionCancel = new CancellationTokenSource();
        CancellationToken token = selectionCancel.Token;
        NasClient client = new NasClient();
        client.Cancellation = token;
        string oldText = install.Text;
        Busy(true, "선택한 업체의 설정과 필요한 드라이버를 불러오는 중...");
        // The install button stays enabled with a new label while busy, and the finally block
        // restores the old label.
        install.Text = "자료 확인 / 다운로드 취소";
        install.Enabled = true;
        try {
            try {
                string folder = await Task.Run(() => client.Download(selected.Remote, ReportNas, null));
                token.ThrowIfCancellationRequested();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Assembly.GetExecutingAssembly().Location;
                // If only is null, the result is "--profile-folder F" with no --go. An empty only
                // gives "--profile-folder F --go". An only of "a,b" gives "--profile-folder F
                // --only a,b --go".
                psi.Arguments = "--profile-folder " + Quote(folder) + (only == null ? "" : (only.Length > 0 ? " --only " + Quote(only) : "") + " --go");
                psi.UseShellExecute = true;
                Process.Start(psi);
                busy = false;
                Close();
            } catch (OperationCanceledException) {
                Busy(false, "자료 준비 취소 · 설치하지 않았습니다.");
            } catch (Exception e) {
                // Any failure after a cancel request is reported as a cancellation, not as an
                // error.
                if (token.IsCancellationRequested) {
                    Busy(false, "자료 준비 취소 · 설치하지 않았습니다.");
                } else {
                    Busy(false, "불러오기 실패 · 다시 검색해 선택하세요.");
                    install.Text = oldText;
                    log.AppendText(Environment.NewLine + "프로필 불러오기 오류: " + e.Message + Environment.NewLine);
                    MessageBox.Show(this, e.Message, "프로필 검색");
                }
            }
        } finally {
            selectionCancel.Dispose();
            selectionCancel = null;
            if (!IsDisposed) {
                install.Text = oldText;
                ApplyProfileLock();
            }
        }
    }

    async Task NoOp() {
        await Task.FromResult(0);
    }

    async Task PreviewCompany(CompanySuggestion selected) {
        NasClient client = new NasClient();
        List<SavedTarget> targets = null;
        Busy(true, "선택한 업체의 프린터 목록을 불러오는 중...");
        try {
            targets = await Task.Run(() => client.PeekTargets(selected.Remote));
        } catch (Exception e) {
            Busy(false, "목록 불러오기 실패 · 다시 검색해 선택하세요.");
            log.AppendText(Environment.NewLine + "프린터 목록 불러오기 오류: " + e.Message + Environment.NewLine);
            MessageBox.Show(this, e.Message, "프로필 검색");
            return;
        }
        // With no printers listed, the download starts at once with only null, so the new process
        // gets no --go.
        if (targets == null || targets.Count == 0) {
            Busy(false, "준비됨");
            await DownloadCompany(selected, null);
            return;
        }
        pendingPick = selected;
        pickTitle.Text = "선택한 업체: " + selected.Name;
        FillPick(targets, null);
        Busy(false, "프린터 " + targets.Count + "대 · 설치할 것만 체크 → [설치 시작] (드라이버는 그때 받음)");
        progress.Style = ProgressBarStyle.Blocks;
        progress.Value = 0;
    }

    async Task<bool> PrepareInstall() {
        List<string> ips = PickedIps();
        // A list with no items skips this check.
        if (pickList.Items.Count > 0 && ips.Count == 0) {
            MessageBox.Show(this, "설치할 프린터를 한 대 이상 체크하세요.", "설치할 프린터 없음");
            return false;
        }
        if (pendingPick != null) {
            // When every printer is ticked, an empty string is passed, which adds --go but no
            // --only filter. This branch always returns false.
            await DownloadCompany(pendingPick, ips.Count == pickList.Items.Count ? "" : string.Join(",", ips));
            return false;
        }
        // Only a local profile reaches here: its picks are synced and true lets the caller
        // continue.
        SyncPickToTargets();
        return true;
    }
}

/// <summary>
/// One entry of the company picker: a local profile from 설정.json or a profile found on the
/// profile center. The list shows Name.
/// </summary>
class CompanySuggestion {
    public string Name;
    public CompanyProfile Local;
    public NasItem Remote;
    public override string ToString() { return Name; }
}

/// <summary>
/// The suggestion list under the company search box.
/// </summary>
class StableSuggestionList : ListBox {
}
