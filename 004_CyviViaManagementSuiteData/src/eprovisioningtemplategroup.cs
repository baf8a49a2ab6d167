namespace CyviVia.ManagementSuite.Data {
    using System.Collections.Generic;


    #region "EProvisioningTemplateGroup"

    /// <summary>
    /// Represents a provisioningtemplategroup in the core dalsalor application console tree
    /// </summary>
    public class EProvisioningTemplateGroup : ECustomGroup {

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.ProvisioningTemplateGroup; }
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
