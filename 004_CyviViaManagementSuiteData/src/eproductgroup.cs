namespace CyviVia.ManagementSuite.Data {
    using System.Collections.Generic;


    #region "EProductGroup"

    /// <summary>
    /// Represents a office productgroup in the core dalsalor application console tree
    /// </summary>
    public class EProductGroup : ECustomGroup {

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.Product; }
        }

        /// <summary>
        /// Represents this object's group membership table.
        /// </summary>
        public override string MemberTable {
            get { return "CustomGroupProduct"; }
        }

        /// <summary>
        /// Returns the group members; this group reports none.
        /// </summary>
        /// <param name="additionalFilter">SQL query string</param>
        /// <returns>list of Exportable group members</returns>
        public override List<Exportable> GetMembers(string additionalFilter) {
            // Always empty, so product groups never report any members.
            return new List<Exportable>();
        }
    }

    #endregion
}
