/*
 * Checks that Receiver.EnsureCanonFtp keeps exactly one address-book entry for this PC on each
 * device. It reads that back from the device over HTTP and from Config.CanonFtp, the saved config,
 * the Notify notes and scan-receiver.log. Http, Book and Mine talk to the device, Control talks to
 * the control endpoint, and Set reads the receiver's private sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

// Receiver.EnsureCanonFtp against the Canon stand-in (stubs/printer/canon.py, 127.0.0.3) and a
// non-Canon stand-in printer (127.0.0.2). Each test uses its own display name and removes its
// entries; scan-receiver.json beside the tests (EnsureCanonFtp saves the config) is put back.
public class CanonTests : IDisposable
{
    const string Canon = "127.0.0.3", Hp = "127.0.0.2";
    /// <summary>
    /// The random suffix sets this test's entries apart from those of other tests and runs. Lookups
    /// and deletions match with StartsWith, so the renamed "-NEW" entries are caught too.
    /// </summary>
    readonly string name = "T-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.json");
    readonly byte[] cfgBefore;
    readonly List<string> notes = new List<string>();

    public CanonTests() { cfgBefore = File.Exists(cfgPath) ? File.ReadAllBytes(cfgPath) : null; }

    public void Dispose()
    {
        // Unlocking first means a test that stops between canon-lock and canon-unlock does not
        // leave the device locked for later tests.
        Control("canon-unlock");
        foreach (var e in Book().Where(e => ((string)e["name"]).StartsWith(name))) Http("DELETE", "/rui/addressbook/1/" + e["id"]);
        if (cfgBefore != null) File.WriteAllBytes(cfgPath, cfgBefore); else File.Delete(cfgPath);
    }

    Receiver NewReceiver(params string[] printers)
    {
        var r = new Receiver(new ReceiverConfig { DisplayName = name, Printers = printers.ToList() });
        r.Notify = (t, b) => notes.Add(t + ": " + b);
        return r;
    }

    static string Http(string method, string path, string body = "")
    {
        // With Proxy cleared, each request goes straight to the loopback device. Any method other
        // than GET, such as POST or DELETE, is sent with its body through UploadString.
        using (var wc = new WebClient()) { wc.Proxy = null; return method == "GET" ? wc.DownloadString("http://" + Canon + path) : wc.UploadString("http://" + Canon + path, method, body); }
    }

    static void Control(string cmd)
    {
        using (var wc = new WebClient()) { wc.Proxy = null; wc.UploadString("http://127.0.0.1:5398/" + cmd + "?ip=" + Canon, ""); }
    }

    static List<Dictionary<string, object>> Book()
    {
        // DeserializeObject turns JSON objects into Dictionary<string, object> and arrays into
        // object[], which is why there are two casts. A reply without an entries array throws.
        var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Http("GET", "/rui/addressbook/1"));
        return ((object[])d["entries"]).Cast<Dictionary<string, object>>().ToList();
    }

    List<string> Mine() { return Book().Where(e => ((string)e["name"]).StartsWith(name)).Select(e => e["name"] + "|" + e["host"] + "|" + e["user"]).ToList(); }

    List<string> LogLines()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-receiver.log");
        return File.ReadAllLines(log).Where(l => l.Contains(name)).ToList();
    }

    /// <summary>
    /// This returns the receiver's live private set, not a copy, so adding to it changes what the
    /// receiver's next pass does.
    /// </summary>
    static HashSet<string> Set(Receiver r, string field) { return (HashSet<string>)typeof(Receiver).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(r); }

    [Fact]
    public void RegistersThisPcOnceAndASecondPassChangesNothing()
    {
        var r = NewReceiver(Canon, Hp);
        string host = r.PcIpFor(Canon);
        r.EnsureCanonFtp(false);
        Assert.Equal(new[] { name + "|" + host + "|anonymous" }, Mine());
        // Each fingerprint is the device address, the PC host and the display name joined by '|',
        // and the saved config must contain it as well.
        Assert.Equal(new[] { Canon + "|" + host + "|" + name }, r.Config.CanonFtp);
        Assert.Contains(Canon + "|" + host + "|" + name, File.ReadAllText(cfgPath));
        Assert.Contains(notes, n => n.StartsWith("스캔 수신처 등록 완료") && n.Contains(Canon) && !n.Contains(Hp));
        Assert.Contains(LogLines(), l => l.Contains(Canon + " 캐논 주소록 등록 완료: " + name + " → ftp://" + host));

        r.EnsureCanonFtp(true, false);   // 스캔 다시 등록: the device is asked again
        Assert.Single(Mine());
        Assert.Contains(LogLines(), l => l.Contains(Canon + " 캐논 주소록 이미 등록됨: " + name));
    }

    [Fact]
    public void ARenamedPcOrChangedAddressReplacesTheOldEntry()
    {
        var r = NewReceiver(Canon);
        string host = r.PcIpFor(Canon);
        r.EnsureCanonFtp(false);
        r.Config.DisplayName = name + "-NEW";
        r.EnsureCanonFtp(false);
        Assert.Equal(new[] { name + "-NEW|" + host + "|anonymous" }, Mine());
        Assert.Equal(new[] { Canon + "|" + host + "|" + name + "-NEW" }, r.Config.CanonFtp);
        Assert.Contains(LogLines(), l => l.Contains("예전 항목 교체(이름/IP 변경): " + name + "-NEW"));

        // After an address change (fingerprint on the old address) an entry on the old address and
        // a repeat of the current one are cleaned away; the current entry stays.
        foreach (string h in new[] { "10.9.9.9", host })
            Http("POST", "/rui/addressbook/1", "{\"name\":\"" + name + "-NEW\",\"type\":\"ftp\",\"host\":\"" + h + "\",\"user\":\"anonymous\"}");
        // Moving the fingerprint to the old address makes the next pass treat the entries as left
        // over from an address change. It has two to clean up: the entry on the old address and
        // the second copy on the current host.
        r.Config.CanonFtp[0] = Canon + "|10.9.9.9|" + name + "-NEW";
        r.EnsureCanonFtp(false);
        Assert.Equal(new[] { name + "-NEW|" + host + "|anonymous" }, Mine());
        Assert.Contains(LogLines(), l => l.Contains("중복 항목 정리: " + name + "-NEW"));
    }

    [Fact]
    public void NonCanonPrintersAreSkippedUntilForced()
    {
        var r = NewReceiver(Hp, "127.0.0.9");   // an HTTP device without the Remote UI, and no device at all
        r.EnsureCanonFtp(false);
        // After an ordinary pass, both the device without the Remote UI and the empty address are
        // in notCanon, and nothing is registered or announced.
        Assert.Equal(new[] { Hp, "127.0.0.9" }, Set(r, "notCanon").OrderBy(x => x));
        Assert.Empty(r.Config.CanonFtp);
        Assert.Empty(notes);
        r.EnsureCanonFtp(true, true);
        Assert.Equal(new[] { "캐논 주소록: 등록된 프린터 중 캐논 iR(리모트 UI) 기계가 없습니다." }, notes);

        // A Canon once marked as not answering is passed over until a forced pass.
        r.Config.Printers = new List<string> { Canon };
        // The device is marked by hand in the live set: the ordinary pass passes it by, and only
        // the forced pass registers it.
        Set(r, "notCanon").Add(Canon);
        r.EnsureCanonFtp(false);
        Assert.Empty(Mine());
        r.EnsureCanonFtp(true, false);
        Assert.Single(Mine());
    }

    [Fact]
    public void ABusyDeviceIsRetried()
    {
        var r = NewReceiver(Canon);
        Control("canon-lock");
        r.EnsureCanonFtp(false);
        // A locked device goes into canonPending to be retried, not into notCanon.
        Assert.Contains(Canon, Set(r, "canonPending"));
        Assert.DoesNotContain(Canon, Set(r, "notCanon"));
        Assert.Empty(r.Config.CanonFtp);
        Assert.Contains(notes, n => n.StartsWith("캐논 주소록 등록 실패") && n.Contains("잠김"));

        Control("canon-unlock");
        r.EnsureCanonFtp(false);   // what RenewTick queues every 5 minutes while canonPending is not empty
        Assert.Single(Mine());
        Assert.Empty(Set(r, "canonPending"));
    }
}
