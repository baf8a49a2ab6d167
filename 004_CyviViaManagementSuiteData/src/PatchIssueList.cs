/*
 * Maps rows of the PatchIssueList table, each tied to a report through PatchIssueReport_Idn; ID
 * carries the PatchIssueList_Idn key and is not itself an EColumn. The static getters load either
 * every row or the rows for one report through DB.Load, and loading needs no extra work.
 */
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class PatchIssueList : DBSaveable
    {
        #region Properties
        public int ID { get; set; }

        [EColumn]
        public int PatchIssueReport_Idn { get; set; }

        [EColumn]
        public string PatchVulId { get; set; }

        [EColumn]
        public string PatchFilename { get; set; }

        [EColumn]
        public int? Impact { get; set; }

        [EColumn]
        public int PatchIdn { get; set; }

        [EColumn]
        public string CoreTaskID { get; set; }

        public string TableName
        {
            get { return "PatchIssueList"; }
        }

        public string IDColumnName
        {
            get { return "PatchIssueList_Idn"; }
        }
        #endregion

        #region Get
        public static List<PatchIssueList> GetAll()
        {
            return DB.Load<PatchIssueList>("SELECT * FROM PatchIssueList", DBLoadSaveLevel.Everything);
        }

        public static List<PatchIssueList> GetAllByPatchIssueReportId(int patchIssueReportId)
        {
            // The id is an int formatted straight into the IN list, so report 42 gives "WHERE
            // PatchIssueReport_Idn IN (42)" and the list holds exactly one value.
            return DB.Load<PatchIssueList>(string.Format("SELECT * FROM PatchIssueList WHERE PatchIssueReport_Idn IN ({0})", patchIssueReportId),
                                                         DBLoadSaveLevel.Everything);
        }
        #endregion

        #region Load & Save
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
        #endregion
    }
}
