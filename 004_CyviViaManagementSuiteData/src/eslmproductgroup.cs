namespace CyviVia.ManagementSuite.Data {
    using System.Collections.Generic;


    #region "ESLMProductGroup"

    /// <summary>
    /// Represents an SLM product grouping in the core dalsalor application console tree
    /// </summary>
    public class ESLMProductGroup : ECustomGroup {

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        /// <returns></returns>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.SLMProductGrouping; }
        }

        /// <summary>
        /// Always returns an empty list of members.
        /// </summary>
        public override List<Exportable> GetMembers(string additionalFilter) {
            return new List<Exportable>();
        }
    }

    #endregion
}
