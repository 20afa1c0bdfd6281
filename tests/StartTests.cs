/*
 * Start-up tests of the Setup program, which reach its private members by reflection. One test
 * loads start-up options that point at a newly made, empty profile folder and checks that the form
 * opens on the customer search screen, with install disabled and the IP field hidden. The other
 * runs Main with extract-only and checks that each listed script was written and is not empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The program keeps its settings in statics (PackageSettings.Current, BaseFolder), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    /// <summary>
    /// Reads a private instance field by name. A wrong name makes GetField return null, and the
    /// test then fails with a NullReferenceException.
    /// </summary>
    static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    [Fact]
    public void InstallerOpensTheCustomerScreen()
    {
        // A unique empty folder means no profile is found, which leaves the form in its search
        // state.
        string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"))).FullName;
        // LoadStartup takes the same argument array Main would. It must run before Setup is
        // constructed, because the settings live in statics.
        typeof(Setup).GetMethod("LoadStartup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--profile-folder", empty } });
        using (var form = new Setup())
        {
            form.Show();
            // Processes the messages queued by Show before the controls are inspected.
            Application.DoEvents();
            Assert.StartsWith("한울", form.Text);
            Assert.True(((Control)Field(form, "companySearch")).Visible);
            Assert.True(((Control)Field(form, "pickList")).Visible);
            var install = (Button)Field(form, "install");
            Assert.True(install.Visible);
            Assert.False(install.Enabled);
            Assert.False(((Control)Field(form, "ip")).Visible);
            // This button is not one of the fields read above, so it is found by its text among
            // the form's direct children.
            Assert.Contains(form.Controls.Cast<Control>(), c => c is Button && c.Visible && c.Text == "USB 연결 프린터 설치");
            Assert.Equal("프로필 검색창에서 업체를 찾아 선택하세요.", ((Label)Field(form, "status")).Text);
            form.Close();
        }
    }

    [Fact]
    public void ExtractOnlyWritesTheScripts()
    {
        string dir = Path.Combine(Path.GetTempPath(), "extract-" + Guid.NewGuid().ToString("N"));
        // The folder is not created beforehand, so Main itself has to create it for the checks
        // below to find any file.
        typeof(Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--extract-only", dir } });
        // FileInfo.Length throws for a missing file, so both a missing and an empty script fail;
        // the script name is the failure message.
        foreach (string n in new[] { "Install.ps1", "PrinterCleanup.ps1", "NativeScan.ps1", "DeviceReinstall.ps1", "PrintOptions.ps1", "ScanReceiverSetup.ps1" })
            Assert.True(new FileInfo(Path.Combine(dir, n)).Length > 0, n);
    }
}
