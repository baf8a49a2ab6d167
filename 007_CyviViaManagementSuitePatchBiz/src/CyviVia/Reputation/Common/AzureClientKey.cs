/*
 * Turns a core UID into an opaque Base64 key and back: the UID is prefixed with a fixed header,
 * encrypted with Triple DES and Base64 encoded, and DecodeKey reverses each step and checks the
 * header.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CyviVia.Reputation.Common
{
    public class AzureClientKey
    {
        private static readonly string EncoderKey = "ENCODER_KEY_PLACEHOLDER";
        private static readonly string EncryptionHeader = "LDKEY-";

        private static TripleDESCryptoServiceProvider InitializeCryptoServiceProvider()
        {
            // The Triple DES key is the 16-byte MD5 digest of the UTF-8 encoder string, so every
            // call builds the same key.
            var md5 = new MD5CryptoServiceProvider();
            var keyBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(EncoderKey));
            md5.Clear();

            // ECB with no IV makes the output depend only on the input, so the same UID always
            // yields the same key string.
            return new TripleDESCryptoServiceProvider
            {
                Key = keyBytes,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
        }

        public static string GenerateKey(string coreUid)
        {
            var keyWithHeader = Encoding.UTF8.GetBytes(EncryptionHeader + coreUid);
            using (var tdes = InitializeCryptoServiceProvider())
            {
                var cryptoTransform = tdes.CreateEncryptor();
                var resultBytes = cryptoTransform.TransformFinalBlock(keyWithHeader, 0, keyWithHeader.Length);
                return Convert.ToBase64String(resultBytes);
            }
        }

        public static string DecodeKey(string key)
        {
            var keyWithHeaderBytes = Convert.FromBase64String(key);
            using (var tdes = InitializeCryptoServiceProvider())
            {
                var cryptoTransform = tdes.CreateDecryptor();
                var resultBytes = cryptoTransform.TransformFinalBlock(keyWithHeaderBytes, 0, keyWithHeaderBytes.Length);
                var keyWithHeader = Encoding.UTF8.GetString(resultBytes);

                // The header check rejects text that decrypts under this key but was not produced
                // by GenerateKey; malformed Base64 or bad padding throw before this point.
                if (!keyWithHeader.StartsWith(EncryptionHeader))
                {
                    throw new Exception("Invalid key");
                }

                return keyWithHeader.Remove(0, EncryptionHeader.Length);
            }
        }
    }
}
