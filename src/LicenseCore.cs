/*
 * Issues and checks machine-bound admin grants. Sign serializes a LicenseGrant to JSON and wraps
 * it with an RSA SHA-256 signature in a LicenseEnvelope. Verify checks that signature against the
 * embedded public key before reading any field, then enforces the product, the machine, the exact
 * 90-day span and a check against the clock being set back. All times are UTC DateTime ticks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public sealed class LicenseEnvelope
{
    public string Payload { get; set; }
    public string Signature { get; set; }
}

public sealed class LicenseGrant
{
    public string DevicePublicKey { get; set; }
    public string Product { get; set; }
    public string Machine { get; set; }
    public string Id { get; set; }
    public long Issued { get; set; }
    public long Expires { get; set; }
}

public sealed class LicenseRequest
{
    public string DevicePublicKey { get; set; }
    public string Product { get; set; }
    public string Machine { get; set; }
}

public static class LicenseCore
{
    public const string Product = "TeldaTia.Printer.Admin.v1";
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static long Now() { return DateTime.UtcNow.Ticks; }
    /// <summary>
    /// Uses the UsbLicense identity when UsbLicense.Enabled is set, and the PC identity otherwise.
    /// </summary>
    public static string Machine()
    {
        if (UsbLicense.Enabled) return UsbLicense.Identity();
        return PcMachine();
    }

    /// <summary>
    /// Reads MachineGuid from the 64-bit registry view, so a 32-bit process sees the same value,
    /// and returns the SHA-256 of Product|guid as 64 uppercase hex characters.
    /// </summary>
    public static string PcMachine()
    {
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            var guid = (string)key.GetValue("MachineGuid");
            if (string.IsNullOrWhiteSpace(guid)) throw new Exception("PC 식별 정보를 읽을 수 없습니다.");
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Product + "|" + guid))).Replace("-", "");
        }
    }

    public static string PublicKey()
    {
        // The public key is XML embedded in the assembly as the resource LicensePublic.xml.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LicensePublic.xml"))
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
    }

    public static LicenseGrant Verify(string text, string publicKey, string machine, long now, long lastSeen)
    {
        var envelope = Json.Deserialize<LicenseEnvelope>(text);
        if (envelope == null || envelope.Payload == null || envelope.Signature == null) throw new Exception("인증 파일 형식 오류");
        // The signature covers these exact decoded bytes, so the grant JSON is parsed only after
        // they verify.
        var payload = Convert.FromBase64String(envelope.Payload);
        using (var rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.Signature)))
                throw new Exception("인증 서명 불일치: 파일이 변경되었습니다.");
        }
        var grant = Json.Deserialize<LicenseGrant>(Encoding.UTF8.GetString(payload));
        if (grant == null || grant.Product != Product || grant.Machine != machine || String.IsNullOrWhiteSpace(grant.Id))
            throw new Exception("이 인증 대상용 관리자 인증이 아닙니다.");
        // The span must be exactly 90 days in ticks; any other length fails.
        if (grant.Issued <= 0 || grant.Expires <= grant.Issued || grant.Expires - grant.Issued != TimeSpan.FromDays(90).Ticks)
            throw new Exception("인증 기간 오류");
        // Allows five minutes of clock skew: a now earlier than Issued or lastSeen by more than
        // that fails, e.g. with lastSeen at 10:00, a now of 09:54 throws while 09:56 passes.
        if (now < grant.Issued - TimeSpan.FromMinutes(5).Ticks || now < lastSeen - TimeSpan.FromMinutes(5).Ticks)
            throw new Exception("PC 날짜가 이전으로 변경되었습니다. 날짜를 맞춰 주세요.");
        if (now >= grant.Expires) throw new Exception("90일 인증이 만료되었습니다. 새 인증 파일을 가져오세요.");
        return grant;
    }

    public static string Sign(LicenseGrant grant, string privateKey)
    {
        // The caller must set Issued and Expires exactly 90 days apart, or Verify rejects the
        // grant.
        var payload = Encoding.UTF8.GetBytes(Json.Serialize(grant));
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateKey);
            return Json.Serialize(new LicenseEnvelope
            {
                Payload = Convert.ToBase64String(payload),
                Signature = Convert.ToBase64String(rsa.SignData(payload, "SHA256"))
            });
        }
    }
}
