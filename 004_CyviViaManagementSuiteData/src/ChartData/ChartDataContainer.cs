/*
 * Serialization wrapper that carries a dashboard's chart list and referenced filter names
 * together, and passes BeforeExport and AfterImport on to each chart when a list is present.
 * Neither list has an initializer, so a new container holds null for both.
 */
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    public class ChartDataContainer : ISerializeCallbacks
    {
        public List<DBChart> Charts;

        public List<string> ReferencedFilters;

        public void BeforeExport()
        {
            if (Charts != null)
            {
                foreach(DBChart chart in this.Charts)
                    chart.BeforeExport();
            }
        }

        public void AfterImport()
        {
            if (Charts != null)
            {
                foreach (DBChart chart in this.Charts)
                    chart.AfterImport();
            }
        }
    }
}
