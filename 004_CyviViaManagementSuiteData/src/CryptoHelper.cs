using System;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Information;
using CYVIVIA.LDCrypto.Facade;
using CyviVia.ManagementSuite.Data.Core_Request;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Handles encryption and decryption - with core if a core is configured,
	/// or locally otherwise.
	/// </summary>
	public class CryptoHelper
	{
        /// <summary>
        /// Determine if our core is operating in secure mode.
        /// </summary>
        /// <returns></returns>
        public static bool IsSecureKeyMode()
        {
            // The result is cached per core. The core counts as being in secure mode when
            // encrypting a fixed probe does not give the fixed value compared below.
            Func<bool> factoryMethod = delegate()
            {
                string coreString = EncryptWithCore("test", 1);
                if (String.Compare(coreString, "FpoouQ==") != 0)
                    return true;

                return false;
            };

            return DBCache.GetCoreDataItem("IsSecureKeyMode", factoryMethod);
        }

        /// <summary>
        /// Encrypt a string using the core or locally.  Logs any errors.
        /// </summary>
        /// <param name="original"></param>
        /// <param name="keytype"></param>
        /// <returns></returns>
        public static string EncryptWithCore(string original, int keytype)
        {
            // Local
            if (DBCache.db.IsCore)
            {
                try
                {
                    CryptUtils crypt = new CryptUtils();
                    string result = crypt.Encrypt(original, keytype);
                    return result;
                }
                catch (Exception ex) { RollingLog.Log("EncryptString failed: [{0}]", ex.Message); }

                return null;
            }
            else
            {
                CoreRequest corereq = new CoreRequest();
                corereq.Url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", DBCache.db.CoreName);
                // The timeout is in milliseconds, so this is five minutes.
                corereq.Timeout = 300000;
                corereq.Credentials = UserSessionCache.GetNetworkCredentials();

                return corereq.EncryptString(original, keytype);
            }
        }

        /// <summary>
        /// Decrypt a string encrypted using the core.
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="keytype"></param>
        /// <returns></returns>
        public static string Decrypt(string encryptedString, int keytype)
        {
            // Local
            if (DBCache.db.IsCore)
            {
                try
                {
                    CryptUtils crypt = new CryptUtils();
                    string result = crypt.Decrypt(encryptedString, keytype);
                    return result;
                }
                catch (Exception ex) { RollingLog.Log("DecryptString failed: [{0}]", ex.Message); }

                return null;
            }
            // no secondary
            throw new ApplicationException(DataStrings.ErrorDecryptNotAvailable);
        }
	}
}
