/*
 * Drives the USB password dialog and the USB install dialog in-process. The password test clicks
 * ok with an empty, a wrong and the center's password. Each install test first loads a profile
 * folder through Setup's private startup method, builds the install form on
 * PackageSettings.Current, and waits for detection to settle. It then picks a model, clicks
 * install and checks the status label, the log text, the found list and the dialogs raised.
 * Dispose undoes the static settings and synchronization context that these runs leave behind.
 * SkipForUsb is checked on its own as a function of a relative path and a name set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static InstallRunTests;

// USB 연결 프린터 설치: UsbPasswordForm against the center's verify route (stubs/center/install.py,
// password in stubs/center/data/install.json) and UsbInstallForm against UsbInstall.ps1 (through the
// powershell.exe stand-in; the attached USB printer is stubs/windows/usb-devices.json: an
// HP Color LaserJet MFP M480f) and the profile center (자동설치_hpm480).
public class UsbInstallTests : IDisposable
{
    /// <summary>
    /// Captured when the test class is built, before any profile is loaded, so Dispose can restore
    /// the folder the other test classes expect.
    /// </summary>
    readonly string baseBefore = PackageSettings.BaseFolder;

    /// <summary>
    /// Clearing Current and SharedFolder along with BaseFolder keeps one test's loaded profile from
    /// leaking into the next test.
    /// </summary>
    public void Dispose() { Clean(); System.Threading.SynchronizationContext.SetSynchronizationContext(null); PackageSettings.BaseFolder = baseBefore; PackageSettings.Current = null; PackageSettings.SharedFolder = null; }

    static string CenterPassword()
    {
        // Reads the same install.json the center stub uses, so the password is never written into
        // the test. The cast throws if the key holds no string.
        var kept = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ProfileTests.Data, "install.json")));
        return (string)kept["usbInstallPassword"];
    }

    [Fact]
    public void OnlyTheCentersPasswordOpensTheUsbInstall()
    {
        using (var form = FormContext.On(new UsbPasswordForm()))
        {
            form.Show();
            var input = (TextBox)Field(form, "input"); var ok = (Button)Field(form, "ok"); var state = (Label)Field(form, "state");
            // The empty-input message is asserted right after the click with no wait, so this
            // refusal must happen synchronously, before any request.
            ok.PerformClick();
            Assert.Equal("암호를 입력하세요.", state.Text);
            input.Text = "0000"; ok.PerformClick();
            // Ok being enabled again marks the end of the check. Only after that are the message,
            // the cleared input and the still-open dialog compared.
            Until(() => ok.Enabled);
            Assert.Equal("암호가 맞지 않습니다.", state.Text);
            Assert.Equal("", input.Text);
            Assert.Equal(DialogResult.None, form.DialogResult);
            input.Text = CenterPassword(); ok.PerformClick();
            Until(() => form.DialogResult == DialogResult.OK);
        }
    }

    static UsbInstallForm Open(string profile)
    {
        // The private static loader is invoked by reflection with the same flag pair a command
        // line would give, so PackageSettings.Current holds this profile before the form reads it.
        typeof(Setup).GetMethod("LoadStartup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--profile-folder", profile } });
        var form = FormContext.On(new UsbInstallForm(PackageSettings.Current));
        form.Show();
        // Waits until detection is no longer busy and has written a non-empty status, so each test
        // starts from a settled form.
        Until(() => !(bool)Field(form, "busy") && ((Label)Field(form, "status")).Text.Length > 0);
        return form;
    }

    static string Status(Form f) { return ((Label)Field(f, "status")).Text; }

    [Fact]
    public void DetectListsTheAttachedPrinterAndSelectsItsModel()
    {
        using (var form = Open(Profile(Target("127.0.0.2", "HP Color LaserJet MFP M480f"))))
        {
            Assert.Equal("감지된 기계: hpm480", Status(form));
            Assert.StartsWith("장치 · HP Color LaserJet MFP M480f  [", (string)((ListBox)Field(form, "found")).Items[0]);
            Assert.StartsWith("hpm480  · ", ((ComboBox)Field(form, "model")).SelectedItem.ToString());
            form.Close();
        }
    }

    [Fact]
    public void AModelWithoutDriversHereIsDownloadedAndInstalled()
    {
        // The profile's INF names Drivers/HP, which is not here: the form fetches 자동설치_hpm480.
        string profile = Profile(Target("127.0.0.2", "HP Color LaserJet MFP M480f"));
        // Deleting the folder the INF names removes the local drivers, which leaves only the
        // download path open.
        Directory.Delete(Path.Combine(profile, "Drivers", "HP"), true);
        using (var dialogs = new Dialogs())
        using (var form = Open(profile))
        {
            ((Button)Field(form, "install")).PerformClick();
            Until(() => !(bool)Field(form, "busy") && (Status(form).StartsWith("감지된 기계") || Status(form).StartsWith("실패")));
            string log = ((TextBox)Field(form, "log")).Text;
            Assert.Contains("드라이버 자료 받음: 자동설치_hpm480", log);
            Assert.Contains("완료 · HP Color LaserJet MFP M480f PCL-6 (V4) (USB", log);
            Assert.Contains("NAPS2 USB 스캔 프로필: hpm480-usb.naps2", log);
            var found = ((ListBox)Field(form, "found")).Items.Cast<string>().ToList();
            Assert.Contains("장치 · HP Color LaserJet MFP M480f  [드라이버 잡힘]", found);
            Assert.Contains(found, f => f.StartsWith("프린터 · HP Color LaserJet MFP M480f PCL-6 (V4)  ·  HP Color LaserJet MFP M480f PCL-6 (V4)  (USB"));
            Assert.Empty(dialogs.Seen);
            form.Close();
        }
    }

    [Fact]
    public void TheInfFolderHereIsUsedAndAMissingAutoProfileOrScanTemplateStopsWithItsMessage()
    {
        string profile = Profile(Target("127.0.0.3", "Canon iR-ADV C3530"));
        using (var dialogs = new Dialogs())
        using (var form = Open(profile))
        {
            var model = (ComboBox)Field(form, "model");
            model.SelectedItem = model.Items.Cast<object>().First(i => i.ToString().StartsWith("c3530"));
            ((Button)Field(form, "install")).PerformClick();
            Until(() => !(bool)Field(form, "busy") && Status(form).StartsWith("실패"));
            // The first failure comes from c3530, whose install material is not on the center,
            // even though the profile has a target for it.
            Assert.Equal("실패 · c3530 기계의 설치 자료(자동설치_c3530)가 아직 NAS에 없습니다. 담당자에게 문의해 주세요.", Status(form));

            // The hpm480 INF's folder Drivers/HP is here, but no ScanTemplate in the profile while scanning is asked.
            model.SelectedItem = model.Items.Cast<object>().First(i => i.ToString().StartsWith("hpm480"));
            ((Button)Field(form, "install")).PerformClick();
            Until(() => !(bool)Field(form, "busy") && Status(form).StartsWith("실패"));
            Assert.Equal("실패 · 설정.json 에 스캔 설정(ScanTemplate)이 하나도 없어 USB 스캔 프로필을 만들 수 없습니다.", Status(form));
            // Two failed installs raise two dialogs. The download test above shows that a
            // successful run raises none.
            Assert.Equal(2, dialogs.Seen.Count);
            // Without scanning the script installs from Drivers/HP, and nothing is downloaded.
            ((CheckBox)Field(form, "scan")).Checked = false;
            ((Button)Field(form, "install")).PerformClick();
            Until(() => !(bool)Field(form, "busy") && Status(form).StartsWith("감지된 기계"));
            string log = ((TextBox)Field(form, "log")).Text;
            Assert.Contains("완료 · HP Color LaserJet MFP M480f PCL-6 (V4) (USB", log);
            Assert.DoesNotContain("드라이버 자료 받음", log);
            form.Close();
        }
    }

    /// <summary>
    /// Both separators are accepted. INF files are kept wherever they sit. Name and extension case
    /// is ignored (.MSI, .EXE). Among the cab files, setup.cab is dropped because "setup" is in the
    /// given set, Full_x64.cab is also dropped, and other.cab is kept.
    /// </summary>
    [Theory]
    [InlineData("hp/x64/hpcm480u.inf", false)]
    [InlineData("hp/x86/hpcm480u32.dll", true)]
    [InlineData("x86/top-level.inf", false)]
    [InlineData("hp\\Scan\\scan.dll", true)]
    [InlineData("hp/Setup.MSI", true)]
    [InlineData("hp/Full_x64.cab", true)]
    [InlineData("hp/setup.cab", true)]
    [InlineData("hp/other.cab", false)]
    [InlineData("hp/hp-dqex5.EXE", true)]
    public void SkipForUsbDropsWhatNoUsbDriverNeeds(string rel, bool skipped)
    {
        Assert.Equal(skipped, UsbInstallForm.SkipForUsb(rel, new HashSet<string> { "setup" }));
    }
}
