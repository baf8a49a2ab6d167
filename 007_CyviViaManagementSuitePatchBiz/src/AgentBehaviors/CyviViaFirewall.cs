using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// Firewall policy, stored through XmlSerializer. It writes the agent's Firewall.xml with its
    /// mode, trusted addresses, file sharing options and rules.
    /// </summary>
    public class CyviViaFirewall : SecurityConfiguration
    {
        public bool UseAutoLogDays = false;

        public bool AllowFileSharingTrusted = false;

        public bool AllowFileSharingUntrusted = false;

        public bool TrustClientSubnet = false;

        

        /// <summary>
        /// When this is off, WriteConfigurationXML writes the Off mode even if the caller enables
        /// the configuration.
        /// </summary>
        public bool EnableCyviViaFirewall = true;
        public ProtectionMode FirewallMode = ProtectionMode.Auto;

        /// <summary>
        /// If the AutoLearnDays should be used
        /// </summary>
        public bool UseAutoLearnDays = true;

        /// <summary>
        /// How many days will the firewall be in Learn Mode
        /// </summary>
        public int AutoLearnDays = 3;

        /// <summary>
        /// How many days will the firewall log in Automatic Mode
        /// </summary>
        public int AutoLogDays = 3;


        /// <summary> 
        /// List of guids that are treated as trusted in this policy.
        /// </summary>
        [XmlArray("TrustedFileListGuids")]
        [XmlArrayItem("string", typeof(string))]
        public List<string> EPSTrustedFileListGuids = new List<string>();

        [XmlIgnore]
        public bool EPSTrustedFileListGuidsSpecified = false;

        /// <summary> 
        /// If an app meets the criteria to be learned (e.g., doesn't match an entry in a trusted file list
        /// and wasn't determined trusted, then it can optionall be added to a trusted file list).  If
        /// the trusted file list is based on certificates,
        /// this will be an ad-hoc list.  If it's based on singles, it will be an existing list
        /// that the single will be added to.  This guid will vary between the certificates and
        /// the singles because they are isolated
        /// </summary>
        [XmlElement("LearningListGuid")]
        public string EPSLearningListGuid = "";

        [XmlIgnore]
        public bool EPSLearningListGuidSpecified = false;

        /// <summary>
        /// If learning mode, if a digitally signed app doesn't match any entry in any trusted list, learn it.
        /// </summary>
        [XmlElement("LearningMatchAnyList")]
        public bool EPSLearningMatchAnyList = false;
        [XmlIgnore]
        public bool EPSLearningMatchAnyListSpecified = false;

        /// <summary>
        /// Firewall rules
        /// </summary>
        [XmlArray("Rules")]
        [XmlArrayItem("Rule", typeof(FirewallRule))]
        public ArrayList Rules = new ArrayList();

        public List<LocationCondition> TrustedScopeConditions = new List<LocationCondition>();
        
        public CyviViaFirewall()
        {
        	BehaviorType = (int)BehaviorTypes.CyviViaFirewall;
        }

        public static CyviViaFirewall GetNewBehavior()
        {
            CyviViaFirewall cyviViaFirewallBehavior = new CyviViaFirewall();
            cyviViaFirewallBehavior.Name = String.Format(PatchResources.GetString("CyviViaFirewallSettings.DefaultName"), EAgentBehavior.GetNextID());
            // Unlike HIPS, no defaults are loaded here, so a new firewall starts with an empty
            // rule list.
            return cyviViaFirewallBehavior;
        }

        /// <summary>
        /// Gets the default firewall behavior from the database
        /// </summary>
        /// <returns></returns>
        public static CyviViaFirewall GetDefaultBehavior()
        {
            CyviViaFirewall cyviViaFirewallBehavior = null;

            //Get the default behavior from the config table
            string guid = EAgentBehavior.GetDefaultBehaviorID((int)BehaviorTypes.CyviViaFirewall);

            if (!string.IsNullOrEmpty(guid))
            {
                //Find the behavior object by the agent behavior guid
                cyviViaFirewallBehavior = (CyviViaFirewall)FindWithGuid((int)BehaviorTypes.CyviViaFirewall, guid);
                if (cyviViaFirewallBehavior != null)
                {
                    return cyviViaFirewallBehavior;
                }
            }

            //If none is found in the config table, create a new one
            cyviViaFirewallBehavior = GetNewBehavior();
            // OwnerID 1 with a null Owner marks the behavior as a default one. Save(true) persists
            // it immediately whenever no default is found.
            cyviViaFirewallBehavior.Owner = null;//gray out the text for default behavaiors
            cyviViaFirewallBehavior.OwnerID = 1;
            cyviViaFirewallBehavior.Save(true);
            return cyviViaFirewallBehavior;
        }

        /// <summary>
        /// Get the behaviors from the database
        /// </summary>
        /// <returns></returns>
        public static ArrayList GetBehaviors()
        {
            ArrayList behaviors = new ArrayList();
            //Get all the exportables in the database
            List<Exportable> exportables = EnumerateInDB(typeof(CyviViaFirewall));
            foreach (AgentBehavior abh in exportables)
            {
                behaviors.Add(abh);
            }
            //If none is found, get the default behavior
            if (behaviors.Count == 0)
            {
                CyviViaFirewall cyviViaFirewallBehavior = GetDefaultBehavior();
                // The new default is recorded so later lookups reuse it instead of creating
                // another.
                EAgentBehavior.SetDefaultBehaviorID((int)BehaviorTypes.CyviViaFirewall, cyviViaFirewallBehavior.Guid);
                behaviors.Add(cyviViaFirewallBehavior);
            }
            return behaviors;
        }

        #region Endpoint Security Specific Functions

        public static CyviViaFirewall Deserialize(byte[] bytes)
        {
            CyviViaFirewall firewallBehaviorObject = null;

            try
            {
                MemoryStream ms = new MemoryStream(bytes);
                XmlSerializer def = new XmlSerializer(typeof(CyviViaFirewall));
                firewallBehaviorObject = def.Deserialize(ms) as CyviViaFirewall;
            }
            catch (Exception ex)
            {
                // Failures return null, and the input is logged as ASCII text.
                string sText = Encoding.ASCII.GetString(bytes);
                RollingLog.Log("CyviViaFirewall.Deserialize: {0}\n{1}\n", ex.ToString(), sText);
                firewallBehaviorObject = null;
            }

            return firewallBehaviorObject;
        }

        public void AddFilesToZip(ZipFile zipFile, string folderName, bool enableConfiguration)
        {
            try
            {
                if (!String.IsNullOrEmpty(folderName))
                {
                    folderName += "\\";
                }

                using (MemoryStream streamMem = new MemoryStream())
                {
                    // The result is checked. On failure nothing is added as Firewall.xml.
                    if (WriteConfigurationXML(streamMem,enableConfiguration))
                        zipFile.AddFile(streamMem, string.Format("{0}{1}",folderName, "Firewall.xml"));
                }
            }
            catch (Exception)
            {

            }
        }
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
            AfterSave();
        }

        public override void OnDeleteFromDB()
        {
            ArrayList security_config_list = EndpointSecurity.GetBehaviors();
            if (security_config_list != null)
            {
                foreach (EndpointSecurity security_config in security_config_list)
                {
                    bool changed = false;
                    // Only policies that reference this firewall while UseCyviViaFirewall is off
                    // are repointed to the default firewall id before deletion.
                    if (!security_config.DefaultPolicy.UseCyviViaFirewall)
                    {
                        if (!string.IsNullOrEmpty(security_config.DefaultPolicy.CyviViaFirewallGuid))
                            if (security_config.DefaultPolicy.CyviViaFirewallGuid == (this as AgentBehavior).Guid)
                            {
                                security_config.DefaultPolicy.CyviViaFirewallGuid = EAgentBehavior.GetDefaultBehaviorID((int)BehaviorTypes.CyviViaFirewall);
                                changed = true;
                            }
                    }
                    if (changed)
                    {
                        security_config.Save();
                    }
                }
            }

            base.OnDeleteFromDB();
        }
        private void AfterSave()
        {
            // Policies are refreshed only when a previous stored copy exists. Unlike HIPS, an
            // exception from one policy here stops the loop and propagates.
            if (_previousExportable == null)
            {
                return;
            }
            ArrayList security_config_list = EndpointSecurity.GetBehaviors();
            if (security_config_list != null)
            {
                foreach (EndpointSecurity security_config in security_config_list)
                {
                    bool needToSave = false;
                    if (!string.IsNullOrEmpty(security_config.DefaultPolicy.CyviViaFirewallGuid))
                        if (security_config.DefaultPolicy.CyviViaFirewallGuid == (this as AgentBehavior).Guid)
                        {
                            needToSave = true;
                        }
                    if (needToSave)
                    {
                        // The save state is reset so the policy regenerates its output without a
                        // database write, then restored.
                        ExportableSaveState save_state = ExportableSaveState.PushAndResetSaveState();
                        try
                        {
                            security_config.SaveAfterPolicyModification( DBCache.db);
                        }
                        finally
                        {
                            ExportableSaveState.PopSaveState(save_state); // Don't save to DB!!!
                        }
                    }
                }
            }
        }

        #endregion

        #region Configuration XML functionality / EndPoint Security
        public override bool WriteConfigurationXML(MemoryStream streamMem, bool enableConfiguration)
        {
            // Output is enabled only when both the caller and EnableCyviViaFirewall allow it.
            // false from either side writes Off.
            if (enableConfiguration)
            {
                enableConfiguration = EnableCyviViaFirewall;
            }
            try
            {
                XmlFile xml = new XmlFile();
                xml.AddDeclaration();
                System.Xml.XmlElement Configuration = xml.AddRootElement("Configuration");
                xml.AddAttribute(Configuration, "xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                xml.AddAttribute(Configuration, "xsi:noNamespaceSchemaLocation", "Firewall.xsd");
                xml.AddAttribute(Configuration, "Revision", Revision.ToString());
                xml.AddElement(Configuration, "Name", Name);
                xml.AddElement(Configuration, "ConfigGUID", Guid);

                System.Xml.XmlElement Firewall = xml.AddElement(Configuration, "Firewall");
                if (enableConfiguration)
                {
                    xml.AddAttribute(Firewall, "Mode", FirewallMode.ToString());
                }
                else
                {
                    xml.AddAttribute(Firewall, "Mode", ProtectionMode.Off.ToString());
                }
                // The day attributes are always written regardless of mode. An unchecked Use flag
                // writes "0".
                xml.AddAttribute(Firewall, "AutoLearnDays", UseAutoLearnDays ? AutoLearnDays.ToString() : "0");
                xml.AddAttribute(Firewall, "AutoLogDays", UseAutoLogDays ? AutoLogDays.ToString() : "0");

                System.Xml.XmlElement trustedscope = xml.AddElement(Configuration, "TrustedScope");
                foreach (LocationCondition location in TrustedScopeConditions)
                {
                    System.Xml.XmlElement address = xml.AddElement(trustedscope, "Address");
                    xml.AddAttribute(address, "IP", location.Value);
                }
                if(TrustClientSubnet)
                {
                    System.Xml.XmlElement address = xml.AddElement(trustedscope, "Address");
                    // %SUBNET% is a placeholder left in the XML literally. It is added after the
                    // explicit addresses, and only when TrustClientSubnet is set.
                    xml.AddAttribute(address, "IP", "%SUBNET%");
                }

                System.Xml.XmlElement Trusted = xml.AddElement(Configuration, "Trusted");
                xml.AddElement(Trusted, "AllowFileSharing", AllowFileSharingTrusted ? "True" : "False");

                System.Xml.XmlElement Untrusted = xml.AddElement(Configuration, "Untrusted");
                xml.AddElement(Untrusted, "AllowFileSharing", AllowFileSharingUntrusted ? "True" : "False");

                System.Xml.XmlElement Rulesnode = xml.AddElement(Configuration, "Rules");
                foreach (FirewallRule firewallrule in Rules)
                {
                    firewallrule.WriteToXml(xml, Rulesnode);
                }

                xml.Save(streamMem);
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("WriteCyviViaFirewallXML failed: " + e.ToString());
                string message = e.Message;
            }
            return false;
        }

        /// <summary>
        /// This appends the names of policies that have UseCyviViaFirewall on and reference this
        /// guid. configurationNames must be non-null.
        /// </summary>
        public override bool IsInUse(ref List<string> configurationNames)
        {
            bool inuse = false;
            ArrayList security_config_list = EndpointSecurity.GetBehaviors();
            if (security_config_list != null)
            {
                foreach (EndpointSecurity security_config in security_config_list)
                {
                    if (security_config.DefaultPolicy.UseCyviViaFirewall)
                    {
                        if (!string.IsNullOrEmpty(security_config.DefaultPolicy.CyviViaFirewallGuid))
                            if (security_config.DefaultPolicy.CyviViaFirewallGuid == (this as AgentBehavior).Guid)
                            {
                                configurationNames.Add((security_config as Exportable).Name);
                                inuse = true;
                            }
                    }
                }
            }
            return inuse;
        }
        #endregion
    }
}
