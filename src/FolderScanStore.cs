/*
 * Keeps the folder-scan destinations set up on printers for this PC (folder-scan.json beside the
 * exe, next to scan-receiver.json) and points them at this PC again after its address changed.
 * Each entry names the printer, its kind, the quick set's title, the network folder path it was
 * given (\\PC address\share) and, for HP, the admin PIN that signs in to the printer. FixAll
 * compares the address in each HP path with the address the receiver would give that printer now
 * (Receiver.PcIpFor, the rule of the Canon address book), patches the quick set through
 * HpCdm.UpdateQuickSetPath and records the new path. Epson entries are only kept here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>폴더 스캔 수신처 기록 — 프린터에 만들어 둔 '네트워크 폴더로 스캔' 수신처.</summary>
static class FolderScanStore
{
    static readonly string StorePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "folder-scan.json");

    public sealed class Entry
    {
        public string Kind;      // "hp" / "epson"
        public string Printer;   // 프린터 IP
        public string Title;     // 빠른 설정(수신처) 이름
        public string Path;      // 네트워크 폴더 경로 (\\PC주소\공유폴더)
        public string Pin;       // 프린터 관리자 PIN (HP)
    }

    /// <summary>
    /// A missing file gives an empty list; a malformed one throws, which the menu treats as "no
    /// entries".
    /// </summary>
    public static List<Entry> Load()
    {
        if (!File.Exists(StorePath)) return new List<Entry>();
        return new JavaScriptSerializer().Deserialize<List<Entry>>(File.ReadAllText(StorePath, Encoding.UTF8)) ?? new List<Entry>();
    }

    /// <summary>QuickSetCleanup drops the entries of the quick sets it deleted.</summary>
    public static void Save(List<Entry> entries)
    {
        File.WriteAllText(StorePath, new JavaScriptSerializer().Serialize(entries), Encoding.UTF8);
    }

    /// <summary>
    /// Returns one line per quick set changed or not changed for a reason; an empty list means
    /// nothing needed fixing. Only paths whose host is an IP address other than this PC's current
    /// one for that printer are touched, so paths by PC name stay as they are. With log set, the
    /// printer conversation (secrets masked by HpCdm) also goes to the receiver log.
    /// </summary>
    public static List<string> FixAll(bool log)
    {
        List<string> messages = new List<string>();
        List<Entry> entries = Load();
        Receiver receiver = new Receiver(Receiver.LoadConfig(new string[0]));
        bool changed = false;
        foreach (Entry e in entries)
        {
            if (e.Kind == "epson" || e.Path == null || !e.Path.StartsWith("\\\\")) continue;
            string rest = e.Path.Substring(2);
            string old = rest.Split('\\')[0];
            IPAddress dummy;
            if (!IPAddress.TryParse(old, out dummy)) continue;
            string cur;
            try { cur = receiver.PcIpFor(e.Printer); }
            catch (Exception ex) { messages.Add(ex.Message); break; }
            if (old == cur) continue;
            string path = "\\\\" + cur + rest.Substring(old.Length);
            string head = e.Printer + " '" + e.Title + "': ";
            using (HpCdm cdm = new HpCdm(e.Printer))
            {
                try
                {
                    if (!cdm.Login(e.Pin)) messages.Add(head + "관리자 PIN이 맞지 않아 고치지 못했습니다.");
                    else if (!cdm.UpdateQuickSetPath(e.Title, path)) messages.Add(head + "프린터에서 이 수신처를 찾지 못했거나 수정이 거부되었습니다.");
                    else
                    {
                        messages.Add(head + e.Path + " → " + path);
                        e.Path = path;
                        changed = true;
                    }
                }
                catch (Exception ex) { messages.Add(head + ex.Message); }
                if (log) foreach (string line in cdm.Log) Receiver.Log("HP " + e.Printer + " " + line);
            }
        }
        if (changed) Save(entries);
        return messages;
    }
}
