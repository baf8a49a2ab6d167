namespace CyviVia.ManagementSuite.Data {
    using CyviVia.ManagementSuite.Database;
    using System.Security.Cryptography;
    using CyviVia.ManagementSuite.Diagnostics;


    #region "EPackageGroup"

    /// <summary>
    /// Represents a package group in the core dalsalor application console tree
    /// </summary>
    public class EPackageGroup : ECustomGroup {
        /// <summary>
        /// The package type is resolved by name when the group is built, so package.data must be
        /// loadable at that point.
        /// </summary>
        Exportable _memberSampleInstance = Exportable.New(ExportableContainer.GetType("package.data", "CyviVia.SWD.Package.Data.EPackage"));

        /// <summary>
        /// Represents this object's group type
        /// </summary>
        public override GroupMemberType GroupType {
            get { return GroupMemberType.PackageGroup; }
        }

        /// <summary>
        /// The methods that we need for the Membership
        /// </summary>
        public override string MemberTable {
            get { return "CustomGroupPackage"; }
        }

        /// <summary>
        /// The name of the table in the database for the member. 
        /// </summary>
        public override string MemberDBTableName {
            get { return "Package"; }
        }

        /// <summary>
        /// Returns an instance of the member data
        /// </summary>
        public override Exportable MemberSampleInstance {
            get { return _memberSampleInstance; }
        }

        /// <summary>
        /// A package that fails to delete is moved back to its owner's root package group instead
        /// of being lost when this group is removed.
        /// </summary>
        public override void OnDeleteFromDB() {
            EPackageGroup packageRootGroup = null;
            foreach (Exportable packageMember in Members) {
                try {
                    packageMember.DeleteFromDB();
                } catch {
                    // The root group lookup is cached and done again only when the owner changes,
                    // so a run of packages from one owner costs a single lookup.
                    if (packageRootGroup == null || packageRootGroup.OwnerID != packageMember.OwnerID) {
                        packageRootGroup = (EPackageGroup)GetRoot(GroupMemberType.PackageGroup, packageMember.OwnerIDAsInt);
                    }
                    //We got a DependancyException, restore the package to the current users root
                    packageRootGroup.NewMember(packageMember.ID);
                }
            }
            // The base delete runs only after every member has been deleted or rehomed.
            base.OnDeleteFromDB();
        }
    }

    #endregion
}
