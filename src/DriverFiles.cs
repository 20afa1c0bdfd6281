/*
 * Decides which driver files no install needs, so a profile download and a deployment copy leave
 * them out. The rule is the one the USB install uses (UsbInstallForm.SkipForUsb): other
 * architectures, licensing/utility/scan folders, installer packages and shortcuts, full cabinets.
 * It applies under Drivers only; Tools keeps every file (the monitoring installer is an .msi).
 */
using System;
using System.Collections.Generic;
using System.IO;

static class DriverFiles
{
    /// <summary>
    /// Part of the downloaded folder's name: raising it when the rule changes makes every profile
    /// build a fresh folder instead of reusing one made under the old rule.
    /// </summary>
    public const int Revision = 1;

    /// <summary>
    /// For a manifest entry ("Drivers/…" with forward slashes). Sibling .msi names are not known
    /// from one entry, so only the Full_ cabinets count among the cabinets.
    /// </summary>
    public static bool Excluded(string path, string hash, long size)
    {
        return path.StartsWith("Drivers/", StringComparison.OrdinalIgnoreCase) &&
            UsbInstallForm.SkipForUsb(path, new HashSet<string>());
    }

    /// <summary>
    /// For a file on disk with its path relative to the package folder; a cabinet that shares its
    /// name with an .msi beside it goes with that .msi.
    /// </summary>
    public static bool ExcludedFile(string file, string relative)
    {
        string norm = relative.Replace('\\', '/');
        if (!norm.StartsWith("Drivers/", StringComparison.OrdinalIgnoreCase)) return false;
        HashSet<string> msiNames = new HashSet<string>();
        foreach (string msi in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(file)), "*.msi"))
            msiNames.Add(Path.GetFileNameWithoutExtension(msi).ToLowerInvariant());
        return UsbInstallForm.SkipForUsb(norm, msiNames);
    }
}
