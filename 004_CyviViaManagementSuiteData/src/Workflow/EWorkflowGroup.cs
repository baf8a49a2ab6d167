/*
 * Describes custom groups whose members are workflows, giving the base group class the member
 * kind, the member table and the table names it works with.
 */
namespace CyviVia.ManagementSuite.Data.Workflow
{
    /// <summary>Groups of workflows (CustomGroupWorkflow).</summary>
    public class EWorkflowGroup : ECustomGroup
    {
        /// <summary>
        /// One EWorkflow per group object, handed out by MemberSampleInstance.
        /// </summary>
        private EWorkflow _memberSampleInstance = new EWorkflow();

        public override GroupMemberType GroupType
        {
            get { return GroupMemberType.Workflow; }
        }

        public override string MemberTable
        {
            get { return "CustomGroupWorkflow"; }
        }

        public override string MemberDBTableName
        {
            get { return "Workflow"; }
        }

        public override Exportable MemberSampleInstance
        {
            get { return _memberSampleInstance; }
        }
    }
}
