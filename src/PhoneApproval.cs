/*
 * Asks the approval center to authorize this computer or USB drive as administrator, then installs
 * the license it sends back. Clicking the button posts a request with the machine ID and device
 * public key, and the returned ticket is saved encrypted on disk. A five-second timer then polls
 * the center with the ticket's id and token until the request is approved, rejected or expired. On
 * open, a ticket saved earlier is reloaded so waiting resumes, and a shared busy flag keeps a
 * click and a tick from overlapping. The Nas types are plain JSON shapes for a storage server's
 * profile lists and signed manifests.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
public static class PhoneApproval {
    public const string Center = "https://license-center.example:5443";
    /// <summary>
    /// The file name depends on whether the license is portable, so a USB ticket and a PC ticket
    /// never share a file.
    /// </summary>
    private static string TicketFile { get { return Path.Combine(AdminLicense.Folder, AdminLicense.IsPortable ? "phone-request.usb" : "phone-request.dpapi"); } }
    /// <summary>
    /// Gives milliseconds since the Unix epoch in UTC, the same scale used for ticket.expires.
    /// </summary>
    private static long Millis() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    /// <summary>
    /// Races the upload against a 15-second delay; if the delay finishes first, the client is
    /// cancelled and a TimeoutException is thrown, which callers show as a failure message.
    /// </summary>
    private static async Task<string> Post(string route, object body) {
        // The OR adds TLS 1.2 without removing protocols that are already enabled process-wide.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (WebClient client = new WebClient()) {
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            Task<string> call = client.UploadStringTaskAsync(new Uri(Center + route), "POST", LicenseCore.Json.Serialize(body));
            Task done = await Task.WhenAny(call, Task.Delay(15000));
            if (!object.ReferenceEquals(done, call)) { client.CancelAsync(); throw new TimeoutException("인증센터 응답 시간이 초과되었습니다."); }
            return await call;
        }
    }
    private static void Save(PhoneTicket ticket) {
        Directory.CreateDirectory(AdminLicense.Folder);
        File.WriteAllBytes(TicketFile, AdminLicense.Protect(Encoding.UTF8.GetBytes(LicenseCore.Json.Serialize(ticket))));
    }
    private static PhoneTicket Load() {
        // Returns null if reading, decryption or parsing fails, if the ticket has another machine
        // ID, or if it has expired, so a copied or stale ticket is never resumed.
        try { PhoneTicket ticket = LicenseCore.Json.Deserialize<PhoneTicket>(Encoding.UTF8.GetString(AdminLicense.Unprotect(File.ReadAllBytes(TicketFile)))); return ticket.Machine == LicenseCore.Machine() && ticket.expires > Millis() ? ticket : null; } catch { return null; }
    }
    private static void Clear() { if (File.Exists(TicketFile)) File.Delete(TicketFile); }
    public static void Show(IWin32Window owner) {
        using (Form form = new Form()) using (Timer timer = new Timer()) {
            form.Text = "휴대폰 승인으로 90일 인증"; form.Width = 620; form.Height = 360; form.StartPosition = FormStartPosition.CenterParent; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false;
            Label info = new Label { Left = 20, Top = 18, Width = 560, Height = 45, Text = AdminLicense.IsPortable ? "USB 이름을 입력하고 최초 1회 승인받으세요. 인증은 이 USB에 저장되어 다른 PC에서도 사용할 수 있습니다." : "PC 이름을 입력하고 요청하세요. 휴대폰 알림을 열어 확인번호를 비교한 뒤 승인하면 자동 적용됩니다." };
            TextBox name = new TextBox { Left = 20, Top = 70, Width = 560, MaxLength = 80, Text = AdminLicense.IsPortable ? "USB 관리자" : Environment.MachineName };
            Button send = new Button { Left = 20, Top = 110, Width = 560, Height = 42, Text = "휴대폰으로 인증 요청" };
            Label state = new Label { Left = 20, Top = 168, Width = 560, Height = 115, Text = "인터넷 연결이 필요합니다. 요청은 20분 뒤 만료됩니다." };
            form.Controls.AddRange(new Control[] { info, name, send, state });
            PhoneTicket ticket = Load();
            bool busy = false;
            // waiting reads the captured ticket, so it must only run once ticket is non-null.
            Action waiting = delegate {
                send.Enabled = false; name.Enabled = false;
                state.Text = "휴대폰 승인 대기 · 확인번호: " + ticket.code + "\r\n알림에서 인증 대상 이름과 확인번호를 확인하세요.\r\n" + (ticket.notification ? "알림 서버 접수 완료 (휴대폰 수신 여부는 별도 확인)" : "알림 전송 실패. 인증센터에 직접 접속해 승인할 수 있습니다.") + "\r\n" + Center;
            };
            // Clearing ticket also stops polling, because a tick returns early when ticket is
            // null, and the button works again.
            Action<string> finish = delegate(string message) { ticket = null; Clear(); send.Enabled = true; name.Enabled = true; state.Text = message; };
            send.Click += async delegate {
                // Checking ticket != null blocks a second request while one is still pending.
                if (busy || ticket != null) return; busy = true; send.Enabled = false;
                try {
                    string title = name.Text.Trim(); if (title.Length == 0) throw new Exception("인증 대상 이름을 입력하세요.");
                    string response = await Post("/api/requests/create", new { request = new LicenseRequest { Product = "TeldaTia.Printer.Admin.v1", Machine = LicenseCore.Machine(), DevicePublicKey = DeviceIdentity.PublicKey() }, label = title });
                    ticket = LicenseCore.Json.Deserialize<PhoneTicket>(response);
                    // Machine is set here rather than read from the response, so that Load can
                    // match the ticket against this computer.
                    ticket.Machine = LicenseCore.Machine();
                    Save(ticket);
                    // The await can resume after the dialog has closed, so UI updates are guarded
                    // by form.IsDisposed.
                    if (!form.IsDisposed) waiting();
                } catch (Exception ex) { if (!form.IsDisposed) { send.Enabled = true; state.Text = "요청 실패: " + ex.Message + "\r\n잠시 후 다시 시도하거나 파일 인증을 사용하세요."; } } finally { busy = false; }
            };
            timer.Interval = 5000;
            // A tick does nothing while a click or an earlier poll is in flight. On an error the
            // ticket is kept, so the next tick retries.
            timer.Tick += async delegate {
                if (busy || ticket == null || form.IsDisposed) return;
                busy = true;
                try {
                    // Expiry is checked locally first, which avoids a network call for an already
                    // expired ticket.
                    if (ticket.expires <= Millis()) { finish("요청이 만료되었습니다. 다시 요청하세요."); return; }
                    string response = await Post("/api/requests/poll", new { id = ticket.id, token = ticket.token });
                    if (form.IsDisposed) return;
                    PhoneResult result = LicenseCore.Json.Deserialize<PhoneResult>(response);
                    // Any other status, such as one still pending, leaves the ticket in place for
                    // the next tick.
                    if (result.status == "approved") {
                        if (result.license == null) throw new Exception("인증파일 응답 오류");
                        // AdminLicense.Import is given a path, so the license goes to a temporary
                        // file with a random name; the finally deletes it whether or not the
                        // import succeeds.
                        string path = Path.Combine(AdminLicense.Folder, "phone-" + Guid.NewGuid().ToString("N") + ".sdslic");
                        try { File.WriteAllText(path, LicenseCore.Json.Serialize(result.license), new UTF8Encoding(true)); AdminLicense.Import(path); }
                        finally { if (File.Exists(path)) File.Delete(path); }
                        // send is disabled again after finish re-enables it, so the same dialog
                        // cannot send a second request after approval.
                        finish("휴대폰 승인 완료 · 인증이 자동 적용되었습니다.\r\n" + AdminLicense.Status()); send.Enabled = false;
                    } else if (result.status == "rejected") finish("관리자가 요청을 거절했습니다.");
                    else if (result.status == "expired") finish("요청이 만료되었습니다. 다시 요청하세요.");
                } catch (Exception ex) { if (!form.IsDisposed) state.Text = "승인 확인 중 연결/검증 오류: " + ex.Message + "\r\n5초 후 다시 확인합니다. 확인번호: " + (ticket == null ? "" : ticket.code); } finally { busy = false; }
            };
            // Shows the waiting state at once for a ticket reloaded from disk.
            if (ticket != null) waiting();
            timer.Start();
            form.ShowDialog(owner);
            // Stopping after ShowDialog returns means no tick runs against the closed form.
            timer.Stop();
        }
    }
}
/// <summary>
/// Carries a numeric status alongside the message.
/// </summary>
public sealed class NasApiException : InvalidOperationException {
    public readonly int Status;
    public NasApiException(int status, string message) : base(message) { Status = status; }
}
public sealed class NasFile { public string path { get; set; } public string hash { get; set; } public long size { get; set; } }
/// <summary>
/// ToString supplies the display text as name plus version, for example a name "Main" with version
/// 3 shows as "Main  (v3)".
/// </summary>
public sealed class NasItem { public string id { get; set; } public string name { get; set; } public int version { get; set; } public override string ToString() { return name + "  (v" + version + ")"; } }
public sealed class NasList { public System.Collections.Generic.List<NasItem> profiles { get; set; } }
public sealed class NasMissing { public string[] missing { get; set; } }
public sealed class NasManifest { public string type { get; set; } public string id { get; set; } public string name { get; set; } public int version { get; set; } public long signedAt { get; set; } public System.Collections.Generic.List<NasFile> files { get; set; } }
public sealed class NasEnvelope { public string Signer { get; set; } public string Payload { get; set; } public string Signature { get; set; } public LicenseEnvelope Authorization { get; set; } }
