/*
 * Looks up default agent configurations for OS type 1 and returns the first one whose Settings
 * column loads as XML. It returns null when the query gives no table or no rows, or when every
 * row's Settings value is null.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using System.Data;
using System.Xml;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;

namespace CyviVia.ManagementSuite.Data.Utils
{
    public class UpgradeHelper
    {
        public static XmlDocument GetSettingsXmlFromDefaultWindowsAgentConfiguration()
        {
            RollingLog.Log("Finding an agent config from which to obtain upgraded settings");
            string agentConfigurationFinder = "Select * from ClientConfig where OSType = 1 AND DefaultConfig > 0";
            DataTable dt = DBCache.db.ExecuteDataTable(agentConfigurationFinder);
            if (dt == null || dt.Rows.Count == 0)
            {
                RollingLog.Log("Warning: ididn't find any agent configurations from which to extract settings");
                return null;
            }
            XmlDocument settingsSoFarXmlDoc = null;

            // Rows are tried in the order the query returns them, and the SQL has no ORDER BY, so
            // with several default configurations the chosen row depends on the database.
            foreach (DataRow dr in dt.Rows)
            {
                string settingsSoFarXml = dr.GetString("Settings");
                if (settingsSoFarXml != null)
                {
                    // The first settings xml found may not load, so try each row until one does.
                    try
                    {
                        settingsSoFarXmlDoc = new XmlDocument();
                        settingsSoFarXmlDoc.LoadXml(settingsSoFarXml);
                        break;
                    }
                    catch
                    {
                        // Continue to the next row
                    }
                }
            }
            return settingsSoFarXmlDoc;
        }
    }
}
