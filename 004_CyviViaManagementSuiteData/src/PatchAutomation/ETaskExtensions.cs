/*
 * Extension methods that decide whether an ETask belongs to patch automation by looking up its ID
 * in PatchCampaignStep. The second overload also returns the name of the joined campaign.
 */
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.PatchAutomation
{
    public static class ETaskExtensions
    {
        public static bool IsPatchAutomationTask(this ETask task)
        {
            int count = 0;
            string sql = "SELECT COUNT(*) FROM PatchCampaignStep WHERE TaskId = ?";
            count += DBCache.db.ExecuteScalarP(sql, 0, task.ID);

            return count > 0;
        }

        /// <summary>
        /// True only when a joined PatchCampaign row has a name that is not blank after trimming. A
        /// step whose campaign row is missing therefore gives false here but true from the first
        /// overload.
        /// </summary>
        public static bool IsPatchAutomationTask(this ETask task, out string campaignName)
        {
            campaignName = null;

            string sql = "SELECT PC.Name AS CampaignName "
                + "FROM PatchCampaignStep AS PCS "
                + "INNER JOIN PatchCampaign AS PC ON PCS.PatchCampaign_Idn = PC.PatchCampaign_Idn "
                + "WHERE TaskId = ?";
            object[] objs = { task.ID };
            DataRow campaignRow = DBCache.db.ExecuteRowP(sql, objs);

            if (campaignRow != null && campaignRow.Table.Columns.Contains("CampaignName") &&
                campaignRow["CampaignName"] != System.DBNull.Value)
            {
                campaignName = campaignRow["CampaignName"].ToString().Trim();
            }

            // A null name makes the null-conditional comparison false.
            return campaignName?.Length > 0;
        }
    }
}
