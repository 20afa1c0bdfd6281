/*
 * Tests the folder-scan quick sets that HpCdm keeps on a stub printer service, and the
 * FolderScanStore file that remembers them. Fresh logs in and replaces a printer's quick sets, and
 * Store writes the store file that FixAll and Load then read. Each test deletes that file in
 * finally. FixAll is checked to repoint stored IP-hosted paths at this PC and to report a wrong
 * PIN. The cleanup form is driven on its own STA thread by polling its controls, and Mask is
 * checked to hide only secret fields. The tests share the store file and printer state, so they
 * depend on the assembly-wide setting that turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// HP quick sets of the tray against the HP CDM stand-in (stubs/printer/hpcdm.py: 127.0.0.2 PIN
// 12345678, 127.0.0.5 PIN 87654321).
public class QuickSetTests
{
    /// <summary>
    /// StorePath is a private static of FolderScanStore, read by reflection so the tests write and
    /// delete the very file the store reads.
    /// </summary>
    static string StorePath = (string)typeof(FolderScanStore).GetField("StorePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// Returns a logged-in client whose printer holds exactly the given quick sets. titleAndPath
    /// alternates title and path. Deleting first keeps quick sets left by other tests out of counts
    /// such as list.Items.Count == 2.
    /// </summary>
    static HpCdm Fresh(string ip, string pin, params string[] titleAndPath)
    {
        HpCdm cdm = new HpCdm(ip);
        // Listing or changing quick sets needs a successful login, so a wrong PIN fails the test
        // here.
        Assert.True(cdm.Login(pin));
        foreach (HpCdm.QuickSet q in cdm.ListQuickSets()) cdm.DeleteQuickSet(q);
        for (int i = 0; i < titleAndPath.Length; i += 2)
            Assert.True(cdm.CreateFolderQuickSet(titleAndPath[i], titleAndPath[i + 1], "scanuser", "secret"));
        return cdm;
    }

    static void Store(params FolderScanStore.Entry[] entries)
    {
        // Replaces the whole store with a JSON array in the given order; the indexes stored[0] and
        // stored[3] below depend on that order.
        File.WriteAllText(StorePath, new JavaScriptSerializer().Serialize(entries));
    }

    [Fact]
    public void FixAllPointsOldAddressesAtThisPc()
    {
        // The local address this PC uses toward the printer is the host that FixAll is expected to
        // write into repointed paths.
        string now = new Receiver(new ReceiverConfig()).PcIpFor("127.0.0.2");
        HpCdm cdm = Fresh("127.0.0.2", "12345678", "스캔-사무실", @"\\198.51.100.7\scan", "스캔-NAS", @"\\NAS01\scan");
        // The first printer gets two entries with the right PIN, one hosted by IP address and one
        // by name. The second printer gets an entry with a wrong PIN, and there is one non-hp
        // entry. Only the IP-hosted entry and the wrong-PIN entry should produce log lines.
        Store(new FolderScanStore.Entry { Kind = "hp", Printer = "127.0.0.2", Pin = "12345678", Title = "스캔-사무실", Path = @"\\198.51.100.7\scan" },
              new FolderScanStore.Entry { Kind = "hp", Printer = "127.0.0.2", Pin = "12345678", Title = "스캔-NAS", Path = @"\\NAS01\scan" },
              new FolderScanStore.Entry { Kind = "hp", Printer = "127.0.0.5", Pin = "0000", Title = "스캔-2층", Path = @"\\198.51.100.7\scan2" },
              new FolderScanStore.Entry { Kind = "epson", Printer = "127.0.0.4", Title = "EPSON", Path = @"\\198.51.100.7\scan" });
        try
        {
            List<string> log = FolderScanStore.FixAll(false);
            // The name-hosted path and the non-hp entry are left out of the log, which leaves two
            // lines.
            Assert.Equal(2, log.Count);
            Assert.EndsWith(@"\\198.51.100.7\scan → \\" + now + @"\scan", log[0]);
            Assert.Contains("관리자 PIN이 맞지 않아", log[1]);
            // Reading back from the printer checks that the change reached the device and not only
            // the log.
            Dictionary<string, string> paths = cdm.ListQuickSets().ToDictionary(q => q.Title, q => q.Path);
            Assert.Equal(@"\\" + now + @"\scan", paths["스캔-사무실"]);
            Assert.Equal(@"\\NAS01\scan", paths["스캔-NAS"]);
            List<FolderScanStore.Entry> stored = FolderScanStore.Load();
            Assert.Equal(@"\\" + now + @"\scan", stored[0].Path);
            // The non-hp entry keeps the old host even though it points at the same old address.
            Assert.Equal(@"\\198.51.100.7\scan", stored[3].Path);

            // 다시 돌리면 고칠 것은 PIN이 틀린 것뿐
            Assert.Single(FolderScanStore.FixAll(false));
        }
        finally { File.Delete(StorePath); }
    }

    /// <summary>
    /// Searches all nested controls by Name and takes the first match; the indexer throws if no
    /// control has that name.
    /// </summary>
    static T Find<T>(Form f, string name) where T : Control { return (T)f.Controls.Find(name, true)[0]; }

    /// <summary>
    /// Pumps the message loop between checks so that results the form's background work posts to
    /// the UI thread get applied; the test fails after 30 seconds.
    /// </summary>
    static void Until(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void CleanupDeletesTickedQuickSetsAndReportsAWrongPin()
    {
        // The store holds only the quick set that will be deleted, so deleting it should also
        // empty the store.
        HpCdm cdm = Fresh("127.0.0.5", "87654321", "스캔-1층", @"\\198.51.100.8\scan", "스캔-옛PC", @"\\198.51.100.9\scan");
        Store(new FolderScanStore.Entry { Kind = "hp", Printer = "127.0.0.5", Pin = "87654321", Title = "스캔-옛PC", Path = @"\\198.51.100.9\scan" });
        // An exception on the STA thread would not reach xUnit, so it is captured here and
        // asserted after Join.
        Exception failed = null;
        Thread sta = new Thread(delegate()
        {
            try
            {
                // Build is private static and returns the form without running a message loop, so
                // Until supplies the pumping.
                using (Form f = (Form)typeof(QuickSetCleanup).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null))
                {
                    f.Show();
                    ComboBox printers = Find<ComboBox>(f, "printers");
                    CheckedListBox list = Find<CheckedListBox>(f, "list");
                    Label status = Find<Label>(f, "status");
                    // Waits until the printer list is filled and the combo box is enabled again,
                    // which marks the end of the background load.
                    Until(() => printers.Items.Cast<string>().Any(p => p.StartsWith("127.0.0.5 ")) && printers.Enabled);
                    printers.SelectedIndex = printers.Items.Cast<string>().ToList().FindIndex(p => p.StartsWith("127.0.0.5 "));
                    Until(() => list.Items.Count == 2 && printers.Enabled);
                    // Items are HpCdm.QuickSet objects, so the item is ticked by title rather than
                    // by position.
                    list.SetItemChecked(list.Items.Cast<HpCdm.QuickSet>().ToList().FindIndex(q => q.Title == "스캔-옛PC"), true);
                    Find<Button>(f, "delete").PerformClick();
                    Until(() => status.Text.Contains("지웠습니다"));
                    Assert.Equal("스캔-1층", Assert.Single(list.Items.Cast<HpCdm.QuickSet>()).Title);

                    // Reloading with a wrong PIN must clear the list and show the wrong-PIN
                    // status.
                    Find<TextBox>(f, "pin").Text = "1111";
                    Find<Button>(f, "load").PerformClick();
                    Until(() => status.Text.Contains("관리자 PIN이 맞지 않습니다"));
                    Assert.Empty(list.Items);
                }
            }
            catch (Exception e) { failed = e; }
        });
        // Windows Forms controls need a single-threaded apartment.
        sta.SetApartmentState(ApartmentState.STA);
        sta.Start();
        sta.Join();
        try
        {
            Assert.Null(failed);
            // Once the form is gone, the device and the store must both show that the deletion
            // took place.
            Assert.Equal("스캔-1층", Assert.Single(cdm.ListQuickSets()).Title);
            Assert.Empty(FolderScanStore.Load());
        }
        finally { File.Delete(StorePath); }
    }

    [Fact]
    public void MaskHidesSecretsOnly()
    {
        // Values of password, code and access_token become *** and title keeps its value. The
        // expected output also drops the space after the colon of the masked code field.
        Assert.Equal("{\"password\":\"***\",\"code\":\"***\",\"access_token\":\"***\",\"title\":\"스캔\"}",
            HpCdm.Mask("{\"password\":\"12345678\",\"code\": \"abc\",\"access_token\":\"t\",\"title\":\"스캔\"}"));
    }
}
