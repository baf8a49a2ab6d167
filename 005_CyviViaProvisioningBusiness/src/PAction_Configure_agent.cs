/*
 * Wraps an agent-configuration action's parameters, pairing it with a client configuration row
 * from the ClientConfig table. The typed properties read and write the action's HDParameters,
 * either directly when Valid holds or through the base helpers. SaveSettings and SaveSettingsMac
 * write the final set of keys, including the tool name chosen from the template's OS family and
 * the configuration's product type, and flag the action for commit. The static list methods query
 * ClientConfig, filtered by product type and OS family, into ConfigurationListItem entries for
 * editors.
 */
using System;
using System.Collections;
using System.Data;
using Microsoft.Win32;

using CyviVia.DataServices;
using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Configure_agent.
	/// </summary>
	public class PAction_Configure_agent : PAction_Base

	{
		/// <summary>
		/// GetClientConfigProductType casts the ProductType column straight into this enum, and
		/// GetClientConfigurations filters on the ManagementSuite or ServerManager value. Unknown
		/// is returned when no lookup runs or it fails.
		/// </summary>
		public enum ClientConfigProductType
		{
			Unknown = -1,
			All = 0,
			ManagementSuite = 1,
			ServerManager = 2
		}

		/// <summary>
		/// Values are sent as the OsType filter. GetClientConfigOS produces only All, Windows, Mac
		/// and Linux.
		/// </summary>
		public enum ClientConfigOSType
		{
			All = 0,
			Windows = 1,
			Mac = 2,
			Linux = 3,
			HPUX = 5
		}

		/// <summary>
		/// One selectable configuration, and ToString returns Name so list controls show it
		/// directly. Its product type and OS family are the ones the list was requested with, not
		/// values read from each row.
		/// </summary>
		public class ConfigurationListItem
		{
			public int ConfigurationId;
			public bool RebootIfRequired;
			public string Name;
			public ClientConfigProductType ccpt; // for quick lookup
			public POSFamily osFam;
			public ConfigurationListItem(int configurationId, string name, ClientConfigProductType ccpt, POSFamily osFam)
			{
				ConfigurationId = configurationId;
				RebootIfRequired = false;
				Name = name;
				this.ccpt = ccpt;
				this.osFam = osFam;
			}
			public ConfigurationListItem(int configurationId, string name, ClientConfigProductType ccpt, POSFamily osFam, bool rebootIfRequired)
			{
				ConfigurationId = configurationId;
				RebootIfRequired = rebootIfRequired;
				Name = name;
				this.ccpt = ccpt;
				this.osFam = osFam;
			}
			public override string ToString()
			{
				return Name;
			}
		}
		/// <summary>
		/// Same object as the base class's _action. The hand-written properties read HDParameters
		/// through this field, and the others go through the base helpers.
		/// </summary>
		protected IParameters action;
		protected const string pConfigurationId_HashtableKey = "pConfigurationId";
		protected const string pRebootIfRequired_HashtableKey = "RebootIfRequired";
        protected const string pTargetBootVolume_HashtableKey = "TargetBootVolume";
        protected const string pUse_Pref_Credentials_HashtableKey = "use_pref_credentials";

        protected const string pUse_Exe_Agent_HashtableKey = "use_exe_agent";
        protected const string pExe_Agent_Path_HashtableKey = "exe_agent_path";

        protected const string pUsePeer_HashtableKey = "usepeer";
        protected const string pUseSource_HashtableKey = "usesource";
        protected const string pUsePref_HashtableKey = "usepref";
		
		/// <summary>
		/// True only for the Windows and Mac families.
		/// </summary>
		public override bool ValidForFinalOS(POSDef os)
		{
            if (os.Family == POSFamily.Windows || os.Family == POSFamily.Mac)
				return true;
			else 
				return false;
		}

		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			return false;
		}
		/// <summary>
		/// A configuration id of -1 means none is chosen, which is also what pConfigurationId
		/// returns when the key is missing.
		/// </summary>
		public void InitializeDefaults()
		{
			this.pConfigurationId = -1;
            this.pRebootIfRequired = false;
            this.pUsePeer = true;
            this.pUsePreferred = true;
            this.pUseSource = true;
            this.pUseExeAgent = false;
            this.pExeAgentPath = "";
		}

		/// <summary>
		/// The hand-written getters and setters below check this, so on any other action they
		/// return defaults and ignore writes.
		/// </summary>
		public override bool Valid
		{
			get
			{
				if (action != null && action.ActionType == 8)
					return true;
				else 
					return false;
			}
		}

		/// <summary>
		/// When the key is missing, the row is absent or Name is null, this returns the localized
		/// label with the id. For example it gives "(Idn=0)" when nothing is stored, or "(Idn=42)"
		/// when id 42 has no row.
		/// </summary>
		public string pConfigurationName
		{
			get
			{
				int ccId = 0;
				if (Valid && action.HDParameters.Contains(pConfigurationId_HashtableKey))
				{
					ccId = Convert.ToInt32(action.HDParameters[pConfigurationId_HashtableKey]);

					// pConfigurationId is stored as a string, so recast it back to a number.

					using (IDatabase db = DBProvider.GetDatabaseInstance())
					{
						string sql = "select Name from ClientConfig where ClientConfig_Idn = ?";
						object[] parms = new object[]{ccId};

						DataTable dt = db.ExecuteDataTable(sql, parms);
						if (dt != null && dt.Rows.Count > 0)
						{
							DataRow row = dt.Rows[0];
							if (!Convert.IsDBNull(row["Name"]))
							{
								return row["Name"].ToString();
							}
						}
					}
				}

				return String.Format("{0} (Idn={1})", L10n.GetString("ui.label.REG_NONE"), ccId);
			}
		}
		public int pConfigurationId
		{
			get
			{
				if (Valid && action.HDParameters.Contains(pConfigurationId_HashtableKey))
				{
					return Convert.ToInt32(action.HDParameters[pConfigurationId_HashtableKey]);
				}
				else
					return -1;
			}
			// Stores the int itself, while SaveSettings later rewrites it as a string. The
			// getter's Convert.ToInt32 reads both forms.
			set
			{
				if (Valid) 
				{
					if (action.HDParameters.Contains(pConfigurationId_HashtableKey))
						action.HDParameters[pConfigurationId_HashtableKey] = value;
					else
						action.HDParameters.Add(pConfigurationId_HashtableKey,value);
					action.NeedsToCommit = true;
				}
			}
		}

		/// <summary>
		/// The stored value goes through ToString and Convert.ToBoolean, so both a bool and its
		/// "True"/"False" text read back. An empty string reads as false, and other text makes
		/// Convert.ToBoolean throw.
		/// </summary>
		public bool pRebootIfRequired
		{
			get
			{
				if (Valid && action.HDParameters.Contains(pRebootIfRequired_HashtableKey))
				{
					string s = action.HDParameters[pRebootIfRequired_HashtableKey].ToString();
					if (s != null && s != String.Empty)
						return Convert.ToBoolean(s);
				}
				return false;
			}
			set
			{
				if (Valid) 
				{
					if (action.HDParameters.Contains(pRebootIfRequired_HashtableKey))
						action.HDParameters[pRebootIfRequired_HashtableKey] = value;
					else
						action.HDParameters.Add(pRebootIfRequired_HashtableKey,value);
					action.NeedsToCommit = true;
				}
			}
		}

        /// <summary>
        /// Same storage and parsing rules as pRebootIfRequired. Only SaveSettingsMac copies it into
        /// the saved settings.
        /// </summary>
        public bool pTargetBootVolume
        {
            get
            {
                if (Valid && action.HDParameters.Contains(pTargetBootVolume_HashtableKey))
                {
                    string s = action.HDParameters[pTargetBootVolume_HashtableKey].ToString();
                    if (s != null && s != String.Empty)
                        return Convert.ToBoolean(s);
                }
                return false;
            }
            set
            {
                if (Valid)
                {
                    if (action.HDParameters.Contains(pTargetBootVolume_HashtableKey))
                        action.HDParameters[pTargetBootVolume_HashtableKey] = value;
                    else
                        action.HDParameters.Add(pTargetBootVolume_HashtableKey, value);
                    action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Unset flags read as false through GetValueOrDefault, which is why InitializeDefaults
        /// writes explicit values for the download options.
        /// </summary>
        public bool pUsePrefCredentials
        {
            get
            {
                bool? value = GetBoolValueByKey(pUse_Pref_Credentials_HashtableKey);
                return value.GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pUse_Pref_Credentials_HashtableKey, value);
            }

        }

        public bool pUseExeAgent
        {
            get
            {
                bool? value = GetBoolValueByKey(pUse_Exe_Agent_HashtableKey);
                return value.GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pUse_Exe_Agent_HashtableKey, value);
            }
        }

        public string pExeAgentPath
        {
            get
            {
                return GetStringValueByKey(pExe_Agent_Path_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pExe_Agent_Path_HashtableKey, value);
            }
        }

        public bool pUsePeer
        {
            get
            {
                bool? value = GetBoolValueByKey(pUsePeer_HashtableKey);
                return value.GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pUsePeer_HashtableKey, value);
            }
        }

        public bool pUseSource
        {
            get
            {
                bool? value = GetBoolValueByKey(pUseSource_HashtableKey);
                return value.GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pUseSource_HashtableKey, value);
            }
        }

        public bool pUsePreferred
        {
            get
            {
                bool? value = GetBoolValueByKey(pUsePref_HashtableKey);
                return value.GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pUsePref_HashtableKey, value);
            }
        }

		/// <summary>
		/// SaveSettings()
		/// Stores the configuration tool and the selected configuration in the action's parameters.
		/// </summary>
		public void SaveSettings(PTemplate pt, string strConfigName)
		{
            // Without a template, the tool is chosen as for Windows with product type All. With a
            // template, the family comes from its final OS and the product type from the stored
            // configuration id.
            ClientConfigProductType ccpt = ClientConfigProductType.All;
            POSFamily osFam = POSFamily.Windows;

			if (pt != null)
			{
				POSType ostype = GetTargetOSType(pt, out osFam);
				ccpt = GetClientConfigProductType(this.pConfigurationId);
			}

			string ConfigToolType = string.Empty;

            // A Windows target whose configuration is ServerManager gets ServerConfig.exe, and
            // other Windows cases pick the installer by the ProvisioningInstallNewAgent setting.
            // Families other than Windows and Linux, Mac included, return here and write nothing.
            switch (osFam)
            {
                case POSFamily.Windows:
				    // Setup the newagent tool
				    if (ccpt == ClientConfigProductType.ServerManager)
					    ConfigToolType = "ServerConfig.exe";
                    else
                    {
                        if (Utilities.ProvisioningInstallNewAgent)
                            ConfigToolType = "EPMAgentInstaller.exe";
                        else
						    ConfigToolType = "wscfg32.exe";
                    }
                    break;
				case POSFamily.Linux:
					ConfigToolType = "linuxpull.sh";
					break;
				default:
					// unknown os family, cannot set anything else.
					return; 
			}

			// The indexer overwrites existing keys. The id and reboot flag are stored as strings,
			// and NeedsToCommit marks the parameters as changed.
			action.HDParameters["configtool"] = ConfigToolType;
			action.HDParameters["corename"] = string.Empty;
			action.HDParameters["configuration"] = strConfigName;
			action.HDParameters[pConfigurationId_HashtableKey] = this.pConfigurationId.ToString();
			action.HDParameters[pRebootIfRequired_HashtableKey] = this.pRebootIfRequired.ToString();
			action.NeedsToCommit = true;

		}
        /// <summary>
        /// SaveSettingsMac()
        /// Stores the selected configuration and the boot volume option in the action's parameters.
        /// </summary>
        public void SaveSettingsMac(PTemplate pt, string strConfigName)
        {
            // Saves the same keys as SaveSettings with an empty tool name, and adds the target
            // boot volume flag.
            ClientConfigProductType ccpt = ClientConfigProductType.All;
            POSFamily osFam = POSFamily.Mac;

            if (pt != null)
            {
                POSType ostype = GetTargetOSType(pt, out osFam);
                ccpt = GetClientConfigProductType(this.pConfigurationId);
            }

            string ConfigToolType = string.Empty;

            action.HDParameters["configtool"] = ConfigToolType;
            action.HDParameters["corename"] = string.Empty;
            action.HDParameters["configuration"] = strConfigName;
            action.HDParameters[pConfigurationId_HashtableKey] = this.pConfigurationId.ToString();
            action.HDParameters[pRebootIfRequired_HashtableKey] = this.pRebootIfRequired.ToString();
            action.HDParameters[pTargetBootVolume_HashtableKey] = this.pTargetBootVolume.ToString();
            action.NeedsToCommit = true;

        }
		// this function fills out an arraylist of ClientConfig rows, if you pass in the OS type
		//   which is stored in the template database row.

		static public bool GetConfigurationList(out ArrayList list, ref PError err)
		{
			// Returns true whatever happens, so check the list, which is null when the lookup
			// fails.
			ClientConfigProductType ccpt = ClientConfigProductType.All;
            POSFamily osFam = POSFamily.Windows;

			list = GetClientConfigurations(ccpt, osFam);
			return true;
		}

		// this function fills out an arraylist of ClientConfig rows, if you pass in the OS type
		//   which is stored in the template database row.

		static public bool GetConfigurationListMac(out ArrayList list, ref PError err)
		{
          ClientConfigProductType ccpt = ClientConfigProductType.All;
            POSFamily osFam = POSFamily.Mac;

            list = GetClientConfigurations(ccpt, osFam);
			return true;
		}


        // this function fills out an arraylist of ClientConfig rows, if you pass in the OS type
        //   which is stored in the template database row.

        static public bool GetConfigurationList(PTemplate pt, out ArrayList list, ref PError err)
        {
            // With a template, only the OS family filter comes from its final OS. Without one, no
            // OS filter is applied. The product type is All in both cases.
            bool bRet = true;
            ClientConfigProductType ccpt = ClientConfigProductType.All;
            POSFamily osFam = POSFamily.Windows;
			if (pt != null)
			{
				POSType OSType = GetTargetOSType(pt, out osFam);
				ccpt = ClientConfigProductType.All;
			}
			else
			{
				osFam = POSFamily.All;
			}

            list = GetClientConfigurations(ccpt, osFam);
            return bRet;
        }

		// this function is for the action editors, so that that client configuration filres will only show the appropriate types.
		static protected ClientConfigProductType GetProductType(POSType ostype)
		{
			// Server editions and any unlisted type map to ServerManager. Only Pro and Workstation
			// map to ManagementSuite.
			ClientConfigProductType ccpt = ClientConfigProductType.ServerManager; //default is server

			switch (ostype)
			{
				// Server
				case POSType.SBS:
				case POSType.Standard:
				case POSType.Enterprise:
				case POSType.Advanced:
					ccpt = ClientConfigProductType.ServerManager;
					break;
				// Client
				case POSType.Pro:
				case POSType.Workstation: 
					ccpt = ClientConfigProductType.ManagementSuite;
					break;
			}
			return ccpt;
		}

		/// <summary>
		/// Needs a non-null action, since it writes "namedconfig" under the "type" key at once.
		/// Both action fields point at the same object.
		/// </summary>
		public PAction_Configure_agent(IParameters action)
		{
			this.action = action;
			this._action = action;
			action.HDParameters["type"] = "namedconfig";
		}
        
		// Reads the path of the logon directory from the registry.
		string GetLdlogonPath()
		{
			// Returns null when the registry key is absent.
			string strReturn = null;
			RegistryKey hkeyLocalMachine =  Registry.LocalMachine;
			RegistryKey hkeySubKey;

			hkeySubKey = hkeyLocalMachine.OpenSubKey(@"Software\CyviVia\ManagementSuite\Stamping\Data");
			if (hkeySubKey != null)
				strReturn = (string)hkeySubKey.GetValue("Serverlogindir");
			
			return strReturn;
		
		}
		/// <summary>
		/// Ids of 0 or below skip the query, and any exception is written to the console. Both
		/// cases give Unknown. A found value is cast without checking that it is a defined member.
		/// </summary>
		static private ClientConfigProductType GetClientConfigProductType(int clientConfigIdn)
		{
			try
			{
				if (clientConfigIdn > 0)
				{
					string query = "SELECT ProductType FROM ClientConfig WHERE ClientConfig_Idn = ?";

					int ret = Convert.ToInt32(DBProvider.GetDatabaseInstance().ExecuteScalarEX(query, clientConfigIdn));
					return (ClientConfigProductType)ret;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			return ClientConfigProductType.Unknown;
		}

		/// <summary>
		/// Returns null for an unsupported product type, a null table, any row with a null Name or
		/// id, or any exception. A query with no rows gives an empty list.
		/// </summary>
		static private ArrayList GetClientConfigurations(ClientConfigProductType ccpt, POSFamily osFam)
		{
			ArrayList list = new ArrayList();
			try
			{
				string strQuery = string.Empty;
				switch (ccpt)
				{
					case ClientConfigProductType.All:
						strQuery = string.Format("select ClientConfig_Idn, Name from ClientConfig");
						break;
					case ClientConfigProductType.ManagementSuite:
					case ClientConfigProductType.ServerManager:
						strQuery = string.Format("select ClientConfig_Idn, Name from ClientConfig where ProductType = {0}", (int)ccpt);
						break;
					default:
						// Bad ccpt found
						break;
				}

				if (strQuery == string.Empty)
					return null;
				
				ClientConfigOSType osType = GetClientConfigOS(osFam);
				DataTable resultsTable = new DataTable();

				// With no OS filter, rows come back ordered by name. Otherwise WHERE or AND is
				// appended depending on whether the query already contains the uppercase word
				// WHERE. The OsType parameter is the enum's numeric value through GetHashCode, so
				// Mac passes 2.
				if (osType == ClientConfigOSType.All)
				{
					strQuery = strQuery + " Order by Name";
					resultsTable = DBProvider.GetDatabaseInstance().ExecuteDataTable(strQuery);
				}
				else
				{
					if (strQuery.IndexOf("WHERE") < 0)
						strQuery = strQuery + " WHERE ";
					else
						strQuery = strQuery + " AND ";
					if (osType == ClientConfigOSType.Windows)
						{
						// For Windows, rows with OsType 6 or 8 are accepted as well as the Windows
						// value.
						strQuery = strQuery + "OsType = ? OR OsType = 6 OR OsType = 8";
						strQuery = strQuery + " Order by Name";
						resultsTable = DBProvider.GetDatabaseInstance().ExecuteDataTable(strQuery, osType.GetHashCode());
						}
                        else
						{
						strQuery = strQuery + "OsType = ?";
						strQuery = strQuery + " Order by Name";
						resultsTable = DBProvider.GetDatabaseInstance().ExecuteDataTable(strQuery, osType.GetHashCode());
						}
				}

				
				if (resultsTable != null)
				{
					for (int i = 0; i < resultsTable.Rows.Count; i++)
					{
						DataRow row = resultsTable.Rows[i];
						// One row with a null column discards the whole result rather than being
						// skipped.
						if (!Convert.IsDBNull(row["Name"]) && !Convert.IsDBNull(row["ClientConfig_Idn"]))
						{
							int id = Convert.ToInt32(row["ClientConfig_idn"]);
							ConfigurationListItem item = new ConfigurationListItem(id, row["Name"].ToString(), ccpt, osFam);
							list.Add(item);
						}
						else
						{
							return null;
						}
					}
				}
				else
				{
					return null;
				}
			}
			catch(Exception)
			{
				return null;
			}
			return list;
		}
		/// <summary>
		/// If the final OS cannot be resolved, the family defaults to Windows and the type to All.
		/// </summary>
		static private POSType GetTargetOSType(PTemplate pt, out POSFamily fam)
		{
			POSDef os;
			PError err = new PError();
			POSType ostype = POSType.All;
			fam = POSFamily.Windows;
			if (POSDef.GetOS(pt.Final_OS, out os, ref err) == true)
			{
				ostype = os.Type; 
				fam = os.Family;
			}
			return ostype;
		}
		/// <summary>
		/// Unknown and any unlisted family fall back to All, which turns off OS filtering.
		/// </summary>
		static protected ClientConfigOSType GetClientConfigOS(POSFamily osFam)
		{
			ClientConfigOSType result = ClientConfigOSType.All;
			switch (osFam)
			{
				case POSFamily.Windows:
					result = ClientConfigOSType.Windows;
					break;
				case POSFamily.Mac:
					result = ClientConfigOSType.Mac;
					break;
				case POSFamily.Linux:
					result = ClientConfigOSType.Linux;
					break;
				case POSFamily.All:
				case POSFamily.Unknown:
				default:
					result = ClientConfigOSType.All;
					break;
			}
			return result;
		}
		/// <summary>
		/// Leaves the SQL unchanged for All. Otherwise it appends the filter as a quoted literal,
		/// so Linux turns "select ... from ClientConfig" into "... WHERE OsType='3'".
		/// </summary>
		static protected void AppendOSFilter(ref string strSQL, POSFamily osFam)
		{
			ClientConfigOSType osType  = GetClientConfigOS(osFam);
			if (osType == ClientConfigOSType.All)
				return;

			if (strSQL.IndexOf("WHERE") < 0)
				strSQL = strSQL + " WHERE ";
			else
				strSQL = strSQL + " AND ";
			strSQL = strSQL + string.Format("OsType='{0}'", osType.GetHashCode());
		}
	}
}
