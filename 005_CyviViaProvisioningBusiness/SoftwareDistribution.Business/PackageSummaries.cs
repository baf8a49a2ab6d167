using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.SoftwareDistribution.Business
{
    /// <summary>A software-distribution package as a list shows it: its Package row's id and name.</summary>
    public class PackageSummary
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The packages a console user may choose from.</summary>
    public static class PackageSummaries
    {
        /// <summary>The console user that owns public items (a task of this user is public).</summary>
        const int PublicOwnerId = 1;

        /// <summary>The packages the user owns and the public ones, in name order.</summary>
        public static PackageSummary[] GetAvailableSummaries(int ownerId, bool administrator)
        {
            DataTable dt = DBCache.db.ExecuteDataTableP("SELECT Package_Idn, Name FROM Package WHERE ConsoleUser_Idn IN (?, ?) ORDER BY Name", ownerId, PublicOwnerId);
            var summaries = new List<PackageSummary>();
            foreach (DataRow row in dt.Rows)
            {
                RowHelper rh = new RowHelper(row);
                summaries.Add(new PackageSummary { Id = rh.GetInt("Package_Idn"), Name = rh.GetString("Name") });
            }
            return summaries.ToArray();
        }
    }
}
