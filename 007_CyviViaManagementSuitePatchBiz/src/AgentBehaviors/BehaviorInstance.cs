using System;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// One agent behaviour a device reports it holds: its name, guid (or, for behaviours without
    /// one, its id), revision and behaviour type.
    /// </summary>
    public class BehaviorInstance
    {
        public string Name = "";
        public string Guid = "";
        public int ID = -1;
        public int Revision = -1;
        public int BehaviorType = -1;

        /// <summary>
        /// The prefix of this behaviour's three columns in BehaviorInfo (name, ID, Revision); empty
        /// for behaviour types that have no columns there.
        /// </summary>
        public string GetColumnNamePrefix()
        {
            switch (BehaviorType)
            {
                case (int)BehaviorTypeEnum.Agent: return "AgentBehavior";
                case (int)BehaviorTypeEnum.AV: return "AVSettings";
                case (int)BehaviorTypeEnum.Compliance: return "ComplianceSettings";
                case (int)EAgentBehavior.BehaviorTypes.CUSTOM_VARIABLES: return "CustVarSettings";
                case (int)BehaviorTypeEnum.WindowsFirewall: return "FirewallSettings";
                case (int)BehaviorTypeEnum.Hips: return "HipsSettings";
                case (int)BehaviorTypeEnum.Replication: return "ReplicationBehavior";
                default: return "";
            }
        }
    }

    /// <summary>
    /// A device's row of the old BehaviorInfo table: for each kind of behaviour, the id (a guid or
    /// a number) and the revision the device last reported.
    /// </summary>
    public class DBBehaviorInfo : DBSaveable
    {
        [EColumn] public int Computer_Idn;
        [EColumn] public DateTime LastContactDate;
        [EColumn] public string AgentBehaviorID;
        [EColumn] public int AgentBehaviorRevision = -1;
        [EColumn] public string AVSettingsID;
        [EColumn] public int AVSettingsRevision = -1;
        [EColumn] public string ComplianceSettingsID;
        [EColumn] public int ComplianceSettingsRevision = -1;
        [EColumn] public string CustVarSettingsID;
        [EColumn] public int CustVarSettingsRevision = -1;
        [EColumn] public string FirewallSettingsID;
        [EColumn] public int FirewallSettingsRevision = -1;
        [EColumn] public string HipsSettingsID;
        [EColumn] public int HipsSettingsRevision = -1;
        [EColumn] public string ReplicationBehaviorID;
        [EColumn] public int ReplicationBehaviorRevision = -1;

        public int ID { get; set; } = -1;
        public string TableName { get { return "BehaviorInfo"; } }
        public string IDColumnName { get { return "BehaviorInfo_Idn"; } }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
    }
}
