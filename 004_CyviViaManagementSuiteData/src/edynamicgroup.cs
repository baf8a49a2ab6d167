namespace CyviVia.ManagementSuite.Data {
    #region "EDynamicGroup"

    /// <summary>
    /// Represents a dynamic query group in the core dalsalor application console tree
    /// </summary>
    public class EDynamicGroup : EQueryGroup {
        /// <summary>
        /// The 1 passed to EQuery sets dynamic groups apart from the 0 used by plain query groups.
        /// </summary>
        private EQuery _memberSampleInstance = new EQuery(1);

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.DynamicGroup; }
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        public override string MemberTable {
            // Dynamic groups keep membership in their own table, separate from CustomGroupQuery.
            get { return "CustomGroupDynamic"; }
        }

        /// <summary>
        /// Returns an instance of EQuery
        /// </summary>
        public override Exportable MemberSampleInstance {
            get { return _memberSampleInstance; }
        }

    }

    #endregion
}
