/*
 * Runs the installer window through whole install runs and checks the result on screen, in the
 * run's work folder and on disk. Each test builds a throwaway profile folder with Profile and
 * Target, then starts the window with Run. Run loads the startup arguments and sets the go flag by
 * reflection, then pumps messages until the run ends. Meanwhile a Dialogs instance closes the
 * modal message boxes and records their text. Private members are reached through Field and Call.
 * Dispose puts back the shared state a run changes: the made folders, the receiver file, the
 * package settings statics, the synchronization context and the go flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The installer's run (Setup.Install from --profile-folder … --go) against the script stand-ins
// (stubs/scripts, run through the powershell.exe stand-in), the stand-in printers 127.0.0.2/.5 and
// the profile center's monitoring-account route (stubs/center/install.py, profile "hanbit").
public class InstallRunTests : IDisposable
{
    /// <summary>
    /// Parses the json the run writes. Numbers come back as int and arrays as ArrayList or
    /// object[], which is why the assertions compare against int and cast the arrays.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Each name is used both as the settings model alias and as a target's Model, so a target
    /// finds its model only by these exact strings.
    /// </summary>
    const string Hp = "HP Color LaserJet MFP M480f", Canon = "Canon iR-ADV C3530";
    /// <summary>
    /// The tests delete or overwrite this file, so its prior bytes are kept in receiverBefore.
    /// </summary>
    static readonly string Receiver = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeldaTia", "Manager", "scan-receiver.json");
    /// <summary>
    /// Taken when the test instance is built, before the test body runs. A null snapshot means the
    /// file did not exist, and Dispose then deletes it instead of writing it back.
    /// </summary>
    readonly byte[] receiverBefore = File.Exists(Receiver) ? File.ReadAllBytes(Receiver) : null;
    readonly string baseBefore = PackageSettings.BaseFolder;

    /// <summary>
    /// Static, so folders made by any instance, or by other classes through Profile, are removed by
    /// one Clean call.
    /// </summary>
    static readonly List<string> Made = new List<string>();
    /// <summary>
    /// Each recorded folder is deleted recursively. An IOException skips that folder without
    /// stopping the loop, and the list is cleared either way, so each folder is tried only once.
    /// </summary>
    internal static void Clean() { foreach (string d in Made) try { Directory.Delete(d, true); } catch (IOException) { } Made.Clear(); }

    public void Dispose()
    {
        Clean();
        if (receiverBefore != null) File.WriteAllBytes(Receiver, receiverBefore); else File.Delete(Receiver);
        PackageSettings.BaseFolder = baseBefore; PackageSettings.Current = null;
        // Run installs a FormContext bound to a form that is disposed by now. Clearing it keeps
        // later awaits on this thread from posting to that form.
        SynchronizationContext.SetSynchronizationContext(null);
        // Run sets goRequested to true. Without this reset, the next window made in the process
        // would start straight into a run.
        typeof(Setup).GetField("goRequested", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    /// <summary>
    /// Reads a non-public instance field declared on the object's runtime type. GetField returns
    /// null for a wrong name, so a typo fails as a NullReferenceException.
    /// </summary>
    internal static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
    /// <summary>
    /// Takes the first non-public instance method whose name and parameter count match, so
    /// overloads with the same count are not told apart. Exceptions from the method arrive wrapped
    /// in TargetInvocationException.
    /// </summary>
    internal static object Call(object o, string name, params object[] args) { return o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args); }

    /// <summary>A profile folder as NasClient.Download leaves it: 설정.json, the HP driver INF, NAS_프로필.json.</summary>
    internal static string Profile(string targets, string defaults = "", bool tools = false, string id = "hanbit")
    {
        // The "N" format gives 32 hex digits with no dashes, so each test gets its own folder
        // under temp.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid().ToString("N"))).FullName;
        Made.Add(dir);
        Directory.CreateDirectory(Path.Combine(dir, "Drivers", "HP"));
        // Only the first model's INF is written. The second model's settings entry points to
        // Drivers/Canon/cnlb0m.inf, which never exists, and the failing-batch test relies on that.
        File.WriteAllText(Path.Combine(dir, "Drivers", "HP", "hpcm480u.inf"), "[HP.NTamd64]\r\n\"HP Color LaserJet MFP M480f PCL-6 (V4)\"=HPM480,USBPRINT\\HPColor_LaserJet_MF1A2B\r\n");
        // The monitoring tests need both tool files present. Their contents are placeholders.
        if (tools)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Tools"));
            File.WriteAllText(Path.Combine(dir, "Tools", "TnboxMpsInstaller_ko.msi"), "msi");
            File.WriteAllText(Path.Combine(dir, "Tools", "TeldaTia.TnboxSetup.exe"), "exe");
        }
        // Built by concatenation. targets goes in raw inside the Targets array, and defaults is
        // appended raw after TestPage inside Defaults, so defaults must be empty or start with a
        // comma, as in the monitoring tests.
        File.WriteAllText(Path.Combine(dir, "설정.json"), @"{ ""SchemaVersion"": 1, ""DefaultCompany"": ""hanbit"", ""CredentialFile"": """",
  ""Models"": [
    { ""Id"": ""hpm480"", ""Aliases"": [""" + Hp + @"""], ""DriverName"": ""HP Color LaserJet MFP M480f PCL-6 (V4)"", ""Inf"": ""Drivers/HP/hpcm480u.inf"", ""QueueTag"": ""HPM480"" },
    { ""Id"": ""c3530"", ""Aliases"": [""" + Canon + @"""], ""DriverName"": ""Canon Generic Plus UFR II"", ""Inf"": ""Drivers/Canon/cnlb0m.inf"", ""QueueTag"": ""C3530"" } ],
  ""Companies"": [ { ""Id"": ""hanbit"", ""Name"": ""한빛약국"", ""Profiles"": {},
    ""Defaults"": { ""StartNumber"": 1, ""SP"": true, ""Scan"": true, ""ScanMode"": ""native"", ""DefaultPrinter"": true, ""TestPage"": false " + defaults + @" } } ],
  ""Targets"": [ " + targets + @" ] }");
        // Carries the profile id that the center is asked about. The default "hanbit" has an
        // account, and the no-account test passes an unknown id.
        File.WriteAllText(Path.Combine(dir, "NAS_프로필.json"), "{\"id\":\"" + id + "\",\"name\":\"한빛약국\",\"version\":1}");
        return dir;
    }

    internal static string Target(string ip, string model, string modes = "\"SP\"", bool scan = false)
    {
        return "{ \"IP\": \"" + ip + "\", \"Model\": \"" + model + "\", \"PrintModes\": [" + modes + "], \"Scan\": " + (scan ? "true" : "false") + ", \"Default\": false, \"TestPage\": false }";
    }

    /// <summary>
    /// Closes every message box the program shows (they are modal) and keeps "caption: text".
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// Each entry is "caption: text". Entries are added under the lock on the thread that owns
        /// the box.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// stop is volatile so the watcher loop sees the write Dispose makes on another thread.
        /// </summary>
        readonly Thread thread; volatile bool stop;
        public Dialogs()
        {
            thread = new Thread(delegate()
            {
                while (!stop)
                {
                    Thread.Sleep(150);
                    // OpenForms is read from this non-UI thread and may change during the copy. An
                    // InvalidOperationException skips the round, and the next poll tries again.
                    Form[] open; try { open = Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { continue; }
                    // Boxes are matched by runtime type name, not by type. The handle must exist,
                    // or BeginInvoke cannot marshal to the box.
                    foreach (Form f in open.Where(x => x.GetType().Name == "MessageBoxForm" && x.IsHandleCreated))
                        try { f.BeginInvoke((Action)delegate { if (f.IsDisposed || !f.Visible) return; lock (Seen) Seen.Add(f.Text + ": " + Field(f, "msgbox_text")); f.Close(); }); } catch (InvalidOperationException) { }
                }
            }) { IsBackground = true };
            thread.Start();
        }
        /// <summary>
        /// Join waits for the loop to notice stop, at most one 150 ms sleep plus one pass.
        /// </summary>
        public void Dispose() { stop = true; thread.Join(); }
    }

    /// <summary>
    /// Awaits in the forms resume through the form's own BeginInvoke on the test's thread: Mono's
    /// WindowsFormsSynchronizationContext posts to the first thread that ever made a control in
    /// the test run, which may no longer pump messages.
    /// </summary>
    internal sealed class FormContext : SynchronizationContext
    {
        readonly Control form;
        FormContext(Control form) { this.form = form; }
        /// <summary>
        /// A disposed form has no handle to BeginInvoke on, so continuations posted after it closes
        /// are dropped instead of throwing.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { if (!form.IsDisposed) form.BeginInvoke(d, state); }
        public override void Send(SendOrPostCallback d, object state) { form.Invoke(d, state); }
        /// <summary>
        /// Returning the same instance keeps every copy bound to the same form.
        /// </summary>
        public override SynchronizationContext CreateCopy() { return this; }
        /// <summary>
        /// Sets the context on the calling thread and returns the form, so construction, binding
        /// and assignment fit in one expression.
        /// </summary>
        public static T On<T>(T form) where T : Control { SetSynchronizationContext(new FormContext(form)); return form; }
    }

    /// <summary>
    /// Checks done before each wait. DoEvents pumps this thread's messages so the form, its
    /// BeginInvoke continuations and the dialog closes can progress. The assertion fails only after
    /// a check is still false past the limit.
    /// </summary>
    internal static void Until(Func<bool> done, int seconds = 120)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
            Application.DoEvents();
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// Starts the installer window as Main does for "--profile-folder dir --go" and waits until the
    /// run has ended; before runs on the shown form first (the --go handler is attached already).
    /// </summary>
    static Setup Run(string dir, Dialogs dialogs, Action<Setup> before = null)
    {
        // Calls LoadStartup as Main would, but only with the folder argument. The go part is set
        // directly on the static flag on the next line.
        typeof(Setup).GetMethod("LoadStartup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--profile-folder", dir } });
        typeof(Setup).GetField("goRequested", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        // The context is bound before Show, so awaits started when the form is shown resume
        // through this form on the test thread.
        Setup form = FormContext.On(new Setup());
        // Runs before Show, so a change such as the start number is in place when the --go handler
        // starts the run.
        if (before != null) before(form);
        form.Show();
        Label status = (Label)Field(form, "status");
        // A refusal before any work never sets a finished or stopped status, so the recorded stop
        // dialog also ends the wait. busy must be false so that no step is still running.
        Until(() => !(bool)Field(form, "busy") && (status.Text.StartsWith("완료") || status.Text.StartsWith("중단") || status.Text.Contains("작업 중단") || dialogs.Seen.Any(s => s.StartsWith("설치 중단"))));
        // One more pump lets BeginInvoke callbacks already queued at the end of the run execute
        // before the asserts.
        Application.DoEvents();
        return form;
    }

    static List<string[]> Rows(Setup form)
    {
        // Sub-items 1, 3 and 4 hold each row's IP, install state and scan column, in that order.
        return ((ListView)Field(form, "targets")).Items.Cast<ListViewItem>().Select(r => new[] { r.SubItems[1].Text, r.SubItems[3].Text, r.SubItems[4].Text }).ToList();
    }

    static Dictionary<string, object> Read(string path) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }

    [Fact]
    public void GoInstallsTheProfilePrintersAndRegistersTheScanReceiver()
    {
        string dir = Profile(Target("127.0.0.2", Hp, scan: true) + "," + Target("127.0.0.5", Hp));
        // Removed so that any receiver file checked later can only have been written by this run.
        File.Delete(Receiver);
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs))
        {
            Assert.Equal("완료 · 2 / 2대 설치", ((Label)Field(form, "status")).Text);
            // Only the first target scans, so only it is registered as the receiver, and the
            // second shows no scan.
            Assert.Equal(new[] { new[] { "127.0.0.2", "설치 완료", "수신 등록" }, new[] { "127.0.0.5", "설치 완료", "스캔 없음" } }, Rows(form));
            string work = (string)Field(form, "work");
            // The work folder holds the scripts and settings copied in, one config and one result
            // file per target numbered from 1, and the batch result.
            foreach (string f in new[] { "Install.ps1", "ScanReceiverSetup.ps1", "TeldaTia_Manager.exe", "settings.json", "config-1.json", "config-2.json", "result-1.json", "result-2.json", "batch-result.json" })
                Assert.True(File.Exists(Path.Combine(work, f)), f);
            var config = Read(Path.Combine(work, "config-2.json"));
            // The second target gets number 2 because the start number is 1. DataRoot is the
            // profile folder itself.
            Assert.Equal("127.0.0.5", config["IP"]); Assert.Equal(2, config["Number"]); Assert.Equal(dir, config["DataRoot"]); Assert.Equal(false, config["Scan"]);
            Assert.Equal(true, Read(Path.Combine(work, "result-1.json"))["Success"]);
            // The log shows the queue name, built from the install number, print mode and the
            // model's queue tag.
            Assert.Contains("2_SP_HPM480_HP", ((TextBox)Field(form, "log")).Text);

            var receiver = Read(Receiver);
            // The display name must equal what the form's own ScanReceiverName gives for the
            // scanning printer.
            Assert.Equal(Call(form, "ScanReceiverName", "127.0.0.2"), receiver["DisplayName"]);
            // The scanning printer goes under Printers, and the non-scanning one under
            // CountPrinters.
            Assert.Equal(new object[] { "127.0.0.2" }, ((System.Collections.ArrayList)receiver["Printers"]).ToArray());
            Assert.Equal(new object[] { "127.0.0.5" }, ((System.Collections.ArrayList)receiver["CountPrinters"]).ToArray());
            Assert.Empty(dialogs.Seen);
            form.Close();
        }
    }

    [Fact]
    public void AFailingPrinterStopsTheBatchAndTheRestAreNotRun()
    {
        // The Canon's INF is not in the profile, so its install fails.
        string dir = Profile(Target("127.0.0.2", Hp) + "," + Target("127.0.0.3", Canon) + "," + Target("127.0.0.5", Hp));
        // Preset so the test can show that a stopped batch leaves the receiver file unchanged,
        // byte for byte.
        File.WriteAllText(Receiver, "{\"DisplayName\":\"SCAN-PC\",\"Printers\":[]}");
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs))
        {
            Assert.Equal("중단 · 1 / 3대 설치", ((Label)Field(form, "status")).Text);
            // The first target is installed, the second fails for lack of its INF, and the third
            // is marked not run.
            Assert.Equal(new[] { "설치 완료", "실패", "미실행" }, Rows(form).Select(r => r[1]));
            Assert.Contains(dialogs.Seen, s => s.StartsWith("작업 중단: 127.0.0.3 작업 중단: 드라이버 INF가 프로필에 없습니다"));
            string work = (string)Field(form, "work");
            Assert.Equal("미실행", ((object[])Json.DeserializeObject(File.ReadAllText(Path.Combine(work, "batch-result.json")))).Cast<Dictionary<string, object>>().Last()["Status"]);
            // No config for the third target means its install never started, and no receiver
            // result means the scan receiver step was skipped.
            Assert.False(File.Exists(Path.Combine(work, "config-3.json")));
            Assert.False(File.Exists(Path.Combine(work, "scan-receiver-result.json")));
            Assert.Equal("{\"DisplayName\":\"SCAN-PC\",\"Printers\":[]}", File.ReadAllText(Receiver));
            form.Close();
        }
    }

    [Fact]
    public void TheMonitoringAccountReachesTheLastPrinterAndIsDeletedAfterTheRun()
    {
        // The defaults turn monitoring on and give a location, and tools puts the installer files
        // in place.
        string dir = Profile(Target("127.0.0.2", Hp) + "," + Target("127.0.0.5", Hp), ", \"Tintec\": true, \"Location\": \"한빛약국 본점\"", tools: true);
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs))
        {
            Assert.StartsWith("완료 · 2 / 2대 설치", ((Label)Field(form, "status")).Text);
            string work = (string)Field(form, "work");
            var first = Read(Path.Combine(work, "config-1.json")); var last = Read(Path.Combine(work, "config-2.json"));
            // Only the last printer's config carries the monitoring flag, so account setup runs
            // once, after every printer.
            Assert.Equal(false, first["Tintec"]); Assert.Equal(true, last["Tintec"]);
            string box = (string)last["TintecCredentialPath"];
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "TeldaTia_tn_"), box);
            // The credential file lives in its own temp folder with this prefix, and neither the
            // file nor the folder is left after the run.
            Assert.False(File.Exists(box) || Directory.Exists(Path.GetDirectoryName(box)));
            // The IP list holds both printers. Each line is trimmed of a byte order mark, since
            // the file may begin with one.
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.5" }, File.ReadAllLines(Path.Combine(work, "틴텍_등록대상IP.txt")).Select(l => l.Trim('\uFEFF')));
            Assert.Contains("IP 2대 등록", File.ReadAllText(Path.Combine(work, "install.log")));
            Assert.Contains(dialogs.Seen, s => s.StartsWith("모니터링 자동 설정 완료"));
            form.Close();
        }
    }

    /// <summary>A tray beat of another PC on this net (the heartbeat center stand-in keeps it).</summary>
    static void Beat(string pc, bool monitoring)
    {
        // Posts a heartbeat for pc whose installed and running flags both equal monitoring. The
        // WebClient is disposed after the one request.
        using (var wc = new System.Net.WebClient())
        {
            wc.Headers["X-SDS-Beat"] = "YOUR_BEAT_KEY"; wc.Headers["Content-Type"] = "application/json";
            wc.UploadString("https://heartbeat.example:5443/api/heartbeat/beat", "{\"pc\":\"" + pc + "\",\"name\":\"SCAN-099\",\"printers\":[],\"tintec\":{\"installed\":" + (monitoring ? "true" : "false") + ",\"running\":" + (monitoring ? "true" : "false") + "}}");
        }
    }

    [Fact]
    public void AMonitoringPcAlreadyRunningOnTheSiteMeansOnlyPrintersAreInstalled()
    {
        // Another PC reports monitoring as running before this run starts. The finally block
        // reports it stopped again, so later tests do not see it.
        Beat("SITE-MON-PC", true);
        try
        {
            string dir = Profile(Target("127.0.0.2", Hp), ", \"Tintec\": true", tools: true);
            using (var dialogs = new Dialogs())
            using (Setup form = Run(dir, dialogs))
            {
                Assert.Equal("완료 · 1 / 1대 설치", ((Label)Field(form, "status")).Text);
                string log = ((TextBox)Field(form, "log")).Text;
                Assert.Contains("모니터링 확인: SITE-MON-PC · 동작 중 (같은 업체·장소)", log);
                Assert.Contains("이미 동작 중인 PC 가 있어 이 PC 에는 모니터링을 설치하지 않습니다 (프린터만 설치)", log);
                // The first and only printer's config has monitoring off.
                Assert.Equal(false, Read(Path.Combine((string)Field(form, "work"), "config-1.json"))["Tintec"]);
                Assert.Empty(dialogs.Seen);
                form.Close();
            }
        }
        finally { Beat("SITE-MON-PC", false); }
    }

    [Fact]
    public void WithoutAnAccountOnTheCenterOnlyThePrintersAreInstalled()
    {
        // An id the center has no account for, while monitoring is still requested in the
        // defaults.
        string dir = Profile(Target("127.0.0.2", Hp), ", \"Tintec\": true, \"Location\": \"어디\"", tools: true, id: "no-such-profile");
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs))
        {
            Assert.Equal("완료 · 1 / 1대 설치", ((Label)Field(form, "status")).Text);
            Assert.Contains("모니터링 설치 생략 (이 프로필에 등록된 모니터링 계정이 없습니다.) → 프린터만 설치합니다", ((TextBox)Field(form, "log")).Text);
            Assert.Equal(false, Read(Path.Combine((string)Field(form, "work"), "config-1.json"))["Tintec"]);
            Assert.Empty(dialogs.Seen);
            form.Close();
        }
    }

    [Fact]
    public void RowsWithoutAnythingToInstallOrNumbersPast99AreRefusedBeforeAnyWork()
    {
        // The first target has no print mode and no scan, so the run is refused before a work
        // folder exists and work stays null.
        string dir = Profile(Target("127.0.0.2", Hp, modes: "") + "," + Target("127.0.0.5", Hp));
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs))
        {
            Assert.Null(Field(form, "work"));
            Assert.Contains(dialogs.Seen, s => s.StartsWith("설치 중단: 127.0.0.2 (" + Hp + ") : SP / HQ / BK / CL 또는 스캔 중 하나 이상 켜 주세요."));
            form.Close();
        }
        // Second case: two targets starting at 99 would need number 100, which is refused.
        dir = Profile(Target("127.0.0.2", Hp) + "," + Target("127.0.0.5", Hp));
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs, f => ((NumericUpDown)Field(f, "number")).Value = 99))
        {
            Assert.Null(Field(form, "work"));
            Assert.Contains("설치 중단: 설치 번호가 99를 넘습니다. 시작 번호를 낮추거나 체크를 줄이세요.", dialogs.Seen);
            form.Close();
        }
    }

    [Fact]
    public void TheRecordIsSavedAsItChangesCopiedAndItsFolderOpened()
    {
        string dir = Profile(Target("127.0.0.2", Hp));
        using (var dialogs = new Dialogs())
        using (Setup form = Run(dir, dialogs))
        {
            // The record file sits under local application data, in the Feedback folder.
            string journal = ((FeedbackJournal)Field(form, "feedbackJournal")).FilePath;
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia", "Feedback"), Path.GetDirectoryName(journal));
            // The record is rewritten as the status changes, so this waits until it holds the
            // finished status.
            Until(() => File.ReadAllText(journal).Contains("진행 상태: 완료 · 1 / 1대 설치"));
            Assert.Contains("1_SP_HPM480_HP", File.ReadAllText(journal));
            ((TextBox)Field(form, "log")).AppendText("추가 메모" + Environment.NewLine);
            Until(() => File.ReadAllText(journal).Contains("추가 메모"), 5);

            // Finds a visible button by its caption.
            Button Find(string text) { return form.Controls.OfType<Button>().First(b => b.Visible && b.Text == text); }
            Find("내용 복사").PerformClick();
            Assert.Contains("추가 메모", Clipboard.GetText());
            Assert.Equal("설치 내역을 복사했습니다. 담당자에게 붙여넣어 보내 주세요.", ((Label)Field(form, "feedbackNotice")).Text);
            // A log of explorer.exe launches, located through WINDOWS_RECORDS with a fallback
            // path. The line count before the click lets the wait detect a new launch.
            string records = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_RECORDS") ?? "/tmp/lannedor-stubs/windows", "explorer.exe.log");
            int before = File.Exists(records) ? File.ReadAllLines(records).Length : 0;
            Find("기록 폴더").PerformClick();
            Until(() => File.Exists(records) && File.ReadAllLines(records).Length > before, 10);
            // The last launch must have received the record's folder as its only argument.
            Assert.Contains("\"args\": [\"" + Path.GetDirectoryName(journal) + "\"]", File.ReadAllLines(records).Last());
            form.Close();
        }
    }
}
