/*
 * Scans every host from prefix+first to prefix+last for printers and lists the ones that answer,
 * inside a modal dialog. When the form is shown, RunSearch starts the static Search, which runs
 * one gated task per host. Each task probes ports 9100 and 80 through OpenPorts while
 * SnmpModel.ReadModel runs alongside, and falls back to ReadHttpModel when SNMP returns nothing.
 * Results and progress come back through callbacks that OnUI posts to the UI thread. Picking
 * checked rows or typing a host number fills SelectedDevices, cancels the shared token and closes
 * with OK, and the caller reads SelectedDevices afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

// 서브넷의 모든 IP에 포트 9100(RAW) / 80(웹)을 병렬 확인해 열린 포트 수집.
// 동시 연결을 GATE로 강제 제한하고 허용되는 스레드 수도 64로 올려 OS 병목을 없앰.
public sealed class PrinterSearch : Form {
    /// <summary>
    /// Each entry is an array of two strings, the address text and the model text, and entries are
    /// added only just before the dialog closes with OK.
    /// </summary>
    public readonly List<string[]> SelectedDevices = new List<string[]>();
    readonly string prefix;
    readonly int first, last;
    /// <summary>
    /// One token is shared by the scan and every exit path: the stop button, choosing, manual add
    /// and FormClosing all cancel it, and calling Cancel more than once does no harm.
    /// </summary>
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    readonly ListView results = new ListView();
    readonly Label state = new Label();
    readonly Button select = new Button();
    readonly Button stop = new Button();
    readonly Button manualAdd = new Button();
    readonly TextBox manualLast = new TextBox();
    /// <summary>
    /// Stays true until RunSearch finishes, and decides whether the stop button cancels the scan or
    /// closes the dialog.
    /// </summary>
    bool running = true;

    public PrinterSearch(string subnet, int from, int to) {
        prefix = subnet; first = from; last = to;
        Text = "네트워크 프린터 검색";
        ClientSize = new System.Drawing.Size(650, 465);
        StartPosition = FormStartPosition.CenterParent;
        Font = new System.Drawing.Font("맑은 고딕", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        var range = new Label { Text = "검색 범위: " + prefix + first + " ~ " + prefix + last, Left = 20, Top = 18, Width = 610, Height = 30 };
        Controls.Add(range);
        Controls.Add(new Label { Text = "모델명은 장치 응답 그대로 표시합니다. 설치 드라이버 지원 여부와 무관합니다.",
            Left = 20, Top = 51, Width = 610, Height = 28, Font = new System.Drawing.Font("맑은 고딕", 9f) });
        results.SetBounds(20, 85, 610, 245);
        results.View = View.Details; results.FullRowSelect = true; results.MultiSelect = true; results.CheckBoxes = true; results.HideSelection = false;
        results.Columns.Add("IP 주소", 150); results.Columns.Add("장치 모델", 430);
        Controls.Add(results);
        // Rows that arrive from the parallel tasks are placed by this comparer rather than left in
        // arrival order.
        results.ListViewItemSorter = new IpOrder();
        state.SetBounds(20, 340, 610, 25); Controls.Add(state);
        Controls.Add(new Label { Text = "수동 연결:", Left = 20, Top = 380, Width = 80, Height = 24 });
        Controls.Add(new Label { Text = prefix, Left = 100, Top = 380, Width = 110, Height = 24, TextAlign = System.Drawing.ContentAlignment.TopRight });
        manualLast.SetBounds(212, 376, 60, 29); manualLast.MaxLength = 3; Controls.Add(manualLast);
        manualAdd.Text = "입력한 IP 추가 (연결 확인 없음)"; manualAdd.SetBounds(282, 374, 348, 32);
        Controls.Add(manualAdd);
        manualAdd.Click += (s, e) => ManualAdd();
        // Enter adds the typed host. Only digits and control keys such as Backspace get through,
        // and MaxLength caps the entry at three characters, but ManualAdd still checks the range.
        manualLast.KeyPress += (s, e) => { if (e.KeyChar == '\r') { e.Handled = true; ManualAdd(); } else if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
        select.Text = "체크한 IP 추가"; select.SetBounds(20, 420, 290, 32); select.Enabled = false; Controls.Add(select);
        stop.Text = "검색 중지"; stop.SetBounds(330, 420, 300, 32); Controls.Add(stop);
        results.ItemChecked += (s, e) => select.Enabled = results.CheckedItems.Count > 0;
        select.Click += (s, e) => Choose();
        // While the scan is running the button only cancels and disables itself, and RunSearch's
        // finally re-enables it as a close button.
        stop.Click += (s, e) => { if (running) { cancel.Cancel(); stop.Enabled = false; } else Close(); };
        FormClosing += (s, e) => cancel.Cancel();
        // Starting the scan in Shown means the window handle already exists, so OnUI can post the
        // very first result.
        Shown += async (s, e) => await RunSearch();
    }

    void ManualAdd() {
        int host;
        // Rejects empty or non-numeric text and the values 0 and 255, so "7" becomes prefix+"7".
        if (!int.TryParse(manualLast.Text.Trim(), out host) || host < 1 || host > 254) {
            MessageBox.Show(this, "IP 뒷자리를 1~254 사이 숫자로 입력하세요.", "수동 연결");
            manualLast.Focus(); return;
        }
        string ip = prefix + host;
        // The typed address goes first, then every checked row except one with the same address,
        // so no address is listed twice; unlike Choose, this list is not sorted.
        SelectedDevices.Add(new[] { ip, "모델 미확인 (수동 입력)" });
        foreach (ListViewItem it in results.CheckedItems)
            if (it.Text != ip) SelectedDevices.Add(new[] { it.Text, it.SubItems[1].Text });
        cancel.Cancel();
        DialogResult = DialogResult.OK; Close();
    }
    void Choose() {
        if (results.CheckedItems.Count == 0) return;
        foreach (ListViewItem it in results.CheckedItems)
            SelectedDevices.Add(new[] { it.Text, it.SubItems[1].Text });
        SelectedDevices.Sort((a, b) => {
            byte[] x = System.Net.IPAddress.Parse(a[0]).GetAddressBytes();
            byte[] y = System.Net.IPAddress.Parse(b[0]).GetAddressBytes();
            for (int i = 0; i < 4; i++) { int c = x[i].CompareTo(y[i]); if (c != 0) return c; }
            return 0;
        });
        cancel.Cancel();
        DialogResult = DialogResult.OK; Close();
    }
    /// <summary>
    /// Posts an action from scan worker threads to the UI thread. It checks that the form still
    /// exists both before posting and again when the action runs, and drops the action otherwise.
    /// </summary>
    void OnUI(Action action) {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke((Action)(() => { if (!IsDisposed && !Disposing) action(); })); }
        catch (InvalidOperationException) { }   // 닫히는 중 핸들 소멸 경쟁
    }

    async Task RunSearch() {
        try {
            // Progress shows completed hosts out of last - first + 1, so a scan of 1 to 254 shows
            // "/ 254".
            await Search(prefix, first, last, cancel.Token,
                (address, model) => OnUI(() => results.Items.Add(new ListViewItem(new[] { address, model }))),
                done => OnUI(() => state.Text = "검색 중 " + done + " / " + (last - first + 1) + " · 발견 " + results.Items.Count + "개"));
            // Runs after Search returns, back on the UI context; for example, a cancelled scan
            // with 3 rows reports that it was stopped with 3 found.
            if (!IsDisposed) state.Text = (cancel.IsCancellationRequested ? "검색 중지" : "검색 완료") + " · 발견 " + results.Items.Count + "개"
                + (results.Items.Count > 0 ? " · 체크(또는 더블클릭) 후 [체크한 IP 추가]" : "");
        } catch (Exception ex) { if (!IsDisposed) state.Text = "검색 실패: " + ex.Message; }
        finally {
            // Clearing this flag in finally turns the button into Close even after a failure such
            // as an invalid range.
            running = false;
            if (!IsDisposed) { stop.Text = "닫기"; stop.Enabled = true; }
        }
    }

    // SNMP 모델 조회 + 포트 확인, 모델이 없고 웹 포트가 열려 있으면 웹 응답으로 폴백.
    // 동시 연결은 GATE(64)로만 제한하고 스레드 수를 64로 올려 해소한다.
    public static async Task Search(string prefix, int first, int last, CancellationToken token, Action<string, string> found, Action<int> progress) {
        // Parses prefix plus "1" as an IPv4 address, so a prefix such as "192.168.0." passes, and
        // the host bounds must stay within 1 to 254.
        var validPlan = IPAddress.TryParse(prefix + "1", out var baseAddress)
            && baseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && first >= 1 && last <= 254 && first <= last;
        if (!validPlan) throw new ArgumentException("잘못된 검색 범위");
        // The thread-pool minimum applies to the whole process and is raised only when it is below
        // 64.
        int minW, minIo; ThreadPool.GetMinThreads(out minW, out minIo);
        if (minW < 64) ThreadPool.SetMinThreads(64, Math.Max(minIo, 64));
        var gate = new SemaphoreSlim(64);
        var tasks = new List<Task>();
        int completed = 0;
        // address is a new local on each pass, so every lambda captures its own host.
        for (int host = first; host <= last; host++) {
            var address = prefix + host;
            tasks.Add(Task.Run(async () => {
                bool gated = false;
                try {
                    // gated is set only after a slot has been taken, so finally releases only a
                    // slot the task actually holds; cancelling during the wait releases nothing.
                    await gate.WaitAsync(token); gated = true;
                    token.ThrowIfCancellationRequested();
                    // The SNMP read starts before the port probes so the two run at the same time,
                    // and its result is awaited only after the probes finish.
                    var snmp = Task.Run(() => SnmpModel.ReadModel(address));
                    var open = await OpenPorts(address, new int[] { 9100, 80 }, 800);
                    token.ThrowIfCancellationRequested();
                    string model = await snmp;
                    token.ThrowIfCancellationRequested();
                    // The web lookup runs only when SNMP returned nothing and port 80 accepted a
                    // connection.
                    if (string.IsNullOrWhiteSpace(model) && open.Contains(80))
                        model = await Task.Run(() => ReadHttpModel(address));
                    // A host is reported with its model, or as unconfirmed only when port 9100
                    // answered; any other host is skipped without a report.
                    if (IsIdentified(model)) found(address, model);
                    else if (open.Contains(9100)) found(address, "모델 미확인 (9100 포트 응답)");
                } catch (OperationCanceledException) {
                } catch (SocketException) {
                } catch (ObjectDisposedException) {
                } finally {
                    if (gated) gate.Release();
                    // Runs for every host, including cancelled and failed ones, so the final count
                    // always equals the number of hosts.
                    progress(Interlocked.Increment(ref completed));
                }
            }));
        }
        // Cancellation is caught inside each task, so WhenAll completes without throwing and gate
        // is disposed only once no task still uses it.
        await Task.WhenAll(tasks);
        gate.Dispose();
    }
    // 포트별 병렬 연결. 각 포트를 최대 timeout(ms) 동안 확인한다.
    static async Task<HashSet<int>> OpenPorts(string address, int[] ports, int timeout) {
        // Both port lambdas write to this set, so additions to it are locked.
        var open = new HashSet<int>();
        var tasks = ports.Select(async port => {
            using (var c = new TcpClient()) {
                try {
                    var connect = c.ConnectAsync(address, port);
                    // A connect still pending after timeout ms is abandoned, and using disposes
                    // the client anyway, so the failure of the abandoned connect is observed
                    // separately.
                    if (await Task.WhenAny(connect, Task.Delay(timeout)) != connect) { ObserveFailure(connect); return; }
                    await connect; if (c.Connected) lock (open) open.Add(port);
                } catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }).ToArray();
        await Task.WhenAll(tasks); return open;
    }

    // 패키지 설정의 드라이버 매핑
    public static string DriverForModel(string model) { var s = PackageSettings.Current; var p = s == null ? null : s.Find(model); return p == null ? null : p.DriverName; }

    // 실제 장치 모델이 확인되었는지
    public static bool IsIdentified(string model) {
        // Text that starts with the unconfirmed marker, which ReadHttpModel and Search both
        // produce, counts as not identified.
        return !string.IsNullOrWhiteSpace(model) && !model.StartsWith("모델 미확인", StringComparison.Ordinal);
    }

    // 9100 포트 연결 가능 여부만 확인한다. 실제 인쇄는 하지 않는다.
    public static async Task<bool> CanPrint(string address, int timeout) {
        using (var client = new TcpClient()) {
            try {
                var connect = client.ConnectAsync(address, 9100);
                // Returns false after timeout ms without waiting for the pending connect, the same
                // way as OpenPorts.
                if (await Task.WhenAny(connect, Task.Delay(timeout)) != connect) { ObserveFailure(connect); return false; }
                await connect;
                return client.Connected;
            } catch (SocketException) { return false; }
        }
    }

    // 타임아웃으로 버린 연결 작업의 예외를 관찰해 미관찰 예외로 남지 않게 한다.
    static async void ObserveFailure(Task task) { try { await task; } catch { } }

    // SNMP 로 모델을 읽고, 없으면 웹 응답에서 읽는다.
    public static string ReadModel(string address) {
        string model = SnmpModel.ReadModel(address);
        if (!string.IsNullOrWhiteSpace(model)) return model;
        return ReadHttpModel(address);
    }
    static string ReadHttpModel(string address) {
        try {
            // Fetches a fixed XML path from the device's web server with 1.5-second limits, no
            // proxy and no redirects.
            var request = (HttpWebRequest)WebRequest.Create("http://" + address + "/DevMgmt/ProductConfigDyn.xml");
            request.Timeout = request.ReadWriteTimeout = 1500; request.Proxy = null; request.AllowAutoRedirect = false;
            using (var response = request.GetResponse()) using (var stream = response.GetResponseStream()) {
                // DTDs are prohibited, no resolver is used and the document is capped at 262144
                // characters, so an oversized reply throws XmlException, which is caught below.
                var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144 });
                // Returns the text of the first MakeAndModel element found at any depth.
                try { while (reader.Read()) if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.LocalName == "MakeAndModel") return reader.ReadElementContentAsString(); }
                finally { if (reader != null) reader.Dispose(); }
            }
        } catch (WebException) { } catch (System.Xml.XmlException) { } catch (IOException) { }
        // Reached when no such element exists or an error was caught; IsIdentified treats this
        // marker as unidentified, so Search falls back to the 9100 result.
        return "모델 미확인 (조회 응답 없음)";
    }
}
