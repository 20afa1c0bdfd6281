/*
 * Reads a one-hour license appended to the end of the executable itself and enforces it. Load runs
 * once per process and caches either a verified grant or an error message. Present is true in both
 * cases, so a damaged trailer still puts the program in temporary mode rather than falling back to
 * the 90-day license. Check adds rollback and expiry tests and shares the last-use clock with
 * AdminLicense. Watch polls every 30 seconds and closes the program when the hour is over.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

public static class TempLicense {
    public const string Product = "TeldaTia.Printer.Admin.Temp1h";
    const string Magic = "SDSTEMP1";
    static bool loaded;
    static LicenseGrant grant;
    static string error;
    public static LicenseEnvelope Envelope;

    public static bool Present {
        get { Load(); return grant != null || error != null; }
    }
    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until the buffer is full
    /// and throws if the file ends first.
    /// </summary>
    static void ReadFully(Stream s, byte[] buf) {
        int at = 0;
        while (at < buf.Length) {
            int n = s.Read(buf, at, buf.Length - at);
            if (n <= 0) throw new EndOfStreamException();
            at += n;
        }
    }
    static void Load() {
        if (loaded) return;
        // Set before any read so that a failed load is not retried on later calls.
        loaded = true;
        try {
            using (FileStream fs = new FileStream(Application.ExecutablePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete)) {
                // The 12-byte trailer is a 4-byte length followed by the 8-byte magic. Without the
                // magic, Load leaves both grant and error null, meaning there is no temporary
                // license.
                if (fs.Length < 12) return;
                byte[] tail = new byte[12];
                fs.Seek(-12, SeekOrigin.End);
                ReadFully(fs, tail);
                if (Encoding.ASCII.GetString(tail, 4, 8) != Magic) return;
                int len = BitConverter.ToInt32(tail, 0);
                // The length must be 1 to 16384 and fit before the trailer: for a 1000-byte file,
                // len 990 fails because 990 + 12 > 1000.
                if (len <= 0 || len > 16384 || len + 12 > fs.Length) {
                    error = "내려받은 관리자 프로그램의 사용권이 손상되었습니다. 다시 내려받으세요.";
                    return;
                }
                byte[] json = new byte[len];
                fs.Seek(-12 - len, SeekOrigin.End);
                ReadFully(fs, json);
                LicenseEnvelope env = LicenseCore.Json.Deserialize<LicenseEnvelope>(Encoding.UTF8.GetString(json));
                if (env == null || env.Payload == null || env.Signature == null) throw new Exception("형식 오류");
                byte[] payload = Convert.FromBase64String(env.Payload);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(LicenseCore.PublicKey());
                    if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(env.Signature)))
                        throw new Exception("서명 불일치");
                }
                LicenseGrant g = LicenseCore.Json.Deserialize<LicenseGrant>(Encoding.UTF8.GetString(payload));
                // Only an exact one-hour span is accepted: Expires minus Issued must equal
                // 36,000,000,000 ticks.
                if (g == null || g.Product != Product || string.IsNullOrWhiteSpace(g.Id) ||
                    g.Issued <= 0 || g.Expires - g.Issued != TimeSpan.FromHours(1).Ticks)
                    throw new Exception("사용권 내용 오류");
                grant = g; Envelope = env;
            }
        } catch (Exception x) {
            // Any failure after the magic matched becomes the error, so Present stays true and
            // Check throws this message.
            if (grant == null) error = "내려받은 관리자 프로그램의 사용권을 확인하지 못했습니다 (" + x.Message + "). 다시 내려받으세요.";
        }
    }

    public static LicenseGrant Check() {
        Load();
        if (error != null) throw new Exception(error);
        if (grant == null) throw new Exception("사용권이 없습니다.");
        long now = LicenseCore.Now();
        // 시계 되돌림 방지: 공통 마지막 사용 시각보다 앞선 시각은 거부합니다.
        long seen = 0; try { seen = AdminLicense.LastSeen(); } catch { }
        // Five minutes of clock drift are allowed against both issue time and last use: now at
        // Issued minus 4 minutes passes, at minus 6 it throws.
        if (now < grant.Issued - TimeSpan.FromMinutes(5).Ticks || now < seen - TimeSpan.FromMinutes(5).Ticks)
            throw new Exception("PC 날짜가 이전으로 변경되었습니다. 날짜를 맞춰 주세요.");
        if (now >= grant.Expires)
            throw new Exception("내려받은 관리자 프로그램의 1시간 사용 시간이 끝났습니다.\r\n홈페이지에서 다시 휴대폰 승인을 받아 내려받으세요.");
        AdminLicense.RememberNow(now);
        return grant;
    }
    public static string Until() {
        Load();
        return grant != null ? new DateTime(grant.Expires, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm") : "-";
    }
    /// <summary>
    /// Reads grant directly without calling Load, so the program closes on the first tick unless a
    /// grant is already loaded.
    /// </summary>
    public static void Watch(Form form) {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer(); timer.Interval = 30000;
        timer.Tick += delegate {
            if (grant != null && LicenseCore.Now() < grant.Expires) return; // 아직 유효
            timer.Stop();
            try { MessageBox.Show(form, "1시간 사용 시간이 끝나 관리자 프로그램을 닫습니다.\r\n계속 쓰려면 홈페이지에서 다시 휴대폰 승인을 받으세요.",
                        "관리자 임시 사용"); } catch { }
            Environment.Exit(0);
        };
        timer.Start();
    }
}
