using System;
using System.Collections.Generic;
using System.Data;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// A request from the console to forget part of the stored scan results (PatchTask table):
	/// detections, repair or scan status of a definition (Param1: Vul_ID, Param2: patch, Param3: a
	/// flag) before RequestDate. Each computer's results apply the tasks newer than the last one
	/// they applied (CVResults.ExecuteTasks).
	/// </summary>
	public class PatchTask
	{
		public int ID = -1;
		public PatchTaskTypeEnum TaskType;
		public string Param1;
		public string Param2;
		public string Param3;
		public DateTime RequestDate;

		/// <summary>Queues a task, dated now.</summary>
		public static PatchTask Add(PatchTaskTypeEnum type, string param1, string param2, string param3)
		{
			PatchTask t = new PatchTask { TaskType = type, Param1 = param1, Param2 = param2, Param3 = param3, RequestDate = DBCache.db.GetDate() };
			t.ID = DBCache.db.ExecuteInsertP("PatchTask", new[] { "TaskType", "Param1", "Param2", "Param3", "RequestDate" },
				new object[] { (int)type, param1, param2, param3, t.RequestDate });
			return t;
		}

		/// <summary>The queued tasks, oldest first; with removeFromQueue the caller takes them over and they leave the queue.</summary>
		public static List<PatchTask> GetTasks(bool removeFromQueue)
		{
			CyviViaDatabase db = DBCache.db;
			List<PatchTask> tasks = new List<PatchTask>();
			foreach (DataRow row in db.ExecuteDataTable("SELECT PatchTask_Idn, TaskType, Param1, Param2, Param3, RequestDate FROM PatchTask ORDER BY RequestDate").Rows)
			{
				RowHelper rh = new RowHelper(row);
				tasks.Add(new PatchTask
				{
					ID = rh.GetInt("PatchTask_Idn", -1),
					TaskType = (PatchTaskTypeEnum)rh.GetInt("TaskType", 0),
					Param1 = rh.GetString("Param1"),
					Param2 = rh.GetString("Param2"),
					Param3 = rh.GetString("Param3"),
					RequestDate = Convert.ToDateTime(row["RequestDate"])
				});
			}
			if (removeFromQueue)
				Remove(tasks);
			return tasks;
		}

		static void Remove(List<PatchTask> tasks)
		{
			foreach (PatchTask t in tasks)
				DBCache.db.ExecuteDelete("PatchTask", t.ID);
		}

		/// <summary>
		/// Applies the queued tasks to the stored results of every computer; with removeApplied
		/// the tasks leave the queue once all have applied them. False when a computer's results fail.
		/// </summary>
		public static bool ExecuteTasks(bool removeApplied)
		{
			List<PatchTask> tasks = GetTasks(false);
			if (tasks.Count == 0)
				return true;
			bool ok = true;
			foreach (int computerIdn in CVResults.GetAllComputerIdnsFromCVResults())
				ok &= CVResults.FindAndUpdate(computerIdn, tasks) != null;
			if (ok && removeApplied)
				Remove(tasks);
			return ok;
		}
	}
}
