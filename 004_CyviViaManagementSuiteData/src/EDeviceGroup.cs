/*
 * Custom group whose members are computers and whose root name is the group's own Name.
 */
namespace CyviVia.ManagementSuite.Data
{
    public class EDeviceGroup : ECustomGroup
    {
        public override GroupMemberType GroupMemberType
        {
            get
            {
                return GroupMemberType.Computer;
            }
        }

        public override string GetRootName()
        {
            return this.Name;
        }
    }
}
