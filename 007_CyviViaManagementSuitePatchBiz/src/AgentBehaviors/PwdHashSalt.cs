/*
 * Hashes passwords with a salt and checks them later. The salt string is UTF-8 encoded and fed
 * with the password to PBKDF2 (Rfc2898DeriveBytes) for 20000 iterations. The 64 derived bytes are
 * hashed once more with SHA-256 and returned as lowercase hex. Compute with an out salt creates a
 * fresh random salt that the caller must store, and Validate recomputes the hash with that stored
 * salt and compares the results as strings.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    internal class PwdHashSalt
    {
        /* NOTE, THIS CLASS CANNOT BE USED TO VALIDATE HASHED PASSWORD FROM COREPATCH 9.x and below *
         *       IF Microsoft.Win32.LANDesk.SoftwarePatch.AnyEncrypt HAS BEEN USED TO ENCRYPT THE     *
         *       PASSWORD                                                                            */

        private const int iterations = 20000; //Controls performance of operation
        /// <summary>
        /// The salt is counted in random bytes, not characters: 32 bytes become a 44-character
        /// Base64 string, and that string's UTF-8 bytes are what PBKDF2 receives as salt.
        /// </summary>
        private const int saltSize = 32; // #of bytes

        private static string GenerateRandomCryptographicKey(int keyLength)
        {
            byte[] cryptoRandomByteArray = new byte[keyLength];
            using (RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(cryptoRandomByteArray);
            }
            return Convert.ToBase64String(cryptoRandomByteArray);
        }

        private static string BinToHex(byte[] arrBytes)
        {
            StringBuilder strBuff = new StringBuilder();
            foreach (byte b in arrBytes)
            {
                // Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 digest yields
                // 64 characters; Validate(byte[]) depends on this matching Compute's output
                // exactly.
                strBuff.Append(b.ToString("x2").ToLower());
            }
            return strBuff.ToString();
        }

        public static string Compute(string password, string salt)
        {
            string result;
            byte[] saltBytes = System.Text.Encoding.UTF8.GetBytes(salt);
            Rfc2898DeriveBytes hashedBytes = new Rfc2898DeriveBytes(password, saltBytes, iterations);
            byte[] bytesBeforeSha256 = hashedBytes.GetBytes(64);

            using (SHA256CryptoServiceProvider sha256Provider = new SHA256CryptoServiceProvider())
            {
                byte[] hashedDataBytes = sha256Provider.ComputeHash(bytesBeforeSha256);
                //Convert to HEX
                result = BinToHex(hashedDataBytes);
            }
            return result;
        }

        public static string Compute (string password, out string salt)
        {
            salt = GenerateRandomCryptographicKey(saltSize);

            return Compute(password, salt);
        }

        public static bool Validate(string passwordHash, string salt, string passwordToValidate)
        {
            string hashedpasswordToValidate = Compute(passwordToValidate, salt);

            // The comparison is culture-sensitive and case-sensitive, so a stored hash in
            // uppercase hex would fail because Compute always emits lowercase.
            return String.Compare(passwordHash, hashedpasswordToValidate) == 0;
        }
        /* Note, SAs will use byte[] */
        public static bool Validate(byte[] passwordHash, string salt, string passwordToValidate)
        {
            return Validate(BinToHex(passwordHash), salt, passwordToValidate);
        }
    }
}
