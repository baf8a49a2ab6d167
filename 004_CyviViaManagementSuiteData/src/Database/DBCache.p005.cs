namespace CyviVia.ManagementSuite.Database
{
    public partial class DBCache
    {
        /// <summary>The suite's install folder, ending with a separator.</summary>
        public static string SetupPath
        {
            get { return Diagnostics.Utility.SetupPath; }
        }
    }
}
