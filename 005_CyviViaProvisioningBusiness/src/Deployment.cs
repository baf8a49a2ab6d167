/*
 * Wraps a provisioning action's parameter dictionary in typed accessors, and holds the value
 * objects and path rules used when deploying to PXE targets. PAction_Base reads and writes string,
 * int, bool and nested HybridDictionary values under string keys in the action's HDParameters, and
 * its setters flag the action as needing a commit. PAction_Deploy_profile exposes a fixed set of
 * profile keys in the same style through its own Action field. PXEListStruct and ReservationStruct
 * only carry values, and CPPRaxferWrapper binds three native functions. PXEServerStruct builds
 * server file paths by joining its system directory with fixed relative subdirectories.
 */
using System;
using System.Collections;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Collections.Specialized;
using CyviVia.ManagementSuite.Diagnostics;
using System.Security.Cryptography;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Base for actions backed by an IParameters object. Every helper here does nothing, or returns
    /// an empty or null result, while Valid is false, so derived classes change what counts as
    /// usable by overriding Valid.
    /// </summary>
    public class PAction_Base
    {
        /// <summary>
        /// Null keeps the base Valid false, so every helper below is a no-op.
        /// </summary>
        protected IParameters _action;

        /// <summary>
        /// True once _action is set. Derived types override this to add conditions, and each helper
        /// below checks it before touching the dictionary.
        /// </summary>
        public virtual bool Valid
        {
            get
            {
                if ( _action != null )
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Cache for Template; stays null until a lookup succeeds.
        /// </summary>
        PTemplate template = null;
        /// <summary>
        /// Builds the template on first read and reuses it afterward. When the action is not Valid
        /// or has no template (TemplateId 0 or below), this returns null and the check repeats on
        /// the next read.
        /// </summary>
        protected PTemplate Template
        {
            get
            {
                if ( Valid && template == null && _action.TemplateId > 0 )
                    template = new PTemplate( _action.TemplateId );

                return template;
            }
        }

        /// <summary>
        /// The default accepts every final OS; actions limited to certain OS families override it.
        /// </summary>
        public virtual bool ValidForFinalOS( POSDef os )
        {
            return true;
        }

		/// <summary>
		/// The default accepts every preboot environment.
		/// </summary>
		public virtual bool ValidForPrebootOS( PreBoot_Environments pe )
		{
			return true;
		}

        // Get the raw hybridDictionary value of any key you want.
		protected string GetStringValueByKey( string key )
        {
			// A missing key and an invalid action both give string.Empty, so callers cannot tell
			// an absent key from a stored empty string.
			if ( Valid && _action.HDParameters.Contains( key ) )
			{
				return _action.HDParameters[key].ToString();
			}
			return string.Empty;
        }

		// set the value of the hybridDictionary
		protected void SetStringValueByKey( string key, string value )
		{
			if ( Valid )
			{
				if ( _action.HDParameters.Contains( key ) ) 
				{
					// Writing an identical value returns early, so NeedsToCommit is not raised for
					// a no-op. For example, if "5" is stored, SetIntValueByKey(key, 5) leaves the
					// flag unchanged.
					if ( _action.HDParameters[key].ToString() == value ) return ;

					_action.HDParameters[key] = value;
				}
				else
				{
					_action.HDParameters.Add( key, value );
				}

				// Reached only after an actual add or change.
				_action.NeedsToCommit = true;
			}
		}

		/// <summary>
		/// Returns null for a missing or empty value. A stored non-numeric string such as "abc"
		/// makes Convert.ToInt32 throw FormatException instead of returning null.
		/// </summary>
		protected int? GetIntValueByKey( string key )
		{
			string sVal = GetStringValueByKey( key );

			if (( sVal != null ) && ( string.Empty != sVal ) )
				return Convert.ToInt32( sVal );
			else
				return null;
		}

		/// <summary>
		/// Stored as the decimal text from int.ToString, which GetIntValueByKey parses back.
		/// </summary>
		protected void SetIntValueByKey( string key, int value )
        {
			SetStringValueByKey( key, value.ToString() );
        }


		/// <summary>
		/// Reads "True" or "False" in any letter case, as written by SetBoolValueByKey. Any other
		/// non-empty text makes Convert.ToBoolean throw FormatException.
		/// </summary>
		protected bool? GetBoolValueByKey( string key )
		{
			string sVal = GetStringValueByKey( key );

			if (( sVal != null ) && ( string.Empty != sVal ) )
				return Convert.ToBoolean( sVal );
			else
				return null;
		}

        protected void SetBoolValueByKey( string key, bool value )
        {
			SetStringValueByKey( key, value.ToString() );
        }


		// Set an entire hashtable as a value into the hybriddictionary.
		// NOTE: this hashtable must be a HybridDictionary, not a Hashtable, 
		//       because it needs to be an exact type match when we try to get
		//       it out below. 
		protected void SetSubHDByKey( string key, HybridDictionary subHD )
		{
			// Unlike SetStringValueByKey there is no equality check, so storing a sub-dictionary
			// always raises NeedsToCommit, even when it is the same instance.
			if ( Valid )
			{
				if ( _action.HDParameters.Contains( key ) ) 
				{
					_action.HDParameters[key] = subHD;
				}
				else
				{
					_action.HDParameters.Add( key, subHD );
				}

				_action.NeedsToCommit = true;
			}
		}


		/// <summary>
		/// The as-cast yields null when the stored value is not a HybridDictionary (for example a
		/// Hashtable or a string). A null result can therefore mean either a missing key or a value
		/// of another type.
		/// </summary>
		protected HybridDictionary GetSubHDByKey( string key )
		{
			if ( Valid && _action.HDParameters.Contains( key ) )
			{
				// need to look at carefully here, because the subHD may not be of the exact
				// local variables hash type.
				HybridDictionary subHashtable = _action.HDParameters[key] as HybridDictionary;
				return subHashtable; 
			}
			return null;
		}

		/// <summary>
		/// Removal does not raise NeedsToCommit; a missing key or an invalid action is ignored.
		/// </summary>
		protected void RemoveKey( string key )
		{
			if ( Valid && _action.HDParameters.Contains( key ) )
			{
				_action.HDParameters.Remove( key );
			}
		}

		
    }


    /// <summary>
    /// Profile deployment action. Its properties read and write HDParameters directly through its
    /// own Action field, set by the constructor, rather than through the base helpers. Each boolean
    /// option is kept as "True" or "False" text.
    /// </summary>
    public class PAction_Deploy_profile : PAction_Base
	{
		/// <summary>
		/// Used by Valid and by every property in this class.
		/// </summary>
		protected IParameters Action;

		/// <summary>
		/// Dictionary keys under which this action keeps its values in HDParameters.
		/// </summary>
		protected const string profileStoreShareHashtableKey   = "ProfileUNCPath";
		protected const string useComputerNameHashtableKey     = "ComputerNameOption";
		protected const string useMacAddressHashtableKey       = "MacAddressOption";
		protected const string useSerialNumberHashtableKey     = "SerialNumberOption";
        protected const string SMAFileSpecifiedHashtableKey     = "SMAFileSpecified";
				
		public void InitializeDefaults() 
		{
			
			
		}

		/// <summary>
		/// Requires an action whose ActionType is 26. For any other action, every property below
		/// reads as empty or false and ignores writes.
		/// </summary>
		public override bool Valid
		{
			get
			{
				if ( Action != null && Action.ActionType == 26 )
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Accepts only Windows-family final operating systems.
		/// </summary>
		public override bool ValidForFinalOS( POSDef os )
		{
			if ( os.Family == POSFamily.Windows )
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Never offered for any preboot environment.
		/// </summary>
		public override bool ValidForPrebootOS( PreBoot_Environments pe )
		{
			return false;
		}

		/// <summary>
		/// The getter returns string.Empty when the key is absent. The setter stores the value as
		/// given and raises NeedsToCommit even when the value has not changed.
		/// </summary>
		public string profileStoreShare
		{
			get
			{
				if ( Valid && Action.HDParameters.Contains( profileStoreShareHashtableKey ) )
				{
					return Action.HDParameters[profileStoreShareHashtableKey].ToString();
				}
				return string.Empty;
			}
			set
			{
				if ( Valid ) 
				{
					if ( Action.HDParameters.Contains( profileStoreShareHashtableKey ) )
					{
						Action.HDParameters[profileStoreShareHashtableKey] = value;
					}
					else
					{
						Action.HDParameters.Add( profileStoreShareHashtableKey, value );
					}

					Action.NeedsToCommit = true;
				}
			}
		}

        /// <summary>
        /// An absent key reads as false. The setter writes value.ToString(), that is "True" or
        /// "False", which Convert.ToBoolean reads back, and it always raises NeedsToCommit.
        /// </summary>
        public bool useComputerName
		{
			get
			{	
				bool useComputerName = false;

				if ( Action != null && Valid && Action.HDParameters.Contains( useComputerNameHashtableKey ) )
				{
					useComputerName = Convert.ToBoolean( Action.HDParameters[useComputerNameHashtableKey] ) ;
				}
			    return useComputerName;
			}
            set
            {
                if ( Action != null && Valid )  
                {
                    if ( Action.HDParameters.Contains( useComputerNameHashtableKey ) )
                    {
                        Action.HDParameters[useComputerNameHashtableKey] = value.ToString();
                    }
                    else
                    {
                        Action.HDParameters.Add( useComputerNameHashtableKey, value.ToString() );
                    }

                    Action.NeedsToCommit = true;
                }
            }
		}

        /// <summary>
        /// Same storage, default and commit behaviour as useComputerName, under its own key.
        /// </summary>
        public bool useMacAddress
        {
            get
            {
                bool useMacAddress = false;

                if( Action != null && Valid && Action.HDParameters.Contains( useMacAddressHashtableKey ) )
                {
                    useMacAddress = Convert.ToBoolean( Action.HDParameters[useMacAddressHashtableKey] );                    
                }
				return useMacAddress;                
            }
            set
            {
                if( Action != null && Valid )
                {
                    if( Action.HDParameters.Contains( useMacAddressHashtableKey ) )
                    {
                        Action.HDParameters[useMacAddressHashtableKey] = value.ToString();
                    }
                    else
                    {
                        Action.HDParameters.Add( useMacAddressHashtableKey, value.ToString() );
                    }
                    Action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Same storage, default and commit behaviour as useComputerName, under its own key.
        /// </summary>
        public bool useSerialNumber
        {
            get
            {
                bool useSerialNumber = false;

                if( Action != null && Valid && Action.HDParameters.Contains( useSerialNumberHashtableKey ) )
                {
					useSerialNumber = Convert.ToBoolean( Action.HDParameters[useSerialNumberHashtableKey] );
                }
				return useSerialNumber;
            }
            set
            {
                if( Action != null && Valid )
                {
                    if( Action.HDParameters.Contains( useSerialNumberHashtableKey ) )
                    {
                        Action.HDParameters[useSerialNumberHashtableKey] = value.ToString();
                    }
                    else
                    {
                        Action.HDParameters.Add(  useSerialNumberHashtableKey, value.ToString() );
                    }

                    Action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Same storage, default and commit behaviour as useComputerName, under its own key.
        /// </summary>
        public bool SMAFileSpecified
        {
            get
            {
                bool SMAFileSpecified = false ;

                if ( Action != null && Valid && Action.HDParameters.Contains( SMAFileSpecifiedHashtableKey ) )
                {
                    SMAFileSpecified = Convert.ToBoolean( Action.HDParameters[SMAFileSpecifiedHashtableKey] );
                }
                return SMAFileSpecified;
            }
            set
            {
                if ( Action != null && Valid )
                {
                    if ( Action.HDParameters.Contains( SMAFileSpecifiedHashtableKey ) )
                    {
                        Action.HDParameters[SMAFileSpecifiedHashtableKey] = value.ToString();
                    }
                    else
                    {
                        Action.HDParameters.Add( SMAFileSpecifiedHashtableKey, value.ToString() );
                    }

                    Action.NeedsToCommit = true;
                }
            }
        }
		/// <summary>
		/// Stores the reference only. Valid is evaluated on each access, so a null action or one of
		/// another type gives an object whose properties stay inert.
		/// </summary>
		public PAction_Deploy_profile( IParameters action )
		{
			Action = action;

			
		}
	}

    /// <summary>
    /// Class to manage DHCP target lists.
    /// </summary>
    public class PXEListStruct
    {
        private string TargetListXML;
        private ArrayList Bootimg;
        private ArrayList Scripts;
        private ArrayList Configs;
        /// <summary>
        /// Keeps the caller's ArrayList references rather than copies, so later changes to those
        /// lists show through the properties.
        /// </summary>
        public PXEListStruct( string sTargetListXML, ArrayList aBootimg, ArrayList aScripts, ArrayList aConfigs )
        {
            TargetListXML = sTargetListXML;
            Bootimg = aBootimg;
            Scripts = aScripts;
            Configs = aConfigs;
        }
        public string szTargetListXML
        {
            get
            {
                return TargetListXML;
            }
            set
            {
                TargetListXML = value;
            }
        }
        public ArrayList alBootimg
        {
            get
            {
                return Bootimg;
            }
            set
            {
                Bootimg = value;
            }
        }
        public ArrayList alScript
        {
            get
            {
                return Scripts;
            }
            set
            {
                Scripts = value;
            }
        }
        public ArrayList alConfig
        {
            get
            {
                return Configs;
            }
            set
            {
                Configs = value;
            }
        }

    }

    /// <summary>
    /// Class to manage bootimg, script and config reservations.
    /// </summary>
    public class ReservationStruct
    {
        private int Computer_Idn;
        private string Bootimg;
        private string Script;
        private string Config;
        private string ComputerName;

        /// <summary>
        /// Values are stored exactly as passed, with no checks.
        /// </summary>
        public ReservationStruct( int iComputer_Idn, string sBootimg, string sScript, string sConfig, string sComputerName )
        {
            Computer_Idn = iComputer_Idn;
            Bootimg = sBootimg;
            Script = sScript;
            Config = sConfig;
            ComputerName = sComputerName;
        }
        public int iComputer_Idn
        {
            get
            {
                return Computer_Idn;
            }
            set
            {
                Computer_Idn = value;
            }
        }
        public string szBootimg
        {
            get
            {
                return Bootimg;
            }
            set
            {
                Bootimg = value;
            }
        }
        public string szScript
        {
            get
            {
                return Script;
            }
            set
            {
                Script = value;
            }
        }
        public string szConfig
        {
            get
            {
                return Config;
            }
            set
            {
                Config = value;
            }
        }
        public string szComputerName
        {
            get
            {
                return ComputerName;
            }
            set
            {
                ComputerName = value;
            }
        }
    }                           

    /// <summary>
    /// Provides access function to the windows C++ raxfer and ping wrappers
    /// </summary>
    public class CPPRaxferWrapper
    {

        /// <summary>
        /// ANSI marshalling turns each managed string into a single-byte, null-terminated string
        /// for the native call. The int result is passed back from the native function without
        /// being interpreted here.
        /// </summary>
        [System.Runtime.InteropServices.DllImport( "CPPRaxferWrapper.dll", EntryPoint = "PutFile", CharSet = System.Runtime.InteropServices.CharSet.Ansi )]
        public static extern int PutFile( string Address, string Hostname, string Source, string Dest );

        /// <summary>
        /// Wait uses the default four-byte Win32 BOOL marshalling for bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport( "CPPRaxferWrapper.dll", EntryPoint = "RemoteExecute", CharSet = System.Runtime.InteropServices.CharSet.Ansi )]
        public static extern int RemoteExecute( string Address, string HostName, string Path, string Params, bool Wait );

        /// <summary>
        /// Uses the same ANSI string marshalling as PutFile.
        /// </summary>
        [System.Runtime.InteropServices.DllImport( "CPPRaxferWrapper.dll", EntryPoint = "Ping", CharSet = System.Runtime.InteropServices.CharSet.Ansi )]
        public static extern int Ping( string Address, string HostName );

    }
    /// <summary>
    /// Properties for accessing various PXE server related values.
    /// </summary>
    public class PXEServerStruct
    {
        private string _DHCPHost;
        private System.Net.IPAddress _DHCPAddress;
        private string _TFTPAddress;
        private string _PXESystemDir;
        /// <summary>
        /// Relative folder for PXELinux configuration files, appended under PXELinuxDir.
        /// </summary>
        private string PXESERVER_LINUX_CONFIG_DIR = "pxelinux.cfg";
        private CyviVia.ManagementSuite.Database.dhcp_server_types _DHCPServerType;
        public const int nullLdTaskId = 0;

        /// <summary>
        /// Stores the values as given. The instance path properties below start from PXESystemDir,
        /// so a null PXESystemDir makes Path.Combine throw ArgumentNullException when they are
        /// read.
        /// </summary>
        public PXEServerStruct( 
            string sDHCPHost, 
            System.Net.IPAddress sDHCPAddress, 
            string sTFTPAddress, 
            string sPXESystemDir, 
            CyviVia.ManagementSuite.Database.dhcp_server_types eDHCPServerType )
        {
            _DHCPHost = sDHCPHost;
            _DHCPAddress = sDHCPAddress;
            _TFTPAddress = sTFTPAddress;
            _PXESystemDir = sPXESystemDir;
            _DHCPServerType = eDHCPServerType;
        }
        /// <summary>
        /// Cleanup executable inside PXESystemDir; for example "C:\PXE" gives
        /// "C:\PXE\PXECleanup.exe".
        /// </summary>
        public string PXECleanupPath
        {
            get
            {
                return System.IO.Path.Combine( PXESystemDir, "PXECleanup.exe" );
            }
        }
        public string DHCPHost
        {
            get
            {
                return _DHCPHost;
            }
            set
            {
                _DHCPHost = value;
            }
        }
        public System.Net.IPAddress DHCPAddress
        {
            get
            {
                return _DHCPAddress;
            }
            set
            {
                _DHCPAddress = value;
            }
        }
        public string TFTPAddress
        {
            get
            {
                return _TFTPAddress;
            }
            set
            {
                _TFTPAddress = value;
            }
        }
        public string PXESystemDir
        {
            get
            {
                return _PXESystemDir;
            }
            set
            {
                _PXESystemDir = value;
            }
        }
        public static string PXEServerImagesSubdir
        {
            get
            {
                return "Images";
            }
        }
        public static string LinuxProvisioningDir
        {
            get
            {
                return "x86pc\\undi\\provlinux";
            }
        }
        public static string WindowsProvisioningDir
        {
            get
            {
                return "x86pc\\undi\\provwin";
            }
        }
        public static string LinuxBootloaderFile
        {
            get
            {
                return "pxelinux.0";
            }
        }
        public static string WindowsBootloaderFile
        {
            get
            {
                return "startrom.0";
            }
        }
        public static string TFTPWindowsBootloaderPath
        {
            get
            {
                string szTFTPWindowsBootloaderPath = System.IO.Path.Combine( WindowsProvisioningDir, WindowsBootloaderFile );
                return szTFTPWindowsBootloaderPath.Replace("\\","/");
            }
        }
        /// <summary>
        /// Same conversion for the Linux bootloader, giving "x86pc/undi/provlinux/pxelinux.0".
        /// </summary>
        public static string TFTPLinuxBootloaderPath
        {
            get
            {
                string szTFTPLinuxBootloaderPath = System.IO.Path.Combine( LinuxProvisioningDir, LinuxBootloaderFile );
                return szTFTPLinuxBootloaderPath.Replace("\\","/");
            }

        }
        public string PXELinuxDir
        {
            get
            {
                return System.IO.Path.Combine( PXEServerImagesSubdir, LinuxProvisioningDir );
            }
        }

        public string PXELinuxConfigDir
        {
            get
            {
                return System.IO.Path.Combine( PXELinuxDir, PXESERVER_LINUX_CONFIG_DIR );
            }
        }
        public CyviVia.ManagementSuite.Database.dhcp_server_types DHCPServerType
        {
            get
            {
                return _DHCPServerType;
            }
            set
            {
                _DHCPServerType = value;
            }
        }

        /// <summary>
        /// Drops any directory part of filename and places the bare name under
        /// PXESystemDir\relativePath. For example, "C:\PXE", "Scripts" and "D:\src\a.txt" give
        /// "C:\PXE\Scripts\a.txt".
        /// </summary>
        private string FileRelativeToPXESystem( string relativePath, string filename )
        {
            string tmpPath = System.IO.Path.Combine( relativePath, System.IO.Path.GetFileName( filename ) );
            return System.IO.Path.Combine( PXESystemDir, tmpPath ); 
        }

        public string GetScriptDestFile( string Script )
        {
            return FileRelativeToPXESystem( "Scripts", Script );
        }

        public string GetConfigDestFile( string Config )
        {
            return System.IO.Path.Combine( System.IO.Path.Combine( PXESystemDir, PXELinuxConfigDir ) , System.IO.Path.GetFileName( Config ) );
        }

        /// <summary>
        /// Exact, case-sensitive ordinal match against DHCPServerInterface.CoreName. A null
        /// argument throws NullReferenceException.
        /// </summary>
        public static bool IsCoreServer( string szNameToTest )
        {
            return szNameToTest.Equals( DHCPServerInterface.CoreName );
        }
        /// <summary>
        /// Tests this server's DHCPHost, so a null DHCPHost throws as above.
        /// </summary>
        public bool IsCoreServer()
        {
            return IsCoreServer( DHCPHost );
        }
    }
}
