/*
 * Encrypts plaintext with DPAPI under machine scope and writes it, behind a fixed ASCII header,
 * into a fresh uniquely named subfolder of the temp folder, returning the file path. Every write
 * first sweeps leftover folders. Delete and the sweep overwrite file contents with zero bytes
 * before removing files and their folders, and every removal error is swallowed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// DPAPI 상자 읽기·쓰기. 이 컴퓨터 범위(LocalMachine)로 암호화한다.
/// </summary>
internal static class CredentialBox
{
    public const string Magic = "TELDATIA-TNBOX-DPAPI-1\n";
    /// <summary>
    /// Every box folder name starts with this prefix, which is how CleanupStale recognises its own
    /// folders.
    /// </summary>
    private const string Prefix = "TeldaTia_tn_";
    /// <summary>
    /// Extra entropy passed to Protect; decrypting needs the same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TeldaTia.Selsatix.Box.v1");

    /// <summary>평문을 받아 임시 폴더 안에 상자 파일을 만들고 그 경로를 돌려준다.</summary>
    public static string Write(byte[] plain)
    {
        CleanupStale();
        // LocalMachine scope lets any process on this computer decrypt the data, not only the
        // current user.
        byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(plain, Entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        // The "N" format gives 32 hex digits without hyphens, so each call gets its own folder.
        string dir = Path.Combine(Path.GetTempPath(), Prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "selsatix.sdsbox");
        // The header bytes come first, followed directly by the ciphertext.
        byte[] head = Encoding.ASCII.GetBytes(Magic);
        using (FileStream fs = File.Create(file))
        {
            fs.Write(head, 0, head.Length);
            fs.Write(cipher, 0, cipher.Length);
        }
        return file;
    }

    /// <summary>평문 파일을 읽어 상자를 만들고 메모리의 평문은 지운다.</summary>
    public static string WriteFromFile(string plainFile)
    {
        byte[] plain = File.ReadAllBytes(plainFile);
        try
        {
            // The finally block clears the plaintext copy even if encryption or writing throws.
            return Write(plain);
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length);
        }
    }

    /// <summary>상자를 흔적 없이 지운 뒤 담아 둔 폴더까지 제거한다.</summary>
    public static void Delete(string f)
    {
        if (string.IsNullOrEmpty(f))
        {
            return;
        }

        try
        {
            if (File.Exists(f))
            {
                // The length is read first so the overwrite keeps the size, e.g. a 300-byte file
                // gets 300 zero bytes.
                long len = new FileInfo(f).Length;
                File.WriteAllBytes(f, new byte[len]);
                File.Delete(f);
            }
        }
        catch
        {
        }

        try
        {
            // Runs even when the file was missing, and removes the parent folder recursively along
            // with anything else inside it.
            Directory.Delete(Path.GetDirectoryName(f), true);
        }
        catch
        {
        }
    }

    /// <summary>임시 폴더에 남은 상자 폴더(TeldaTia_tn_…)와 예전 배포본 폴더(TeldaTia_… 안에 selsatix.txt만 있는 경우)의 파일을 덮어쓴 뒤 폴더째 지운다.</summary>
    public static void CleanupStale()
    {
        try
        {
            string tmp = Path.GetTempPath();
            string[] dirs = Directory.GetDirectories(tmp, "TeldaTia_*");
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);
                bool mine = name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
                // 예전 배포본: 폴더에 selsatix.txt 하나만 있는 경우
                bool legacy = Regex.IsMatch(name, "^TeldaTia_[0-9a-f]{32}$")
                    && Directory.GetFileSystemEntries(dir).Length == 1
                    && File.Exists(Path.Combine(dir, "selsatix.txt"));
                // A legacy folder counts only if the part after the underscore is exactly 32
                // lowercase hex digits and its single entry is selsatix.txt; any extra entry
                // leaves it alone.
                if (mine || legacy)
                {
                    // A failure on one folder is swallowed so the remaining folders are still
                    // processed.
                    try
                    {
                        // Only top-level files are overwritten; files in subfolders go away
                        // unwritten with the recursive delete.
                        string[] files = Directory.GetFiles(dir);
                        foreach (string file in files)
                        {
                            long len = new FileInfo(file).Length;
                            File.WriteAllBytes(file, new byte[len]);
                        }
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }
}
