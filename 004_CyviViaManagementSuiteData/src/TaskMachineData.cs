/*
 * Plain property bag for one machine's state within one task: task and computer ids, status,
 * return code, messages and several further ids, with no logic of its own.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// This class encapsulates some common per-machine task data. 
	/// </summary>
	class TaskMachineData
	{
		public int     LD_TASK_IDN                      {get; set;}
		public int     COMPUTER_IDN                     {get; set;}
		public int     MAC_STATUS                       {get; set;}
		public int     MAC_RETCODE                      {get; set;}
		public int     MAC_WOKE_UP                      {get; set;}
		/// <summary>
		/// STATUS_TIME is nullable, so a machine with no recorded status time can hold null here.
		/// </summary>
		public Nullable<DateTime> STATUS_TIME                      {get; set;}
		public string  RETCODE_MESSAGE                  {get; set;}
		public string  CUSTOM_MESSAGE                   {get; set;}
		public int	   APM_POLICY_USERS_IDN 			{get; set;}
		public int	   SOURCE_TYPE 						{get; set;}
		public int	   SOURCE_IDN 						{get; set;}
		public int	   PACKAGE_IDN 						{get; set;}
	}
}
