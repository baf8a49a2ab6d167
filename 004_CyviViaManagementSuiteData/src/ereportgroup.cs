namespace CyviVia.ManagementSuite.Data {
    #region "EReportGroup"

    /// <summary>
    /// Represents a report group in the core dalsalor application console tree
    /// </summary>
    public class EReportGroup : ECustomGroup {
        EReport _memberSampleInstance = new EReport();

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.Report; }
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        public override string MemberTable {
            get { return "CustomGroupReport"; }
        }

        /// <summary>
        /// The name of the table in the database for the member. 
        /// </summary>
        public override string MemberDBTableName {
            get { return "Report"; }
        }

        /// <summary>
        /// Returns an instance of the member data
        /// </summary>
        public override Exportable MemberSampleInstance {
            get { return _memberSampleInstance; }
        }
        /// <summary>
        /// Every member report is deleted; any failure is not caught and stops the group delete
        /// before the base delete runs.
        /// </summary>
        public override void OnDeleteFromDB() {
            foreach (Exportable member in Members) {
                member.DeleteFromDB();
            }
            base.OnDeleteFromDB();
        }
    }

    #endregion
}
