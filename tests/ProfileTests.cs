/*
 * Tests the profile flow against the profile center. It covers company search, previewing a chosen
 * profile's printers, download and hand-over to a second process, start from a profile folder,
 * refusal of broken settings, and NasClient's signature, hash and cache checks. UI tests go
 * through Startup, which swaps the PackageSettings and Setup statics around one LoadStartup call
 * and restores them afterwards. They also use OnScreen, which runs the window on its own STA
 * thread and awaits the given steps once the window is shown. Private members are reached by
 * reflection through F, Set and Call. TestProfile copies the sample profile in the center data
 * folder under a new id and deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Issue 3: profile search, printer preview, download and restart, start from a profile folder;
/// against the profile center stand-in (stubs/center/profiles.py, sample profile 한빛약국).
/// </summary>
[Collection("center")]
public class ProfileTests : IDisposable
{
    static readonly List<string> Made = new List<string>();
    /// <summary>
    /// Removes every folder made by Temp. An IOException leaves that folder and goes on to the
    /// rest.
    /// </summary>
    public void Dispose() { foreach (string d in Made) try { Directory.Delete(d, true); } catch (IOException) { } Made.Clear(); }

    /// <summary>
    /// Static is included so F, Set and Call also reach static members when they are given a Type.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Four levels up from the test output folder, which is where the stubs folder is looked up
    /// unless CENTER_DATA is set.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    internal static readonly string Data = Environment.GetEnvironmentVariable("CENTER_DATA") ?? Path.Combine(Root, "stubs", "center", "data");
    static readonly string Sample = Path.Combine(Data, "profiles", "hanbit");

    /// <summary>
    /// When o is a Type, this reads a static field of that type. Otherwise it reads a field of o's
    /// runtime type.
    /// </summary>
    internal static object F(object o, string name) { return (o as Type ?? o.GetType()).GetField(name, All).GetValue(o is Type ? null : o); }
    static void Set(Type t, string name, object value) { t.GetField(name, All).SetValue(null, value); }
    static object Call(object o, string name, params object[] args)
    {
        // Unwraps TargetInvocationException and rethrows the inner exception with its own stack,
        // so Assert.Throws sees the real InvalidDataException. The bare throw after it is never
        // reached, because Throw always throws.
        try { return (o as Type ?? o.GetType()).GetMethod(name, All).Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException x) { ExceptionDispatchInfo.Capture(x.InnerException).Throw(); throw; }
    }
    /// <summary>
    /// Casts the result for private async methods, so tests can await them directly.
    /// </summary>
    static Task Await(Setup s, string name, params object[] args) { return (Task)Call(s, name, args); }
    static string Temp() { string d = Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); Made.Add(d); return d; }

    /// <summary>Runs LoadStartup(args) as Main does, with the --only value, then restores the statics.</summary>
    static void Startup(string[] args, string only, Action body)
    {
        // Both statics are saved here and restored in finally, even when LoadStartup or body
        // throws.
        string baseFolder = PackageSettings.BaseFolder; PackageSettings current = PackageSettings.Current;
        try
        {
            // Points BaseFolder at a new empty folder, so LoadStartup reads only what args
            // provide.
            PackageSettings.BaseFolder = Temp(); PackageSettings.Current = null;
            // onlyIps holds the --only value as Main would set it, and goRequested is false so the
            // window never starts a run.
            Set(typeof(Setup), "onlyIps", only); Set(typeof(Setup), "goRequested", false);
            // Exceptions reach the caller unwrapped through Call, which the broken-settings test
            // depends on.
            Call(typeof(Setup), "LoadStartup", new object[] { args });
            body();
        }
        finally { PackageSettings.BaseFolder = baseFolder; PackageSettings.Current = current; Set(typeof(Setup), "onlyIps", null); }
    }

    /// <summary>
    /// Awaits resume through the form's own BeginInvoke. Mono's WindowsFormsSynchronizationContext
    /// posts to one control made by the first thread that ever created a control in the process,
    /// which is gone once an earlier window thread of the test run has ended.
    /// </summary>
    sealed class FormContext : SynchronizationContext
    {
        readonly Control form;
        public FormContext(Control form) { this.form = form; }
        /// <summary>
        /// Posts to a disposed form are dropped, since BeginInvoke needs a live handle.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { if (!form.IsDisposed) form.BeginInvoke(d, state); }
        public override void Send(SendOrPostCallback d, object state) { form.Invoke(d, state); }
        public override SynchronizationContext CreateCopy() { return this; }
    }

    /// <summary>Shows the installer window on its own UI thread and runs the steps once it is shown; returns when it closes.</summary>
    internal static void OnScreen(Func<Setup, Task> steps)
    {
        // Written on the window thread and rethrown on the test thread after Join, so a failed
        // step fails the test.
        Exception error = null;
        Thread t = new Thread(() =>
        {
            Setup form = new Setup();
            // Set on the new thread before Application.Run, so awaits inside steps resume on this
            // thread through the form.
            SynchronizationContext.SetSynchronizationContext(new FormContext(form));
            // The handler is async void, so exceptions are caught and stored instead of escaping.
            // Closing the form ends Application.Run and with it the thread.
            form.Shown += async delegate
            {
                try { await steps(form); } catch (Exception x) { error = x; }
                if (!form.IsDisposed) form.Close();
            };
            Application.Run(form);
        });
        // Windows Forms and the clipboard need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Fails if the window has not closed within 90 seconds.
        Assert.True(t.Join(90000), "installer window did not close");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Sets the search text, then stops the search timer the text change may have started, so the
    /// search runs exactly once and is awaited here.
    /// </summary>
    static async Task Search(Setup s, string text)
    {
        ((TextBox)F(s, "companySearch")).Text = text;
        ((System.Windows.Forms.Timer)F(s, "companySearchTimer")).Stop();
        await Await(s, "FindCompanies");
    }
    static List<CompanySuggestion> Suggestions(Setup s) { return ((ListBox)F(s, "companySuggestions")).Items.Cast<CompanySuggestion>().ToList(); }
    /// <summary>
    /// Searches by the full name and picks the first suggestion with exactly that name.
    /// </summary>
    static async Task Choose(Setup s, string name)
    {
        await Search(s, name);
        await Await(s, "ChooseCompany", Suggestions(s).First(x => x.Name == name));
    }
    static string Status(Setup s) { return ((Label)F(s, "status")).Text; }

    /// <summary>A profile of the center stand-in made for one test (a copy of the sample with its own name), removed afterwards.</summary>
    sealed class TestProfile : IDisposable
    {
        /// <summary>
        /// "test-" plus 8 hex digits gives each test its own profile folder under the center's
        /// profiles.
        /// </summary>
        public readonly string Id = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8), Folder, Name;
        public TestProfile(string name = null)
        {
            Name = name ?? "시험약국 " + Id;
            Folder = Path.Combine(Data, "profiles", Id);
            foreach (string f in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
            {
                // Substring drops the sample path and its separator, keeping each file's path
                // relative to the copy.
                string target = Path.Combine(Folder, f.Substring(Sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
            // Gives the copy its own name at version 1, with Drivers/HP as its one bundle.
            File.WriteAllText(Path.Combine(Folder, "_profile.json"), new JavaScriptSerializer().Serialize(new { name = Name, version = 1, bundles = new[] { "Drivers/HP" } }));
            // Every occurrence of the sample's name in the settings is replaced by the new name.
            File.WriteAllText(Path.Combine(Folder, "설정.json"), File.ReadAllText(Path.Combine(Folder, "설정.json")).Replace("한빛약국", Name));
        }
        public NasItem Item { get { return new NasItem { id = Id, name = Name, version = 1 }; } }
        public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
    }

    /// <summary>
    /// Minimal local settings: one company named 한빛상사 with no models, so it can appear only as a
    /// local suggestion.
    /// </summary>
    static string LocalSettings()
    {
        return new JavaScriptSerializer().Serialize(new
        {
            SchemaVersion = 1, DefaultCompany = "a", CredentialFile = "", Models = new object[0],
            Companies = new[] { new { Id = "a", Name = "한빛상사", Defaults = new { StartNumber = 1 }, Profiles = new Dictionary<string, object>() } }
        });
    }

    [Fact]
    public void TypingACompanySuggestsLocalAndCenterProfiles()
    {
        string folder = Temp();
        File.WriteAllText(Path.Combine(folder, "설정.json"), LocalSettings());
        // Named with AutoProfilePrefix, to show that such center profiles are left out of the
        // suggestions.
        using (new TestProfile(Setup.AutoProfilePrefix + "한빛"))
            Startup(new[] { "--profile-folder", folder }, null, () => OnScreen(async s =>
            {
                await Search(s, "한빛");
                List<string> names = Suggestions(s).Select(x => x.Name).ToList();
                Assert.Contains("한빛상사", names);
                // The center profile carries a Remote entry, while the local company is matched by
                // name only.
                Assert.NotNull(Suggestions(s).Single(x => x.Name == "한빛약국").Remote);
                Assert.DoesNotContain(names, n => n.StartsWith(Setup.AutoProfilePrefix));

                await Search(s, "없는업체zz");
                Assert.Empty(Suggestions(s));
                Assert.StartsWith("검색 결과 없음 · \"없는업체zz\"", Status(s));

                // Center down: requests go through a proxy address nothing listens on.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                // A process-wide setting, restored in finally so other requests are not sent to
                // the dead port.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
                try { await Search(s, "한빛"); }
                finally { WebRequest.DefaultWebProxy = proxy; }
                Assert.StartsWith("검색 연결 실패 · ", Status(s));
                // With the center unreachable, the local match is still suggested.
                Assert.Equal(new[] { "한빛상사" }, Suggestions(s).Select(x => x.Name));
            }));
    }

    [Fact]
    public void ChoosingACenterProfilePreviewsItsPrinters()
    {
        Startup(new string[0], null, () => OnScreen(async s =>
        {
            await Choose(s, "한빛약국");
            CheckedListBox pick = (CheckedListBox)F(s, "pickList");
            // Both targets of the profile are ticked when it is chosen.
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.5" }, pick.CheckedItems.Cast<object>().Select(r => (string)F(r, "IP")));
            Assert.True(((Button)F(s, "install")).Enabled);
            Assert.Equal("전체 선택 (2/2)", ((CheckBox)F(s, "pickAll")).Text);
            pick.SetItemChecked(1, false);
            // The delay lets the form's handler for the tick change run before the caption is
            // read.
            await Task.Delay(300);
            Assert.Equal("전체 선택 (1/2)", ((CheckBox)F(s, "pickAll")).Text);
        }));
    }

    [Fact]
    public void InstallDownloadsTheProfileAndStartsItWithTheTickedPrinters()
    {
        // Only a marker file written after this moment, minus one second of slack, identifies the
        // second process.
        DateTime started = DateTime.Now;
        Startup(new string[0], null, () => OnScreen(async s =>
        {
            await Choose(s, "한빛약국");
            ((CheckedListBox)F(s, "pickList")).SetItemChecked(1, false);
            ((Button)F(s, "install")).PerformClick();
            // Waits up to 30 seconds for the window to close itself after handing over.
            for (int i = 0; i < 300 && !s.IsDisposed; i++) await Task.Delay(100);
        }));
        // The second window: this program again, with the downloaded folder, the ticked printer and --go.
        string[] args = null; int pid = 0;
        // Scans /proc every 100 ms, up to 50 times, for a process whose command line is this
        // program started with a profile folder.
        for (int i = 0; i < 50 && args == null; i++, Thread.Sleep(100))
            foreach (string proc in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
            {
                string[] a;
                // A process may exit or deny access while being read, and is then skipped.
                try { a = File.ReadAllText(Path.Combine(proc, "cmdline")).Split('\0'); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
                int at = Array.IndexOf(a, "--profile-folder");
                // The folder must hold a marker written during this test, and the ticked IP must
                // be on the command line. Taking arguments from --profile-folder on, and dropping
                // empty pieces, removes the trailing NUL split.
                if (at > 0 && a[at - 1].EndsWith("LanneDor.exe") && a.Contains("127.0.0.2") && File.Exists(Path.Combine(a[at + 1], "NAS_프로필.json")) &&
                    File.GetLastWriteTime(Path.Combine(a[at + 1], "NAS_프로필.json")) >= started.AddSeconds(-1)) { args = a.Skip(at).Where(x => x.Length > 0).ToArray(); pid = int.Parse(Path.GetFileName(proc)); }
            }
        Assert.NotNull(args);
        // Stops the second process so that it does not go on into a run. The ArgumentException
        // case means it has already exited.
        try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        Assert.Equal(new[] { "--only", "127.0.0.2", "--go" }, args.Skip(2));
        string folder = args[1];
        Assert.Contains("\"id\":\"hanbit\"", File.ReadAllText(Path.Combine(folder, "NAS_프로필.json")));
        Assert.True(File.Exists(Path.Combine(folder, "Drivers", "HP", "x64", "hpcm480u.gpd")));
        // The download holds the marker with the profile's id, the driver file and the tools.
        Assert.True(File.Exists(Path.Combine(folder, "Tools", "TnboxMpsInstaller_ko.msi")));
    }

    [Fact]
    public void PressingInstallAgainDuringTheDownloadCancelsIt()
    {
        Startup(new string[0], null, () => OnScreen(async s =>
        {
            await Choose(s, "한빛약국");
            Button install = (Button)F(s, "install");
            install.PerformClick();
            // The second click during the download cancels it. The loop waits until
            // selectionCancel is cleared.
            install.PerformClick();
            for (int i = 0; i < 300 && F(s, "selectionCancel") != null; i++) await Task.Delay(100);
            Assert.StartsWith("자료 준비 취소", Status(s));
            // A cancelled download leaves the window open.
            Assert.False(s.IsDisposed);
        }));
    }

    [Fact]
    public void ProfileFolderStartTicksOnlyTheGivenPrintersUnderTheCenterName()
    {
        string folder = Temp();
        File.Copy(Path.Combine(Sample, "설정.json"), Path.Combine(folder, "설정.json"));
        // The marker's name differs from the settings, so the title shows the center name taken
        // from this file.
        File.WriteAllText(Path.Combine(folder, "NAS_프로필.json"), "{\"id\":\"x\",\"name\":\"새이름약국\",\"version\":3}");
        Startup(new[] { "--profile-folder", folder }, "127.0.0.5", () => OnScreen(s =>
        {
            CheckedListBox pick = (CheckedListBox)F(s, "pickList");
            // Both targets are listed, but only the one given through --only is ticked.
            Assert.Equal(2, pick.Items.Count);
            Assert.Equal(new[] { "127.0.0.5" }, pick.CheckedItems.Cast<object>().Select(r => (string)F(r, "IP")));
            Assert.Equal("선택한 업체: 새이름약국", ((Label)F(s, "pickTitle")).Text);
            Assert.True(((Button)F(s, "install")).Enabled);
            return Task.FromResult(0);
        }));
    }

    [Fact]
    public void GoGoesStraightOnToTheInstallRun()
    {
        string folder = Temp(), data = Temp();
        File.Copy(Path.Combine(Sample, "설정.json"), Path.Combine(folder, "설정.json"));
        // A separate process that skips the update check. XDG_DATA_HOME keeps its data in a temp
        // folder, and MONO_IOMAP makes its file paths case-insensitive.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Setup).Assembly.Location + "\" --no-update --profile-folder \"" + folder + "\" --only 127.0.0.2 --go") { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(psi))
        {
            // CustomerBeforeRun (the install run's first step) marks the profile as auto-installed.
            for (int i = 0; i < 600 && !File.ReadAllText(Path.Combine(folder, "설정.json")).Contains("\"AutoInstall\":true"); i++) Thread.Sleep(100);
            try { p.Kill(); } catch (InvalidOperationException) { }
        }
        Assert.Contains("\"AutoInstall\":true", File.ReadAllText(Path.Combine(folder, "설정.json")));
    }

    [Fact]
    public void BrokenSettingsAreRefusedWithTheReason()
    {
        string good = File.ReadAllText(Path.Combine(Sample, "설정.json"));
        // Each key is the sample settings with one change, and the value is the message it must be
        // refused with. For example, a queue tag containing a space fails the model check, and an
        // alias differing only in case and spacing counts as a duplicate.
        var cases = new Dictionary<string, string>
        {
            { good.Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 2"), "설정.json 구조를 확인하세요." },
            { good.Replace("\"QueueTag\": \"HPM480\"", "\"QueueTag\": \"HP M480\""), "모델 설정을 확인하세요." },
            { good.Replace("Drivers/HP/hpcm480u.inf", "../../hpcm480u.inf"), "배포 폴더 밖의 자료 경로입니다." },
            { good.Replace("\"Aliases\": [\"HP Color LaserJet MFP M480f\"]", "\"Aliases\": [\"HP Color LaserJet MFP M480f\", \"hp  color laserjet mfp m480F\"]"), "중복 또는 빈 모델 별칭: hp  color laserjet mfp m480F" },
            { good.Replace("\"hpm480\": {", "\"hp9999\": {"), "알 수 없는 프로필 모델: hp9999" },
            { good.Replace("\"DefaultCompany\": \"hanbit\"", "\"DefaultCompany\": \"other\""), "DefaultCompany를 확인하세요." },
            { good.Replace("\"StartNumber\": 1", "\"StartNumber\": 99"), "저장된 장치 수/번호를 확인하세요." },
            { good.Replace("127.0.0.5", "127.0.0.2"), "저장된 IP/모델을 확인하세요." },
            { good.Replace("\"IP\": \"127.0.0.5\", \"Model\": \"HP Color LaserJet MFP M480f\"", "\"IP\": \"127.0.0.5\", \"Model\": \"HP LaserJet 1020\""), "저장된 IP/모델을 확인하세요." },
        };
        foreach (var c in cases)
        {
            string folder = Temp();
            File.WriteAllText(Path.Combine(folder, "설정.json"), c.Key);
            // LoadStartup's exception passes through Call and Startup unwrapped, so its message
            // can be compared.
            InvalidDataException x = Assert.Throws<InvalidDataException>(() => Startup(new[] { "--profile-folder", folder }, null, () => { }));
            Assert.Equal(c.Value, x.Message);
        }
    }

    [Fact]
    public void TamperedManifestOrBlobIsRefused()
    {
        using (TestProfile profile = new TestProfile())
        {
            NasClient client = new NasClient();
            // A stored envelope whose payload was changed after signing.
            NasEnvelope env = client.Call<NasEnvelope>("/api/profiles/get?id=" + profile.Id);
            // The base64 payload is decoded and its version changed from 1 to 9 after signing,
            // then it is stored as the profile's envelope so the center serves it.
            env.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(env.Payload)).Replace("\"version\": 1,", "\"version\": 9,")));
            string stored = Path.Combine(profile.Folder, "_envelope.json");
            File.WriteAllText(stored, client.Json.Serialize(env));
            Assert.Equal("프로필 서명 검증 실패", Assert.Throws<InvalidDataException>(() => client.PeekTargets(profile.Item)).Message);
            File.Delete(stored);

            // The center's blob store holds other bytes under the hash of the profile's 설정.json.
            string hash = NasClient.Hash(Path.Combine(profile.Folder, "설정.json"));
            string blob = Path.Combine(Data, "blobs", hash);
            Directory.CreateDirectory(Path.GetDirectoryName(blob));
            File.WriteAllText(blob, File.ReadAllText(Path.Combine(profile.Folder, "설정.json")).Replace("127.0.0.5", "127.0.0.9"));
            try
            {
                Assert.Equal("파일 해시 검증 실패", Assert.Throws<InvalidDataException>(() => client.PeekTargets(profile.Item)).Message);
                client.DownloadCacheRoot = Temp();
                // Download refuses too, and nothing is cached under that hash.
                Assert.Equal("파일 해시 검증 실패", Assert.Throws<InvalidDataException>(() => client.Download(profile.Item, m => { })).Message);
                Assert.False(File.Exists(Path.Combine(client.DownloadCacheRoot, "files", hash)));
            }
            finally { File.Delete(blob); }
        }
    }

    [Fact]
    public void BundleMembersComeFromTheBundleAndASecondDownloadReusesVerifiedFiles()
    {
        using (TestProfile profile = new TestProfile())
        {
            string cache = Temp();
            // The first download goes into an empty cache, so every file must be fetched.
            NasClient first = new NasClient { DownloadCacheRoot = cache };
            string folder = first.Download(profile.Item, m => { });
            // One bundle request for Drivers/HP; only 설정.json and the two Tools files come one by one.
            Assert.Equal(1, first.BundleDownloadRequests);
            Assert.Equal(3, first.BlobDownloadRequests);
            Assert.Equal(File.ReadAllText(Path.Combine(profile.Folder, "Drivers", "HP", "hpcm480u.inf")), File.ReadAllText(Path.Combine(folder, "Drivers", "HP", "hpcm480u.inf")));
            Assert.True(File.Exists(Path.Combine(folder, "Drivers", "HP", "x64", "hpcm480u.gpd")));
            // Driver files no install needs stay out (other architecture, full cabinet).
            Assert.False(File.Exists(Path.Combine(folder, "Drivers", "HP", "x86", "hpcm480u32.dll")));
            Assert.False(File.Exists(Path.Combine(folder, "Drivers", "HP", "Full_x64.cab")));

            List<string> said = new List<string>();
            NasClient second = new NasClient { DownloadCacheRoot = cache };
            // With the same cache, the second client returns the same folder without a single
            // request. Its last message reports at least one reused file and none newly verified.
            Assert.Equal(folder, second.Download(profile.Item, said.Add));
            Assert.Equal(0, second.BundleDownloadRequests + second.BlobDownloadRequests);
            Assert.Matches("^자료 준비 완료 · 재사용 [1-9][0-9]* / 새 검증 0$", said.Last());

            // A file changed on disk is no longer trusted from the record: it is fetched again.
            File.AppendAllText(Path.Combine(folder, "Tools", "TnboxMpsInstaller_ko.msi"), "x");
            NasClient third = new NasClient { DownloadCacheRoot = cache };
            third.Download(profile.Item, m => { });
            Assert.Equal(File.ReadAllText(Path.Combine(profile.Folder, "Tools", "TnboxMpsInstaller_ko.msi")), File.ReadAllText(Path.Combine(folder, "Tools", "TnboxMpsInstaller_ko.msi")));
        }
    }
}
