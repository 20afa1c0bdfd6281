/*
 * Describes the settings JSON and loads it: driver packages with model-name aliases, company
 * profiles with default options and per-model print files, and an optional saved device list. Load
 * reads the optional shared-folder pointer, deserializes the file, checks every cross-reference
 * and path, and only then publishes the result in Current. Find matches a reported model name to a
 * package through Normalize. Resolve turns relative data paths into full paths kept inside the
 * deployment or shared folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public sealed class SavedTarget
{
    public string IP { get; set; }
    public string Model { get; set; }
    public string[] PrintModes { get; set; }
    public bool? Scan { get; set; }
    public bool? Default { get; set; }
    public bool? TestPage { get; set; }
}

public sealed class OptionDefaults
{
    public string[] PrintModes { get; set; }
    public string PaperTray { get; set; }
    public bool SP { get; set; }
    public bool HQ { get; set; }
    public bool Scan { get; set; }
    public string ScanMode { get; set; }
    public string SPColor { get; set; }
    public string HQColor { get; set; }
    public bool Tintec { get; set; }
    public bool DefaultPrinter { get; set; }
    public bool? TestPage { get; set; }
    public string IP { get; set; }
    public int StartNumber { get; set; }
    public string Location { get; set; }
    public bool? AutoInstall { get; set; }
}

public sealed class ModelPackage
{
    public string Id { get; set; }
    public string[] Aliases { get; set; }
    public string DriverName { get; set; }
    public string Inf { get; set; }
    public string QueueTag { get; set; }
    public string Note { get; set; }
    public bool? NoScan { get; set; }
    static readonly string[] NoScanDefaults = { "hp9110" };
    /// <summary>
    /// An explicit NoScan value wins; otherwise only ids listed in NoScanDefaults, compared in
    /// lowercase, count as no-scan.
    /// </summary>
    public bool IsNoScan() { return NoScan ?? Array.IndexOf(NoScanDefaults, (Id ?? "").ToLowerInvariant()) >= 0; }
}

public sealed class PrintProfile
{
    public string SP { get; set; }
    public string HQ { get; set; }
    public string ScanTemplate { get; set; }
}

public sealed class CompanyProfile
{
    public string Id { get; set; }
    public string Name { get; set; }
    public OptionDefaults Defaults { get; set; }
    public Dictionary<string, PrintProfile> Profiles { get; set; }
    public override string ToString() { return Name; }
}

public sealed class PackageSettings
{
    public static PackageSettings Current;
    /// <summary>
    /// Relative data paths resolve here, except Drivers or Tools paths when SharedFolder is set.
    /// </summary>
    public static string BaseFolder = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Set by Load from local-root.txt, and null when that file is absent.
    /// </summary>
    public static string SharedFolder;
    public List<SavedTarget> Targets { get; set; }
    public int SchemaVersion { get; set; }
    public string DefaultCompany { get; set; }
    public string CredentialFile { get; set; }
    public List<ModelPackage> Models { get; set; }
    public List<CompanyProfile> Companies { get; set; }
    public bool? AutoInstall { get; set; }

    /// <summary>
    /// Returns a relative tool folder only for the four listed model ids, and null for every other
    /// id.
    /// </summary>
    public static string HpScanFolder(string modelId)
    {
        if (modelId == "hp9010" || modelId == "hp9020") return "Tools/NativeScan/HpTwain";
        if (modelId == "hp9120" || modelId == "hp9730") return "Tools/NativeScan/HpCommon";
        return null;
    }

    /// <summary>
    /// Trims the value, collapses whitespace runs to one space and upper-cases it. For names that
    /// start with the prefix in the pattern, a trailing dotted version such as " 1.02" or " 3.1.4"
    /// is dropped, so names with and without a version compare equal.
    /// </summary>
    public static string Normalize(string value)
    {
        var text = Regex.Replace((value ?? "").Trim(), @"\s+", " ").ToUpperInvariant();
        return Regex.Replace(text, @"^(CANON .+?) \d+\.\d+(?:\.\d+)*$", "$1");
    }
    /// <summary>
    /// Returns the first package with an alias equal to the model after Normalize, or null; Load
    /// rejects duplicate normalized aliases, so at most one package can match.
    /// </summary>
    public ModelPackage Find(string model)
    {
        var key = Normalize(model);
        return Models.FirstOrDefault(m => m.Aliases.Any(a => Normalize(a) == key));
    }
    /// <summary>
    /// A blank path gives null and a rooted path throws. The root ends with a separator, so a
    /// sibling folder such as Base2 never passes the prefix check against Base, and a path like
    /// ..\.. that escapes the root throws.
    /// </summary>
    public static string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Path.IsPathRooted(path)) throw new InvalidDataException("자료 경로는 배포 폴더 기준 상대 경로로 입력하세요: " + path);
        var n = path.Replace('\\', '/');
        var folder = !String.IsNullOrEmpty(SharedFolder) &&
            (n.Equals("Drivers", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Drivers/", StringComparison.OrdinalIgnoreCase) ||
             n.Equals("Tools", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Tools/", StringComparison.OrdinalIgnoreCase))
            ? SharedFolder : BaseFolder;
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, path));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("배포 폴더 밖의 자료 경로입니다.");
        return full;
    }

    public static PackageSettings Load()
    {
        var localRoot = Path.Combine(BaseFolder, "local-root.txt");
        // SharedFolder is set before validation because the Resolve calls below depend on it.
        SharedFolder = File.Exists(localRoot) ? Path.GetFullPath(File.ReadAllText(localRoot).Trim()) : null;
        var loaded = new JavaScriptSerializer().Deserialize<PackageSettings>(File.ReadAllText(Path.Combine(BaseFolder, "설정.json")));
        if (loaded == null || loaded.SchemaVersion != 1 || loaded.Models == null || loaded.Companies == null || loaded.Companies.Count == 0)
            throw new InvalidDataException("설정.json 구조를 확인하세요.");
        var aliases = new HashSet<string>();
        var ids = new HashSet<string>();
        foreach (var model in loaded.Models)
        {
            // Model ids must be unique, and QueueTag may hold only letters, digits, underscore and
            // hyphen.
            if (string.IsNullOrWhiteSpace(model.Id) || !ids.Add(model.Id) || model.Aliases == null || model.Aliases.Length == 0 ||
                string.IsNullOrWhiteSpace(model.DriverName) || !Regex.IsMatch(model.QueueTag ?? "", "^[A-Za-z0-9_-]+$"))
                throw new InvalidDataException("모델 설정을 확인하세요.");
            if (string.IsNullOrWhiteSpace(model.Inf)) throw new InvalidDataException("모델 INF 경로가 없습니다: " + model.Id);
            // Called only for its check: a rooted or escaping INF path makes Load throw.
            Resolve(model.Inf);
            foreach (var alias in model.Aliases)
            {
                // Aliases must be unique across all models after Normalize, which keeps Find
                // unambiguous.
                if (string.IsNullOrWhiteSpace(alias) || !aliases.Add(Normalize(alias))) throw new InvalidDataException("중복 또는 빈 모델 별칭: " + alias);
            }
        }
        var companyIds = new HashSet<string>();
        foreach (var company in loaded.Companies)
        {
            if (string.IsNullOrWhiteSpace(company.Id) || !companyIds.Add(company.Id) || string.IsNullOrWhiteSpace(company.Name) ||
                company.Defaults == null || company.Profiles == null || company.Defaults.StartNumber < 1 || company.Defaults.StartNumber > 99)
                throw new InvalidDataException("업체 프로필/시작 번호를 확인하세요.");
            foreach (var entry in company.Profiles)
            {
                // Profile keys must be model ids; each profile path is checked, and blank ones
                // pass as null.
                if (!ids.Contains(entry.Key)) throw new InvalidDataException("알 수 없는 프로필 모델: " + entry.Key);
                Resolve(entry.Value.SP); Resolve(entry.Value.HQ); Resolve(entry.Value.ScanTemplate);
            }
        }
        if (!loaded.Companies.Any(c => c.Id == loaded.DefaultCompany)) throw new InvalidDataException("DefaultCompany를 확인하세요.");
        if (loaded.Targets != null)
        {
            // Saved devices are numbered in sequence from the default company's StartNumber up to
            // 99, e.g. StartNumber 95 allows at most 5 targets; a list that is present but empty
            // is rejected.
            if (loaded.Targets.Count == 0 || loaded.Targets.Count + loaded.Companies.First(c => c.Id == loaded.DefaultCompany).Defaults.StartNumber - 1 > 99)
                throw new InvalidDataException("저장된 장치 수/번호를 확인하세요.");
            var savedIps = new HashSet<string>();
            foreach (var target in loaded.Targets)
            {
                IPAddress ip;
                if (target == null || !IPAddress.TryParse(target.IP, out ip) || ip.AddressFamily != AddressFamily.InterNetwork ||
                    ip.ToString() != target.IP || !savedIps.Add(target.IP) || loaded.Find(target.Model) == null)
                    throw new InvalidDataException("저장된 IP/모델을 확인하세요.");
            }
        }
        // Current changes only after every check passes, so a failed Load leaves the earlier
        // settings in place.
        Current = loaded;
        return loaded;
    }

    /// <summary>
    /// Writes Current back to 설정.json in BaseFolder.
    /// </summary>
    public static void Save()
    {
        File.WriteAllText(Path.Combine(BaseFolder, "설정.json"), new JavaScriptSerializer().Serialize(Current));
    }
}
