/*
 * Fetches the monitoring (Tintec) account for a customer install. The account belongs to the
 * profile the folder was downloaded from, whose id NasClient.Download wrote into NAS_프로필.json.
 * The profile center hands the account out as JSON; it is written at once into a CredentialBox
 * file, the plaintext copy is cleared, and the box path goes to Install.ps1. Delete removes the
 * box again when the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// 고객 설치용 모니터링 계정. 받은 계정은 상자 파일로만 두고 작업이 끝나면 지운다.
/// </summary>
static class CustomerTintec
{
    /// <summary>
    /// The box written by the last Download, or null; Delete clears it.
    /// </summary>
    static string box;

    /// <summary>현재 프로필 폴더의 NAS_프로필.json 에 적힌 프로필 id. 파일이나 id가 없으면 null.</summary>
    public static string ProfileId()
    {
        string path = Path.Combine(PackageSettings.BaseFolder, "NAS_프로필.json");
        if (!File.Exists(path)) return null;
        NasItem item = new JavaScriptSerializer().Deserialize<NasItem>(File.ReadAllText(path));
        return item == null || string.IsNullOrWhiteSpace(item.id) ? null : item.id;
    }

    /// <summary>
    /// Asks the profile center for the account of profile id and stores "account\npassword" in a
    /// CredentialBox file, returning its path. A center error reaches the caller as its message.
    /// </summary>
    public static string Download(string id)
    {
        Dictionary<string, object> account = new NasClient().Call<Dictionary<string, object>>("/api/profiles/monitoring-account", new { id = id });
        object user, password;
        if (account == null || !account.TryGetValue("account", out user) || !account.TryGetValue("password", out password) ||
            string.IsNullOrEmpty(Convert.ToString(user)) || string.IsNullOrEmpty(Convert.ToString(password)))
            throw new InvalidDataException("모니터링 계정 응답이 올바르지 않습니다.");
        byte[] plain = Encoding.UTF8.GetBytes(Convert.ToString(user) + "\n" + Convert.ToString(password));
        try
        {
            Delete();
            box = CredentialBox.Write(plain);
            return box;
        }
        finally
        {
            // The plaintext is cleared whether or not the box was written.
            Array.Clear(plain, 0, plain.Length);
        }
    }

    /// <summary>받아 둔 계정 상자를 지운다. 받은 것이 없으면 아무것도 하지 않는다.</summary>
    public static void Delete()
    {
        string f = box;
        box = null;
        CredentialBox.Delete(f);
    }
}
