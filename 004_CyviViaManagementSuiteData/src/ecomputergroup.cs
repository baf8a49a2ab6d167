namespace CyviVia.ManagementSuite.Data {
    using System.Data;
    using System.Collections.Generic;
    using CyviVia.ManagementSuite.Database;

    #region "EComputerGroup"

    /// <summary>
    /// Represents a computer group in the core DALSALOR application console tree
    /// </summary>
    public class EComputerGroup : ECustomGroup {

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.Computer; }
        }

        /// <summary>
        /// Left empty on purpose, so membership changes here never bump a member revision.
        /// </summary>
        internal override void IncrementMemberRevision(int memberIdn) {
            //No message queue for this custom group yet, we dont have a view
        }

        internal override void IncrementMemberRevision(string inClause) {
            //No message queue for this custom group yet, we dont have a view
        }

        /// <summary>
        /// Indicate child objects should be created in this group
        /// </summary>
        /// <param name="memberIdn">Computer.ID</param>
        /// <returns>ID of the new child object. If -1 then child object is not allowed in this group.</returns>
        public override int NewMember(string MemberTable, int groupIdn, int memberIdn, bool memberHasOwner, bool allowMultipleGroups) {
            try {
                // Inserts the membership row directly, so the memberHasOwner and
                // allowMultipleGroups flags are ignored.
                return ((Database)DBCache.db).ExecuteInsertP(MemberTable, new string[] { "CustomGroup_Idn", "Member_Idn" }, new object[] { groupIdn, memberIdn });
            }
            catch {
                // Any insert failure, including an existing row for the same pair, comes out as
                // DuplicateNameException and the original error is dropped.
                throw new DuplicateNameException();
            }
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        /// 
        public override string MemberTable {
            get { return "CustomGroupComputer"; }
        }

        public override string MemberDBTableName {
            get { return "Computer"; }
        }

        public override List<Exportable> GetMembers(string additionalFilter) {
            return new List<Exportable>();
        }

        public override Exportable MemberSampleInstance {
            // Returns null, so callers must handle a group that has no sample member.
            get { return null; }
        }

    }

    #endregion
}
