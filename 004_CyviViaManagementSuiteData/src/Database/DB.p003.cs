namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// The member of DB that part 003 calls (Ruleset.GenerateXML), while src/DBCache.cs, which holds
    /// the full DB, is not in the build. When DBCache.cs builds, delete this file.
    /// </summary>
    public partial class DB : Database.DBCache
    {
        public static string SetupPath
        {
            get { return ManagementSuite.Diagnostics.Utility.SetupPath; }
        }
    }
}
