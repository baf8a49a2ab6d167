/*
 * Chassis custom group whose member lookup always returns a new empty list, whatever filter is
 * passed.
 */
namespace CyviVia.ManagementSuite.Data
{
    using System.Collections.Generic;

    #region "EChassisGroup"

    public class EChassisGroup : ECustomGroup
    {
        public override GroupMemberType GroupType
        {
            get { return GroupMemberType.ChassisGroup; }
        }

        public override List<Exportable> GetMembers(string additionalFilter)
        {
            return new List<Exportable>();
        }

    }

    #endregion
}
