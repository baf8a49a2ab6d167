/*
 * Custom group type whose members are dashboards. It names the membership and member tables and
 * supplies a blank EDashboard as the sample member. Deleting the group first deletes every member
 * dashboard from the database, then the group itself.
 */
namespace CyviVia.ManagementSuite.Data.ChartData
{
    public class EDashboardGroup : ECustomGroup
    {
        private EDashboard _memberSampleInstance = new EDashboard();

        public override GroupMemberType GroupType
        {
            get { return GroupMemberType.Dashboard; }
        }

        public override string MemberTable
        {
            get { return "CustomGroupDashboard"; }
        }

        public override string MemberDBTableName
        {
            get { return "Dashboard"; }
        }

        public override Exportable MemberSampleInstance
        {
            get
            {
                return _memberSampleInstance;
            }
        }

        public override void OnDeleteFromDB()
        {
            foreach (Exportable member in Members)
                member.DeleteFromDB();
            base.OnDeleteFromDB();
        }
    }
}
