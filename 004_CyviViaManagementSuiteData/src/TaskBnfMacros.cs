/*
 * Stores and reads one macro string per task, picking a delegated or a plain table from the
 * delegation bit in the task id. SetBnfMacros and GetBnfMacros take their SQL from GetSql and
 * their key from TaskIdToString, so a read always hits the same table and key form as the earlier
 * write.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Accessor and Modifier class for task BNF macros.
	/// </summary>
	public class TaskBnfMacros
	{
		protected enum TaskBnfSql
		{
			CheckForBnfMacros,
			InsertNewBnfMarcos,
			UpdateBnfMacros,
			SelectBnfMacros
		}

		/// <summary>
		/// Delegated ids lose their flag bit before being used as a key, so 0x40000005 becomes "5";
		/// other ids are used unchanged.
		/// </summary>
		internal static string TaskIdToString(int taskId)
		{
			if (TaskDelegation.IsDelegatedTask(taskId))
				return TaskDelegation.DelegatedTaskId(taskId).ToString();
			else
				return taskId.ToString();
		}

		///<summary>Get the requested sql</summary>
		///<returns>SQL</returns>
		protected static string GetSql(int taskId, TaskBnfSql sqlIndex)
		{
			switch (sqlIndex)
			{
			case TaskBnfSql.CheckForBnfMacros:
				if (TaskDelegation.IsDelegatedTask(taskId))
					return "select count (*) from DelegatedBnfMacros where DelegatedTask_Idn = ?";
				else
					return "select count(*) from TaskBnfMacros where LD_TASK_IDN = ?";
			case TaskBnfSql.InsertNewBnfMarcos:
				if (TaskDelegation.IsDelegatedTask(taskId))
					return "insert into DelegatedBnfMacros (DelegatedTask_Idn, BnfMacros) values (?, ?)";
				else
					return "insert into TaskBnfMacros (LD_TASK_IDN, BnfMacros) values (?, ?)";
			// The update places the macro value first and the id second, matching SET before
			// WHERE; SetBnfMacros builds its array in that same order.
			case TaskBnfSql.UpdateBnfMacros: 
				if (TaskDelegation.IsDelegatedTask(taskId))
					return "update DelegatedBnfMacros set BnfMacros = ? where DelegatedTask_Idn = ?";
				else
					return "update TaskBnfMacros set BnfMacros = ? where LD_TASK_IDN  = ?";
			case TaskBnfSql.SelectBnfMacros:
				if (TaskDelegation.IsDelegatedTask(taskId))
					return "select BnfMacros from DelegatedBnfMacros where DelegatedTask_Idn = ?";
				else
					return "select BnfMacros from TaskBnfMacros where LD_TASK_IDN = ?";
			default:
				throw new System.ArgumentException("The SQL requested (" + sqlIndex.ToString() + ")was not valid.");
			}
		}

		public static void SetBnfMacros(CyviViaDatabase database, int taskId, string bnfMacros)
		{
			try
			{
				// The count check and the insert or update share one transaction, so the upsert is
				// committed or rolled back as a whole.
				database.BeginTransaction();
				object[] parms = new object[]{TaskIdToString(taskId)};
				string sql = GetSql(taskId, TaskBnfSql.CheckForBnfMacros);
				int count = database.ExecuteScalarP(sql, 0, parms);
				// A count of zero means no row yet, so it inserts; any higher count updates.
				if (count == 0)
				{
					// Need to add it
					parms = new object[]{TaskIdToString(taskId), bnfMacros};
					sql = GetSql(taskId, TaskBnfSql.InsertNewBnfMarcos);
					database.ExecuteNonQueryP(sql, parms);
				}
				else
				{
					// Need to update it
					parms = new object[]{bnfMacros, TaskIdToString(taskId)};
					sql = GetSql(taskId, TaskBnfSql.UpdateBnfMacros);
					database.ExecuteNonQueryP(sql, parms);
				}

				database.CommitTransaction();
			}
			catch(Exception e)
			{
				// On any failure the transaction is rolled back before the exception reaches the
				// caller.
				database.RollbackTransaction();
				throw e;
			}
		}

		public static string GetBnfMacros(CyviViaDatabase database, int taskId)
		{
			string sql = GetSql(taskId, TaskBnfSql.SelectBnfMacros);
			object[] parms = new object[]{TaskIdToString(taskId)};
			DataRow row = database.ExecuteRowP(sql, parms);
			// A task with no stored row yields an empty string rather than null.
			if (row == null)
				return "";
			return Convert.ToString(row["BnfMacros"]);
		}
	}
}
