using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Collections;
using System.Data;
using System.Web;
using System.Diagnostics;
using Microsoft.Win32;

using System.Windows.Forms;

using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.UserManagement;
using Database = CyviVia.ManagementSuite.Database;

//warning CS0618: 'CyviVia.ManagementSuite.Database.Database.ExecuteSql(string, System.Data.CommandType, System.Data.IDbDataParameter[])' is obsolete: 'Please use ExecuteSql(string, CommandType, IDbDataParameter[], ref CommandStatus). This will return a status value to the caller indicating if the command succeeded or failed.'
#pragma warning disable 0618
namespace CyviVia.Provisioning.Business
{
	public class Provisioner
    {

        /// <summary>
        /// The boot image names differ only by PE type.
        /// </summary>
        private const string WinPEImageFileName = "prov_winpe.iso"; // Cannot use prov_winpe.img as mtftpd needs iso extension
        private const string LinuxPEImageFileName = "prov_linuxpe.iso";

        public static string GetMediaCreatorDownloadPath(string coreName)
        {
            return @"https://" + coreName + "/ldlogon/provisioning/windows/MakeBootMedia.exe";
        }

        /// <summary>
        /// Returns null or empty if neither the temp file nor the registry value is present.
        /// </summary>
        private static string GetLoginCoreName()
        {
            string loginServer = string.Empty;
            // In case of AC login, core name gets read from temp file, so that drive letter creation
            // anywhere within this code is not required.
            loginServer = ReadLoginCoreNameFromTmp();

            if (string.IsNullOrEmpty(loginServer) || loginServer.Trim().Length <= 0)
            {
                // This is a console login, use registry for core name
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey subKey = hklm.OpenSubKey(@"Software\CyviVia\ManagementSuite");
                if (subKey != null)
                {
                    loginServer = (string)subKey.GetValue("CoreServer");
                }
            }
            return loginServer;
        }

        private static string ReadLoginCoreNameFromTmp()
        {
            // An empty string is returned on a core or local console, and when the file
            // can't be read. The caller's empty check catches it.
            string loginServer = string.Empty;
            if (IsAdditionalConsole())
            {
                string filePath = System.IO.Path.GetTempPath();
                if (filePath != null)
                {
                    filePath = System.IO.Path.Combine(filePath, @"LDMSLoginCoreName");
                    // Read core name from file
                    try
                    {
                        using (StreamReader streamReader = new StreamReader(filePath))
                        {
                            loginServer = streamReader.ReadLine();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return loginServer;
        }

        /// <summary>
        /// Additional consoles start the exe from the core's UNC share. A core or local console
        /// uses the install folder.
        /// </summary>
        public static string GetMediaCreatorPath()
		{
            string filePath = "";
            if (IsAdditionalConsole())
            {
                string loginServer = GetLoginCoreName();
                // Remote console.  We are going to hit for the Makebootmedia.exe on the core.
                // Moved the executable to the ldlogon folder to avoid 65... error. and updated the path

                filePath = string.Format(@"\\{0}\ldlogon\provisioning\windows\MakeBootMedia.exe", loginServer);
            }
            else
            {
                filePath = System.IO.Path.Combine(InstallInfo.InstallPath, @"ldlogon\provisioning\windows\MakeBootMedia.exe");
            }
            return filePath;
        }

        /// <summary>
        /// Also writes the result to disk so the media maker can read it.
        /// </summary>
        public static bool IsWinPEVerified()
        {
            bool bIsVerified = WAIKLicenseAgreementAccepted(); // If we're able to read using KeyValue, then the WAIK License has been accepted
            WritePEVerificationFile(bIsVerified);
            return bIsVerified;
        }

        public static void SetWAIKLicenseAgreementAcceptedKeyValue(int val)
        {
            CyviVia.ManagementSuite.KeyValue.KeyValue kv = new CyviVia.ManagementSuite.KeyValue.KeyValue();
            kv.SetIntValue(Database.CyviViaDatabase.Get().ConnectionString, "WAIKLicenseAgreement", "Accepted", val);
        }

        public static bool WAIKLicenseAgreementAccepted()
        {
            bool waikLicenseAccepted = false;
            int val = 0;
            CyviVia.ManagementSuite.KeyValue.KeyValue kv = new CyviVia.ManagementSuite.KeyValue.KeyValue();
            try
            {
                // Any read failure, such as a missing key, stores 0 and counts as not accepted.
                // Only a value of 1 counts as accepted.
                val = kv.GetIntValue(Database.CyviViaDatabase.Get().ConnectionString, "WAIKLicenseAgreement", "Accepted");
            }
            catch
            {
                SetWAIKLicenseAgreementAcceptedKeyValue(val); // try and create an empty block in the Provisioning section of the keyvalue database (false value by default)
            }

            if (val == 1)
            {
                waikLicenseAccepted = true;
            }

            return waikLicenseAccepted;
        }

        public static void ErrorWAIKMessage()
        {
            MessageBox.Show(L10n.GetString("Provisioning.Error.winpeNotValidated"), L10n.GetString("Message.Title.CyviViaManagementSuite"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// True only when the Console feature is set and the Core feature is not. A value in the
        /// Features key that is not a number throws a FormatException.
        /// </summary>
        private static bool IsAdditionalConsole()
        {
            bool bIsAdditionConsole = false;
            bool bIsConsole = false;
            bool bIsCore = false;

            RegistryKey hklm = Registry.LocalMachine;
            if (hklm != null)
            {
                RegistryKey subKey = hklm.OpenSubKey(@"Software\CyviVia\CyviViaSoftware\Features");
                if (subKey != null)
                {
                    string sCore = (string)subKey.GetValue(@"Core");
                    
                    if (sCore != null && Convert.ToInt32(sCore)!=0)
                    {
                        bIsCore = true;
                    }
                    string sConsole = (string)subKey.GetValue(@"Console");
                    if (sConsole != null && Convert.ToInt32(sConsole) != 0)
                    {
                        bIsConsole = true;
                    }
                }
            }

            if ((!bIsCore) && (bIsConsole))
            {
                bIsAdditionConsole = true;
            }

            return bIsAdditionConsole;
        }

        /// <summary>
        /// Failures are ignored. The file holds a single bool byte, written by BinaryWriter.
        /// </summary>
        private static void WritePEVerificationFile(bool IsVerified)
        {
            string filePath = "";
            if (IsAdditionalConsole())
            {
                // This is an additional console
                // Just use the temp path here as the PEVerification.bin doesn't need to be persisted.

                filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"ProvMakeUsbMedia");
                if (filePath != null)
                {
                    try
                    {
                        if (!Directory.Exists(filePath))
                        {
                            Directory.CreateDirectory(filePath); // Need to create the folder first
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                filePath = Path.Combine(filePath, @"PEVerificationFile.bin");
            }
            else
            {
                // Local console
                filePath = System.IO.Path.Combine(InstallInfo.InstallPath, @"ldlogon\provisioning\windows\PEVerificationFile.bin");
            }

            // Write out PE Verification File
            try
            {
                using (FileStream fsout = new FileStream(filePath, FileMode.Create))
                {
                    BinaryWriter binWriter = new BinaryWriter(fsout);
                    binWriter.Write(IsVerified);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns one element per PreBoot_Environments value, and only if the user has the
        /// ProvisioningIsVisible right; otherwise the list is empty and err is set by the check.
        /// </summary>
        public static bool GetPreBoot_Environments(out ArrayList provisioninglistelementList, ref PError err)
        {
            provisioninglistelementList = new ArrayList();
            bool succeeded = true;

            if (!succeeded)
            {
                return false;
            }

            try
            {
                if (succeeded)
                {
                    // If a user does not have "ProvisioningIsVisible" right, they shouldn't be able to see any media types.
                    succeeded = PUser.ValidateProvisioningIsVisibleRight(ref err);
                }

                if (succeeded)
                {
                    // Loop through each Provisioning_Types
                    foreach (string xtpTemplate in Enum.GetNames(typeof(PreBoot_Environments)))
                    {
                        ProvisioningListElement element = new ProvisioningListElement();
                        element.Name = string.Format("Provisioning.PreBoot_Environments.{0}", xtpTemplate);
                        element.UIName = L10n.GetString(element.Name);
                        element.Index = (int)Enum.Parse(typeof(PreBoot_Environments), xtpTemplate); ;

                        // Add to list
                        provisioninglistelementList.Add(element);
                    }
                }
            }
            catch (Exception ex)
            {
                succeeded = false;
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
            }
            return succeeded;
        }
        
        public static string GetUserName(int userId)
		{
			// Get templateId from BaseIdn
			ConsoleUser cu = ConsoleUser.Get(userId);

			if (null != cu)
				return cu.UserName;
			else
				return string.Format(L10n.GetString("Provisioning.NonExistentUser"), userId);
		}

		public static string GetNameForTemplate(string name, DateTime date )
		{
			//Pattern: name upper case date
			// <name> <MM/dd/yyyy>
			return string.Format( "{0} {1}", name, date.ToString( PBL.GetDateTimeFormatString() ) );
		}

        public static string GetDateTimeStringForUIAppend()
        {
            return( PBL.GetDateTimeStringForUIAppend() );
        }

        /// <summary>
        /// Adds ".xtp" unless the name already ends with it (any letter case). A name of exactly
        /// ".xtp" still gets a second one. Characters that are not allowed in file names become
        /// '_', for example "a/b" becomes "a_b.xtp".
        /// </summary>
        public static string MakeXtpFileNameFromTemplateName( string baseName )
		{
			//Create name.xtp from the Template's name.
		
			//Add ".xtp" to the end.
			string fileName = baseName;

			int intLength = fileName.Length;

			if ( intLength <= 4  ||  fileName.Substring( intLength - 4 ).ToLower() != ".xtp")
				fileName += ".xtp";
			
			//Replace non-standard file characters with '_'.
			//: / \ ; ?
			return fileName.Replace(':', '_')
				.Replace( '/', '_')
				.Replace( '\\', '_')
				.Replace( '?', '_')
				.Replace( '*', '_')
				.Replace( '&', '_')
				.Replace( '|', '_')
				.Replace( '<', '_' )
				.Replace( '>', '_' )
				.Replace( '"', '_');
		}
        
        /// <summary>
        /// Always returns bReturn and never sets err.
        /// </summary>
        internal static bool CleanupAndExit(bool bReturn, int reference, ref PError err)
		{
			bool bResult = true;
			if (bResult == false)
			{
				err = new PError("L10n.Provisioning.Error.InvalidDatabaseConnection",null,PBL.DEBUGLOC, err);
				bResult = false;
			}
			return bResult && bReturn;
		}

		/// <summary>
		/// Returns true as soon as Process.Start returns without throwing; the exit result is not
		/// checked.
		/// </summary>
		public static bool LaunchMediaCreator()
		{
			bool bSuccess = false;
            PRollingLog log = new PRollingLog("LaunchMediaCreator");
            string exePath = GetMediaCreatorPath();
            log.Log(PRollingLog.logLevel.INFO, "Launching media creator at [{0}]", exePath);

			try
			{  
                System.Diagnostics.Process p;

                ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
                // Check if WinPE has been verified through the WAIK automated License Agreement Acceptance
                // If it hasn't been verified then we need to set a flag here that it doesn't check WinPE
                if (IsWinPEVerified())
                {
                    startInfo.Arguments = string.Empty;
                }
                else
                {
                    // Tells the media maker to skip WinPE when the license acceptance isn't
                    // recorded.
                    startInfo.Arguments = "/nowinpe";
                }
                
                startInfo.CreateNoWindow = false;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                p = System.Diagnostics.Process.Start(startInfo);

                bSuccess = true;
            }
			catch( Exception ex)
			{
                log.Log(PRollingLog.logLevel.ERROR, "Unable to launch media creator: [{0}]", ex.Message);
            }

			return bSuccess;
		}
	}

    public class ProvisioningListElement
    {
        public string Name;
        public String UIName;
        public int Index; // Holds the Provisioning_Type enum (below)
    };
}
#pragma warning restore 0618
