namespace CyviVia.ManagementSuite.Data {
    using System.Collections.Generic;


    #region "EStaticGroup"

    /// <summary>
    /// Represents a static group in the console.
    /// </summary>

    public class EStaticGroup : ECustomGroup {
        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.StaticGroup; }
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        /// 
        public override List<Exportable> GetMembers(string additionalFilter) {
            return new List<Exportable>();
        }
    }

    #endregion
}
