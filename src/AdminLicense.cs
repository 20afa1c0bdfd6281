/*
 * Keeps the administrator license and a protected last-use clock in one folder: on the USB stick
 * the program runs from, or under the user's local application data. Protect and Unprotect choose
 * USB-bound encryption or per-user DPAPI from IsPortable, and every stored file passes through
 * them, so a copied folder can't be read by another user or on another stick. Check and Import
 * verify the signed file against this machine and the stored clock, then move the clock forward.
 * Status and Manage build on Check to show and renew the license, and defer to TempLicense
 * whenever an embedded one-hour license is present.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class AdminLicense {
public static bool IsPortable { get { return UsbLicense.Enabled; } }
/// <summary>
/// Set once when the type initializes, because UsbLicense.Enabled reflects the drive as detected at
/// startup, so the folder stays fixed for the whole process.
/// </summary>
public static string Folder = UsbLicense.Enabled
    ? UsbLicense.Folder
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                   "TeldaTia", "AdminLicense");
/// <summary>
/// In USB mode the key comes from the volume fingerprint, so the data opens only on the same stick;
/// otherwise DPAPI binds it to the current Windows user.
/// </summary>
public static byte[] Protect(byte[] value) {
    return IsPortable
        ? UsbState.Protect(value, UsbLicense.Identity())
        : ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
}
public static byte[] Unprotect(byte[] value) {
    return IsPortable
        ? UsbState.Unprotect(value, UsbLicense.Identity())
        : ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser);
}
static string StatePath { get { return Path.Combine(Folder, IsPortable ? "clock.usb" : "clock.dpapi"); } }
/// <summary>
/// Returns the stored tick count of the latest recorded use, or 0 when no clock file exists yet; a
/// changed or foreign file throws from Unprotect or Parse rather than returning 0.
/// </summary>
public static long LastSeen() {
    if (!File.Exists(StatePath)) return 0;
    return long.Parse(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(StatePath))),
              CultureInfo.InvariantCulture);
}
/// <summary>
/// Takes the larger of now and the stored value, so the clock never moves backward. Any failure is
/// swallowed, so a write error never fails a caller such as TempLicense.Check.
/// </summary>
public static void RememberNow(long now) {
    try { Remember(Math.Max(now, LastSeen())); }
    catch { }
}
static void Remember(long now) {
    Directory.CreateDirectory(Folder);
    byte[] protectedValue = Protect(Encoding.UTF8.GetBytes(now.ToString(CultureInfo.InvariantCulture)));
    File.WriteAllBytes(StatePath, protectedValue);
}
public static LicenseGrant Check() {
    if (TempLicense.Present) return TempLicense.Check();
    string path = Path.Combine(Folder, "license.sdslic");
    if (!File.Exists(path)) throw new Exception("관리자 인증이 없습니다. 휴대폰 승인으로 인증하세요.");
    long now = LicenseCore.Now();
    LicenseGrant grant = LicenseCore.Verify(File.ReadAllText(path), LicenseCore.PublicKey(),
                           LicenseCore.Machine(), now, LastSeen());
    // A grant that names a device key works only where this folder's own device key matches, so
    // copying license.sdslic without its device key file fails here.
    if (!string.IsNullOrEmpty(grant.DevicePublicKey) &&
        grant.DevicePublicKey != DeviceIdentity.PublicKey())
        throw new Exception("인증 기기키가 일치하지 않습니다. 인증 폴더 전체를 복원하세요.");
    // The clock is written only after signature, machine and device checks pass, so a rejected
    // license never advances it.
    Remember(Math.Max(now, LastSeen()));
    return grant;
}
public static void Import(string path) {
    string text = File.ReadAllText(path); long now = LicenseCore.Now();
    LicenseGrant incoming = LicenseCore.Verify(text, LicenseCore.PublicKey(),
                                      LicenseCore.Machine(), now, LastSeen());
    if (!string.IsNullOrEmpty(incoming.DevicePublicKey) &&
        incoming.DevicePublicKey != DeviceIdentity.PublicKey())
        throw new Exception("인증 기기키가 일치하지 않습니다. 인증 폴더 전체를 복원하세요.");
    // Protect an installation from silently downgrading to a shorter grant.
    string existingPath = Path.Combine(Folder, "license.sdslic");
    if (File.Exists(existingPath)) {
        try {
            // The installed license is checked by the same rules. If it is already invalid or
            // expired, the catch-all below ignores it and the incoming file replaces it; only the
            // shorter-expiry InvalidOperationException escapes. Example: installed expires in 60
            // days, incoming in 30, so the import is refused.
            LicenseGrant existing = LicenseCore.Verify(File.ReadAllText(existingPath), LicenseCore.PublicKey(),
                                          LicenseCore.Machine(), now, LastSeen());
            if (incoming.Expires < existing.Expires)
                throw new InvalidOperationException("현재 인증보다 짧은 인증으로 갱신할 수 없습니다.");
        } catch (InvalidOperationException) { throw; }
        catch { }
    }
    Directory.CreateDirectory(Folder);
    Remember(Math.Max(now, LastSeen()));
    // The clock is updated before the license file is written, and both happen only after every
    // check has passed.
    File.WriteAllText(Path.Combine(Folder, "license.sdslic"), text, new UTF8Encoding(true));
}
public static string Status() {
    if (TempLicense.Present) {
        try { TempLicense.Check();
            return "임시 사용 (홈페이지 다운로드): " + TempLicense.Until() + "까지 · 이후 자동 종료"; }
        catch (Exception ex) { return ex.Message; }
    }
    try { LicenseGrant grant = Check();
        return (IsPortable ? "USB " : "PC ") +
               "인증: " + new DateTime(grant.Expires, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "까지" +
               (grant.Expires - LicenseCore.Now() <= TimeSpan.FromDays(14).Ticks ? " · 갱신 필요" : ""); }
    catch (Exception ex) { return ex.Message; }
}
public static void Manage(IWin32Window owner) {
    // A downloaded build can't take a 90-day license, so temporary mode shows only a message and
    // no renewal dialog.
    if (TempLicense.Present) {
        // 임시 사용: 교체·재인증 없이 만료까지 기간만 알립니다.
        MessageBox.Show(owner, "홈페이지에서 내려받은 관리자 프로그램은 승인 후 1시간만 사용할 수 있고, 90일 인증은 할 수 없습니다.\r\n(" + Status() + ")",
                        "관리자 임시 사용");
        return; }
    using (Form form = new Form()) {
    form.Text = (IsPortable ? "USB" : "PC") + " 관리자 90일 인증 · 휴대폰 승인";
    form.Width = 620; form.Height = 220; form.StartPosition = FormStartPosition.CenterParent;
    Label label = new Label(); label.Left = 20; label.Top = 20; label.Width = 560; label.Height = 65;
    label.Text = Status(); form.Controls.Add(label);
    Button phone = new Button(); phone.Left = 20; phone.Top = 100; phone.Width = 560; phone.Height = 50;
    phone.Text = IsPortable ? "이 USB 인증 / 갱신 (다른 PC에서도 사용)" : "휴대폰 승인으로 자동 인증 (온라인)"; form.Controls.Add(phone);
    // Status is read again after approval so the dialog shows the new license at once.
    phone.Click += delegate { PhoneApproval.Show(form); label.Text = Status(); };
    Button request = new Button(); request.Left = 20; request.Top = 190; request.Width = 260; request.Height = 40;
    request.Text = "인증 요청 파일 저장 (오프라인)";
    Button save = new Button(); save.Left = 300; save.Top = 190; save.Width = 280; save.Height = 40;
    save.Text = "인증 파일 가져오기 / 갱신";
    // The request records this machine's identifier and the device public key, the same values
    // Verify and Check later compare a grant against.
    request.Click += delegate {
        try { using (SaveFileDialog dialog = new SaveFileDialog()) {
            dialog.Filter = "인증 요청|*.sdsreq";
            dialog.FileName = IsPortable ? "관리자_USB인증.sdsreq" : "관리자_PC인증.sdsreq";
            if (dialog.ShowDialog(form) == DialogResult.OK)
                File.WriteAllText(dialog.FileName, LicenseCore.Json.Serialize(new LicenseRequest {
                    Product = "TeldaTia.Printer.Admin.v1", Machine = LicenseCore.Machine(),
                    DevicePublicKey = DeviceIdentity.PublicKey()
                }), new UTF8Encoding(true));
        } } catch (Exception ex) { MessageBox.Show(form, ex.Message); }
    };
    save.Click += delegate {
        try { using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Filter = "인증 파일|*.sdslic";
            if (dialog.ShowDialog(form) == DialogResult.OK) { Import(dialog.FileName); label.Text = Status(); }
        } } catch (Exception ex) { MessageBox.Show(form, ex.Message); }
    };
    form.ShowDialog(owner);
    } // using (Form form)
}
}
