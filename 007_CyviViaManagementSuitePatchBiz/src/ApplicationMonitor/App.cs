using System;
using System.Collections.Generic;
using System.Text;

namespace CyviVia.ManagementSuite.PatchBiz.ApplicationMonitor
{
    /// <summary>
    /// An application an agent's application monitor reports on, read from the report's
    /// "Key=Value" tokens: AppName, ProductName, CompanyName and Description arrive Base64-encoded;
    /// ImageName, FileSize, Version and the hashes as plain text; each Patch token names one patch
    /// the report ties to the application, as "VulId,Name,Impact[,CoreTaskID]".
    /// </summary>
    public class App
    {
        public string appName = String.Empty;
        public string imageName = String.Empty;
        public long fileSize;
        public string productName = String.Empty;
        public string companyName = String.Empty;
        public string description = String.Empty;
        public string version = String.Empty;
        public string sha1 = String.Empty;
        public string sha256 = String.Empty;
        public string md5 = String.Empty;
        public List<AssociatedPatches> associatedPatches = new List<AssociatedPatches>();

        public App(string[] tokens)
        {
            foreach (String specifier in tokens)
            {
                String[] pair = specifier.Split(new char[] { '=' }, 2);
                String key = pair[0];
                String val = pair[1];
                switch (key)
                {
                    case "AppName": appName = Base64Decode(val); break;
                    case "ImageName": imageName = val; break;
                    case "FileSize": long.TryParse(val, out fileSize); break;
                    case "ProductName": productName = Base64Decode(val); break;
                    case "CompanyName": companyName = Base64Decode(val); break;
                    case "Description": description = Base64Decode(val); break;
                    case "Version": version = val; break;
                    case "sha1": sha1 = val; break;
                    case "sha256": sha256 = val; break;
                    case "md5": md5 = val; break;
                    case "Patch":
                        string[] p = val.Split(',');
                        int impact;
                        int.TryParse(p.Length > 2 ? p[2] : "", out impact);
                        associatedPatches.Add(new AssociatedPatches(p[0], p.Length > 1 ? p[1] : "", impact, p.Length > 3 ? p[3] : ""));
                        break;
                }
            }
        }

        /// <summary>The UTF-8 text a Base64 value holds.</summary>
        public static string Base64Decode(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
