/*
 * Imports return code templates from an exported file into the database, unless a template with
 * the same name already exists. import deserializes the file into an ExportableContainer and asks
 * ReturncodeTemplateAlreadyExists for a name match. It saves the whole container when there is no
 * match, then clears the imported-item cache. Any exception, a missing file included, is only
 * logged.
 */
using System;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
    public class ReturnCodeImportManager
    {
        private string _fileName;

        public ReturnCodeImportManager(string filename)
        {
            _fileName = filename;
        }

        private bool ReturncodeTemplateAlreadyExists(ExportableContainer container)
        {
            Func<CyviVia.ManagementSuite.Data.EReturnCodeTemplate, int> TemplateExists
                = (CyviVia.ManagementSuite.Data.EReturnCodeTemplate template) =>
            {
                if (template == null)
                {
                    return 0;
                }
                // Single quotes in the name are doubled so that it fits inside the quoted SQL
                // literal. A null name is looked up as an empty string.
                string s = string.Format("select count(*) from ReturnCodeTemplate where Name='{0}'", (template.Name ?? string.Empty).Replace("'", "''"));
                return ((Database.Database)Database.DBCache.db).ExecuteScalar(s, 0);
            };
            // Sums the count for each item. Items that are not an EReturnCodeTemplate add 0, and a
            // single match anywhere marks the whole container as existing.
            return container.Items.Aggregate(0, (aggValue, item) => aggValue + TemplateExists(item as CyviVia.ManagementSuite.Data.EReturnCodeTemplate)) > 0;
        }

        public void import()
        {
            try
            {
                using (FileStream stream = File.OpenRead((_fileName)))
                {
                    var items = Exportable.Import(stream, typeof(CyviVia.ManagementSuite.Data.ExportableContainer)) as CyviVia.ManagementSuite.Data.ExportableContainer;
                    if (!ReturncodeTemplateAlreadyExists(items))
                    {
                        // An empty container makes Items[0] throw, so nothing is saved and the
                        // catch below logs the exception.
                        RollingLog.Log("ReturnCodeImportManager.Import: Return code template [{0}] does not exist, importing...", ((items.Items[0] as CyviVia.ManagementSuite.Data.EReturnCodeTemplate).Name));

                        items.SaveToDB(false, DBLoadSaveLevel.Everything);
                    }
                    else
                    {
                        RollingLog.Log("ReturnCodeImportManager.Import: Return code template [{0}] already exists, skipping import...", ((items.Items[0] as CyviVia.ManagementSuite.Data.EReturnCodeTemplate).Name));
                    }

                    // Runs after either branch, but is skipped when an exception is thrown before
                    // it.
                    Exportable.ClearImportedItemCache();
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log(ex.Message);
            }
        }
    }
}
