/*
 * Keeps one persistent 2048-bit RSA key per license folder, stored through AdminLicense.Protect;
 * its public half identifies this device in requests and grants. Open loads the key or creates it
 * on first use, and PublicKey and Sign each open and dispose their own instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class DeviceIdentity {
    static string FilePath { get { return Path.Combine(AdminLicense.Folder,
        AdminLicense.IsPortable ? "device-key.usb" : "device-key.dpapi"); } }
    static RSACryptoServiceProvider Open() {
        Directory.CreateDirectory(AdminLicense.Folder);
        // When the key file exists, FromXmlString replaces the newly generated key. With
        // PersistKeyInCsp false, the protected file is the key's only copy.
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048); rsa.PersistKeyInCsp = false;
        if (File.Exists(FilePath)) rsa.FromXmlString(Encoding.UTF8.GetString(AdminLicense.Unprotect(File.ReadAllBytes(FilePath))));
        else {
            // A new key is refused when the installed license is bound to a device key, because a
            // fresh key could never match it.
            if (File.Exists(Path.Combine(AdminLicense.Folder, "license.sdslic"))) {
                LicenseEnvelope env = LicenseCore.Json.Deserialize<LicenseEnvelope>(File.ReadAllText(Path.Combine(AdminLicense.Folder, "license.sdslic")));
                LicenseGrant grant = LicenseCore.Json.Deserialize<LicenseGrant>(Encoding.UTF8.GetString(Convert.FromBase64String(env.Payload)));
                if (!string.IsNullOrEmpty(grant.DevicePublicKey)) throw new Exception("인증 기기키가 없습니다. 인증 폴더 전체를 복원하세요.");
            }
            File.WriteAllBytes(FilePath, AdminLicense.Protect(Encoding.UTF8.GetBytes(rsa.ToXmlString(true))));
        }
        return rsa;
    }
    public static string PublicKey() { using (RSACryptoServiceProvider rsa = Open()) return rsa.ToXmlString(false); }
    public static string Sign(byte[] bytes) {
        using (RSACryptoServiceProvider rsa = Open()) {
            return Convert.ToBase64String(rsa.SignData(bytes, "SHA256"));
        }
    }
}
