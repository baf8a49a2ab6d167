using System;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.SWD.Package.Data
{
    /// <summary>
    /// A software-distribution package (a row of Package): what it installs (its primary file and
    /// command line, the additional files it carries), how it runs, the query a device must be in
    /// first, its return-code template and the package that uninstalls it.
    /// </summary>
    public class EPackage : Exportable
    {
        /// <summary>The kinds of package (Package.Type) that state management tells apart.</summary>
        public enum PackageType
        {
            Mac = 1,
            /// <summary>The Windows installer (MSI) package.</summary>
            Windows = 2,
            Linux = 6
        }

        string _packageGuid;
        string _legacyApmGuid;

        [EColumn]
        public string Description;
        [EColumn]
        public int Type;
        [EColumn]
        public string CommandLine;
        /// <summary>1: the package runs as the logged-on user.</summary>
        [EColumn]
        public int RunAs;
        [EColumn]
        public bool DisableWow64Redirect;
        [EColumn]
        public bool UACElevation;
        [EColumn]
        public bool RunMsiexecDirectly;
        [EColumn("Pre_Req_Query_Idn")]
        public int PrereqQueryIdn;
        [XmlIgnore]
        [EColumn("ReturnCodeTemplate_Idn")]
        public int ReturnCodeTemplateIdn;
        [XmlIgnore]
        [EColumn("Package_Files_Hash_Idn")]
        public int PrimaryFileIdn;
        [EColumn("Uninstall_Package_Idn")]
        public int uninstallPackageID;

        /// <summary>The package's own guid from its source ("" when it has none).</summary>
        [EColumn]
        public string Package_Guid
        {
            get { return _packageGuid ?? ""; }
            set { _packageGuid = value; }
        }

        /// <summary>The guid of the policy the package was made from ("" when none).</summary>
        [EColumn]
        public string LegacyApmGuid
        {
            get { return _legacyApmGuid ?? ""; }
            set { _legacyApmGuid = value; }
        }

        /// <summary>The primary file's full path and hash (PACKAGE_FILES_HASH).</summary>
        public string PrimaryFile;
        public string Hash;

        [XmlIgnore]
        public EQuery PrereqQuery;
        [XmlIgnore]
        public EReturnCodeTemplate ReturnCodeTemplate;
        [XmlIgnore]
        public AdditionalFileCollection _additionalFilesCollection = new AdditionalFileCollection();

        /// <summary>The guid the package is exported and published under.</summary>
        [XmlIgnore]
        public string __GuidForExporting
        {
            get { return Guid; }
        }

        public override string TableName
        {
            get { return "Package"; }
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            if (PrimaryFileIdn > 0)
            {
                System.Data.DataRow row = DBCache.db.ExecuteRowP("SELECT FULL_PATH, HASH FROM PACKAGE_FILES_HASH WHERE PACKAGE_FILES_HASH_IDN = ?", PrimaryFileIdn);
                if (row != null)
                {
                    PrimaryFile = RowHelper.GetString(row, "FULL_PATH");
                    Hash = RowHelper.GetString(row, "HASH");
                }
            }
            if (PrereqQueryIdn > 0)
                PrereqQuery = (EQuery)LoadFromDB(typeof(EQuery), PrereqQueryIdn);
            if (ReturnCodeTemplateIdn > 0)
                ReturnCodeTemplate = (EReturnCodeTemplate)LoadFromDB(typeof(EReturnCodeTemplate), ReturnCodeTemplateIdn);
            _additionalFilesCollection = new AdditionalFileCollection(ID);
        }
    }
}
