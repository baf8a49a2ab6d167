namespace CyviVia.ManagementSuite.Data {
    using System.Collections.Generic;


    #region "EOSDGroup"

    /// <summary>
    /// Represents an OS deployment (OSD) group in the core dalsalor application console tree
    /// </summary>
    public class EOSDGroup : ECustomGroup {

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType { get { return GroupMemberType.OSDGroup; } }

        /// <summary>
        /// This group's corresponding membership table
        /// </summary>
        public override string MemberTable { get { return "CustomGroupScript"; } }

        /// <summary>
        /// Always returns an empty list, even though a membership table and a member table are
        /// declared.
        /// </summary>
        public override List<Exportable> GetMembers(string additionalFilter) {
            return new List<Exportable>();
        }

        /// <summary>
        /// The name of the table in the database for the member. 
        /// </summary>
        public override string MemberDBTableName {
            // Members resolve to the Script table and share the CustomGroupScript membership table
            // with EScriptGroup.
            get { return "Script"; }
        }
    }

    #endregion
}
