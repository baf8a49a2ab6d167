namespace CyviVia.ManagementSuite.Data {
    using System.Collections.Generic;


    #region "EBootEnvironmentGroup"

    /// <summary>
    /// Represents a BootEnv group in the core dalsalor application console tree
    /// </summary>
    public class EBootEnvironmentGroup : ECustomGroup {

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.BootEnvironmentGroup; }
        }

        /// <summary>
        /// Always returns an empty list, so boot environment groups never list members through this
        /// path.
        /// </summary>
        public override List<Exportable> GetMembers(string additionalFilter) {
            return new List<Exportable>();
        }
    }

    #endregion
}
