/*
 * Records a machine's status and return code for a delegated task in DelegatedStatus. It updates
 * the existing row for the task and computer pair, or inserts a row when none exists, and runs the
 * lookup and the write in one transaction that is rolled back if either step throws.
 */
using System;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class DelegatedTaskMachine
	{
		public DelegatedTaskMachine()
		{
		}

		//Begin SQL statements
		protected static string sqlInsertDelegatedStatus = "insert into " +
			"DelegatedStatus ( MachineStatus, MachineRetcode, DelegatedTask_Idn, Computer_Idn) values ( ?, ?, ?, ?)";
		protected static string sqlUpdateDelegatedStatus = "update DelegatedStatus set MachineStatus = ?, " +
			"MachineRetcode = ? where DelegatedTask_Idn = ? and Computer_IDN = ?";
		protected static string sqlFindDelegatedStatus = "select DelegatedStatus_Idn from DelegatedStatus where DelegatedTask_Idn = ? and Computer_Idn = ?";

		//Begin functions

		/// <summary>
		/// Set or insert the status/retcode on the delegated task.
		/// </summary>
		public static void SetDelegatedTaskMachineStatus(CyviViaDatabase database, int delegatedTaskId, int computerId, int status, int retcode)
		{
			database.BeginTransaction();

			try
			{
				// One array serves both statements because the update's parameters and the
				// insert's columns share the same order: status, retcode, task id, computer id.
				string[] executeParms = { status.ToString(), retcode.ToString(), delegatedTaskId.ToString(), computerId.ToString() };
				string[] searchParms = { delegatedTaskId.ToString(), computerId.ToString() };

				if ( (int) database.ExecuteScalarP(sqlFindDelegatedStatus, -1, searchParms) > 0 )
				{
					database.ExecuteNonQueryP(sqlUpdateDelegatedStatus, executeParms);
				}
				else
				{
					database.ExecuteNonQueryP(sqlInsertDelegatedStatus, executeParms);
				}

				database.CommitTransaction();
			}
			catch ( Exception e )
			{
				database.RollbackTransaction();
				throw e;
			}
		}
	}
}
