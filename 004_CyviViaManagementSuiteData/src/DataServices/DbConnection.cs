using CyviVia.ManagementSuite.Database;

namespace CyviVia.DataServices
{
    /// <summary>Facts of the core's database connection.</summary>
    public static class DbConnection
    {
        /// <summary>The name of the core server the database belongs to.</summary>
        public static string GetCoreName()
        {
            return DBCache.db.CoreName;
        }
    }
}
