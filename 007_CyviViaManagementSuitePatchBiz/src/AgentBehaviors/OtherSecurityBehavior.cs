/*
 * Builds the other-security agent behavior, which holds application blocker, spyware and 802.1x
 * settings as name/value pairs through the base-class helpers. OtherSecurityInfo migrates an older
 * agent configuration XML: it checks for new-style and old-style marker attributes, then either
 * builds and saves a behavior whose pairs are copied from the XML attributes, or falls back to the
 * stored default behavior. Remediation server names held in pairs are resolved against the list
 * from RemediationServersIO and cached in two fields. On save, the cached servers are merged into
 * that list and written back before the base save runs. LtaKeyValue reads licensing and key values
 * once, at construction, to choose the EAP type written during migration.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.ScanAndBlock.Winconsole;
using CyviVia.ManagementSuite.UserManagement.Business;
using CyviVia.ManagementSuite.Database;
using CommonAgentSettingsProvider;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	public class OtherSecurityBehavior : BehaviorBase<OtherSecurityBehavior, OtherSecurityBehaviorGroup>
	{

		/// <summary>
		/// this must be unique across all the behaviors
		/// </summary>
		public const int BEHAVIOR_TYPE = 31;

		/// <summary>
		/// Ties this class to type id 31, the same id OtherSecurityInfo passes to the
		/// default-behavior lookup.
		/// </summary>
		protected override int __BehaviorType
		{
			get { return OtherSecurityBehavior.BEHAVIOR_TYPE; }
		}

		/// <summary>
		/// Built with each behavior instance, so every new OtherSecurityBehavior runs the licensing
		/// check and key-value reads in LtaKeyValue's constructor; only EAPType is used here.
		/// </summary>
		private LtaKeyValue _ltaKeyValue = new LtaKeyValue();

		/// <summary>
		/// Defaults to false when the pair is absent, which makes both remediation server getters
		/// below return null.
		/// </summary>
		public Boolean Lta8021xEnabled
		{
			get { return base.GetBool("8021x_Enable", false); }
		}

		public String Lta8021xRemediationServer
		{
			get { return base.GetValue("8021x_RemediationServer"); }
		}

		public String Lta8021xBackupServer
		{
			get { return base.GetValue("8021x_BackupServer"); }
		}

		/// <summary>
		/// Filled by Update8021xNameValuePairs from the certificate path with Path.GetFileName, so
		/// a path ending in "\certs\root.cer" is stored as "root.cer".
		/// </summary>
		public String TrustedRootCertFilename
		{
			get { return base.GetValue("8021x_Peap_TrustedRootCertFilename"); }
		}

		public override string NameFormatString
		{
			get
			{
				return CyviVia.ManagementSuite.PatchBiz.PBResources.OtherSecurityBehavior_DefaultName;
			}
		}

		/// <summary>
		/// The getter checks the guards before the cache, so while 802.1x is disabled or no primary
		/// name is set it returns null even if a server was assigned through the setter. Otherwise
		/// it returns the cached server or the first loaded server whose name matches
		/// case-insensitively. When nothing matches the field stays null, so the list is loaded
		/// again on the next read.
		/// </summary>
		[XmlElement("ReferencedRemediationServer")]
		public CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer __ReferencedRemediationServer // this should not be referenced, but good to add because of the field, remediationServer, being set when saving as from RemediationServersIO
		{
			get
			{
				if (Lta8021xEnabled == false)
					return null;

				if (string.IsNullOrEmpty(this.Lta8021xRemediationServer))
					return null;

				if (_remediationServer != null)
					return _remediationServer;

				ArrayList remediationServers = RemediationServersIO.Load();
				foreach (CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer remediationServer in remediationServers)
				{
					if (String.Compare(remediationServer.ServerName, this.Lta8021xRemediationServer,true) == 0)
					{
						_remediationServer = remediationServer;
						break;
					}
				}

				return _remediationServer;

			}
			set
			{
				_remediationServer = (CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer) value;
			}
		}

		/// <summary>
		/// Filled by the getters or setters and read by SaveRemediationServer; nothing in this
		/// class resets them, so a server stays cached after the name pairs change.
		/// </summary>
		CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer _remediationServer = null;
		CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer _remediationBackupServer = null;

		/// <summary>
		/// Merges the cached primary server, and the backup if one is cached, into the stored list.
		/// An entry whose name matches ignoring case is replaced; otherwise the server is appended.
		/// If no primary is cached, nothing is written, even when a backup is set.
		/// </summary>
		void SaveRemediationServer()
		{
			if (_remediationServer == null)
				return;

			ArrayList remediationServers = RemediationServersIO.Load();
			if (remediationServers == null)
				remediationServers = new ArrayList();
			// One pass saves only the primary; a second pass is added when a backup is cached.
			int count = (_remediationBackupServer == null) ? 1 : 2;
			for (int i = 0; i < count; i++)
			{
				RemediationServer toSave = null;
				if (i == 0)
				{
					toSave = _remediationServer;
				}
				else if (i == 1)
				{
					toSave = _remediationBackupServer;
				}
				//see if this remediation server exists. If it exists, update it; otherwise, add the remediation server to the list
				int x = remediationServers.Count - 1;
				for (; x >= 0; x--)
				{
					if (String.Compare(((RemediationServer)remediationServers[x]).ServerName, toSave.ServerName, true) == 0)
					{
						remediationServers[x] = toSave;
						break;
					}
				}
				if (-1 == x)
				{
					remediationServers.Add(toSave);
				}
			}
			// Writes the whole list back even when every entry was only replaced by an equal one.
			RemediationServersIO.Save(remediationServers);
		}

		/// <summary>
		/// Unlike the primary getter, a cached backup is returned whatever the 802.1x flag says.
		/// The lookup only runs when the primary field is already set, so reading this before the
		/// primary has been resolved or assigned returns null.
		/// </summary>
		[XmlElement("ReferencedBackupRemediationServer")]
		public CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer __ReferencedBackupRemediationServer // this should not be referenced, but good to add because of the field, remediationServer, being set when saving as from RemediationServersIO
		{
			get
			{
				if (_remediationBackupServer != null)
					return _remediationBackupServer;
				if (_remediationServer != null && !string.IsNullOrEmpty(this.Lta8021xBackupServer))
				{
					//If this behavior was set to use backup remediation server, we need to find it from the list
					ArrayList remediationServers = RemediationServersIO.Load();
					foreach (RemediationServer remediationServer in remediationServers)
					{
						if (String.Compare(remediationServer.ServerName, this.Lta8021xBackupServer, true) == 0)
						{
							_remediationBackupServer = remediationServer;
							break;
						}
					}
				}
				return _remediationBackupServer;
			}
			set
			{
				_remediationBackupServer = (CyviVia.ManagementSuite.ScanAndBlock.Winconsole.RemediationServer)value;
			}
		}

		/// <summary>
		/// The server list is saved first, so an exception there stops the behavior's own save.
		/// </summary>
		protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
		{
			SaveRemediationServer();
			base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
		}

		/// <summary>
		/// Clearing first drops every existing pair, including server names and PEAP settings, so
		/// only these eight remain, with a 48-hour quarantine timeout.
		/// </summary>
		public override void LoadBehaviorDefaults()
		{
			values.Clear();
			AddPair("AppBlocker_Enable", true);
			AddPair("AppBlocker_Notify", true);
			AddPair("Spyware_Enable", false);
			AddPair("Spyware_Notify", false);
			AddPair("Spyware_PromptUnknownApp", false);
			AddPair("8021x_Enable", false);
			AddPair("8021x_UseDHCP", false);
			AddPair("8021x_QuarantineTimeoutInHours", 48);
		}

		/// <summary>
		/// A null OwnerID counts as 0. Owner -1 forces ownership to be ignored, and owner 1 is
		/// treated as public only when ownership is not ignored. EditPublicBehaviors grants edit on
		/// anything. A public behavior otherwise needs EditTeamUserBehaviors. Any other needs
		/// EditMyBehaviors plus ownership or ignoreOwner; for example, owner -1 needs
		/// EditMyBehaviors alone.
		/// </summary>
		public override bool UserHasEditRight(bool ignoreOwner)
		{
			int ownerID = this.OwnerID.GetValueOrDefault();
			if (ownerID == -1)
				ignoreOwner = true;
			//// check whether it's owned by the public
			bool ownerIsPublic = ((!ignoreOwner) && (ownerID == 1));
			if (ResolutionFactory.CheckRights(LDMSRights.EditPublicBehaviors))
			{
				return true;
			}
			if (ownerIsPublic)
			{
				return ResolutionFactory.CheckRights(LDMSRights.EditTeamUserBehaviors);
			}
			else
			{
				return ((ignoreOwner || DBConsoleUser.IsMine(this.OwnerID)) && ResolutionFactory.CheckRights(LDMSRights.EditMyBehaviors));
			}
		}

		/// <summary>
		/// Each update method catches and logs its own exceptions, so a failure in one section
		/// still lets the following sections run.
		/// </summary>
		public void CustomizeSettingsFromPreOtherSecuritySettings(XmlDocument settingsXml)
		{
			if (settingsXml == null)
			{
				RollingLog.Log("Warning: No agent configuration xml provided.  Unable to customize other security behavior.");
				return;
			}

			this.UpdateApplicationBlockerNameValuePairs(settingsXml);
			this.UpdateSpywareNameValuePairs(settingsXml);
			Update8021xNameValuePairs(settingsXml);
		}

		/// <summary>
		/// Copies the attribute text as-is into the pairs, unlike the 802.1x section, which
		/// converts to booleans. An exception keeps any pairs already written.
		/// </summary>
		private void UpdateApplicationBlockerNameValuePairs(XmlDocument settingsXml)
		{
			try
			{
				XmlNodeList appBlockNodes = settingsXml.GetElementsByTagName("AppBlock");
				foreach (XmlNode node in appBlockNodes)
				{
					// Get node attributes
					XmlAttributeCollection attributes = node.Attributes;

					// Set App Blocker enable
					XmlNode attr = attributes.GetNamedItem("MonitorAppBlock");
					if (attr != null)
                    {
						AddPair("AppBlocker_Enable", attr.Value);
					}

					// Set App Blocker notify
					attr = attributes.GetNamedItem("NotifyAppBlock");
					if (attr != null)
                    {
						AddPair("AppBlocker_Notify", attr.Value);
                    }
				}
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
			}
		}

		private void UpdateSpywareNameValuePairs(XmlDocument settingsXml)
		{
			try
			{
				XmlNodeList appBlockNodes = settingsXml.GetElementsByTagName("SpywareAppBlock");
				foreach (XmlNode node in appBlockNodes)
				{
					// Get node attributes
					XmlAttributeCollection attributes = node.Attributes;

					// Set spyware enable
					XmlNode attr = attributes.GetNamedItem("MonitorSpyware");
					if (attr != null)
					{
						AddPair("Spyware_Enable", attr.Value);
					}

					// Set spyware notify
					attr = attributes.GetNamedItem("NotifySpyware");
					if (attr != null)
					{
						AddPair("Spyware_Notify", attr.Value);
					}

					// Set prompt unknown app
					attr = attributes.GetNamedItem("PromptUnknownApp");
					if (attr != null)
					{
						AddPair("Spyware_PromptUnknownApp", attr.Value);
					}
				}
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
			}
		}

		/// <summary>
		/// The EAP type pair is written even when the XML has no Lta8021xSupport element, taking
		/// PEAP or MD5 from _ltaKeyValue.
		/// </summary>
		private void Update8021xNameValuePairs(XmlDocument settingsXml)
		{
			try
			{
				XmlNodeList lta8021xSupportNodes = settingsXml.GetElementsByTagName("Lta8021xSupport");
				AddPair("8021x_EAPType", _ltaKeyValue.EAPType.ToString());

				foreach (XmlNode node in lta8021xSupportNodes)
				{
					// Get node attributes
					XmlAttributeCollection attributes = node.Attributes;

					// 802.1x enable
					XmlNode attr = attributes.GetNamedItem("Lta8021x");
					if (attr != null)
					{
						// Only "enable" in any letter case gives true; "enabled", "yes" or "1" all
						// store false.
						AddPair("8021x_Enable", String.Compare(attr.Value, "enable", true) == 0);
					}

					attr = attributes.GetNamedItem("UseDHCP");
					if (attr != null)
					{
						AddPair("8021x_UseDHCP", String.Compare(attr.Value, "enable", true) == 0);
					}

					// Get the remediation server
					attr = attributes.GetNamedItem("RemediationServer");
					if (attr != null)
					{
						AddPair("8021x_RemediationServer", attr.Value);
					}

					// Get the backup remediation server
					attr = attributes.GetNamedItem("RemediationServer2");
					if (attr != null)
					{
						AddPair("8021x_BackupServer", attr.Value);
					}

					attr = attributes.GetNamedItem("QuarantineTimeout");
					// getIntValue yields 0 for unparsable text, so "abc" stores 0 hours, "-5" is
					// rejected and leaves the earlier value (48 by default), and "24" stores 24.
					if ((attr != null) && (getIntValue(attr.Value) >= 0))
					{
						AddPair("8021x_QuarantineTimeoutInHours", getIntValue(attr.Value));
					}

					attr = attributes.GetNamedItem("PeapNoPrompt");
					if (attr != null)
					{
						AddPair("8021x_Peap_NoPrompt", String.Compare(attr.Value, "enable", true) == 0);
					}

					attr = attributes.GetNamedItem("PeapValidateServer");
					if (attr != null)
					{
						AddPair("8021x_Peap_ValidateServer", String.Compare(attr.Value, "enable", true) == 0);
					}

					attr = attributes.GetNamedItem("PeapConnServer");
					if (attr != null)
					{
						AddPair("8021x_Peap_ConnectToServers", String.Compare(attr.Value, "enable", true) == 0);
					}

					attr = attributes.GetNamedItem("PeapUseWinUserPassword");
					if (attr != null)
					{
						AddPair("8021x_Peap_UseWindowsAuthentication", String.Compare(attr.Value, "enable", true) == 0);
					}

					attr = attributes.GetNamedItem("PeapFastReconn");
					if (attr != null)
					{
						AddPair("8021x_Peap_FastReconnectEnabled", String.Compare(attr.Value, "enable", true) == 0);
					}

					attr = attributes.GetNamedItem("PeapConnServerNames");
					if (attr != null)
					{
						AddPair("8021x_Peap_ServerNames", attr.Value);
					}

					attr = attributes.GetNamedItem("PeapTrustedRootCertThumbPrint");
					if (attr != null)
					{
						AddPair("8021x_Peap_TrustedRootCertThumbPrint", attr.Value);
					}

					attr = attributes.GetNamedItem("PeapTrustedRootCertName");
					if (attr != null)
					{
						AddPair("8021x_Peap_TrustedRootCertFormattedName", attr.Value);
					}

					attr = attributes.GetNamedItem("PeapTrustedRootCertPath");
					if (attr != null)
					{
						string path = attr.Value;
						AddPair("8021x_Peap_TrustedRootCertPath", path);
						AddPair("8021x_Peap_TrustedRootCertFilename", Path.GetFileName(path));
					}

					// Written once for each Lta8021xSupport element and not at all when none
					// exists; the menu labels come from the resources at migration time.
					AddPair("8021x_ShowMenu", ShowMenuValue(settingsXml));
					AddPair("8021x_LDProgramGroup", PatchResources.GetString("OtherSecurityBehavior_MenuItem_CyviVia8021x_CyviViaProgramGroup"));
					AddPair("8021x_RestartNic", PatchResources.GetString("OtherSecurityBehavior_MenuItem_CyviVia8021x_RestartNic"));
					AddPair("8021x_ComplianceScan", PatchResources.GetString("OtherSecurityBehavior_MenuItem_CyviVia8021x_ComplianceScan"));
				}
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
			}
		}

		/// <summary>
		/// The last ComponentList element decides, and only "true" in any letter case counts. An
		/// element without showStartMenu throws on attr.Value, which is caught and logged, and the
		/// value from any earlier element, or false, is returned.
		/// </summary>
		private bool ShowMenuValue(XmlDocument settingsXml)
		{
			bool returnValue = false;
			try
			{
				XmlNodeList settingNodes = settingsXml.GetElementsByTagName("ComponentList");
				foreach (XmlNode node in settingNodes)
				{
					// Get node attributes
					XmlAttributeCollection attributes = node.Attributes;

					XmlNode attr = attributes.GetNamedItem("showStartMenu");
					returnValue = (String.Compare(attr.Value, "true", true) == 0);
				}

			}
			catch (Exception e)
			{
				RollingLog.Log("ShowMenuValue: ERROR getting show start menu value: {0}", e.ToString());
			}
			return returnValue;
		}


		/// <summary>
		/// int.TryParse sets its output to 0 on failure, so the -1 initial value never survives;
		/// null or unparsable text returns 0.
		/// </summary>
		private int getIntValue(string value)
		{
			int intValue = -1;
			int.TryParse(value, out intValue);
			return intValue;
		}

		/// <summary>
		/// Returns null when the configuration already carries new-style settings; otherwise
		/// returns a newly saved behavior or the default one.
		/// </summary>
		public static OtherSecurityBehavior GetOtherSecuritySettingsFromAgentConfig(XmlDocument settings, string agentConfigName,
																						string agentConfigGuid, int? ownerID, string owner)
		{
			OtherSecurityInfo osInfo = new OtherSecurityInfo(settings, agentConfigName, agentConfigGuid, ownerID, owner);
			return osInfo.CreateOtherSecuritySettingsIfNeeded();
		}
	}

	public class LtaKeyValue
	{
		public LtaKeyValue()
		{
			LoadLtaKeyValue();
		}

		public LTA_802_1x_Status Status { get; set; }
		public LTA_802_1x_Type EAPType { get; set; }
		public bool UseProxy { get; set; }
		/// <summary>
		/// True for any status other than NONE and FUNCTION_ALLOWED, such as CORE_802_1X_ENABLED.
		/// </summary>
		public bool LtaConfiguredToDisplay
		{
			get
			{
				if (this.Status == LTA_802_1x_Status.NONE ||
					this.Status == LTA_802_1x_Status.FUNCTION_ALLOWED)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Defaults are assigned first, so an unlicensed install keeps NONE, MD5 and no proxy. The
		/// empty catch keeps whatever was already assigned; a failure after the status read can
		/// leave CORE_802_1X_ENABLED with MD5.
		/// </summary>
		private void LoadLtaKeyValue()
		{
			this.Status = LTA_802_1x_Status.NONE;
			this.EAPType = LTA_802_1x_Type.MD5;
			this.UseProxy = false;

			if (GlobalBiz.SecurityManagerIsLicensed == false)
			{
				return;
			}

			this.Status = LTA_802_1x_Status.FUNCTION_ALLOWED;

			try
			{
				CyviVia.ManagementSuite.KeyValue.KeyValue keyValue = new CyviVia.ManagementSuite.KeyValue.KeyValue();

				// The stored value is numeric, so any nonzero value converts to true.
				if (Convert.ToBoolean(keyValue.GetIntValue2(CyviVia.ManagementSuite.Database.DBCache.idb, "Lta", "8021xEnableRadiusServer")) == true)
				{
					this.Status = LTA_802_1x_Status.CORE_802_1X_ENABLED;
				}
				// Any EAP id other than PEAP is treated as MD5.
				this.EAPType = ((LTA_802_1x_Type)keyValue.GetIntValue2(CyviVia.ManagementSuite.Database.DBCache.idb, "Lta", "8021xEAPid") == LTA_802_1x_Type.PEAP) ? LTA_802_1x_Type.PEAP : LTA_802_1x_Type.MD5;
				this.UseProxy = Convert.ToBoolean(keyValue.GetIntValue2(CyviVia.ManagementSuite.Database.DBCache.idb, "Lta", "UseLtaRadiusProxy"));
			}
			catch
			{
			}
		}
	}

	public class OtherSecurityInfo
	{
		public OtherSecurityInfo(XmlDocument settings, string agentConfigName, string agentConfigGuid, int? ownderID, string owner)
		{
			this._xmlDoc = settings;
			this._agentConfigName = agentConfigName;
			this._agentConfigGuid = agentConfigGuid;
			this._ownerID = ownderID;
			this._owner = owner;
		}

		/// <summary>
		/// Reads only the first element with the tag and returns null when the element or the
		/// attribute is missing. An empty attribute returns "", which callers treat the same as
		/// null through IsNullOrEmpty.
		/// </summary>
		public string GetIDAttribute(string tagName, string idAttrName)
		{
			XmlNodeList settingNodes = _xmlDoc.GetElementsByTagName(tagName);
			if (settingNodes.Count > 0)
			{
				// Get node attributes
				XmlAttributeCollection attributes = settingNodes[0].Attributes;

				XmlNode attr = attributes.GetNamedItem(idAttrName);
				if (attr != null)
					return attr.Value;
			}
			return null;
		}

		#region Private members
		private int? _ownerID = null;
		
		/// <summary>
		/// The constructor always replaces this initial document with the one passed in.
		/// </summary>
		internal XmlDocument _xmlDoc = new XmlDocument();
		private string _agentConfigName = "";
		private string _agentConfigGuid = "";
		private string _owner = "";

		#endregion

		/// <summary>
		/// Checks the new-style marker first, so a configuration that was already migrated never
		/// gets a second behavior. With all three old-style markers present, a behavior is built,
		/// named after the configuration and saved with the configuration GUID plus "_OSS" ("abc"
		/// becomes "abc_OSS"). Otherwise the default behavior for type 31 is looked up, and if that
		/// fails too the method logs and returns null.
		/// </summary>
		public OtherSecurityBehavior CreateOtherSecuritySettingsIfNeeded()
		{
			OtherSecurityBehavior otherSecuritySettings = null;

			if (this.OtherSecuritySettingsExists())
			{
				// this has been updated, we don't need to do anything
				return null;
			}
			if (this.PreOtherSecuritySettingsExists())
			{
				otherSecuritySettings = new OtherSecurityBehavior();
				otherSecuritySettings.CustomizeSettingsFromPreOtherSecuritySettings(_xmlDoc);
				otherSecuritySettings.Name = _agentConfigName;
				otherSecuritySettings.Guid = _agentConfigGuid + "_OSS";
				otherSecuritySettings.OwnerID = _ownerID;
				otherSecuritySettings.Owner = _owner;
				otherSecuritySettings.Save();
			}

			if (otherSecuritySettings == null)
			{
				string defaultGuid = EAgentBehavior.GetDefaultBehaviorID(OtherSecurityBehavior.BEHAVIOR_TYPE);
				otherSecuritySettings = (OtherSecurityBehavior)AgentBehavior.FindWithGuid(OtherSecurityBehavior.BEHAVIOR_TYPE, defaultGuid);
				if (otherSecuritySettings == null)
				{
					RollingLog.Log("CreateOtherSecuritySettingsIfNeeded: ERROR: Failed to retrieve the default Other Security settings");
				}
			}

			return otherSecuritySettings;
		}

		/// <summary>
		/// All three old-style attributes must be non-empty; if any one is missing, the default
		/// behavior is used instead.
		/// </summary>
		private Boolean PreOtherSecuritySettingsExists()
		{
			return ((!String.IsNullOrEmpty(GetIDAttribute("AppBlock", "MonitorAppBlock")) &&
						!String.IsNullOrEmpty(GetIDAttribute("SpywareAppBlock", "MonitorSpyware")) &&
						!String.IsNullOrEmpty(GetIDAttribute("Lta8021xSupport", "Lta8021x"))));
		}

		private Boolean OtherSecuritySettingsDisabled()
		{
			string attValue = GetIDAttribute("OtherSecuritySettings", "BehaviorEnabled");
			return ((!String.IsNullOrEmpty(attValue) && (String.Compare("false", attValue, true) == 0)));
		}

		/// <summary>
		/// Only presence matters: an OtherSecuritySettingsEnabled value of "false" still counts as
		/// existing settings.
		/// </summary>
		private Boolean OtherSecuritySettingsExists()
		{
			return !String.IsNullOrEmpty(GetIDAttribute("OtherSecuritySettings", "OtherSecuritySettingsEnabled"));
		}
	}
}
