/*
 * The "안 쓰는 스캔 수신처 지우기" dialog of the tray. It runs on its own STA thread (the menu starts
 * it) and lists the quick sets (scan destinations) of one HP printer at a time: the tray's printers
 * from scan-receiver.json and the HP printers of FolderScanStore, kept when the store says HP or the
 * model read from the device says so. Signing in needs the printer's admin PIN, taken from the store
 * when it has one or typed in; a refused PIN is shown in the status line. Ticked quick sets are
 * deleted with HpCdm.DeleteQuickSet and dropped from the store. Printer calls run on pool threads
 * and come back to the dialog through BeginInvoke, as in PageCountWindow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// 안 쓰는 스캔 수신처(HP 빠른 설정) 지우기 창.
static class QuickSetCleanup
{
    public static void Run()
    {
        using (Form f = Build()) f.ShowDialog();
    }

    /// <summary>
    /// Builds the dialog; the printer list is filled once the window is shown. The HpCdm session
    /// of the last successful load is kept for the deletes and disposed on close.
    /// </summary>
    static Form Build()
    {
        Form f = new Form();
        f.Text = "안 쓰는 스캔 수신처 지우기";
        f.ClientSize = new Size(560, 380);
        f.StartPosition = FormStartPosition.CenterScreen;
        f.MinimizeBox = false; f.MaximizeBox = false;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.Font = new Font("맑은 고딕", 9.5f);
        f.Icon = TrayContext.LoadTrayIcon();

        Label lp = new Label(); lp.Text = "프린터"; lp.Left = 12; lp.Top = 16; lp.AutoSize = true;
        ComboBox printers = new ComboBox(); printers.Name = "printers"; printers.DropDownStyle = ComboBoxStyle.DropDownList;
        printers.Left = 70; printers.Top = 12; printers.Width = 250;
        Label lk = new Label(); lk.Text = "관리자 PIN"; lk.Left = 330; lk.Top = 16; lk.AutoSize = true;
        TextBox pin = new TextBox(); pin.Name = "pin"; pin.UseSystemPasswordChar = true; pin.Left = 405; pin.Top = 12; pin.Width = 70;
        Button load = new Button(); load.Name = "load"; load.Text = "불러오기"; load.Left = 480; load.Top = 11; load.Width = 70; load.Height = 27;
        CheckedListBox list = new CheckedListBox(); list.Name = "list"; list.CheckOnClick = true;
        list.Left = 12; list.Top = 48; list.Width = 538; list.Height = 270;
        Button delete = new Button(); delete.Name = "delete"; delete.Text = "체크한 수신처 지우기"; delete.Left = 12; delete.Top = 335; delete.Width = 160; delete.Height = 30;
        Label status = new Label(); status.Name = "status"; status.Left = 180; status.Top = 342; status.Width = 290; status.AutoEllipsis = true;
        Button close = new Button(); close.Text = "닫기"; close.Left = 480; close.Top = 335; close.Width = 70; close.Height = 30;
        close.DialogResult = DialogResult.Cancel;
        f.Controls.AddRange(new Control[] { lp, printers, lk, pin, load, list, delete, status, close });
        f.CancelButton = close;
        load.Enabled = delete.Enabled = false;

        HpCdm session = null;
        string sessionIp = null;
        // Runs work on a pool thread with the buttons off; the text it returns lands in the status
        // line, the buttons come back and then done (if any) runs on the dialog thread.
        Action<Func<string>, Action> busy = delegate(Func<string> work, Action done)
        {
            load.Enabled = delete.Enabled = printers.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string text;
                try { text = work(); }
                catch (Exception e) { text = e.Message; }
                try
                {
                    f.BeginInvoke((Action)delegate
                    {
                        status.Text = text;
                        printers.Enabled = delete.Enabled = true;
                        load.Enabled = printers.Items.Count > 0;
                        if (done != null) done();
                    });
                }
                catch { }
            });
        };

        List<HpCdm.QuickSet> shown = new List<HpCdm.QuickSet>();
        // Signs in afresh and reads the quick sets of the chosen printer.
        Action reload = delegate
        {
            string ip = Convert.ToString(printers.SelectedItem).Split(' ')[0];
            string code = pin.Text.Trim();
            if (code.Length == 0) { status.Text = "관리자 PIN을 입력하세요."; return; }
            list.Items.Clear();
            busy(delegate
            {
                if (session != null) session.Dispose();
                session = null;
                HpCdm cdm = new HpCdm(ip);
                if (!cdm.Login(code))
                {
                    foreach (string line in cdm.Log) Receiver.Log("HP " + ip + " " + line);
                    return ip + ": 관리자 PIN이 맞지 않습니다.";
                }
                session = cdm; sessionIp = ip;
                shown = cdm.ListQuickSets();
                return shown.Count == 0 ? ip + ": 스캔 수신처가 없습니다." : "수신처 " + shown.Count + "개 — 지울 것을 체크하세요.";
            }, delegate { foreach (HpCdm.QuickSet q in shown) list.Items.Add(q); shown = new List<HpCdm.QuickSet>(); });
        };
        load.Click += delegate { reload(); };

        // 저장된 PIN이 있으면 채워서 바로 불러온다.
        printers.SelectedIndexChanged += delegate
        {
            string ip = Convert.ToString(printers.SelectedItem).Split(' ')[0];
            list.Items.Clear();
            FolderScanStore.Entry known = null;
            try { known = FolderScanStore.Load().FirstOrDefault(e => e.Printer == ip && !string.IsNullOrEmpty(e.Pin)); } catch { }
            pin.Text = known != null ? known.Pin : "";
            if (known != null) reload();
            else status.Text = "관리자 PIN을 입력하고 불러오기를 누르세요.";
        };

        delete.Click += delegate
        {
            List<HpCdm.QuickSet> ticked = list.CheckedItems.Cast<HpCdm.QuickSet>().ToList();
            if (ticked.Count == 0 || session == null) { status.Text = "지울 수신처를 체크하세요."; return; }
            HpCdm cdm = session;
            string ip = sessionIp;
            busy(delegate
            {
                foreach (HpCdm.QuickSet q in ticked)
                {
                    cdm.DeleteQuickSet(q);
                    Receiver.Log("HP " + ip + " 스캔 수신처 지움: " + q.Title + " (" + q.Path + ")");
                }
                // 기록에서도 뺀다 — 지운 수신처를 '폴더 스캔 수신처 수정'이 다시 찾지 않게.
                List<FolderScanStore.Entry> entries = FolderScanStore.Load();
                if (entries.RemoveAll(e => e.Kind != "epson" && e.Printer == ip && ticked.Any(q => q.Title == e.Title)) > 0)
                    FolderScanStore.Save(entries);
                shown = cdm.ListQuickSets();
                return ticked.Count + "개를 지웠습니다.";
            }, delegate { list.Items.Clear(); foreach (HpCdm.QuickSet q in shown) list.Items.Add(q); shown = new List<HpCdm.QuickSet>(); });
        };

        // The tray's printers and the store's HP printers; a printer counts as HP when the store
        // says so or its model name says HP.
        f.Shown += delegate
        {
            List<string> found = new List<string>();
            busy(delegate
            {
                List<FolderScanStore.Entry> entries = new List<FolderScanStore.Entry>();
                try { entries = FolderScanStore.Load(); } catch { }
                List<string> ips = Receiver.LoadConfig(new string[0]).Printers.ToList();
                foreach (FolderScanStore.Entry e in entries)
                    if (e.Kind == "hp" && !ips.Contains(e.Printer)) ips.Add(e.Printer);
                foreach (string ip in ips)
                {
                    string model = PrinterSearch.ReadModel(ip);
                    if (entries.Any(e => e.Kind == "hp" && e.Printer == ip) || model.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0)
                        found.Add(ip + "  " + model);
                }
                return found.Count == 0 ? "HP 프린터가 없습니다." : "";
            }, delegate
            {
                foreach (string p in found) printers.Items.Add(p);
                if (printers.Items.Count > 0) printers.SelectedIndex = 0;
            });
        };
        f.FormClosed += delegate { if (session != null) session.Dispose(); };
        return f;
    }
}
