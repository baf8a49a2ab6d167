/*
 * Passes strings to CryptoHelper for encryption and decryption, always with key type 0, so callers
 * need not choose a key type.
 */
using System;

using CyviVia.ManagementSuite.Data;
using CYVIVIA.LDCrypto.Facade;

namespace CyviVia.ManagementSuite.Data
{
	public class ExchangeCrypt
	{
		private const int KEY_TYPE_STANDARD = 0;
		
		public static String Encrypt(String original)
		{
			return CryptoHelper.EncryptWithCore(original, KEY_TYPE_STANDARD);
		}

		public static String Decrypt(String encryptedString)
		{
			return CryptoHelper.Decrypt(encryptedString, KEY_TYPE_STANDARD);
		}
	}
}
