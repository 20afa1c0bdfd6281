/*
 * Encrypts and authenticates small blobs with keys derived from the USB fingerprint, so stored
 * state opens only with the same stick's identity. The format is a version byte 1, a 16-byte IV,
 * the AES ciphertext, then a 32-byte HMAC-SHA256 over everything before it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class UsbState {
    /// <summary>
    /// SHA-512 yields 64 bytes: the first 32 form the AES key and the last 32 the HMAC key. Callers
    /// clear them in finally.
    /// </summary>
    static byte[] Keys(string identity) {
        if (string.IsNullOrWhiteSpace(identity)) throw new CryptographicException("USB 식별값 없음");
        using (SHA512 hash = SHA512.Create()) return hash.ComputeHash(Encoding.UTF8.GetBytes("TeldaTia.USB.State.v1|" + identity));
    }
    static byte[] Slice(byte[] value, int offset, int count) {
        byte[] result = new byte[count];
        Buffer.BlockCopy(value, offset, result, 0, count);
        return result;
    }
    public static byte[] Protect(byte[] value, string identity) {
        byte[] keys = Keys(identity);
        try {
            byte[] cipher; byte[] iv;
            using (Aes aes = Aes.Create()) {
                aes.Key = Slice(keys, 0, 32); aes.GenerateIV(); iv = aes.IV;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(value, 0, value.Length);
            }
            byte[] body = new byte[1 + iv.Length + cipher.Length]; body[0] = 1;
            // Offset 17 is the one version byte plus the 16-byte IV.
            Buffer.BlockCopy(iv, 0, body, 1, iv.Length); Buffer.BlockCopy(cipher, 0, body, 17, cipher.Length);
            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(Slice(keys, 32, 32))) mac = hmac.ComputeHash(body);
            byte[] result = new byte[body.Length + mac.Length];
            Buffer.BlockCopy(body, 0, result, 0, body.Length); Buffer.BlockCopy(mac, 0, result, body.Length, mac.Length);
            return result;
        } finally { Array.Clear(keys, 0, keys.Length); }
    }
    public static byte[] Unprotect(byte[] value, string identity) {
        // The minimum of 65 bytes is 1 version byte, 16 IV bytes, one 16-byte cipher block and the
        // 32-byte MAC.
        if (value == null || value.Length < 65 || value[0] != 1) throw new CryptographicException("USB 인증 저장 파일 오류");
        byte[] keys = Keys(identity);
        try {
            byte[] body = Slice(value, 0, value.Length - 32), actual;
            using (HMACSHA256 hmac = new HMACSHA256(Slice(keys, 32, 32))) actual = hmac.ComputeHash(body);
            // All 32 bytes are compared by OR-ing their differences, so the loop never stops
            // early. Decryption runs only after the MAC matches.
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= actual[i] ^ value[body.Length + i];
            if (diff != 0) throw new CryptographicException("다른 USB의 인증 파일이거나 저장 파일이 변경되었습니다.");
            using (Aes aes = Aes.Create()) {
                aes.Key = Slice(keys, 0, 32); aes.IV = Slice(body, 1, 16);
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(body, 17, body.Length - 17);
            }
        } finally { Array.Clear(keys, 0, keys.Length); }
    }
}
