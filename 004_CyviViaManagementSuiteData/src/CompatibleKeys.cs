/*
 * Integer codes for compatible key kinds, plus the localized display name for the setting.
 */
namespace CyviVia.ManagementSuite.Data
{
	public class CompatibleKeys
	{
		public const int Standard = 0;
		public const int RC4_Common = 1;
		public const int DES_Common = 10;
		public const int TripleDES_AZURE = 20;
		public const int PPassword_Provisioning = 30;

		public static string GetKeyName() { return DataStrings.TextCompatibleKeyName; }
	}
}
