using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
	///<summary>
	/// Interface that Scheduler.exe implements for clients to use if need be.  Usage: 
	/// 
	///		SchedulerInterface schedInt = new SchedulerInterface();
	///		schedInt.CancelTasks(new int[] {90, 32, 81});
	/// 
	/// </summary>
	[ComVisible(true)]
	[Guid("B3BC8B18-97D5-4b2d-A876-11BB0B3C243A")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ISchedulerInterface
	{
		/// <summary>
		/// Cancel the given tasks.  Returns nothing.
		/// </summary>
        [MTAThread]
        void CancelTasks([MarshalAs(UnmanagedType.SafeArray)]int[] runningTaskIds);
	}
}
