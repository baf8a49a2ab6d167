using System;
using System.Data;
using CyviVia.ManagementSuite.Database;
using System.Web.Services.Protocols;

namespace CyviVia.ManagementSuite.Data
{
	public class Schedule
	{
		public Schedule() {}

		/// <summary>
		/// Throws DataException when no row matches the exe id, unlike FindSnapin, which returns
		/// empty data.
		/// </summary>
		public static void FindSnapinWithExeId(CyviViaDatabase database, int exeId, out SNAPIN_DATA snapinData)
		{
			snapinData = new SNAPIN_DATA();

			string sql = "SELECT LD_SCHEDULE_EXE_IDN, EXE_NAME, EXE_UNC, EXE_CLSID " +
				"FROM LD_SCHEDULE_EXE WHERE LD_SCHEDULE_EXE_IDN = ?";

			DataRow row = database.ExecuteRowP(sql, exeId);

			if(row != null)
			{
				snapinData.exeid = Convert.ToInt32(row["LD_SCHEDULE_EXE_IDN"]);
				snapinData.szClsID = row["EXE_CLSID"].ToString();
				snapinData.szExeUNC = row["EXE_UNC"].ToString();
				snapinData.szSnapinName = row["EXE_NAME"].ToString();
			}
			else
			{
				throw new System.Data.DataException();
			}
		}

		public static SNAPIN_DATA FindSnapin(CyviViaDatabase database, string snapinName)
		{
			// When no row matches the name, the returned SNAPIN_DATA is left with its default
			// field values.
			SNAPIN_DATA snapinData = new SNAPIN_DATA();

			string sql = "SELECT LD_SCHEDULE_EXE_IDN, EXE_NAME, EXE_UNC, EXE_CLSID " +
				"FROM LD_SCHEDULE_EXE WHERE EXE_NAME = ?";

			DataRow row = database.ExecuteRowP(sql, snapinName);

			if(row != null)
			{
				snapinData.exeid = Convert.ToInt32(row["LD_SCHEDULE_EXE_IDN"]);
				snapinData.szClsID = row["EXE_CLSID"].ToString();
				snapinData.szExeUNC = row["EXE_UNC"].ToString();
				snapinData.szSnapinName = row["EXE_NAME"].ToString();
			}

			return snapinData;
		}


		/// <summary>
		/// For a task, find the TaskHandler to be run on the Global Scheduler Client, and return
		/// the file name and fully qualified class name for the TaskHandlerClient class (one-one
		/// cooperating with the TaskHandler assembly).
		/// </summary>
		public static bool GetTaskHandlerGlobalSchedulerClientClass(CyviViaDatabase database, int taskId, out string sthClientAssembly, out string sthClientClass)
		{
			string sql = "select S.STHClientAssembly, S.STHClientClass " +
				"from LD_SCHEDULE_EXE S, LD_TASK_CONFIG C, LD_TASK T " +
				"where S.LD_SCHEDULE_EXE_IDN = C.LD_SCHEDULE_EXE_IDN and " +
				"C.LD_TASK_CONFIG_IDN = T.LD_TASK_CONFIG_IDN and " +
				"T.LD_TASK_IDN = ?";
			object[] param = { taskId.ToString() };

			DataRow row = database.ExecuteRowP(sql, param);

			/* Neither of these may be filled in, and that's OK; it just defaults to the GS */
			if ( row == null  ||  row["STHClientAssembly"] == DBNull.Value  ||  row["STHClientClass"] == DBNull.Value )
			{
				sthClientAssembly = "";
				sthClientClass = "";
				return false;
			}
			else
			{
				sthClientAssembly = Convert.ToString(row["STHClientAssembly"]);
				sthClientClass = Convert.ToString(row["STHClientClass"]);

				return true;
			}
		}

			
		/// <summary>
		/// For a snapin, find the TaskHandler to be run on the Global Scheduler Server, and return
		/// the IID (class ID string) for the TaskHandlerServer COM object (one-one cooperating with
		/// the TaskHandler).
		/// </summary>
		/// <param name="exeName">Snapin name</param>
		public static string GetTaskHandlerGlobalSchedulerServerClassId(CyviViaDatabase database, string exeName)
		{
			string sql = "select STHServerClassId " +
				"from LD_SCHEDULE_EXE " +
				"where EXE_NAME = ?";
			object[] param = { exeName };

			DataRow row = database.ExecuteRowP(sql, param);

			// A missing row and a null class id both give an empty string, never null.
			if ( row == null  ||  row["STHServerClassId"] == System.DBNull.Value )
			{
				return "";
			}
			else
			{
				return Convert.ToString(row["STHServerClassId"]);
			}
		}


		/// <summary>
		/// Registering a snapin requires no database work; always succeeds.
		/// </summary>
		/// <param name="szSnapinName">Snapin friendly name</param>
		/// <param name="szExeUNC">Exe UNC</param>
		/// <param name="szClsID">Snapin Class ID</param>
		/// <returns>Always true</returns>
		public static bool RegisterTaskSnapin(CyviViaDatabase database, string szSnapinName, string szExeUNC, string szClsID )
		{
			// The arguments are not used and no database call is made.
			return true;
		}
	}
}
