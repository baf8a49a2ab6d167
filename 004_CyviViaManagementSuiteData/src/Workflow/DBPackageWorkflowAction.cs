/*
 * Package action log row: the base action type does the logging, while this class supplies the
 * PackageWorkflowAction table and key names, holds the package key as a nullable Package_Idn,
 * reports the SWD workflow type, and offers a lookup by primary key.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Linq;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    [Serializable]
    public class DBPackageWorkflowAction : DBWorkflowAction
    {
        #region Constructors
        public DBPackageWorkflowAction() { }

        public DBPackageWorkflowAction(int ownerID, int workflow_idn, WFActionEnum actionEnum, string detail = "")
            : base(ownerID, workflow_idn, actionEnum, detail) { }

        public DBPackageWorkflowAction(int ownerID, int workflow_idn, int workflowstep_idn, WFActionEnum actionEnum, string detail = "")
            : base(ownerID, workflow_idn, workflowstep_idn, actionEnum, detail) { }

        /// <summary>
        /// Only this constructor sets Package_Idn; the other constructors leave it null.
        /// </summary>
        public DBPackageWorkflowAction(int ownerID, int workflow_idn, int workflowstep_idn, int package_idn, WFActionEnum actionEnum, string detail = "")
            : base(ownerID, workflow_idn, workflowstep_idn, actionEnum, detail)
        {
            this.Package_Idn = package_idn;
        }
        #endregion


        #region public member variables and properties

        [EColumn]
        public int? Package_Idn;

        /// <summary>
        /// Has no EColumn attribute and is not set here; ContentName returns PackageName instead.
        /// </summary>
        public string Name;
        [EColumn(true)]
        public string PackageName;

        #endregion
        #region Implementation of abstract members from DBWorkflowAction

        public override string TableName
        {
            get { return "PackageWorkflowAction"; }
        }

        public override string IDColumnName
        {
            get { return "PackageWorkflowAction_Idn"; }
        }

        /// <summary>
        /// A null Package_Idn is reported as 0, so callers never see a missing key as null; the
        /// setter always stores a value.
        /// </summary>
        public override int ContentIdn
        {
            get
            {
                if (!this.Package_Idn.HasValue)
                    return 0;
                return this.Package_Idn.Value;
            }
            set { this.Package_Idn = value; }
        }

        public override string ContentColumnName
        {
            get { return "Package_Idn"; }
        }

        public override string ContentName
        {
            get { return this.PackageName; }
        }

        public override WorkflowTypeEnum WorkflowType
        {
            get
            {
                return WorkflowTypeEnum.SWD;
            }
        }

        #endregion

        /// <summary>
        /// Load a DBPackageWorkflowAction from the database by a known primary key.
        /// </summary>
        /// <param name="id">Primary key integer</param>
        /// <returns>A loaded DBPackageWorkflowAction object, or null if not found</returns>
        public static DBPackageWorkflowAction Find(int id)
        {
            return DB.LoadWithID<DBPackageWorkflowAction>(DBLoadSaveLevel.Everything, id);
        }

    }
}
