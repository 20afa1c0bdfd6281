/*
 * Keeps a per-user JSON file of page readings keyed by MAC. The data serves two purposes: monthly
 * baselines for the page-count window, and a once-a-month offer of a four-colour test print for
 * lightly used inkjet colour printers. Record is the only writer of readings. It stores each day's
 * last total, the first reading of each month, and the latest model and IP. NeedMonthlyCheck,
 * MarkChecked, KnownDevices, Record and MonthBases each load the whole file and, when changing it,
 * save it back inside the gate lock. Run picks printers by model and by Usage30, asks the user,
 * maps each IP to a Windows queue through WMI, and prints the pattern there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// 잉크 노즐이 장기간 미사용으로 굳는 것을 예방하기 위한 기능.
// 최근 사용량이 적고 색상 테스트 인쇄가 가능한 잉크젯 컬러 프린터에만 4색 테스트 패턴을 인쇄한다.
// 자동 실행은 한 달에 한 번, 운영자가 수동으로 실행하면 이번 달 확인 여부와 최근 사용량 조건을 제외한다.
static class NozzleCare
{
    /// <summary>
    /// Serialized whole by JavaScriptSerializer, so only its public fields persist; every
    /// dictionary is keyed by MAC.
    /// </summary>
    sealed class State
    {
        /// <summary>
        /// Date ("yyyy-MM-dd") → total page count; a later reading on the same day overwrites the
        /// earlier one.
        /// </summary>
        public Dictionary<string, Dictionary<string, long>> Days = new Dictionary<string, Dictionary<string, long>>();
        public Dictionary<string, string> Models = new Dictionary<string, string>();
        public Dictionary<string, string> Ips = new Dictionary<string, string>();
        /// <summary>
        /// Month ("yyyy-MM") of the last automatic prompt; Run uses it to ask at most once a month.
        /// </summary>
        public string AskedMonth = "";
        /// <summary>
        /// Month stored by MarkChecked; NeedMonthlyCheck compares it with the current month.
        /// </summary>
        public string CheckedMonth = "";
        // 월별 확정 기준 — [월 첫 값(장), 흑백 첫 값(-1=없음), 컬러 첫 값, 몇 일에 잡혔나].
        // 이번 달 합계를 '지금 전체 장수'가 아니라 '이 달 1일에 잡힌 값' 기준으로 계산합니다.
        public Dictionary<string, Dictionary<string, long[]>> Months = new Dictionary<string, Dictionary<string, long[]>>();
    }
    /// <summary>
    /// Lives under the user's LocalApplicationData, so each Windows user keeps a separate history.
    /// </summary>
    static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia", "nozzle-care.json");
    /// <summary>
    /// A Usage30 result of 0–100 counts as low. For example, 80 pages is offered in an automatic
    /// run and 150 is skipped.
    /// </summary>
    const int LowUsage = 100;       // 지난 한 달 합계가 이 이하
    /// <summary>
    /// Pages printed per printer, all in one job (see PrintPage).
    /// </summary>
    const int Copies = 10;
    static readonly object gate = new object();
    /// <summary>
    /// Tested and set under gate at the start of Run, so a second Run while a prompt is open
    /// returns at once.
    /// </summary>
    static bool running;

    public static bool NeedMonthlyCheck()
    {
        // A missing or unreadable file gives an empty CheckedMonth, so the answer is true.
        lock (gate) return Load().CheckedMonth != DateTime.Now.ToString("yyyy-MM");
    }

    public static void MarkChecked()
    {
        lock (gate)
        {
            State st = Load();
            st.CheckedMonth = DateTime.Now.ToString("yyyy-MM");
            Save(st);
        }
    }

    // 저장해 둔 프린터 가운데 IP 가 대상 목록에 있는 것을 돌려줍니다.
    public static List<Dictionary<string, object>> KnownDevices(List<string> targets)
    {
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        try
        {
            lock (gate)
            {
                State st = Load();
                foreach (KeyValuePair<string, string> item in st.Ips)
                {
                    // Devices whose stored IP is not a target are skipped; two MACs stored with
                    // the same IP both come back.
                    if (!targets.Contains(item.Value)) continue;
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    row["ip"] = item.Value;
                    row["mac"] = item.Key;
                    string model;
                    if (st.Models.TryGetValue(item.Key, out model)) row["model"] = model;
                    rows.Add(row);
                }
            }
        }
        catch { }
        return rows;
    }

    static State Load()
    {
        try
        {
            // A missing file, a read error or JSON that fails to parse all yield a fresh empty
            // State.
            if (File.Exists(StatePath))
                return new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(StatePath, Encoding.UTF8)) ?? new State();
        }
        catch { }
        return new State();
    }

    static void Save(State st)
    {
        try
        {
            // The directory is created first because the first Save may run before the folder
            // exists; write errors are swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, new JavaScriptSerializer().Serialize(st), Encoding.UTF8);
        }
        catch { }
    }

    // 모델명으로 잉크젯 컬러 프린터인지 추정 (잉크젯 노즐이 굳는 문제는 이 방식에 해당)
    public static bool IsInkjetColor(string model)
    {
        if (string.IsNullOrEmpty(model)) return false;
        // The exclusion list is checked first, so a name matching both lists is treated as not
        // inkjet colour.
        if (Regex.IsMatch(model, @"LaserJet|imageRUNNER|\biR\b|\biR-|Mono|흑백", RegexOptions.IgnoreCase)) return false;   // 레이저
        // \b anchors make L\d{3,5} match only a whole word, such as "L3150", and not digits inside
        // a longer token.
        return Regex.IsMatch(model, @"OfficeJet|DeskJet|ENVY|Smart Tank|EPSON|WF-|\bL\d{3,5}\b|EcoTank|\bGX\d|\bG\d{3,4}\b|PIXMA|MAXIFY|AM-C|EM-C", RegexOptions.IgnoreCase);
    }

    public static void Record(List<Dictionary<string, object>> devs)
    {
        lock (gate)
        {
            State st = Load();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var d in devs)
            {
                // Entries lacking mac or pages are skipped entirely, so their model and IP are not
                // updated either.
                object mo, po; if (!d.TryGetValue("mac", out mo) || !d.TryGetValue("pages", out po)) continue;
                string mac = Convert.ToString(mo);
                Dictionary<string, long> days;
                if (!st.Days.TryGetValue(mac, out days)) st.Days[mac] = days = new Dictionary<string, long>();
                days[today] = Convert.ToInt64(po);
                // ISO date keys sort chronologically as strings. This keeps the newest 70 days;
                // with 72 dates the two oldest go, and at 70 or fewer Take removes nothing. That
                // still covers the 25–45 day window Usage30 needs.
                foreach (string k in days.Keys.OrderBy(k => k).Take(days.Count - 70).ToList()) days.Remove(k);
                // 이 달의 첫 수집값을 월 기준으로 보관 — 이번 달 합계 계산의 정확한 기준
                if (st.Months == null) st.Months = new Dictionary<string, Dictionary<string, long[]>>();
                Dictionary<string, long[]> mons;
                if (!st.Months.TryGetValue(mac, out mons)) st.Months[mac] = mons = new Dictionary<string, long[]>();
                string mk = today.Substring(0, 7);
                // Only the month's first reading is stored, so later reads never move the
                // baseline; cur[3] records its day, for example 5 if the first read came on the
                // 5th.
                if (!mons.ContainsKey(mk))
                {
                    object mn, cn;
                    // The split is stored only when both mono and colour are present; otherwise
                    // both slots hold -1, which the window treats as no split.
                    bool hasCnt = d.TryGetValue("mono", out mn) && d.TryGetValue("color", out cn);
                    mons[mk] = new long[] {
                        Convert.ToInt64(po),
                        hasCnt ? Convert.ToInt64(mn) : -1,
                        hasCnt ? Convert.ToInt64(d["color"]) : -1,
                        DateTime.Now.Day };
                    // Trimming to the 14 newest months runs only when a month is added.
                    foreach (string k in mons.Keys.OrderBy(k => k).Take(mons.Count - 14).ToList()) mons.Remove(k);
                }
                object modelObj, ipObj;
                // Model and IP are overwritten on every reading, so a printer whose IP changes is
                // still found by its MAC.
                if (d.TryGetValue("model", out modelObj)) st.Models[mac] = Convert.ToString(modelObj);
                if (d.TryGetValue("ip", out ipObj)) st.Ips[mac] = Convert.ToString(ipObj);
            }
            Save(st);
        }
    }

    // 화면 표시용: 이번 달 첫 기준값(+그 날짜)과 지난달 기준값을 꺼냅니다. 없으면 null.
    public static void MonthBases(string mac, out long[] cur, out long[] prev)
    {
        // Both outputs stay null for an empty MAC, an unknown MAC, or a month with no stored
        // baseline.
        cur = null; prev = null;
        try
        {
            lock (gate)
            {
                State st = Load();
                Dictionary<string, long[]> mons;
                if (string.IsNullOrEmpty(mac) || st.Months == null || !st.Months.TryGetValue(mac, out mons)) return;
                long[] v;
                if (mons.TryGetValue(DateTime.Now.ToString("yyyy-MM"), out v) && v != null && v.Length >= 4) cur = v;
                // AddMonths(-1) crosses year ends, so in January this looks up the previous
                // December's key.
                if (mons.TryGetValue(DateTime.Now.AddMonths(-1).ToString("yyyy-MM"), out v) && v != null && v.Length >= 4) prev = v;
            }
        }
        catch { }
    }

    // 최근 달력 한 달치 증가량. 최신 기록이 없으면 -1.
    static long Usage30(Dictionary<string, long> days)
    {
        // Keys are parsed back to dates and sorted, so the order does not depend on dictionary
        // order.
        var ks = days.Select(kv => new { Day = DateTime.Parse(kv.Key), Pages = kv.Value }).OrderBy(x => x.Day).ToList();
        if (ks.Count < 2) return -1;
        var last = ks.Last();
        // If the newest reading is more than 3 days old, the printer is not current enough to
        // judge, so the result is -1.
        if (last.Day < DateTime.Today.AddDays(-3)) return -1;   // 오래전 기록만 있으면 판단 불가
        // 약 한 달 전에 가장 가까운 값(25~45일 전 범위 안에서)
        var baseRow = ks.LastOrDefault(x => x.Day <= last.Day.AddDays(-25) && x.Day >= last.Day.AddDays(-45));
        if (baseRow == null) return -1;
        return last.Pages - baseRow.Pages;
    }

    public static void Run(Receiver receiver, bool manual)
    {
        // The test and the set happen in one lock, and finally clears the flag on every exit path.
        lock (gate) { if (running) return; running = true; }
        try
        {
            State st = Load();
            string month = DateTime.Now.ToString("yyyy-MM");
            if (!manual && st.AskedMonth == month) return;   // 이번 달엔 이미 물어봤음

            List<string> ips = new List<string>();
            List<string> lines = new List<string>();
            foreach (var kv in st.Days)
            {
                string model;
                st.Models.TryGetValue(kv.Key, out model);
                // A MAC with no stored model fails IsInkjetColor and is skipped; only printers
                // Record has seen are considered at all.
                if (!IsInkjetColor(model)) continue;
                long usage = Usage30(kv.Value);
                // -1 (too little history) never counts as low, so automatic runs skip such
                // printers. Manual runs include them and leave out the usage text.
                bool low = usage >= 0 && usage <= LowUsage;
                if (!manual && !low) continue;
                string ip; st.Ips.TryGetValue(kv.Key, out ip);
                ips.Add(ip);
                lines.Add("· " + model + " (" + ip + ")" + (usage >= 0 ? " — 지난 한 달 " + usage + "장" : ""));
            }
            if (ips.Count == 0)
            {
                // Only manual runs report that nothing was found. An automatic run leaves
                // AskedMonth unchanged, so it checks again next time.
                if (manual) MessageBox.Show("테스트 인쇄할 잉크젯 컬러 프린터를 찾지 못했습니다.\r\n" +
                    "(프린터 장수는 한 달에 한 번 확인합니다)",
                    "잉크 막힘 예방", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            // AskedMonth is saved before the prompt, so an automatic run asks only once this month
            // whatever the answer.
            if (!manual)
            {
                // Reloaded under the lock, so readings Record saved since the load above stay.
                lock (gate) { st = Load(); st.AskedMonth = month; Save(st); }
            }
            DialogResult dr = MessageBox.Show(
                (manual ? "" : "이번 달 사용량이 적은 프린터가 있습니다.\r\n") +
                "오래 쓰지 않으면 잉크 노즐이 말라 막힐 수 있어, 막힘 예방용 4색 테스트를 " + Copies + "장 인쇄합니다.\r\n\r\n" +
                string.Join("\r\n", lines) + "\r\n\r\n지금 인쇄할까요? (아니요를 누르면 이번 달은 다시 묻지 않습니다)",
                "가람 · 잉크 막힘 예방",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            // Any answer other than Yes is logged and ends the run without printing.
            if (dr != DialogResult.Yes) { Receiver.Log("막힘 예방 테스트 인쇄: 사용자가 건너뜀"); return; }

            foreach (string ip in ips)
            {
                // A printer with no TCP/IP queue on this PC is skipped, and the rest still print.
                string queue = QueueFor(ip);
                if (queue == null) { Receiver.Log("막힘 예방 테스트 인쇄: " + ip + " 프린터가 PC 에 설치돼 있지 않아 건너뜀"); continue; }
                // Each printer has its own try, so one failing queue does not stop the others.
                try { PrintPage(queue, Copies); Receiver.Log("막힘 예방 테스트 인쇄: " + queue + " " + Copies + "장 요청"); }
                catch (Exception e) { Receiver.Log("막힘 예방 테스트 인쇄 실패: " + queue + " " + e.Message); }
            }
        }
        catch (Exception e) { Receiver.Log("막힘 예방 확인 오류: " + e.Message); }
        finally { lock (gate) running = false; }
    }

    // 해당 IP 로 잡힌 Windows 프린터 큐 (여럿이면 _SP_ 가 붙은 쪽, 없으면 첫 번째)
    static string QueueFor(string ip)
    {
        try
        {
            // One IP can have several ports, and names are compared case-insensitively because
            // Win32_Printer's PortName must match them.
            var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var s = new ManagementObjectSearcher("SELECT Name,HostAddress FROM Win32_TCPIPPrinterPort"))
                foreach (ManagementObject o in s.Get())
                    if (string.Equals(Convert.ToString(o["HostAddress"]), ip, StringComparison.OrdinalIgnoreCase))
                        ports.Add(Convert.ToString(o["Name"]));
            var q = new List<string>();
            using (var s = new ManagementObjectSearcher("SELECT Name,PortName FROM Win32_Printer"))
                foreach (ManagementObject o in s.Get())
                    if (ports.Contains(Convert.ToString(o["PortName"]))) q.Add(Convert.ToString(o["Name"]));
            // Queues containing "_SP_" sort first; OrderBy is stable, so ties keep WMI order. No
            // queue gives null.
            return q.OrderBy(n => n.IndexOf("_SP_", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1).FirstOrDefault();
        }
        catch { return null; }
    }

    // 4색(시안/마젠타/옐로/블랙) 사각 + "막힘 예방용 테스트 인쇄" 문구
    static void PrintPage(string queue, int copies)
    {
        // Copies is set to 1 and the handler draws `copies` pages itself, so the job holds exactly
        // that many numbered pages.
        using (PrintDocument pd = new PrintDocument())
        {
            pd.PrinterSettings.PrinterName = queue;
            pd.DocumentName = "가람 막힘 예방 테스트";
            // An unknown queue name fails IsValid; the exception reaches Run, which logs it as a
            // failure for that printer.
            if (!pd.PrinterSettings.IsValid) throw new Exception("프린터 이름 확인 실패");
            pd.DefaultPageSettings.Color = true;          // 컬러 인쇄가 되는 기종에서 흑백 강제로 빠지지 않게
            pd.PrinterSettings.Copies = 1;
            int page = 0;
            pd.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                page++;
                Graphics g = e.Graphics;
                Rectangle b = e.MarginBounds;
                using (Font title = new Font("맑은 고딕", 20f, FontStyle.Bold))
                using (Font body = new Font("맑은 고딕", 11f))
                using (Font small = new Font("맑은 고딕", 9f))
                {
                    g.DrawString("잉크 막힘 예방용 테스트 인쇄", title, Brushes.Black, b.Left, b.Top);
                    g.DrawString("오래 사용하지 않으면 잉크 노즐이 말라 막힐 수 있어, 사용량이 적은 달에 자동으로 인쇄하는 테스트 페이지입니다.\r\n" +
                                 "이 종이는 버리셔도 됩니다. 문의: 가람", body, Brushes.Black, new RectangleF(b.Left, b.Top + 50, b.Width, 60));
                    Color[] cs = { Color.Cyan, Color.Magenta, Color.Yellow, Color.Black };
                    string[] nm = { "Cyan (파랑)", "Magenta (빨강)", "Yellow (노랑)", "Black (검정)" };
                    int top = b.Top + 130;
                    // Each band is a quarter of the margin height minus 200. The colour fills h −
                    // 24, and the label sits 22 below the band start. Example: a margin height of
                    // 900 gives h = 175, a 151-high fill, and the label at +153.
                    int h = (b.Height - 200) / 4;
                    for (int i = 0; i < 4; i++)
                    {
                        using (SolidBrush br = new SolidBrush(cs[i])) { g.FillRectangle(br, b.Left, top + i * h, b.Width, h - 24); }
                        g.DrawString(nm[i], small, Brushes.Black, b.Left, top + i * h + h - 22);
                    }
                    g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " · " + queue + " · " + page + "/" + copies,
                                 small, Brushes.Gray, b.Left, b.Bottom - 14);
                }
                // Set true until page reaches copies, so with Copies = 10 the handler runs ten
                // times and the footer reads 1/10 … 10/10.
                e.HasMorePages = page < copies;
            };
            pd.Print();
        }
    }
}
