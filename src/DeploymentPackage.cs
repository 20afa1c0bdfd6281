/*
 * Copies deployment material into an output folder while mirroring its relative layout. It refuses
 * links at every level and skips bundle-named, excluded and empty files. Building a package itself
 * always throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class DeploymentPackage
{
    private static void CopyFile(string relative, string output)
    {
        // The source is resolved from the relative path, and the target reuses that same relative
        // path under output.
        string source = PackageSettings.Resolve(relative);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("배포 자료가 없습니다: " + relative);
        }
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("링크 파일은 배포할 수 없습니다.");
        }

        string target = Path.Combine(output, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(source, target, true);
    }

    private static void CopyTree(string source, string target)
    {
        // 폴더 자체가 링크면 배포하지 않는다.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("링크 폴더는 배포할 수 없습니다.");
        }
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            // Bundle-named files are skipped before the link check, so a linked bundle file never
            // throws.
            if (DriverBundles.IsBundleName(Path.GetFileName(file)))
            {
                continue;
            }
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("링크 파일은 배포할 수 없습니다.");
            }
            // The relative path drops the root length plus one separator, so base C:\pkg and file
            // C:\pkg\a\b.txt give a\b.txt; the file must lie under that root.
            string relative = file.Substring((PackageSettings.SharedFolder ?? PackageSettings.BaseFolder)
                .TrimEnd(Path.DirectorySeparatorChar).Length + 1);
            if (DriverFiles.ExcludedFile(file, relative) || new FileInfo(file).Length == 0)
                continue;
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        }
        foreach (string child in Directory.GetDirectories(source))
        {
            // Recursion repeats the link check in every subfolder, so one linked item anywhere
            // aborts the copy partway.
            CopyTree(child, Path.Combine(target, Path.GetFileName(child)));
        }
    }

    public static string Create(string parent, PackageSettings source, CompanyProfile company,
                                OptionDefaults options, List<SavedTarget> targets, bool forNas = false)
    {
        // Always throws, so none of the parameters are used.
        throw new InvalidOperationException("프로필 설치용에서는 배포본을 만들 수 없습니다.");
    }
}
