/*
 * Binds the workflow content base to the PackageToWorkflow table and its Package_Idn key, logs
 * through package action rows, and fills ContentType from the numeric Type column when a loaded
 * row has no ContentType text.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Linq;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    [Serializable]
    public class DBPackageToWorkflow : DBContentToWorkflow
    {
        #region Constructors

        public DBPackageToWorkflow() : base() { }

        public DBPackageToWorkflow(int contentIdn) : base(contentIdn) { }

        #endregion

        #region public member variables and properties
        public override DBWorkflowAction GetNewDBWorkflowActionInstance()
        {
            return new DBPackageWorkflowAction();
        }

        [EColumn]
        public int Package_Idn;

        [EColumn(true)]
        public int Type;

        [EColumn(true)]
        public string Description;

        #endregion

        #region Overrides of DBContentToWorkflow

        /// <summary>
        /// A non-empty ContentType from the row takes precedence; only a null or empty one is
        /// derived from Type, after the base has rebuilt Baggage.
        /// </summary>
        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);

            if (String.IsNullOrEmpty(this.ContentType))
            {
                this.ContentType = ConvertTypeToContentType();
            }
        }

        private string ConvertTypeToContentType()
        {
            // Type 2, for example, yields DataStrings.Package_MSI; 13 and any value not listed
            // here fall to Package_Unknown.
            switch (this.Type)
            {
                case 1: return DataStrings.Package_Macintosh;
                case 2: return DataStrings.Package_MSI;
                case 3: return DataStrings.Package_ESWD;
                case 4: return DataStrings.Package_GenericExe;
                case 5: return DataStrings.Package_BatchFile;
                case 6: return DataStrings.Package_Linux;
                case 7: return DataStrings.Package_Thinstall;
                case 8: return DataStrings.Package_WindowsScript;
                case 9: return DataStrings.Package_PowerShell;
                case 10: return DataStrings.Package_Link;
                case 11: return DataStrings.Package_Document;
                case 12: return "Android";
                case 14: return "Windows Phone";
                case 15: return DataStrings.Package_Provisioning;
                case 16: return DataStrings.Package_MetroApp;
                case 3500: return DataStrings.Package_bundle;
                default: return DataStrings.Package_Unknown;
            }
        }


        #endregion


        #region Implementation of abstract members from DBContentToWorkflow

        public override string TableName
        {
            get { return "PackageToWorkflow"; }
        }

        public override string IDColumnName
        {
            get { return "PackageToWorkflow_Idn"; }
        }

        /// <summary>
        /// Reads and writes Package_Idn, so the base constructor's ContentIdn assignment and every
        /// content-key query use that column.
        /// </summary>
        public override int ContentIdn
        {
            get { return this.Package_Idn; }
            set { this.Package_Idn = value; }
        }

        public override string ContentColumnName
        {
            get { return "Package_Idn"; }
        }


        /// <summary>
        /// Always empty for packages; only the vulnerability subclass builds a description.
        /// </summary>
        public override string SuccessRateDescription
        {
            get { return ""; }
        }

        #endregion
    }
}
