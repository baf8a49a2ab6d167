/*
 * Presents a scripted-install action's settings as typed properties: install type, boot image,
 * kernel and initrd, script IDs, winnt32 path, credentials, install drive and force-reboot flag.
 * Most are stored as strings through the base helpers. OSDef loads the template's final operating
 * system on first use, and WriteOSDef stores it as XML under "final-os". The password is encrypted
 * on write and decrypted on read unless pIsVariable is set, so that flag has to be set before the
 * password. InitializeDefaults simply empties the parameter table.
 */
using System;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Scripted_install : PAction_Base
    {
        /// <summary>
        /// Cached OS definition filled by OSDef.
        /// </summary>
        protected POSDef osDef;
        
        protected const string pOSDef_HashtableKey = "final-os";
        protected const string pInstallType_HashtableKey = "installtype";
        protected const string pInstallType_pxe_reboot = "PXE reboot";
        protected const string pInstallType_remote_install = "remote install";
        protected const string pBooting_HashtableKey = "bootimg";
        protected const string pMasterSysprepId_HashtableKey = "masterSysprepID";
        protected const string pInitrd_HashtableKey = "initrd";
        protected const string pKernel_HashtableKey = "kernel";
        protected const string pScriptId_HashtableKey = "scriptidKickstart";
        protected const string pAdditionalParameters_HashtableKey = "additionalParameters";
        protected const string pForceReboot_HashtableKey = "ForceReboot";
        protected const string pScriptLuid_HashtableKey = "scriptid";
        protected const string pWinnt32Path_HashtableKey = "winnt32path";
        protected const string pUsername_HashtableKey = "username";
        protected const string pIsVariable_HashtableKey = "PasswordIsVariable";
        protected const string pIsEncrypted_HashtableKey = "PasswordIsEncrypted";
        protected const string pPassword_HashtableKey = "password";
        protected const string pInstallDrive_HashtableKey = "installDrive";

        public void InitializeDefaults()
        {
            Clear();
        }

        public override bool Valid
        {
            get
            {
                if (_action != null && _action.ActionType == (int)ProvisioningAction.SCRIPTED_INSTALL) return true;
                else return false;
            }
        }


        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows) return true;
            else return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            if (pe == PreBoot_Environments.WindowsPE) return true;
            return false;
        }
        public POSDef OSDef
        {
            get
            {
                // Loads once; while there is no template, or when the lookup fails, the cache
                // stays null and the next read tries again.
                if (Valid && osDef == null)
                {
                    PError err = null;
                    if (Template != null && !POSDef.GetOS(Template.Final_OS, out osDef, ref err))
                    {
                        osDef = null;
                    }
                }
                return osDef;
            }
        }
        protected void WriteOSDef()
        {
            // Writes the definition's XML only when export succeeds with a non-empty string,
            // adding or replacing the "final-os" entry and marking the action for commit.
            if (Valid && OSDef != null)
            {
                string s = null;
                if (OSDef.ExportXml(out s))
                    if (s != null && s.Length > 0)
                    {
                        if (_action.HDParameters.Contains(pOSDef_HashtableKey))
                            _action.HDParameters[pOSDef_HashtableKey] = s;
                        else _action.HDParameters.Add(pOSDef_HashtableKey, s);
                        _action.NeedsToCommit = true;
                    }
            }
        }
        public int Preboot_OS
        {
            get
            {
                // Without a template the WindowsPE value is assumed.
                if (Template != null) return Template.Preboot_OS;
                return (int)PreBoot_Environments.WindowsPE;
            }
        }

		
		public bool pInstallType
        {
            get
            {
				// True means "PXE reboot"; a missing or any other value reads false.
				string s = GetStringValueByKey(pInstallType_HashtableKey);
				if (s == pInstallType_pxe_reboot) return true;
				return false;
            }
            set
            {
                // Ignored on an invalid action; otherwise false stores "remote install".
                if (Valid)
				{
					string instType = value ? pInstallType_pxe_reboot : pInstallType_remote_install;
                    SetStringValueByKey(pInstallType_HashtableKey, instType);
				}
            }
        }

		public string pBooting
		{
			get
			{
				return GetStringValueByKey(pBooting_HashtableKey);
			}
			set
			{
				SetStringValueByKey(pBooting_HashtableKey, value);
			}
		}

	

        public string pMasterSysprepId
        {
            get
            {
                return GetStringValueByKey(pMasterSysprepId_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pMasterSysprepId_HashtableKey, value);
            }
        }

        public string pInitrd
        {
            get
            {
                return GetStringValueByKey(pInitrd_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pInitrd_HashtableKey, value);
            }
        }
        public string pKernel
        {
            get
            {
                return GetStringValueByKey(pKernel_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pKernel_HashtableKey, value);
            }
        }
        /// <summary>
        /// Stored under "scriptidKickstart", a different key from pScriptLuid's "scriptid".
        /// </summary>
        public string pScriptIdKickstart
        {
            get
            {
                return GetStringValueByKey(pScriptId_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pScriptId_HashtableKey, value);
            }
        }

        public string pAdditionalParameters
        {
            get
            {
                return GetStringValueByKey(pAdditionalParameters_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pAdditionalParameters_HashtableKey, value);
            }
        }
        public bool pForceReboot
        {
            get
            {
                string value = GetStringValueByKey(pForceReboot_HashtableKey);
                // Defaults to true when unset or empty; other text goes through Convert.ToBoolean,
                // which accepts "True"/"False" in any case and throws FormatException for anything
                // else.
                return value == null || string.Empty == value || Convert.ToBoolean(value);
            }
            set
            {
                // bool.ToString writes "True" or "False", which Convert.ToBoolean reads back.
                SetStringValueByKey(pForceReboot_HashtableKey, value.ToString());
            }
        }

        public string pScriptLuid
        {
            get
            {
                return GetStringValueByKey(pScriptLuid_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pScriptLuid_HashtableKey, value);
            }
        }
        public string pWinnt32Path
        {
            get
            {
                return GetStringValueByKey(pWinnt32Path_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pWinnt32Path_HashtableKey, value);
            }
        }
        public string pUsername
        {
            get
            {
                return GetStringValueByKey(pUsername_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pUsername_HashtableKey, value);
            }
        }

        public bool pIsVariable
        {
            get
            {
                string value = GetStringValueByKey(pIsVariable_HashtableKey);
                // Unlike pForceReboot, an unset or empty value reads false here.
                return value != null && string.Empty != value && Convert.ToBoolean(value);
            }
            set
            {
                // Both flags are written as opposites, so after this setter "PasswordIsEncrypted"
                // holds the reverse of "PasswordIsVariable".
                SetStringValueByKey(pIsVariable_HashtableKey, value.ToString());
                SetStringValueByKey(pIsEncrypted_HashtableKey, (!value).ToString());
            }
        }
        public string pPassword
        {
            get
            {
                // The stored text is decrypted unless the variable flag is on. Example: with
                // pIsVariable true, "%PWD%" is stored as is; switching the flag to false
                // afterwards makes this getter pass that raw text to Decrypt.
                string pwd = GetStringValueByKey(pPassword_HashtableKey);
                if(pIsVariable) return pwd;
                else return PPassword.Decrypt(pwd);
            }
            set
            {
                // Encryption depends on the flag at the moment of writing, so set pIsVariable
                // first.
                SetStringValueByKey(pPassword_HashtableKey, pIsVariable ? value : PPassword.Encrypt(value));
            }
        }
        public string pInstallDrive
        {
            get
            {
                return GetStringValueByKey(pInstallDrive_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pInstallDrive_HashtableKey, value);
            }
        }

        public PAction_Scripted_install(IParameters action)
        {
            _action = action;
        }
        /// <summary>
        /// Removes every parameter, including the stored final-os XML.
        /// </summary>
        public void Clear()
        {
            if (_action != null)
                _action.HDParameters.Clear();
        }
    }
}
