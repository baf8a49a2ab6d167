/*
 * Marks task ids as delegated with bit 30 (0x40000000) and recovers the plain id from the low 30
 * bits.
 */
using System.Windows.Forms;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Defines delegation class for delegate tasks.
	/// </summary>
	public class TaskDelegation
	{
		private const int DelegatedTaskBit = 0x40000000;
		private const int DelegatedTaskMask = 0x3FFFFFFF;

		public static bool IsDelegatedTask(int taskId)
		{
			return TaskDelegation.DelegatedTaskBit == (taskId & TaskDelegation.DelegatedTaskBit);
		}

		public static int DelegatedTaskId(int taskId)
		{
			return TaskDelegation.DelegatedTaskMask & taskId;
		}

		/// <summary>
		/// For example, 7 becomes 0x40000007, which IsDelegatedTask accepts and DelegatedTaskId
		/// turns back into 7.
		/// </summary>
		public static int TaskIdForDelegatedTask(int delegatedTaskId)
		{
			return TaskDelegation.DelegatedTaskBit | delegatedTaskId;
		}
	}
}
