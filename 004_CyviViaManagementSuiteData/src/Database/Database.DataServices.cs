using CyviVia.DataServices;

namespace CyviVia.ManagementSuite.Database
{
    public partial class Database
    {
        /// <summary>This database through the data-services interface; disposing it leaves the database open.</summary>
        public IDatabase GetDatabaseInstance()
        {
            return new DatabaseInstance((CyviViaDatabase)this, false);
        }
    }
}
