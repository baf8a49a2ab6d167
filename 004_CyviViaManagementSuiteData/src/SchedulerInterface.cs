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
	[ComVisible(true)]
	[Guid("F594A74D-B33C-4cdb-BD44-4E27B911D6C0")]
	[ClassInterface(ClassInterfaceType.None)]
	public class SchedulerInterface : ISchedulerInterface
	{
		/// <summary>
		/// Cancellation goes through the shared DBCache.db, not a per-instance database.
		/// </summary>
		[MTAThread]
		public void CancelTasks(int[] runningTaskIds)
		{
			Task.HandleCanceledTasks(DBCache.db, runningTaskIds);
		}
    }
}
