/*
 * Group types whose members are not stored as membership rows but selected by a SQL filter on the
 * member table. EDummyCustomGroup builds GetMembers from GetDummyMemberFilter plus an optional
 * extra filter, and turns the membership-editing overrides into no-ops. EAgentBehaviorBaseGroup
 * filters AgentBehavior rows by a behavior type that subclasses supply, optionally by owner, and
 * derives GroupType and import rights from that type. EAnyBehaviorTypeGroup stores the type in a
 * column instead of fixing it. EPowerManagementGroup and its Mac subclass filter policy tables by
 * owner and resolve their member type by name through CoreSyncType.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.Data
{
    public class EAgentBehaviorBaseGroup : EDummyCustomGroup
    {
        /// <summary>
        /// The base getter throws, so each subclass must override it. MemberType,
        /// MemberSampleInstance, the filter, GroupType and HasImportRight all read it.
        /// </summary>
        protected virtual int BehaviorType
        {
            get { throw new Exception(string.Format("You forgot to implement BehaviorType in derived class {0}", GetType().Name)); }
        }

        Exportable _memberSampleInstance;

        /// <summary>
        /// Creates a new behavior instance on each call only to read its runtime type; it returns
        /// null when EAgentBehavior.New gives null.
        /// </summary>
        protected override Type MemberType
        {
            get
            {
                EAgentBehavior brw = EAgentBehavior.New(BehaviorType);
                if (brw == null)
                    return null;
                return brw.GetType();
            }
        }
        public override Exportable MemberSampleInstance
        {
            get
            {
                // The instance is cached after it is first created; a null result is retried on
                // the next access.
                if (_memberSampleInstance == null)
                {
                    _memberSampleInstance = EAgentBehavior.New(BehaviorType);
                }
                return _memberSampleInstance;
            }
        }
        public override string GetDummyMemberFilter(ArrayList parameters)
        {
            // Parameters are added in the same order as the ? placeholders. With owner 7, the
            // filter becomes "e.BehaviorType = ? AND e.ConsoleUser_Idn = ?" with the type and then
            // 7. An owner of 0 or less adds no owner condition.
            string strFilter = "e.BehaviorType = ?";
            parameters.Add(BehaviorType);
            if (OwnerIDAsInt > 0)
            {
                parameters.Add(OwnerIDAsInt);
                strFilter += " AND e.ConsoleUser_Idn = ?";
            }

            return strFilter;
        }
        public override string MemberDBTableName { get { return "AgentBehavior"; } }
        public override string MemberDBIDColumnName { get { return "AgentBehavior_Idn"; } }
        /// <summary>
        /// Behavior type 5 gives group type 1005; EAnyBehaviorTypeGroup reverses this offset when
        /// it loads.
        /// </summary>
        public override GroupMemberType GroupType { get { return (GroupMemberType)(1000 + BehaviorType); } }
        public override bool HasImportRight
        {
            get
            {
                // The core sync service may always import; anyone else needs edit rights for this
                // behavior type.
                if (I_Am_CoreSyncService) return true;
                return PromissionHelper.HasBehaviorSettingsEidtRight(BehaviorType);
            }
        }
    }

    public class EAnyBehaviorTypeGroup : EAgentBehaviorBaseGroup
    {
        public EAnyBehaviorTypeGroup() { }
        /// <summary>
        /// Stores the group type, which is the behavior type plus 1000.
        /// </summary>
        [EColumn("Type", true)]
        public int Type;

        /// <summary>
        /// Stays -1 until the int constructor or OnLoadFromDB sets it.
        /// </summary>
        int _behaviorType = -1;

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            // Recovers the behavior type from the stored column: Type 1005 gives 5.
            _behaviorType = Type - 1000;
        }

        public EAnyBehaviorTypeGroup(int behaviorType)
            : this()
        {
            _behaviorType = behaviorType;
            Type = behaviorType + 1000;
        }

        protected override int BehaviorType { get { return _behaviorType; } }
    }
    public class EDeviceControlGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.DEVICE_CONTROL_SETTINGS; }
        }
    }
    public class EComplianceSettingsGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.COMPLIANCE_SETTINGS; }
        }
    }
    public class ECustomVariablesGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.CUSTOM_VARIABLES; }
        }
    }
    public class EEndpointSecurityGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.ENDPOINT_SECURITY; }
        }
    }
    public class EHIPSGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.HIPS; }
        }
    }
    public class ETrustedFileListGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.TRUSTED_FILE_LIST; }
        }
    }
    public class ECyviViaAntivirusGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.CYVIVIA_ANTIVIRUS; }
        }
    }
    public class ECyviViaFirewallGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.LDMS_FIREWALL_ADAPTER; }
        }
    }
    public class EScanAndRepairSettingsGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.SCANREPAIR; }
        }
    }
    public class EWindowsFirewallGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.WINDOWS_FIREWALL; }
        }
    }
    public class EReplicationGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.REPLICATION; }
        }
    }

    public class EDummyCustomGroup : ECustomGroup
    {
        protected virtual Type MemberType
        {
            get { throw new Exception(string.Format("you forgot to implement MemberType in class {0}", GetType().Name)); }
        }
        /// <summary>
        /// The subclass filter and the optional extra filter are joined with AND, and the
        /// parameters gathered by GetDummyMemberFilter are passed in order. Members load at
        /// DerivedClass level.
        /// </summary>
        public override List<Exportable> GetMembers(string additionalFilter)
        {
            ArrayList parameters = new ArrayList();
            string strFilter = GetDummyMemberFilter(parameters);
            if (!String.IsNullOrEmpty(additionalFilter))
                strFilter += " AND " + additionalFilter;
            return Exportable.LoadFromDBByFilter(MemberType, DBLoadSaveLevel.DerivedClass, strFilter, parameters.ToArray());
        }
        public virtual string GetDummyMemberFilter(ArrayList parameters)
        {
            throw new Exception(string.Format("You forgot to implement GetDummyMemberFilter for type {0}", GetType().Name));
        }
        /// <summary>
        /// Membership comes only from the filter, so there are no membership rows to delete.
        /// </summary>
        public override void DeleteAllMembers() { } // do nothing
        /// <summary>
        /// Reports success without touching the database.
        /// </summary>
        protected override bool DeleteMembersWithInClause(string inClause) { return true; } // do nothing
        /// <summary>
        /// Returns the IDs of the current Members in their order.
        /// </summary>
        public override List<int> FindMembers()
        {
            List<int> memberIDs = new List<int>();
            foreach (Exportable exp in Members)
            {
                memberIDs.Add(exp.ID);
            }
            return memberIDs;
        }
        /// <summary>
        /// Returns the given ID unchanged and writes nothing.
        /// </summary>
        public override int NewMember(int memberIdn) { return memberIdn; } // do nothing
        public override int NewMember(string MemberTable, int groupIdn, int memberIdn, bool memberHasOwner, bool allowMultipleGroups) { return memberIdn; } // do nothing
    }

    public class EPowerManagementGroup : EDummyCustomGroup
    {
        Exportable _memberSampleInstance;

        public override string GetDummyMemberFilter(ArrayList parameters)
        {
            // Without an owner, every policy that has an owning user matches.
            if (OwnerIDAsInt <= 0)
                return "e.Owning_User_Idn is not null";
            parameters.Add(OwnerIDAsInt);
            return "e.Owning_User_Idn = ?";
        }
        public override string MemberDBTableName { get { return "PWM_Policy_Def"; } }
        public override string MemberDBIDColumnName { get { return "PWM_Policy_Def_Idn"; } }
        protected override Type MemberType
        {
            get
            {
                // The member type is resolved by name on each call through CoreSyncType.
                CyviVia.ManagementSuite.Data.CoreSyncType type = CoreSyncType.FindType(m_strPolicyTypeName);
                return type.SampleType;
            }
        }
        public override Exportable MemberSampleInstance
        {
            get
            {
                if (_memberSampleInstance == null)
                {
                    CyviVia.ManagementSuite.Data.CoreSyncType type = CoreSyncType.FindType(m_strPolicyTypeName);
                    _memberSampleInstance = Exportable.New(type.SampleType);
                }
                return _memberSampleInstance;
            }
        }
        public override GroupMemberType GroupType { get { return GroupMemberType.PowerManagementGroup; } }

        /// <summary>
        /// The Mac subclass sets this name in its constructor. Because it is read only when a
        /// member type or sample is needed, the Mac name is in place before either is used.
        /// </summary>
        protected string m_strPolicyTypeName = "CyviVia.PWM.Data.PolicyDef";
    }

    public class EMacPowerManagementGroup : EPowerManagementGroup
    {
        /// <summary>
        /// Only the policy type name, table and ID column and group type differ; the owner filter
        /// is inherited unchanged.
        /// </summary>
        public EMacPowerManagementGroup()
        {
            m_strPolicyTypeName = "CyviVia.PWM.Data.MacPolicyDef";
        }
        public override string MemberDBTableName { get { return "PWM_Mac_Policy_Def"; } }
        public override string MemberDBIDColumnName { get { return "PWM_MAC_Policy_Def_Idn"; } }
        public override GroupMemberType GroupType { get { return GroupMemberType.MacPowerManagementGroup; } }
    }
}
