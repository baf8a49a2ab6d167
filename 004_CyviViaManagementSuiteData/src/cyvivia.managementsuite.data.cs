namespace CyviVia.ManagementSuite.Data {
    #region "EColumnSet"

    /// <summary>
    /// Represents a column set group in the core dalsalor application console tree
    /// </summary>
    public class EColumnSetGroup : EQueryGroup {
        /// <summary>
        /// The 2 passed to EQuery distinguishes this group's sample query from the 0 used by
        /// EQueryGroup and the 1 used by EDynamicGroup.
        /// </summary>
        private EQuery _memberSampleInstance = new EQuery(2);
        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.ColumnSet; }
        }
        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        public override string MemberTable {
            // Column sets keep their own membership table, although members are still rows of the
            // Query table.
            get { return "CustomGroupColumnSet"; }
        }

        /// <summary>
        /// Query db table 
        /// </summary>
        public override string MemberDBTableName {
            get { return "Query"; }
        }

        /// <summary>
        /// Returns an instance of the member data
        /// </summary>
        public override Exportable MemberSampleInstance {
            // The same sample instance is returned on every call, so callers must not change its
            // state.
            get { return _memberSampleInstance; }
        }

    }

    #endregion
}
