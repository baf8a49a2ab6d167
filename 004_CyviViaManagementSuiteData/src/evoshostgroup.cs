namespace CyviVia.ManagementSuite.Data
{
    using System.Collections.Generic;

    #region "EVOSHostGroup"

    /// <summary>
    /// Summary description for ECustomGroupVOSHost.
    /// </summary>

    public class EVOSHostGroup : ECustomGroup
    {
        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType
        {
            // Group type for VOS host groups.
            get { return GroupMemberType.VOSHostGroup; }
        }

        /// <summary>
        /// Indicate child objects should be created in this group
        /// </summary>
        /// <param name="memberIdn">Computer.ID</param>
        /// <returns>ID of the new child object. If -1 then child object is not allowed in this group.</returns>
        public override int NewMember(string MemberTable, int groupIdn, int memberIdn, bool memberHasOwner, bool allowMultipleGroups)
        {
            //Change the last parameter to true for VOSHostGroups in oppose to the ECustomGroup.
            return base.NewMember(MemberTable, groupIdn, memberIdn, memberHasOwner, true);
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        /// 
        public override string MemberTable
        {
            // Shares the CustomGroupComputer membership table with EComputerGroup.
            get { return "CustomGroupComputer"; }
        }

        /// <summary>
        /// The name of the table in the dalsalor database for the member. 
        /// </summary>
        public override string MemberDBTableName
        {
            get {  return "Computer"; }
        }

        /// <summary>
        /// Returns an instance of the member data
        /// </summary>
        public override Exportable MemberSampleInstance
        {
            // Returns null, so callers must handle a group with no sample member.
            get { return null; }
        }

        /// <summary>
        /// The method that returns a list of members in this group
        /// </summary>
        /// <returns>List of members - should pay attention to ownership</returns>
        public override List<Exportable> GetMembers(string additionalFilter)
        {
            // Always empty, despite the membership table declared above.
            return new List<Exportable>();
        }
    }

    #endregion
}
