// Stand-in for the core's licence service. No key is made and none is accepted: every feature's
// licence comes back not purchased and not authorized, so the jobs behind a licence check stop at
// it, and the authorization document lists no feature.
using System;
using System.Text;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>One feature's licence as the service reports it.</summary>
    public class License
    {
        public License(string feature)
        {
            Feature = feature;
            UtcExpirationDate = DateTime.MinValue;
        }

        public string Feature { get; private set; }
        public bool IsPurchased { get; private set; }
        public bool IsAuthorized { get; private set; }
        public DateTime UtcExpirationDate { get; private set; }
    }

    public class LicenseManager
    {
        /// <summary>The installed product version (Setup\Version\ProductVersion), "0.0" when not set.</summary>
        public static string CurrentDatabaseDLLVersionStatic
        {
            get { return LicenseSettings.GetVersionString(); }
        }

        public License GetLicense(string feature, string version)
        {
            return new License(feature);
        }

        /// <summary>The software licence monitoring part is not authorized either.</summary>
        public bool IsSLMAuthorized()
        {
            return false;
        }

        public byte[] GetAuthorizationDocumentAsByteArray()
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><Authorization><Features /></Authorization>");
        }
    }

    public static class LicenseSettings
    {
        public static string GetVersionString()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Setup\Version"))
                {
                    object v = k == null ? null : k.GetValue("ProductVersion");
                    return v == null ? "0.0" : v.ToString();
                }
            }
            catch (Exception)
            {
                return "0.0";
            }
        }
    }
}
