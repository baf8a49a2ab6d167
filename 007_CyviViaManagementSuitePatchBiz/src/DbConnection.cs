using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>Facts of the core's database connection (the provisioning part has its own of the same name).</summary>
    public static class DbConnection
    {
        /// <summary>The name of the core server the database belongs to.</summary>
        public static string GetCoreName()
        {
            return DBCache.db.CoreName;
        }
    }
}
