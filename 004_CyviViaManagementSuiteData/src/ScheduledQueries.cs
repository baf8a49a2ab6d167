using System;
using System.Runtime.InteropServices;
using System.Web.Services.Protocols;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// This is the scheduler interface of the Scheduled Server.  It cannot be deleted or moved.
	/// This should simply call into task.cs and simply pass back the results.
	/// </summary>
	[Guid("24B2F9A2-A7D0-4077-BDC0-A2C9A80A4DDA")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class ScheduledQueries : IScheduledQueries
	{
		// Database initialization
		private CyviViaDatabase _database;

		private CyviViaDatabase Database
		{
			get
			{
				// A fresh database object is fetched when none exists or its connection is null;
				// otherwise the cached one is reused.
				if ( _database == null  ||  _database.Connection == null  )
				{
					_database = CyviViaDatabase.GetFresh();
				}

				return _database;
			}
		}


		[MTAThread]
		public bool VerifyDatabaseConnected()
		{
			string sql = "select count(*) from LD_TASK";
			// A successful count returns zero or more, so an empty task table still reads as
			// connected.
			return Database.ExecuteScalar(sql) >= 0;
		}
    }

}
