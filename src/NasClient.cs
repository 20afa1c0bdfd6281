/*
 * Talks JSON over HTTPS to a central profile server, keeping a cookie session plus a CSRF token
 * that Login or LoginAdmin must set before other calls. Request and Call are the shared plumbing
 * every method uses, and the Cancellation token aborts requests that are already running. Upload
 * hashes a local folder, asks the server which hashes it lacks, streams only those blobs and then
 * saves a signed manifest. Download gets a manifest through ReadManifest, which checks its
 * signature. It validates every path, handles driver bundles first, then fills each file from a
 * verified copy, a local root, the cache, the legacy folder or the server, recording hashes in a
 * VerifiedFiles store that is saved at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// One instance holds one session: the cookies, csrf and Code fields are reused by every request,
/// and callers set Cancellation and DownloadCacheRoot before starting work.
/// </summary>
public sealed class NasClient
{
    public const string Center = "https://profiles.example:5443";
    /// <summary>
    /// MaxJsonLength is raised to 8388608 characters so that large manifests and search lists can
    /// be deserialized.
    /// </summary>
    public readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8388608 };
    private readonly CookieContainer cookies = new CookieContainer();
    /// <summary>
    /// Stays empty until a login stores the server's token, so any request sent earlier carries an
    /// empty X-CSRF-Token header.
    /// </summary>
    private string csrf = "";
    /// <summary>
    /// Sent as X-Install-Code only when it is non-empty.
    /// </summary>
    public string Code = "";
    /// <summary>
    /// The default token never cancels; Request checks it and registers an abort for every request.
    /// </summary>
    public System.Threading.CancellationToken Cancellation;
    /// <summary>
    /// When null, Download uses ProfileCache under AdminData, except when the USB override in
    /// Download replaces it.
    /// </summary>
    public string DownloadCacheRoot;
    public string LastUploadSummary = "";
    /// <summary>
    /// Each counter goes up once per blob or bundle GET and is never reset inside this class.
    /// </summary>
    public int BlobDownloadRequests;
    public int BundleDownloadRequests;

    private HttpWebRequest Request(string route, string method)
    {
        // Checking before the request is created means a cancelled operation never starts a new
        // network call.
        Cancellation.ThrowIfCancellationRequested();
        // The OR adds TLS 1.2 to the process-wide protocol set without removing the protocols
        // already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Center + route);
        r.Method = method; r.AutomaticDecompression = DecompressionMethods.GZip;
        // Both timeouts are 300000 ms, which is five minutes. Redirects are not followed, so the
        // cookies and CSRF header are only ever sent to Center.
        r.CookieContainer = cookies; r.Timeout = 300000; r.ReadWriteTimeout = 300000; r.AllowAutoRedirect = false;
        r.Headers["Origin"] = Center; r.Headers["X-CSRF-Token"] = csrf;
        if (Code.Length > 0) r.Headers["X-Install-Code"] = Code;
        // If the token is cancelled mid-transfer, Abort makes the blocked read or write throw, and
        // callers then turn that into a cancellation.
        Cancellation.Register(delegate() { r.Abort(); });
        return r;
    }

    /// <summary>
    /// Sends a GET when data is null and otherwise a POST with a JSON body, then deserializes the
    /// response into T. When the server returns an error status with a JSON body, the method throws
    /// NasApiException carrying the status code and the "error" text.
    /// </summary>
    public T Call<T>(string route, object data = null)
    {
        HttpWebRequest r = Request(route, data == null ? "GET" : "POST");
        if (data != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(data));
            r.ContentType = "application/json"; r.ContentLength = b.Length;
            using (Stream z = r.GetRequestStream()) z.Write(b, 0, b.Length);
        }
        try
        {
            using (WebResponse p = r.GetResponse())
            using (StreamReader s = new StreamReader(p.GetResponseStream(), Encoding.UTF8)) return Json.Deserialize<T>(s.ReadToEnd());
        }
        catch (WebException x)
        {
            // An aborted request also surfaces as a WebException, so the token is checked first to
            // report it as a cancellation rather than a network fault.
            Cancellation.ThrowIfCancellationRequested();
            // A missing response means no HTTP reply arrived, for example a timeout, so the
            // original exception is rethrown.
            if (x.Response == null) throw;
            using (WebResponse p = x.Response)
            using (StreamReader s = new StreamReader(p.GetResponseStream(), Encoding.UTF8))
            {
                string text = s.ReadToEnd();
                // If the error body is not valid JSON, JavaScriptSerializer throws
                // ArgumentException, and that is reported as an IOException.
                try
                {
                    Dictionary<string, object> d = Json.Deserialize<Dictionary<string, object>>(text);
                    throw new NasApiException((int)((HttpWebResponse)p).StatusCode, Convert.ToString(d["error"]));
                }
                catch (ArgumentException) { throw new IOException("NAS 응답 오류"); }
            }
        }
    }
    /// <summary>
    /// The server's session cookie is kept in the cookie container, and its CSRF token is stored
    /// for all later requests.
    /// </summary>
    public void Login(string password)
    {
        Dictionary<string, object> r = Call<Dictionary<string, object>>("/api/login", new { password = password });
        csrf = Convert.ToString(r["csrf"]);
    }

    /// <summary>
    /// The steps must run in order: check the local license, read its envelope, fetch a fresh
    /// challenge, sign it, then post. Signing a server-issued challenge ties the proof to this one
    /// login attempt.
    /// </summary>
    public void LoginAdmin()
    {
        AdminLicense.Check();
        string path = Path.Combine(AdminLicense.Folder, "license.sdslic");
        LicenseEnvelope env = Json.Deserialize<LicenseEnvelope>(File.ReadAllText(path));
        Dictionary<string, object> server = Call<Dictionary<string, object>>("/api/profiles/challenge");
        string challenge = Convert.ToString(server["challenge"]);
        // The signed text is a fixed label, the challenge and the license payload joined by
        // newlines, so the server must rebuild exactly these bytes to verify it.
        string signature = DeviceIdentity.Sign(Encoding.UTF8.GetBytes(
            "TeldaTia.NAS.AdminLogin.v1\n" + challenge + "\n" + env.Payload));
        Dictionary<string, object> r = Call<Dictionary<string, object>>("/api/profiles/admin-login", new
        {
            challenge = challenge,
            license = env,
            machine = LicenseCore.Machine(),
            proof = signature
        });
        csrf = Convert.ToString(r["csrf"]);
    }

    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex characters, the same form that manifests and the
    /// server use, so the hashes can be compared as strings.
    /// </summary>
    public static string Hash(string file)
    {
        using (FileStream s = File.OpenRead(file))
        using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    public List<NasItem> Search(string q) { return Call<NasList>("/api/profiles/search?q=" + Uri.EscapeDataString(q)).profiles; }
    public List<NasItem> Similar(string q) { return Call<NasList>("/api/profiles/similar?q=" + Uri.EscapeDataString(q)).profiles; }

    /// <summary>
    /// When existing is given, refuses to save if the server's copy has a different version, and
    /// returns existing unchanged if nothing differs. Otherwise uploads only the blobs the server
    /// reports missing, then saves a new signed manifest whose version is one higher.
    /// </summary>
    public NasItem Upload(string folder, string name, string code, NasItem existing, Action<string> progress)
    {
        List<NasFile> files = new List<NasFile>();
        foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            // Matching uses EndsWith, so these two names are skipped in every subfolder, not only
            // at the root.
            if (f.EndsWith("TeldaTia_Printer_Setup.exe", StringComparison.OrdinalIgnoreCase) ||
                f.EndsWith("배포용_사용방법.txt", StringComparison.OrdinalIgnoreCase)) continue;
            // Example: for folder "C:\P\" and file "C:\P\Drivers\a.inf", the trimmed folder "C:\P"
            // has length 4, so the substring starts at index 5 and gives "Drivers/a.inf".
            string rel = f.Substring(folder.TrimEnd('\\').Length + 1).Replace('\\', '/');
            files.Add(new NasFile { path = rel, hash = Hash(f), size = new FileInfo(f).Length });
        }
        if (existing != null)
        {
            NasEnvelope current = Call<NasEnvelope>("/api/profiles/get?id=" + Uri.EscapeDataString(existing.id));
            byte[] raw = Convert.FromBase64String(current.Payload);
            NasManifest old = Json.Deserialize<NasManifest>(Encoding.UTF8.GetString(raw));
            if (old.version != existing.version) throw new IOException("다른 곳에서 프로필이 수정되었습니다. 다시 불러온 후 저장하세요.");
            // Counts are equal and every old entry has an exact match by path, hash and size, so
            // the content is unchanged and no new version is made.
            if (old.name == name && old.files.Count == files.Count &&
                old.files.All(delegate(NasFile a) { return files.Any(delegate(NasFile b) { return a.path == b.path && a.hash == b.hash && a.size == b.size; }); }))
                return existing;
        }
        // Hashes are de-duplicated, so identical content stored at two paths is asked about, and
        // uploaded, only once.
        NasMissing miss = Call<NasMissing>("/api/profiles/missing", new { hashes = files.Select(delegate(NasFile f) { return f.hash; }).Distinct().ToArray() });
        int uploaded = 0;
        long totalBytes = files.Sum(delegate(NasFile f) { return f.size; });
        // Each missing hash is counted once, using the size of its first file.
        long newBytes = files.Where(delegate(NasFile f) { return miss.missing.Contains(f.hash); })
            .GroupBy(delegate(NasFile f) { return f.hash; }).Sum(delegate(IGrouping<string, NasFile> g) { return g.First().size; });
        // Example: five files with four distinct hashes, one of them missing, give 3 already
        // present and 1 new. Integer division by 1048576 shows anything under 1 MiB as 0MB.
        LastUploadSummary = "파일 " + files.Count + "개 · NAS에 이미 있음 " + (files.Select(delegate(NasFile f) { return f.hash; }).Distinct().Count() - miss.missing.Length) +
            " · 새로 올림 " + miss.missing.Length + " (" + newBytes / 1048576 + "MB / 전체 " + totalBytes / 1048576 + "MB)";
        progress("중복 검사 · " + LastUploadSummary);
        foreach (string hash in miss.missing)
        {
            // Any file with this hash can serve as the source, because files with the same hash
            // share one blob on the server.
            NasFile file = files.First(delegate(NasFile x) { return x.hash == hash; });
            progress("업로드 " + (++uploaded) + " / " + miss.missing.Length + " · " + file.path);
            HttpWebRequest r = Request("/api/profiles/blob?hash=" + hash, "PUT");
            r.ContentType = "application/octet-stream"; r.ContentLength = file.size;
            // With ContentLength set and buffering off, the file streams straight from disk
            // instead of being held in memory first.
            r.AllowWriteStreamBuffering = false;
            using (Stream dst = r.GetRequestStream())
            using (FileStream src = File.OpenRead(Path.Combine(folder, file.path))) src.CopyTo(dst);
            // Waiting for the response confirms that the server accepted the blob. Failures here
            // are a raw WebException, not translated by Call.
            using (r.GetResponse()) { }
        }
        // A new profile gets a fresh Guid and version 1, while an update keeps its id and adds one
        // to the version.
        string id = existing == null ? Guid.NewGuid().ToString() : existing.id;
        int version = existing == null ? 1 : existing.version + 1;
        NasManifest m = new NasManifest { type = "TeldaTia.Profile.v1", id = id, name = name, version = version,
            signedAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, files = files };
        byte[] mb = Encoding.UTF8.GetBytes(Json.Serialize(m));
        // The signature covers the exact serialized bytes, and Payload is the base64 of those same
        // bytes, so a verifier checks exactly what was signed.
        NasEnvelope env = new NasEnvelope { Payload = Convert.ToBase64String(mb), Signature = DeviceIdentity.Sign(mb) };
        // The prior version (0 for a new profile) is sent so that the server can detect a
        // competing save.
        return Call<NasItem>("/api/profiles/save", new { name = name, code = code, id = existing == null ? null : existing.id,
            newId = id, version = existing == null ? 0 : existing.version, files = files, envelope = env });
    }

    /// <summary>
    /// Accepts only relative forward-slash paths under Drivers/ or Tools/ that contain no colon and
    /// no empty, "." or ".." segment; "Drivers/../x" is rejected. It copies the file only when both
    /// size and hash match, and otherwise returns false.
    /// </summary>
    public static bool TryReuseLocal(string root, NasFile file, string destination)
    {
        if (root == null || file == null || string.IsNullOrWhiteSpace(file.path) || file.path.Contains(":") || file.path.Contains("\\")) return false;
        string[] parts = file.path.Split('/');
        if (parts.Any(delegate(string part) { return part == ".." || part == "." || part.Length == 0; }) ||
            !(file.path.StartsWith("Drivers/", StringComparison.OrdinalIgnoreCase) ||
              file.path.StartsWith("Tools/", StringComparison.OrdinalIgnoreCase))) return false;
        string source = Path.Combine(root, file.path);
        // The cheap existence and length checks run before hashing, so files that cannot match are
        // never read.
        if (!File.Exists(source) || new FileInfo(source).Length != file.size || Hash(source) != file.hash)
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        File.Copy(source, destination, true);
        return true;
    }

    /// <summary>
    /// Fetches the envelope, chooses the verification key, checks the RSA signature over the raw
    /// payload bytes, and only then trusts the manifest fields. The bytes are returned so that
    /// Download can name its folder after their hash.
    /// </summary>
    private NasManifest ReadManifest(NasItem item, out byte[] bytes)
    {
        NasEnvelope env = Call<NasEnvelope>("/api/profiles/get?id=" + Uri.EscapeDataString(item.id));
        bytes = Convert.FromBase64String(env.Payload);
        NasManifest m = Json.Deserialize<NasManifest>(Encoding.UTF8.GetString(bytes));
        string key = LicenseCore.PublicKey();
        // Envelopes from this signer are checked against the key embedded as the ProfilePublic.xml
        // resource instead of LicenseCore's key.
        if (env.Signer == "NAS.Profile.v1")
        {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ProfilePublic.xml"))
            using (StreamReader r = new StreamReader(s)) key = r.ReadToEnd();
        }
        // With an Authorization, the payload must be signed by the device key named in a license
        // grant that the chosen key verifies.
        if (env.Authorization != null)
        {
            LicenseGrant grant = Json.Deserialize<LicenseGrant>(Encoding.UTF8.GetString(Convert.FromBase64String(env.Authorization.Payload)));
            // 621355968000000000 is the DateTime tick count of 1970-01-01, and one millisecond is
            // 10000 ticks, so signedAt 1000 gives 621355968010000000. The checked context makes
            // overflow throw.
            long signed = checked(621355968000000000L + m.signedAt * 10000L);
            // Signing times that are zero or negative, or more than five minutes in the future,
            // are rejected.
            if (m.signedAt <= 0 || signed > DateTime.UtcNow.AddMinutes(5).Ticks)
                throw new InvalidDataException("프로필 서명 시각 오류");
            LicenseGrant verified = LicenseCore.Verify(Json.Serialize(env.Authorization), key, grant.Machine, signed, 0);
            key = verified.DevicePublicKey;
        }
        using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
        {
            // Keeps the imported public key out of the machine's key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            if (!rsa.VerifyData(bytes, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(env.Signature)))
                throw new InvalidDataException("프로필 서명 검증 실패");
        }
        // Rejects a manifest whose version is older than the listed item, whose id differs, or
        // that has more than 10000 entries.
        if (m.type != "TeldaTia.Profile.v1" || m.id != item.id || m.version < item.version || m.files == null || m.files.Count > 10000)
            throw new InvalidDataException("프로필 정보 오류");
        return m;
    }

    /// <summary>
    /// Fetches only the 설정.json entry into memory, at most 4194304 bytes, checks its size and hash,
    /// and returns the parsed Targets, or null when the JSON is null.
    /// </summary>
    public List<SavedTarget> PeekTargets(NasItem item)
    {
        byte[] mb; NasManifest m = ReadManifest(item, out mb);
        NasFile f = m.files.FirstOrDefault(delegate(NasFile x) { return x != null && x.path == "설정.json"; });
        if (f == null || f.size < 1 || f.size > 4194304 || !Regex.IsMatch(f.hash ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("설정 파일 없음");
        byte[] body; HttpWebRequest req = Request("/api/profiles/blob?id=" + Uri.EscapeDataString(item.id) + "&hash=" + f.hash, "GET");
        using (WebResponse resp = req.GetResponse())
        using (Stream input = resp.GetResponseStream())
        using (MemoryStream ms = new MemoryStream())
        {
            byte[] b = new byte[65536]; int c;
            // Size is checked during the read, so an oversized stream stops before it is fully
            // buffered.
            while ((c = input.Read(b, 0, b.Length)) > 0) { Cancellation.ThrowIfCancellationRequested(); if (ms.Length + c > f.size) throw new InvalidDataException("다운로드 크기 초과"); ms.Write(b, 0, c); }
            body = ms.ToArray();
        }
        using (SHA256 h = SHA256.Create()) if (body.Length != f.size || BitConverter.ToString(h.ComputeHash(body)).Replace("-", "").ToLowerInvariant() != f.hash) throw new InvalidDataException("파일 해시 검증 실패");
        string text;
        // detectEncodingFromByteOrderMarks is true, so a BOM overrides the UTF-8 default.
        using (StreamReader r = new StreamReader(new MemoryStream(body), Encoding.UTF8, true)) text = r.ReadToEnd();
        PackageSettings package = Json.Deserialize<PackageSettings>(text);
        return package == null ? null : package.Targets;
    }

    /// <summary>
    /// Builds a verified copy of the profile and returns its folder. Downloading again with the
    /// same manifest bytes reuses that folder and skips files whose recorded hash still matches.
    /// </summary>
    public string Download(NasItem item, Action<string> progress, string localRoot = null)
    {
        byte[] mb;
        NasManifest m = ReadManifest(item, out mb);
        string baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia");
        string adminData = Path.Combine(baseFolder, "AdminData");
        string legacy = Path.Combine(baseFolder, "P", "files");
        string cacheRoot = DownloadCacheRoot ?? Path.Combine(adminData, "ProfileCache");
        bool adminVerifiedCache = false;
        // For a USB license with an explicit local root, the cache moves to TeldaTiaCache on the
        // drive the application runs from.
        if (localRoot != null && UsbLicense.Enabled)
            cacheRoot = Path.Combine(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory), "TeldaTiaCache");
        // With no explicit root, an existing AdminData folder becomes the local root. The
        // adminVerifiedCache flag then disables adminPackage and lets bundles look there too.
        if (localRoot == null && Directory.Exists(adminData))
        {
            localRoot = adminData;
            adminVerifiedCache = true;
        }
        string cache = Path.Combine(cacheRoot, "files");
        string hash;
        using (SHA256 h = SHA256.Create()) hash = BitConverter.ToString(h.ComputeHash(mb)).Replace("-", "").ToLowerInvariant();
        // The folder is "a" or "c" depending on whether a local root is used, followed by the
        // first 24 hex characters of the manifest hash and DriverFiles.Revision. A new revision
        // therefore gives a new folder.
        string path = Path.Combine(cacheRoot, localRoot == null ? "c" : "a", hash.Substring(0, 24) + "-" + DriverFiles.Revision);
        Directory.CreateDirectory(cache);
        Directory.CreateDirectory(path);
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every entry is validated before anything is written: hash format, size between 1 byte
        // and 1 GiB, no case-insensitive duplicate paths, and a relative slash path with no empty,
        // "." or ".." segment.
        foreach (NasFile f in m.files)
        {
            if (!Regex.IsMatch(f.hash ?? "", "^[a-f0-9]{64}$") || f.size < 1 || f.size > 1073741824 ||
                !seen.Add(f.path) || string.IsNullOrWhiteSpace(f.path) || f.path.Contains(":") || f.path.Contains("\\") ||
                Path.IsPathRooted(f.path) || f.path.Split('/').Any(delegate(string part) { return part == ".." || part == "." || part.Length == 0; }))
                throw new InvalidDataException("프로필 파일 경로 오류");
        }
        // Only an explicit root that has both Drivers and Tools counts as a package. Its Drivers
        // and Tools files are neither copied nor hashed, bundles are skipped, and local-root.txt
        // records the root instead.
        bool adminPackage = localRoot != null && !adminVerifiedCache &&
            Directory.Exists(Path.Combine(localRoot, "Drivers")) && Directory.Exists(Path.Combine(localRoot, "Tools"));
        VerifiedFiles verified = new VerifiedFiles(Path.Combine(cacheRoot, "verified-files.json"), Cancellation);
        try
        {
        // Bundles run first, and the file loop below skips the bundle entries themselves.
        if (!adminPackage) DownloadBundles(item, m, path, cache, verified, progress,
            adminVerifiedCache ? localRoot : null, legacy);
        int n = 0;
        foreach (NasFile f in m.files)
        {
            Cancellation.ThrowIfCancellationRequested();
            if (!Regex.IsMatch(f.hash ?? "", "^[a-f0-9]{64}$") || f.size < 1 || f.size > 1073741824 ||
                string.IsNullOrWhiteSpace(f.path) || f.path.Contains(":") || f.path.Contains("\\") || Path.IsPathRooted(f.path) ||
                f.path.Split('/').Any(delegate(string part) { return part == ".." || part == "." || part.Length == 0; }))
                throw new InvalidDataException("프로필 파일 경로 오류");
            // Resolving the full path and checking its prefix keeps every target inside the
            // profile folder.
            string target = Path.GetFullPath(Path.Combine(path, f.path));
            if (!target.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("폴더 범위 오류");
            n++;
            if (DriverBundles.IsBundle(f.path)) continue;
            if (adminPackage && (f.path.StartsWith("Drivers/", StringComparison.OrdinalIgnoreCase) || f.path.StartsWith("Tools/", StringComparison.OrdinalIgnoreCase)))
            {
                progress("로컬 드라이버 바로 사용 · 내용 검사/복사 생략");
                continue;
            }
            if (DriverFiles.Excluded(f.path, f.hash, f.size))
            {
                progress("검증된 불필요 파일 제외 " + n + " / " + m.files.Count + " · " + f.path);
                continue;
            }
            // Sources are tried in order: a verified copy already in place, then the local root
            // (Drivers and Tools only), then the cache by hash, then the legacy folder, and
            // finally the server.
            if (verified.Match(target, f))
            {
                progress("준비된 파일 재사용 " + n + " / " + m.files.Count);
                continue;
            }
            if (localRoot != null)
            {
                if (f.path.StartsWith("Drivers/", StringComparison.OrdinalIgnoreCase) ||
                    f.path.StartsWith("Tools/", StringComparison.OrdinalIgnoreCase))
                {
                    string exact = Path.Combine(localRoot, f.path);
                    progress("로컬 자료 준비 " + n + " / " + m.files.Count + " · " + f.path);
                    if (verified.Match(exact, f))
                    {
                        VerifiedFiles.Copy(exact, target, Cancellation);
                        verified.Record(target, f.hash);
                        continue;
                    }
                }
            }
            string readyFile = Path.Combine(cache, f.hash);
            progress("필요 자료 준비 " + n + " / " + m.files.Count + " · " + f.path);
            if (!verified.Match(readyFile, f))
            {
                string oldFile = Path.Combine(legacy, f.hash);
                // A legacy copy is moved into the cache. A failed delete is ignored because the
                // cache copy is already recorded.
                if (verified.Match(oldFile, f))
                {
                    VerifiedFiles.Copy(oldFile, readyFile, Cancellation);
                    verified.Record(readyFile, f.hash);
                    try { File.Delete(oldFile); } catch { }
                }
            }
            if (!verified.Match(readyFile, f))
            {
                // Each download goes to a temporary file, is checked for exact size and hash, and
                // only then enters the cache. The finally block removes the temporary file, so a
                // failure leaves no partial cache entry.
                string part = Path.Combine(cache, "t" + Guid.NewGuid().ToString("N").Substring(0, 12));
                try
                {
                    BlobDownloadRequests++;
                    var req = Request("/api/profiles/blob?id=" + Uri.EscapeDataString(item.id) + "&hash=" + f.hash, "GET");
                    using (WebResponse resp = req.GetResponse())
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = File.Create(part))
                    {
                        byte[] buffer = new byte[65536]; int count; long total = 0;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            Cancellation.ThrowIfCancellationRequested(); total += count;
                            if (total > f.size) throw new InvalidDataException("다운로드 크기 초과");
                            output.Write(buffer, 0, count);
                        }
                        if (total != f.size) throw new InvalidDataException("다운로드 중단");
                    }
                    if (VerifiedFiles.Hash(part, Cancellation) != f.hash) throw new InvalidDataException("파일 해시 검증 실패");
                    VerifiedFiles.Copy(part, readyFile, Cancellation);
                    verified.Record(readyFile, f.hash);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
            }
            VerifiedFiles.Copy(readyFile, target, Cancellation);
            verified.Record(target, f.hash);
        }
        Cancellation.ThrowIfCancellationRequested();
        // seen holds every manifest path from the first pass, and a profile without 설정.json at its
        // root is rejected.
        if (!seen.Contains("설정.json")) throw new InvalidDataException("설정 파일 없음");
        File.WriteAllText(Path.Combine(path, "NAS_프로필.json"), Json.Serialize(new NasItem { id = m.id, name = m.name, version = m.version }), Encoding.UTF8);
        string rootMarker = Path.Combine(path, "local-root.txt");
        // The marker is written only for a package and removed otherwise, so a reused folder never
        // points at a stale root.
        if (adminPackage) File.WriteAllText(rootMarker, Path.GetFullPath(localRoot));
        else if (File.Exists(rootMarker)) File.Delete(rootMarker);
        progress("자료 준비 완료 · 재사용 " + verified.Reused + " / 새 검증 " + verified.Hashed);
        return path;
        }
        catch (WebException) { Cancellation.ThrowIfCancellationRequested(); throw; }
        finally { try { verified.Save(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// For each bundle entry, skips the download when every member is excluded or already verified
    /// in the folder, cache, local root or legacy folder. Otherwise it makes sure the archive is in
    /// the cache by size and hash, then hands it to DriverBundles.Extract.
    /// </summary>
    private void DownloadBundles(NasItem item, NasManifest manifest, string folder, string cache,
        VerifiedFiles verified, Action<string> progress, string localRoot = null, string legacy = null)
    {
        foreach (NasFile bundle in manifest.files.Where(delegate(NasFile f) { return DriverBundles.IsBundle(f.path); }))
        {
            string name = DriverBundles.Folder(bundle.path);
            List<NasFile> members = DriverBundles.Members(manifest.files, bundle);
            // An empty bundle is rejected.
            if (members.Count == 0) throw new InvalidDataException("비어 있는 드라이버 묶음");
            if (members.All(delegate(NasFile f) {
                    return DriverFiles.Excluded(f.path, f.hash, f.size) ||
                        verified.Match(Path.Combine(folder, f.path), f) ||
                        verified.Match(Path.Combine(cache, f.hash), f) ||
                        (localRoot != null && verified.Match(Path.Combine(localRoot, f.path), f)) ||
                        (legacy != null && verified.Match(Path.Combine(legacy, f.hash), f));
                }))
            { progress("준비된 드라이버 묶음 재사용 · " + name); continue; }
            string archive = Path.Combine(cache, bundle.hash);
            if (!verified.Match(archive, bundle))
            {
                string part = Path.Combine(cache, "t" + Guid.NewGuid().ToString("N").Substring(0, 12));
                try
                {
                    progress("묶음 다운로드 0.0% · " + name);
                    BundleDownloadRequests++;
                    HttpWebRequest req = Request("/api/profiles/blob?id=" + Uri.EscapeDataString(item.id) + "&hash=" + bundle.hash, "GET");
                    using (WebResponse resp = req.GetResponse()) using (Stream input = resp.GetResponseStream()) using (FileStream output = File.Create(part))
                    {
                        // Uses a 1 MiB buffer and reports progress at most every 100 ms; 52428800
                        // of 104857600 bytes shows as "50.0%".
                        byte[] buffer = new byte[1024 * 1024]; int count; long total = 0;
                        System.Diagnostics.Stopwatch progressTimer = System.Diagnostics.Stopwatch.StartNew();
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            Cancellation.ThrowIfCancellationRequested(); total += count;
                            if (total > bundle.size) throw new InvalidDataException("압축 다운로드 크기 초과");
                            output.Write(buffer, 0, count);
                            if (progressTimer.ElapsedMilliseconds >= 100)
                            {
                                // The invariant culture keeps a dot as the decimal separator
                                // whatever the system locale.
                                progress("묶음 다운로드 " + (total * 100.0 / bundle.size).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "% · " + name);
                                progressTimer.Restart();
                            }
                        }
                        if (total != bundle.size) throw new InvalidDataException("압축 다운로드 중단");
                    }
                    if (VerifiedFiles.Hash(part, Cancellation) != bundle.hash) throw new InvalidDataException("압축 파일 검증 실패");
                    VerifiedFiles.Copy(part, archive, Cancellation); verified.Record(archive, bundle.hash);
                    progress("묶음 다운로드 100.0% · " + name);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
            }
            DriverBundles.Extract(archive, members, cache, verified, Cancellation, progress);
        }
    }
}
