/*
 * Builds absolute paths under the product's setup directory (DB.SetupPath) by joining fixed
 * subfolder names, and ends each directory path with a separator. CoreSharePath maps a UNC path on
 * this core's ldmain or ldlogon share to the matching folder under the local install path,
 * matching the host by its first label against the core's short name. GetCurrentAssemblyPath turns
 * the executing assembly's codebase URI into a file-system directory.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Management;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.Provisioning.Business
{
	public class InstallInfo
	{
        // do not change these to reflect INSTALLDIR changes in the setup projects.
        private const string ldmsRegPath = @"Software\CyviVia\ManagementSuite\Setup";
        private const string ldsmRegPath = @"Software\CyviVia\ServerManager\Setup";
        private const string regKeyForPath = "LdmainPath";

	    private const string ldlogonDir			= @"ldlogon";
	    private const string cacheDir			= @"cache";
        private const string provConfigDir		= @"ldlogon\Provisioning\config";
        private const string provContentServerAndCoreDownloadDirectory = @"provisioning88";

        private static string _ldmainPath = string.Empty;

        /// <summary>
        /// Every path in this class is derived from this value, and it is read again on each access
        /// rather than cached.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                return DB.SetupPath;
            }
        }
        public static string LDLogonPath
        {
            get
            {
                // The trailing separator lets callers append a file name directly, e.g. C:\Prog\X
                // becomes C:\Prog\X\ldlogon\.
                string logonPath = 
                    Path.Combine(InstallPath, ldlogonDir) + Path.DirectorySeparatorChar;
                return logonPath;
            }
        }
        public static string CachePath
        {
            get
            {
                string cachPath = 
                    Path.Combine(InstallPath, cacheDir) + Path.DirectorySeparatorChar;
                return cachPath;
            }
        }
        public static string ProvConfigPath
        {
            get
            {
                string cachPath = 
                    Path.Combine(InstallPath, provConfigDir) + Path.DirectorySeparatorChar;
                return cachPath;
            }
        }
        public static string ProvCachePath
        {
            get
            {
                string cachPath = 
                    Path.Combine(Path.Combine(InstallPath, cacheDir), provContentServerAndCoreDownloadDirectory) + 
					Path.DirectorySeparatorChar;
				return cachPath;
            }
        }

		public static string ProvisioningContentServerAndCoreDownloadDirectory
		{
			get
			{
				// Returns only the bare folder name, not a path.
				return provContentServerAndCoreDownloadDirectory;
			}
		}

        /// <summary>
        /// A path on this core's own ldmain share (\\<this core>\ldmain\...) is that path in the install
        /// folder, one on its ldlogon share in the install folder's ldlogon; any other stays as it is.
        /// </summary>
        public static string CoreSharePath(string path)
        {
            // Group 1 is the host up to its first dot, so a fully qualified host matches by short
            // name. "ldmain\" is consumed, but "ldlogon\" is only looked ahead at, so it stays in
            // group 3. Example with core short name core1: \\core1.lan\ldmain\sub\f.txt gives
            // <install>\sub\f.txt, and \\CORE1\ldlogon\a.exe gives <install>\ldlogon\a.exe.
            Match share = Regex.Match(path, @"^\\\\([^\\.]+)[^\\]*\\(ldmain\\|(?=ldlogon\\))(.*)$", RegexOptions.IgnoreCase);
            // Host names are compared case-insensitively. Paths on another host or another share
            // come back unchanged.
            if(!share.Success || !string.Equals(share.Groups[1].Value, CyviVia.ManagementSuite.Database.DBCache.db.CoreShortName, StringComparison.OrdinalIgnoreCase))
                return path;
            return Path.Combine(InstallPath, share.Groups[3].Value.Replace('\\', Path.DirectorySeparatorChar));
        }

        private static string CodebaseToPath( string codebase )
        {
            codebase = codebase.Replace('/', Path.DirectorySeparatorChar);
            int i = codebase.IndexOf(":") + 1;
            while(codebase[i] == Path.DirectorySeparatorChar) 
            {
                i++;
            }
            // A Unix path keeps its leading separator (file:///usr/x gives /usr/x, file:///C:/x C:\x).
            return codebase.Substring( Path.DirectorySeparatorChar == '/' ? i - 1 : i );
        }

        public static string GetCurrentAssemblyPath()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            if( thisAssembly == null )
            {
                return string.Empty;
            }

            // Uses the assembly's CodeBase URI, turned into a plain path, and returns only its
            // directory.
            string assemblyPath = CodebaseToPath( thisAssembly.GetName().CodeBase );
            return Path.GetDirectoryName( assemblyPath );
        }
	}
}
