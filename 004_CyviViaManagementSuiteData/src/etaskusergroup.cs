namespace CyviVia.ManagementSuite.Data {
    using System;
    using System.Collections.Generic;
    using CyviVia.ManagementSuite.Database;
    /// <summary>
    /// Summary description for ECustomGroupTaskUser.
    /// </summary>
    #region "ETaskUserGroup"
    public class ETaskUserGroup : ECustomGroup {
        ETask _memberSampleInstance;

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.TaskUserGroup; }
        }

        /// <summary>
        /// Determines whether this group can hold the specified member.
        /// </summary>
        /// <param name="memberIdn"></param>
        /// <returns></returns>
        public override bool CanHaveMember(Exportable potentialMember) {
            // Only tasks may be members of this group.
            return potentialMember is ETask;
        }

        /// <summary>
        /// Used for the virtual group of Views (the User is both owner and member)
        /// </summary>
        public override GroupMemberType GroupMemberType {
            get {
                return base.GroupMemberType;
            }
        }

        public override ECustomGroup GetParent() {
            // A group with no parent but a positive owner hangs under that owner's root tasks
            // group.
            if (String.IsNullOrEmpty(parentGuid) && OwnerIDAsInt > 0)
                return GetRoot(GroupMemberType.RootTasksGroup, this.OwnerIDAsInt);
            else
                return base.GetParent();
        }

        public override string GetRootName() {
            return Name;
        }

        /// <summary>
        /// Membership comes from LD_Task.User_CustomGroup_Idn, not from the membership table.
        /// </summary>
        public override List<Exportable> GetMembers(string additionalFilter) {
            Exportable temp = Exportable.New(typeof(ETask));
            string sql = temp.SelectPrefix + " WHERE  User_CustomGroup_Idn = ?" + temp.And_EnumerateFilter;
            if (!string.IsNullOrEmpty(additionalFilter))
                sql += " AND " + additionalFilter;
            // Loads at the DerivedClass level only, not Everything.
            return Exportable.LoadFromDBWithSQL(temp.GetType(), DBLoadSaveLevel.DerivedClass, sql, new object[] { ID });
        }

        public override void DeleteAllMembers() {
            // The cached member list is cleared before the database delete starts.
            _members = new List<Exportable>();
            List<Exportable> members = GetMembers(null);
            // The foreach casts each member to ETask, so an object of any other type throws here.
            foreach (ETask member in members)
                member.DeleteFromDB();
        }

        /// <summary>
        /// Indicate child objects should be created in this group
        /// </summary>
        /// <param name="memberIdn">Task.ID</param>
        /// <returns>ID of the new child object. If -1 then child object is not allowed in this group.</returns>
        public override int NewMember(string MemberTable, int groupIdn, int memberIdn, bool memberHasOwner, bool allowMultipleGroups) {
            //HD 130563 fix (updating ConsoleUserIDN)
            ((Database)DBCache.db).ExecuteNonQueryP("Update LD_Task set USER_CustomGroup_Idn = ?, ConsoleUser_Idn = ? Where LD_Task_Idn = ?", -1, new object[] { groupIdn, OwnerID, memberIdn });
            // Membership is a column update, so the task's own ID is returned as the member ID.
            return memberIdn;
        }

        /// <summary>
        /// Links the task to this group itself.
        /// </summary>
        public override int NewMember(int memberIdn) {
            return NewMember("", this.ID, memberIdn, false, false);
        }

        /// <summary>
        /// Members are unlinked by setting the group ID to 0; the task rows stay in place.
        /// </summary>
        protected override bool DeleteMembersWithInClause(string memberIdnInClause) {
            //HD 130563 fix (updating ConsoleUserIDN) this activy no longer moves things into the root group.
            string sql = string.Format("update LD_Task set User_CustomGroup_Idn = 0 where LD_Task_Idn in ({0})", memberIdnInClause);
            ((Database)DBCache.db).ExecuteNonQuery(sql);
            return true;
        }

        public override void OnDeleteFromDB() {
            base.OnDeleteFromDB();
        }

        //HD 130563 fix (updating ConsoleUserIDN)
        protected override void OnSetOwner() {
            ((Database)DBCache.db).ExecuteNonQueryP("Update LD_Task set ConsoleUser_Idn = ? where User_Customgroup_Idn = ?", -1, new object[] { OwnerID, ID });
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        public override string MemberTable {
            get { return "CustomGroupTask"; }
        }

        /// <summary>
        /// Returns an instance of the object
        /// </summary>
        public override Exportable MemberSampleInstance {
            get {
                // Created on first use and then reused on every later call.
                if (_memberSampleInstance == null)
                    _memberSampleInstance = new ETask();
                return _memberSampleInstance;
            }
        }

        protected override string OrderBy {
            get { return "order by e.name asc"; }
        }
    }
    #endregion

}
