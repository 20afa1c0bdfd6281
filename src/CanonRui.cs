/*
 * Adds this PC as an FTP destination to the address book of a Canon copier through the device's
 * Remote UI (its web pages on port 80), so a scan can be sent to the FTP receiver by picking the
 * PC from the address book. No public description of the device's Remote UI was at hand: the calls
 * below are the ones the Canon stand-in (stubs/printer/canon.py) defines, plain HTTP with JSON:
 *   GET    /rui/addressbook              the device's address books (the first one is used)
 *   GET    /rui/addressbook/<book>       its entries (id, name, type, host, path, user)
 *   POST   /rui/addressbook/<book>       adds an entry
 *   DELETE /rui/addressbook/<book>/<id>  removes an entry
 * A device that does not answer the first call, or answers it without an address book, has no
 * Remote UI ("응답 없음"). 423 (Locked) on any call means the address book is in use on the device
 * and the attempt is marked busy, so the caller tries again later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class CanonRui
{
    const string Root = "/rui/addressbook";

    /// <summary>
    /// Makes sure the address book of the device at ip holds exactly one FTP entry named name for
    /// ftp://host (anonymous). Entries under the same name or one of the old names (olds) that
    /// point elsewhere or repeat it are removed. Returns "exists" when nothing changed, "cleaned"
    /// when only repeats were removed, "updated" when an old entry was replaced, "added" otherwise.
    /// </summary>
    public static string RegisterFtp(string ip, string name, string host, List<string> olds, Action<string> log)
    {
        string book = FindBook(ip);
        var mine = Entries(ip, book).Where(e => Str(e, "type") == "ftp" && (Str(e, "name") == name || olds.Contains(Str(e, "name")))).ToList();
        var keep = mine.FirstOrDefault(e => Str(e, "name") == name && Str(e, "host") == host && Str(e, "user") == "anonymous");
        string res;
        if (keep != null) res = mine.Count > 1 ? "cleaned" : "exists";
        else
        {
            // The new entry goes in before the old ones are removed, so a failed add leaves the
            // device with the entry it had.
            Call(ip, "POST", Root + "/" + book, new Dictionary<string, object> { { "name", name }, { "type", "ftp" }, { "host", host }, { "path", "/" }, { "user", "anonymous" }, { "password", "" } });
            log("주소록 항목 추가: " + name + " → ftp://" + host);
            res = mine.Count > 0 ? "updated" : "added";
        }
        foreach (var e in mine.Where(e => e != keep))
        {
            Call(ip, "DELETE", Root + "/" + book + "/" + Str(e, "id"), null);
            log("주소록 예전 항목 삭제: " + Str(e, "name") + " → ftp://" + Str(e, "host"));
        }
        return res;
    }

    /// <summary>
    /// Id of the device's first address book. Any failure other than a locked device, including a
    /// connection that fails or a reply that is not an address-book list, means no Remote UI.
    /// </summary>
    static string FindBook(string ip)
    {
        object books;
        try { books = ((Dictionary<string, object>)Call(ip, "GET", Root, null))["books"]; }
        catch (CanonRuiException ex) when (ex.Busy) { throw; }
        catch (Exception) { throw new CanonRuiException("리모트 UI 응답 없음", false); }
        var first = (books as object[] ?? new object[0]).FirstOrDefault();
        if (first == null) throw new CanonRuiException("리모트 UI 응답 없음 (주소록 없음)", false);
        return Str(first, "id");
    }

    static List<object> Entries(string ip, string book)
    {
        var d = Call(ip, "GET", Root + "/" + book, null) as Dictionary<string, object>;
        object list;
        return d != null && d.TryGetValue("entries", out list) && list is object[] ? ((object[])list).ToList() : new List<object>();
    }

    static string Str(object o, string key)
    {
        var d = o as Dictionary<string, object>;
        object v;
        return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
    }

    /// <summary>
    /// One request. Returns the parsed JSON reply (null when empty). Throws a busy
    /// CanonRuiException on 423 and a plain one on any other error status; a request that gets no
    /// reply at all throws its WebException.
    /// </summary>
    static object Call(string ip, string method, string path, object body)
    {
        var ser = new JavaScriptSerializer();
        var req = (HttpWebRequest)WebRequest.Create("http://" + ip + path);
        req.Method = method;
        req.Proxy = null;
        req.Timeout = 8000;
        req.ReadWriteTimeout = 8000;
        req.Accept = "application/json";
        if (body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(body));
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = data.Length;
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) throw; }
        using (resp)
        {
            string text;
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = r.ReadToEnd();
            int code = (int)resp.StatusCode;
            if (code == 423) throw new CanonRuiException("주소록 잠김 (기기에서 사용 중)", true);
            if (code >= 300) throw new CanonRuiException("리모트 UI 오류 " + code + (text.Length > 0 && text.Length < 200 ? ": " + text : ""), false);
            return text.Trim().Length == 0 ? null : ser.DeserializeObject(text);
        }
    }
}
