using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void ExtractOnlyWritesTheScripts()
    {
        string dir = Path.Combine(Path.GetTempPath(), "extract-" + Guid.NewGuid().ToString("N"));
        typeof(Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--extract-only", dir } });
        foreach (string n in new[] { "Install.ps1", "PrinterCleanup.ps1", "NativeScan.ps1", "DeviceReinstall.ps1", "PrintOptions.ps1", "ScanReceiverSetup.ps1" })
            Assert.True(new FileInfo(Path.Combine(dir, n)).Length > 0, n);
    }
}
