/*
 * Static wrapper over CryptoHelper: Encrypt calls EncryptWithCore and Decrypt calls Decrypt, both
 * with the same argument 10, so a value only round-trips when both calls use that argument.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
    public class EncryptionHelper
    {
        private static byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static byte[] vector = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public EncryptionHelper()
        {
        }

        public static String Encrypt(String original)
        {
            return CryptoHelper.EncryptWithCore(original, 10);
        }

        public static String Decrypt(String encryptedString)
        {
            return CryptoHelper.Decrypt(encryptedString, 10);
        }
    }
}
