/*
 * Wraps one data row describing a patch reported as bad, copying its columns into typed properties
 * at construction. A row that cannot be read is logged to RollingLog and turned into a thrown
 * exception, so a constructed instance has had every column read.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.PredictivePatching
{
    public class ReportedBadPatch
    {
        DataRow _dataRow;

        public int Patch_Idn { get; private set; }

        public string PatchName { get; private set; }

        public int? FamilyId { get; private set; }

        public string FamilyName { get; private set; }

        public bool? PatchAssociated { get; private set; }

        public bool? Crashed { get; private set; }

        public string ApplicationName {get; private set;}
        public string ProductName { get; private set; }
        public string Description { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        /// Throws a plain Exception when Fill reports failure; the underlying error message is only
        /// in the log.
        /// </summary>
        public ReportedBadPatch (DataRow dataRow)
        {
            _dataRow = dataRow;

            if (!Fill(_dataRow))
            {
                throw new Exception("ReportedBadPatch constructor failed to fill from DataRow");
            }
        }

        /// <summary>
        /// Reads columns by name; a missing column or a DBNull in Patch_Idn makes a conversion
        /// throw, which is caught, logged and reported as false.
        /// </summary>
        bool Fill(DataRow dataRow)
        {
            try
            {
                // String columns go through Convert.ToString, which turns DBNull into an empty
                // string rather than null.
                PatchName = Convert.ToString(dataRow["UniqueFilename"]);
                Patch_Idn = Convert.ToInt32(dataRow["Patch_Idn"]);

                // Nullable properties stay null when their column is DBNull instead of being
                // converted.
                if (dataRow["FamilyId"] != System.DBNull.Value)
                {
                    FamilyId = Convert.ToInt32(dataRow["FamilyId"]);
                }

                FamilyName = Convert.ToString(dataRow["FamilyName"]);

                if (dataRow["Crashed"] != System.DBNull.Value)
                {
                    Crashed = Convert.ToBoolean(dataRow["Crashed"]);
                }

                if (dataRow["PatchAssociated"] != System.DBNull.Value)
                {
                    PatchAssociated = Convert.ToBoolean(dataRow["PatchAssociated"]);
                }

                ApplicationName = Convert.ToString(dataRow["ApplicationName"]);
                ProductName = Convert.ToString(dataRow["ProductName"]);
                Description = Convert.ToString(dataRow["Description"]);
                Version = Convert.ToString(dataRow["Version"]);

                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("ApplicationPatch.Fill failed: " + ex.Message);
                return false;
            }
        }
    }
}
