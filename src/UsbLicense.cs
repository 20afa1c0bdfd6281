/*
 * Decides once at startup whether the program runs from a USB drive and, if so, fingerprints that
 * volume. Detect runs PhysicalUsb and then Read and caches the result in initial; Enabled is just
 * whether that value exists. Identity reads the volume again on each call and refuses if it
 * differs from the startup value, so the stick can't be swapped during a run. UsbState turns the
 * fingerprint into encryption keys.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Text;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class UsbLicense {
    static readonly string root = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
    static readonly string initial = Detect();
    public static bool Enabled { get { return initial != null; } }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetVolumeInformation(string root, StringBuilder label, int labelSize, out uint serial,
        out uint maximumComponent, out uint flags, StringBuilder fileSystem, int fileSystemSize);
    /// <summary>
    /// Hashes a fixed prefix, the serial as eight hex digits (0x1A2B becomes "00001A2B") and the
    /// total size, giving 64 uppercase hex characters. A zero serial or size is rejected.
    /// </summary>
    public static string Fingerprint(uint serial, long size) {
        if (serial == 0 || size <= 0) throw new IOException("USB 식별 정보를 읽을 수 없습니다.");
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                "TeldaTia.Printer.Admin.v1|USB.Volume.v1|" +
                serial.ToString("X8", CultureInfo.InvariantCulture) + "|" + size.ToString(CultureInfo.InvariantCulture)))).Replace("-", "");
        }
    }
    /// <summary>
    /// Network paths never count. The drive letter, such as "E:", keys the Win32_LogicalDisk
    /// lookup, which walks to partitions and then to physical drives.
    /// </summary>
    static bool PhysicalUsb() {
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;
        string partitionId = root.Substring(0, 2);
        using (ManagementObject disk = new ManagementObject("Win32_LogicalDisk.DeviceID='" + partitionId + "'"))
        using (ManagementObjectCollection parents = disk.GetRelated("Win32_DiskPartition"))
        foreach (ManagementObject parent in parents)
        using (parent) {
            using (ManagementObjectCollection drives = parent.GetRelated("Win32_DiskDrive"))
            foreach (ManagementObject drive in drives)
            using (drive) {
                string interfaceType = Convert.ToString(drive["InterfaceType"]);
                string pnp = Convert.ToString(drive["PNPDeviceID"]);
                // Fast path: the drive reports a USB interface, or its PnP ID lies under USBSTOR.
                if (interfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase) ||
                    pnp.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase)) return true;
                try {
                    // 내장 SD나 USB/NVMe 외장 SSD는 InterfaceType이 달라도 Storage API에서 USB 드라이브로 확인됩니다.
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(
                        @"root\Microsoft\Windows\Storage",
                        "SELECT BusType FROM MSFT_Disk WHERE Number=" + Convert.ToUInt32(drive["Index"])
                            .ToString(CultureInfo.InvariantCulture)))
                    using (ManagementObjectCollection storage = search.Get())
                    foreach (ManagementObject item in storage)
                    using (item) {
                        // A BusType of 7 counts as USB here. Query errors are ignored, and the
                        // drive just doesn't match.
                        if (Convert.ToUInt16(item["BusType"]) == 7) return true;
                    }
                } catch (ManagementException) { }
            }
        }
        return false;
    }
    static string Read() {
        DriveInfo info = new DriveInfo(root);
        if (!info.IsReady) throw new IOException("인증된 USB를 연결한 상태로 실행하세요.");
        uint serial; uint ignored; uint flags;
        // Only the serial is used, so the label and file system buffers are passed as null with
        // size 0.
        if (!GetVolumeInformation(root, null, 0, out serial, out ignored, out flags, null, 0))
            throw new IOException("USB 볼륨 정보를 읽을 수 없습니다.");
        return Fingerprint(serial, info.TotalSize);
    }
    static string Detect() {
        // Any listed failure yields null, which leaves USB mode off and selects the PC folder.
        try { return PhysicalUsb() ? Read() : null; }
        catch (ManagementException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
    public static string Identity() {
        if (!Enabled) throw new InvalidOperationException("USB 실행 모드가 아닙니다.");
        string current = Read();
        if (current != initial) throw new IOException("처음 실행한 인증 USB가 아닙니다. 올바른 USB에서 다시 실행하세요.");
        return current;
    }
    public static string Folder {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "USB_AdminLicense"); }
    }
}
