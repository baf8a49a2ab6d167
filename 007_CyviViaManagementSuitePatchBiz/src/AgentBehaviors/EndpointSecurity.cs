using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// The endpoint-security behaviour: the settings of the agent's protection that are not those
    /// of one component (administrator password, tray icon and pop-ups, trusted signers and folders,
    /// monitored folders, application monitoring), and the security policy that names the HIPS,
    /// device-control, firewall and trusted-file-list behaviours in force.
    /// </summary>
    public class EndpointSecurity : SecurityConfiguration
    {
        /// <summary>How programs signed by a trusted signer are trusted.</summary>
        public enum WinTrustEnum
        {
            DontAllowSigned = 0,
            AllowSignedFromList = 1,
            AllowAllSigned = 2
        }

        public SecurityPolicy DefaultPolicy = new SecurityPolicy();

        public List<LocationPolicy> LocationPolicies = new List<LocationPolicy>();
        public bool UseLocationAwareness;

        public byte[] AdminPasswordMD5;
        public string AdminPasswordSalt;
        public bool AllowTempPassword;
        public bool AllowServiceStop;
        public bool ShowNotificationAreaIcon = true;
        public bool ShowStartMenuShortcut = true;
        public bool ViolationPopups = true;
        public bool EnforceSafeMode;
        public Hotkey DeviceControlBypassHotkey;
        public bool CollectIPUrl;
        public bool CollectCPUMemory;

        public WinTrustEnum WinTrust = WinTrustEnum.AllowSignedFromList;
        public List<TrustedVendor> VendorList = new List<TrustedVendor>();
        public List<TrustedFolder> TrustedFolders = new List<TrustedFolder>();
        public List<MonitoredFolder> MonitoredFolders = new List<MonitoredFolder>();

        // The separate trusted/untrusted settings of the older configuration, read only by the upgrade.
        public string EPSTrustedHIPSGuid;
        public string EPSTrustedDeviceControlGuid;
        public string EPSTrustedCyviViaFirewallGuid;
        public string EPSUntrustedHIPSGuid;
        public string EPSUntrustedDeviceControlGuid;
        public string EPSUntrustedCyviViaFirewallGuid;
        public bool EPSUseTrustedHIPS;
        public bool EPSUseTrustedDeviceControl;
        public bool EPSUseTrustedCyviViaFirewall;
        public bool EPSUseUntrustedHIPS;
        public bool EPSUseUntrustedDeviceControl;
        public bool EPSUseUntrustedCyviViaFirewall;
        public bool EPSVerifyCoreServer;
        public List<string> EPSCoreHostNames = new List<string>();
        public List<LocationCondition> EPSLocationConditions = new List<LocationCondition>();

        public EndpointSecurity()
        {
            BehaviorType = (int)BehaviorTypeEnum.EndpointSecurity;
        }

        /// <summary>A new behaviour with the default settings and the default policy, not yet saved.</summary>
        public static EndpointSecurity GetNewBehavior()
        {
            EndpointSecurity es = new EndpointSecurity();
            es.Name = String.Format(PatchResources.GetString("EndpointSecurity.DefaultName"), EAgentBehavior.GetNextID());
            es.LoadBehaviorDefaults();
            es.DefaultPolicy = SecurityPolicy.GetDefaultSecurityPolicy();
            return es;
        }

        /// <summary>The default endpoint-security behaviour; made and saved as the default when there is none.</summary>
        public static EndpointSecurity GetDefaultBehavior()
        {
            string guid = EAgentBehavior.GetDefaultBehaviorID((int)BehaviorTypeEnum.EndpointSecurity);
            if (!string.IsNullOrEmpty(guid))
            {
                EndpointSecurity found = (EndpointSecurity)FindWithGuid((int)BehaviorTypeEnum.EndpointSecurity, guid);
                if (found != null)
                    return found;
            }
            EndpointSecurity es = GetNewBehavior();
            es.Owner = null;
            es.OwnerID = 1;
            es.Save(true);
            return es;
        }

        /// <summary>Every endpoint-security behaviour in the database; the default one when there are none.</summary>
        public static ArrayList GetBehaviors()
        {
            ArrayList behaviors = new ArrayList();
            foreach (AgentBehavior ab in EnumerateInDB(typeof(EndpointSecurity)))
                behaviors.Add(ab);
            if (behaviors.Count == 0)
            {
                EndpointSecurity es = GetDefaultBehavior();
                EAgentBehavior.SetDefaultBehaviorID((int)BehaviorTypeEnum.EndpointSecurity, es.Guid);
                behaviors.Add(es);
            }
            return behaviors;
        }

        public override void LoadBehaviorDefaults()
        {
            values.Clear();
        }

        public bool IsPasswordEmtpy()
        {
            return AdminPasswordMD5 == null || AdminPasswordMD5.All(b => b == 0);
        }

        /// <summary>The administrator password's hash as hex, empty when there is none.</summary>
        public string GetAdminPasswordAsString()
        {
            return IsPasswordEmtpy() ? "" : BinToHex(AdminPasswordMD5);
        }

        public void ClearAdminPassword()
        {
            AdminPasswordMD5 = null;
            AdminPasswordSalt = null;
        }

        /// <summary>The trusted folders as the agent reads them: "path|right,right" entries separated by ';'.</summary>
        public string GetTrustedFolderRights()
        {
            return string.Join(";", TrustedFolders.Select(f => f.ToString()));
        }

        /// <summary>Adds a signer an agent reported to the trusted signers; false when it is already there.</summary>
        public bool AddDigitalSigner(string signerName)
        {
            if (string.IsNullOrEmpty(signerName) || VendorList.Any(v => string.Equals(v.Name, signerName, StringComparison.OrdinalIgnoreCase)))
                return false;
            VendorList.Add(new TrustedVendor(signerName, false));
            return true;
        }

        /// <summary>
        /// Writes the behaviour's file again after a behaviour its policy names has changed, so
        /// agents get the new settings; the database row is not written.
        /// </summary>
        public void SaveAfterPolicyModification(CyviViaDatabase db)
        {
            OnSerializeBehaviorXML();
            SaveToFile();
        }

        public override bool IsInUse(ref List<string> configNames)
        {
            return false;
        }

        /// <summary>The settings the agent reads, as XML: this behaviour serialized.</summary>
        public override bool WriteConfigurationXML(MemoryStream memStream, bool enableConfiguration)
        {
            new XmlSerializer(typeof(EndpointSecurity)).Serialize(memStream, this);
            return true;
        }
    }
}
