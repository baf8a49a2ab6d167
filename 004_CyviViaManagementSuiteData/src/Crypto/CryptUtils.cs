using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CYVIVIA.LDCrypto.Facade
{
    /// <summary>
    /// The core's keys, one per key type, kept in &lt;install folder&gt;keys/&lt;type&gt;.key. A core
    /// is in secure mode when it works with keys of its own; they are made on first use.
    /// </summary>
    public static class KeyXMLBase
    {
        static readonly object _lock = new object();

        public static byte[] GetKey(int keyType)
        {
            string path = Path.Combine(CyviVia.ManagementSuite.Diagnostics.Utility.SetupPath, "keys", keyType + ".key");
            lock (_lock)
            {
                if (File.Exists(path))
                    return Convert.FromBase64String(File.ReadAllText(path).Trim());
                byte[] key = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Convert.ToBase64String(key));
                return key;
            }
        }

        public static bool IsSecureMode()
        {
            return GetKey(1).Length == 32;
        }
    }

    /// <summary>Encrypts and decrypts strings with one of the core's keys (AES, the IV in front, base64).</summary>
    public class CryptUtils
    {
        public string Encrypt(string original, int keyType)
        {
            if (original == null)
                return null;
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(original), KeyXMLBase.GetKey(keyType)));
        }

        public string Decrypt(string encrypted, int keyType)
        {
            if (encrypted == null)
                return null;
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(encrypted), KeyXMLBase.GetKey(keyType)));
        }

        /// <param name="sameForSameData">The IV is drawn from the key and the data, so the same data
        /// gives the same bytes (callers compare encrypted blobs to find what they already hold).</param>
        internal static byte[] Encrypt(byte[] data, byte[] key, bool sameForSameData = false)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                if (sameForSameData)
                    using (var mac = new HMACSHA256(key))
                    {
                        byte[] iv = new byte[16];
                        Buffer.BlockCopy(mac.ComputeHash(data), 0, iv, 0, 16);
                        aes.IV = iv;
                    }
                else
                    aes.GenerateIV();
                using (ICryptoTransform t = aes.CreateEncryptor())
                {
                    byte[] body = t.TransformFinalBlock(data, 0, data.Length);
                    byte[] all = new byte[aes.IV.Length + body.Length];
                    Buffer.BlockCopy(aes.IV, 0, all, 0, aes.IV.Length);
                    Buffer.BlockCopy(body, 0, all, aes.IV.Length, body.Length);
                    return all;
                }
            }
        }

        internal static byte[] Decrypt(byte[] data, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform t = aes.CreateDecryptor())
                    return t.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }
    }
}
