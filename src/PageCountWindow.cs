/*
 * Builds a single-instance window that lists every target printer with its page counts, and reads
 * the counts on a thread-pool thread so the window opens at once. Each load gets targets and
 * counters from Heartbeat and passes the counters to NozzleCare.Record, so this month's baseline
 * exists. It then subtracts the baselines from NozzleCare.MonthBases from the live totals. Rows
 * are built off the UI thread as string arrays and reach the ListView only through BeginInvoke.
 * Refresh stays disabled while a load runs, and Copy puts the shown rows on the clipboard as
 * tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// "현재 장수" 창 — 누르면 그 자리에서 새로 읽고, 흑백·컬러·이번 달 사용량을 표 한 줄씩으로 보여 줍니다.
static class PageCountWindow
{
    /// <summary>
    /// Cleared in FormClosed, so the next Show after closing builds a new window instead of
    /// activating a dead one.
    /// </summary>
    static Form open;         // 이미 있으면 앞으로 가져옵니다(같은 창이 여러 개 안 뜨게)

    // 창은 PC 마다 폰트가 다르게 잡혀 칸 밖으로 튀어나가기 일쑤입니다. 컬럼·여백을 넉넉히 둡니다.
    static readonly int[] ColW = { 230, 110, 70, 70, 95, 105, 240 };   // 프린터·IP·흑백·컬러·이번달합계·기준·지난달

    public static void Show()
    {
        // The IsDisposed check also covers a form that was disposed without FormClosed clearing
        // the field.
        if (open != null && !open.IsDisposed) { open.Activate(); return; }

        Form f = new Form();
        f.Text = "프린터 장수 - 가람 프린터 매니저 v2.12";
        f.Width = ColW[0] + ColW[1] + ColW[2] + ColW[3] + ColW[4] + ColW[5] + ColW[6] + 30;
        f.Height = 340;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.MinimizeBox = false;
        f.Font = new Font("맑은 고딕", 9.5f);

        ListView list = new ListView();
        list.View = View.Details;
        list.FullRowSelect = true;
        list.GridLines = true;
        list.Dock = DockStyle.Fill;
        list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        list.Columns.Add("프린터", ColW[0]);
        list.Columns.Add("IP", ColW[1]);
        list.Columns.Add("흑백", ColW[2], HorizontalAlignment.Right);
        list.Columns.Add("컬러", ColW[3], HorizontalAlignment.Right);
        list.Columns.Add("이번 달 합계", ColW[4], HorizontalAlignment.Right);
        list.Columns.Add("기준", ColW[5]);
        list.Columns.Add("지난달", ColW[6]);

        Panel bottom = new Panel();
        bottom.Dock = DockStyle.Bottom;
        bottom.Height = 42;
        Button refresh = new Button();
        refresh.Text = "새로 고침";
        refresh.Left = 8; refresh.Top = 7; refresh.Width = 92; refresh.Height = 28;
        Button copy = new Button();
        copy.Text = "복사";
        copy.Left = 106; copy.Top = 7; copy.Width = 70; copy.Height = 28;
        Label note = new Label();
        note.Left = 188; note.Top = 13; note.AutoSize = true;

        bottom.Controls.Add(refresh); bottom.Controls.Add(copy); bottom.Controls.Add(note);
        f.Controls.Add(list); f.Controls.Add(bottom);
        // Fill 컨트롤이 Dock=Bottom 패널보다 먼저(위) 와 있으면 패널을 덮어 버립니다 — 꼭대기로 올립니다.
        list.BringToFront();

        // 프린터 응답은 느릴 수 있으니 창은 바로 열고, 다 읽으면 채웁니다.
        Action load = delegate()
        {
            // Disabling here and re-enabling only in the BeginInvoke callback keeps two loads from
            // running at once.
            refresh.Enabled = false;
            note.Text = "프린터에서 읽는 중...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> targets = Heartbeat.Targets();
                List<Dictionary<string, object>> c = new List<Dictionary<string, object>>();
                // If Counters throws, c stays the empty list, so every target falls through to a
                // "응답 없음" row.
                try
                {
                    c = Heartbeat.Counters();
                    // Record runs before MonthBases reads the baselines, so the first read of a
                    // new month becomes its own baseline and that month shows 0장.
                    NozzleCare.Record(c);
                    if (c.Any(x => x.ContainsKey("pages"))) Heartbeat.Report(c);
                }
                catch { }

                List<string[]> rows = new List<string[]>();
                foreach (string ip in targets)
                {
                    // Counters are matched to targets by IP text, and a target with no matching
                    // entry gets o == null.
                    var o = c.FirstOrDefault(x => Convert.ToString(x["ip"]) == ip);
                    object n;
                    string name = o != null && o.TryGetValue("model", out n) ? Convert.ToString(n) : "";
                    // No entry at all shows "응답 없음"; an entry lacking pages or mac keeps "읽지 못함".
                    string live = o == null ? "응답 없음" : "읽지 못함";
                    string mono = "-", color = "-", mon = "", prev = "";
                    if (o != null && o.ContainsKey("pages") && o.ContainsKey("mac"))
                    {
                        long p = Convert.ToInt64(o["pages"]);
                        long mo = o.ContainsKey("mono") ? Convert.ToInt64(o["mono"]) : -1;
                        long co = o.ContainsKey("color") ? Convert.ToInt64(o["color"]) : -1;
                        long[] cur, pv;
                        NozzleCare.MonthBases(Convert.ToString(o["mac"]), out cur, out pv);
                        // With no baseline this month, or a total lower than the baseline, the row
                        // shows "기준 없음" instead of a negative count.
                        if (cur != null && p >= cur[0])
                        {
                            // Example: the baseline was 12,000 and the printer now reports 12,345,
                            // so the row shows "345장".
                            live = (p - cur[0]).ToString("N0") + "장";
                            mon = DateTime.Now.Month + "월 " + cur[3] + "일부터";
                            // The mono/colour split shows only when both readings carry split
                            // counters and neither went below its baseline; otherwise the "-"
                            // stays.
                            if (mo >= 0 && cur[1] >= 0 && mo >= cur[1] && co >= cur[2])
                            {
                                mono = (mo - cur[1]).ToString("N0");
                                color = (co - cur[2]).ToString("N0");
                            }
                            // Last month's figure is the gap between the two months' first
                            // readings. For example, 12,000 − 11,200 gives "800장".
                            if (pv != null && cur[0] >= pv[0])
                            {
                                prev = (cur[0] - pv[0]).ToString("N0") + "장";
                                if (pv[1] >= 0 && cur[1] >= pv[1] && cur[2] >= pv[2])
                                    prev += " (흑백 " + (cur[1] - pv[1]).ToString("N0") + " · 컬러 " + (cur[2] - pv[2]).ToString("N0") + ")";
                            }
                        }
                        else live = "기준 없음";
                    }
                    // The array order must match the column order, because ListViewItem fills
                    // subitems by position.
                    rows.Add(new string[] { name.Length > 0 ? name : "(이름 모름)", ip, mono, color, live, mon, prev });
                }
                // BeginInvoke throws once the form's handle is gone, for example if the window
                // closed mid-load, and that is swallowed here.
                try
                {
                    f.BeginInvoke((Action)delegate
                    {
                        list.Items.Clear();
                        foreach (string[] r in rows) list.Items.Add(new ListViewItem(r));
                        note.Text = targets.Count == 0
                            ? "등록된 프린터가 없습니다."
                            : DateTime.Now.ToString("HH:mm") + " 기준 · 프린터 " + targets.Count + "대 · 흑백/컬러 '-' 는 구분이 안 되는 기종";
                        refresh.Enabled = true;
                    });
                }
                catch { }
            });
        };

        refresh.Click += delegate { load(); };
        // One line per row and no header line; cells are joined with tabs so they paste into
        // separate spreadsheet cells.
        copy.Click += delegate
        {
            StringBuilder sb = new StringBuilder();
            foreach (ListViewItem it in list.Items)
                sb.AppendLine(string.Join("\t", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray()));
            try
            {
                // An empty list leaves the clipboard and the note untouched.
                if (sb.Length > 0)
                {
                    Clipboard.SetText(sb.ToString());
                    note.Text = "복사했습니다.";
                }
            }
            catch { }
        };

        // The load starts on Shown, after the handle exists, because the worker's BeginInvoke
        // needs it.
        f.Shown += delegate { load(); };
        f.FormClosed += delegate { open = null; };
        open = f;
        f.Show();
        f.Activate();
    }
}
