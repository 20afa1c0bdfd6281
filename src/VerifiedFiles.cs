/*
 * Remembers which files were already checked against a manifest hash, so a second download of the
 * same profile trusts a file whose size and write time are unchanged instead of reading it again.
 * The record is a small JSON store (full path → hash, size, write time) that the caller saves at
 * the end. Copy and Hash are the cancellable file helpers the download uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// One store per cache root. Match counts Reused when the record answers and Hashed when the file
/// had to be read, which the download reports at its end.
/// </summary>
sealed class VerifiedFiles
{
    /// <summary>
    /// What was seen when the file was last hashed or written: a record is stale as soon as the
    /// size or the write time differs.
    /// </summary>
    public sealed class Entry { public string hash { get; set; } public long size { get; set; } public long time { get; set; } }

    private readonly string store;
    private readonly CancellationToken token;
    private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    public int Reused, Hashed;

    /// <summary>
    /// A missing or unreadable store starts empty: every file is then hashed once again.
    /// </summary>
    public VerifiedFiles(string storeJson, CancellationToken token)
    {
        store = storeJson;
        this.token = token;
        try
        {
            if (File.Exists(store))
            {
                Dictionary<string, Entry> saved = new JavaScriptSerializer { MaxJsonLength = 67108864 }.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(store));
                if (saved != null) foreach (KeyValuePair<string, Entry> p in saved) if (p.Value != null) entries[p.Key] = p.Value;
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// True when the file exists with the manifest size and hash. The hash comes from the record
    /// while size and write time still match it, and is computed (and recorded) otherwise.
    /// </summary>
    public bool Match(string path, NasFile file)
    {
        if (!File.Exists(path)) return false;
        FileInfo info = new FileInfo(path);
        if (info.Length != file.size) return false;
        string key = Path.GetFullPath(path);
        Entry e;
        if (entries.TryGetValue(key, out e) && e.size == info.Length && e.time == info.LastWriteTimeUtc.Ticks)
        {
            if (e.hash != file.hash) return false;
            Reused++;
            return true;
        }
        string hash = Hash(path, token);
        Hashed++;
        entries[key] = new Entry { hash = hash, size = info.Length, time = info.LastWriteTimeUtc.Ticks };
        return hash == file.hash;
    }

    /// <summary>
    /// Records a file the caller has just checked or copied from a checked source.
    /// </summary>
    public void Record(string path, string hash)
    {
        FileInfo info = new FileInfo(path);
        entries[Path.GetFullPath(path)] = new Entry { hash = hash, size = info.Length, time = info.LastWriteTimeUtc.Ticks };
    }

    /// <summary>
    /// Writes the store, leaving out records of files that are gone.
    /// </summary>
    public void Save()
    {
        Dictionary<string, Entry> live = new Dictionary<string, Entry>();
        foreach (KeyValuePair<string, Entry> p in entries) if (File.Exists(p.Key)) live[p.Key] = p.Value;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(store)));
        File.WriteAllText(store, new JavaScriptSerializer { MaxJsonLength = 67108864 }.Serialize(live));
    }

    /// <summary>
    /// Copies source over target, creating the target folder; the token is checked per block.
    /// </summary>
    public static void Copy(string source, string target, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
        using (FileStream input = File.OpenRead(source))
        using (FileStream output = File.Create(target))
        {
            byte[] buffer = new byte[1024 * 1024]; int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, count);
            }
        }
    }

    /// <summary>
    /// SHA-256 of the file as 64 lower-case hex characters, the form manifests use.
    /// </summary>
    public static string Hash(string path, CancellationToken token)
    {
        using (FileStream input = File.OpenRead(path))
        using (SHA256 h = SHA256.Create())
        {
            byte[] buffer = new byte[1024 * 1024]; int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                h.TransformBlock(buffer, 0, count, null, 0);
            }
            h.TransformFinalBlock(buffer, 0, 0);
            return BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
