using System.Collections;
using System.Data;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class TaskComputer
    {
		/// <summary>
		/// This will call DeleteComputer() for all unmanaged devices that have only
		/// this task as a target.
		/// </summary>
		public static void DeleteUddMachines(CyviViaDatabase database, int taskId)
		{
			// Selects only unmanaged devices linked to this task and to no other; a device also
			// targeted by another task is left alone. The task id is bound twice, once for each
			// placeholder.
			string sql = "select C.COMPUTER_IDN from COMPUTER C, LD_TASK_MACHINE TM " +
				"where TM.LD_TASK_IDN = ? and C.SCANTYPE = ? " +
				"and C.COMPUTER_IDN = TM.COMPUTER_IDN " +
				"and C.COMPUTER_IDN not in (select COMPUTER_IDN from LD_TASK_MACHINE where LD_TASK_IDN != ?) ";

			DeleteComputersInSQL(database, sql, new object[]{ taskId, "Unmanaged Device", taskId});
		}


		/// <summary>
		/// This will delete the computers (with no communication, sets the marked for delete flag)
		/// 
		/// The sql must return the computer_idn as its first column.
		/// </summary>
		public static void DeleteComputersInSQL(CyviViaDatabase database, string sql)
		{
			DeleteComputersInSQL(database, sql, null);
		}
		
		/// <summary>
		/// This will delete the computers (with no communication, sets the marked for delete flag)
		/// 
		/// The sql must return the computer_idn as its first column.
		/// </summary>
		public static void DeleteComputersInSQL(CyviViaDatabase database, string sql, object[] parameters)
		{
			DataTable table = new DataTable();
			ArrayList ids = new ArrayList();

			if(parameters!=null)
			{
				table = database.ExecuteDataTableP(sql, parameters);
			}
			else
			{
				table = database.ExecuteDataTable(sql);
			}

			foreach(DataRow row in table.Rows)
			{
				ids.Add(row[0]);
			}

			// DeleteDevices is called only when at least one id was found, so an empty result
			// makes no call.
			if(ids.Count > 0)
			{
				// The ids go over as an object holding an array and by ref, the form the IDal call
				// takes.
				object array = ids.ToArray();
				database.IDal.DeleteDevices(database.ConnectionString, ref array);
			}
		}
    }
}
