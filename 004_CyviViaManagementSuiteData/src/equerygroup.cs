namespace CyviVia.ManagementSuite.Data {
    using System;
    using CyviVia.ManagementSuite.Diagnostics;
    #region "EQueryGroup"

    /// <summary>
    /// Represents a query group in the core dalsalor application console tree
    /// </summary>
    public class EQueryGroup : ECustomGroup {
        private EQuery _memberSampleInstance = new EQuery(0);

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.Query; }
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        /// <returns></returns>
        public override string MemberTable {
            get { return "CustomGroupQuery"; }
        }

        /// <summary>
        /// The name of the table in the database for the member. 
        /// </summary>
        public override string MemberDBTableName {
            get { return "Query"; }
        }

        /// <summary>
        /// Returns an instance of the member data
        /// </summary>
        public override Exportable MemberSampleInstance {
            get { return _memberSampleInstance; }
        }

        /// <summary>
        /// Queries still tied to packages, tasks or SLM are moved to the owner's root group rather
        /// than deleted; every other failure stops the whole delete.
        /// </summary>
        public override void OnDeleteFromDB() {
            EQueryGroup queryRootGroup = null;
            foreach (Exportable queryMember in Members) {
                try {
                    queryMember.DeleteFromDB();
                } catch (Exception e) {
                    if (e is QueryAssociatedWithPackagesException || e is QueryAssociatedWithTasksException || e is QueryAssociatedWithSLMException)
                    {
                        if (queryRootGroup == null) {
                            // The root is found once, for this group's own owner, and reused for
                            // every member.
                            queryRootGroup = (EQueryGroup)GetRoot(this.GroupType, this.OwnerIDAsInt);
                        }
                        // If this group is itself the root there is nowhere to move the query, so
                        // the dependency error is rethrown.
                        if (queryRootGroup.Guid != this.Guid) {
                            //We got a DependancyException, restore the query to the current users root
                            RollingLog.Log("Moving query '{0}' to the root for owner {1} because it is associated with one or more packages, " +
                                "tasks, or SLM", queryMember.Name, queryMember.Owner);
                            queryRootGroup.NewMember(queryMember.ID);
                        }
                        else {
                            // Rethrowing with "throw e" resets the stack trace to this line.
                            throw e;
                        }
                    }
                    else {
                        throw e;
                    }
                }
            }
            // Reached only when every member was either deleted or moved.
            base.OnDeleteFromDB();
        }

    }
    #endregion
}
