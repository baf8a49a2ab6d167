namespace CyviVia.ManagementSuite.Data {
    using System;
    using System.Collections.Generic;

    #region "EScripGroup"

    /// <summary>
    /// Represents a script group in the core dalsalor application console tree
    /// </summary>
    public class EScriptGroup : ECustomGroup {
        private EScript _memberSampleInstance = new EScript();

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.Script; }
        }

        /// <summary>
        /// This group's corresponding membership table
        /// </summary>
        public override string MemberTable {
            get { return "CustomGroupScript"; }
        }

        /// <summary>
        /// The name of the table in the database for the member. 
        /// </summary>
        public override string MemberDBTableName {
            get { return "Script"; }
        }

        /// <summary>
        /// Returns an instance of the member data
        /// </summary>
        public override Exportable MemberSampleInstance {
            get { return _memberSampleInstance; }
        }

        public override List<Exportable> GetMembers(string additionalFilter) {
            EScript es = new EScript();
            // Only scripts linked to this group through the membership table are selected; ID
            // fills the placeholder.
            string sql = es.SelectPrefix + String.Format(" WHERE e.Script_Idn in (SELECT Member_Idn from {0} where CustomGroup_Idn = ?)", this.MemberTable);
            if (!String.IsNullOrEmpty(additionalFilter))
                sql += " AND " + additionalFilter;
            return Exportable.LoadFromDBWithSQL(es.GetType(), DBLoadSaveLevel.Everything, sql, ID);
        }

        /// <summary>
        /// An exception from any member delete stops the loop and skips the base delete.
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
