/*
 * Static password helpers: encryption through CryptoHelper, decryption that depends on the
 * database type, random strings, and detection of single % variable markers.
 */
using System;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using System.Text.RegularExpressions;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.Provisioning.Business
{
    public class PPassword
    {
        public PPassword() { }

        public static string Encrypt(string data)
        {
            return CryptoHelper.EncryptWithCore(data, 30);
        }
        public static string Decrypt(string data)
        {
            // On a database that is not core, the result is a random uppercase-and-digit string of
            // the same length as the input, not a decryption.
            if (DBCache.db.IsCore)
            {
                return CryptoHelper.Decrypt(data, 30);
            }
            return DecryptFake(data);
        }

        public static string DecryptFake(string data)
        {
            string safe = RandomString(data.Length);
            return safe;
        }

        public static string RandomString(int length)
        {
            var random = new Random();

            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        public static bool HasVariable(string str)
        {
            // Matches a % that is not part of %% and is followed by a character. For example,
            // "a%b" matches, while "%%x" and "x%" do not.
            Regex pattern = new Regex("^%[^%]|[^%]%[^%]");
            Match match = pattern.Match(str);
            if(match != null && match.Success)
            {
                return true;
            }
            return false;
        }
    }
}
