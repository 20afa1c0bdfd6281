/*
 * Driver bundles: a profile may carry a driver folder as one archive, listed in the manifest as
 * "<folder>.bundle.zip" next to the entries of the files it holds ("<folder>/…"). The zip's entries
 * are named by their path under that folder. Extract unpacks the members a download still needs
 * into the hash-named cache, checking each one's size and hash against the manifest, so the file
 * loop of NasClient.Download then takes them from the cache like any other verified file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

static class DriverBundles
{
    private const string Suffix = ".bundle.zip";

    /// <summary>
    /// A manifest path whose last segment is a bundle name.
    /// </summary>
    public static bool IsBundle(string path)
    {
        return path != null && IsBundleName(path.Substring(path.LastIndexOf('/') + 1));
    }

    /// <summary>
    /// "HP.bundle.zip" is a bundle name; ".bundle.zip" alone names no folder and is not.
    /// </summary>
    public static bool IsBundleName(string fileName)
    {
        return fileName != null && fileName.Length > Suffix.Length && fileName.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "Drivers/HP.bundle.zip" gives "Drivers/HP".
    /// </summary>
    public static string Folder(string path)
    {
        return path.Substring(0, path.Length - Suffix.Length);
    }

    /// <summary>
    /// The manifest entries under the bundle's folder (bundles themselves excluded).
    /// </summary>
    public static List<NasFile> Members(List<NasFile> files, NasFile bundle)
    {
        string prefix = Folder(bundle.path) + "/";
        return files.Where(delegate(NasFile f) {
            return f != null && f.path != null && !IsBundle(f.path) && f.path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    /// <summary>
    /// Unpacks each needed member into cache/&lt;hash&gt; through a temporary file that must have the
    /// manifest size and hash; excluded members and members already in the cache are skipped. A
    /// member missing from the archive makes the whole bundle fail.
    /// </summary>
    public static void Extract(string archive, List<NasFile> members, string cache, VerifiedFiles verified,
        CancellationToken token, Action<string> progress)
    {
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry e in zip.Entries) entries[e.FullName.Replace('\\', '/')] = e;
            long total = Math.Max(1, members.Sum(delegate(NasFile f) { return f.size; })), done = 0;
            foreach (NasFile f in members)
            {
                token.ThrowIfCancellationRequested();
                progress("압축 해제 " + (done * 100.0 / total).ToString("F1", CultureInfo.InvariantCulture) + "% · " + f.path);
                done += f.size;
                string ready = Path.Combine(cache, f.hash);
                if (DriverFiles.Excluded(f.path, f.hash, f.size) || verified.Match(ready, f)) continue;
                // The member's path under the bundle folder is one of its trailing segment runs;
                // the longest one present in the archive is taken, and the hash check below
                // catches a wrong pick.
                ZipArchiveEntry entry = null;
                for (int i = 0; i >= 0 && entry == null; i = f.path.IndexOf('/', i) < 0 ? -1 : f.path.IndexOf('/', i) + 1)
                    entries.TryGetValue(f.path.Substring(i), out entry);
                if (entry == null) throw new InvalidDataException("드라이버 묶음에 파일이 없습니다: " + f.path);
                string part = Path.Combine(cache, "t" + Guid.NewGuid().ToString("N").Substring(0, 12));
                try
                {
                    using (Stream input = entry.Open())
                    using (FileStream output = File.Create(part))
                    {
                        byte[] buffer = new byte[1024 * 1024]; int count; long size = 0;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested(); size += count;
                            if (size > f.size) throw new InvalidDataException("압축 파일 크기 오류: " + f.path);
                            output.Write(buffer, 0, count);
                        }
                        if (size != f.size) throw new InvalidDataException("압축 파일 크기 오류: " + f.path);
                    }
                    if (VerifiedFiles.Hash(part, token) != f.hash) throw new InvalidDataException("압축 파일 검증 실패: " + f.path);
                    VerifiedFiles.Copy(part, ready, token);
                    verified.Record(ready, f.hash);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
            }
            progress("압축 해제 100.0% · 파일 " + members.Count + "개");
        }
    }
}
