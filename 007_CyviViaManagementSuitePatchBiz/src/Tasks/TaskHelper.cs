/*
 * Creates and looks up scheduled tasks for the vulnerability-information updater and the AV
 * definition pusher, checks task names, and queries the database for lists of computer ids. Each
 * Create*Task method first makes a task configuration that points at a snapin's executable id. It
 * then saves an ETask that references that configuration and returns the new task id. The
 * Register*Snapin methods find the snapin by display name, registering it when it is missing, so
 * calling them more than once is harmless. The computer queries use the shared DBCache.db
 * connection and return an empty array when no table comes back.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;

namespace CyviVia.ManagementSuite.PatchBiz.Tasks
{
   /// <summary>
   /// Helper functions and constants for setting up tasks. This should
   /// be used with TaskSettings to create purely managed tasks.
   /// </summary>
   public class TaskHelper
   {
      /// <summary>
      /// Weekly flag mask with all eight low bits set, used as the weekFlags of every task created
      /// here.
      /// </summary>
      protected const uint EveryDayOfWeek = 0xFF;
    
      public const int MaxTaskNameLength = 64;
      
      /// <summary>
      /// Characters rejected by ValidateTaskName; the same string is inserted into the error
      /// message so the user sees the full list.
      /// </summary>
      public const string IllegalChars = "\\/:*?\"<>|";

      public TaskHelper()
      {
         // Nothing to do.
      }

      /// <summary>
      /// Setup a task to do the VaMiner.
      /// </summary>
      public static int CreateVaMinerTask(string taskNameParam, string xmlData)
      {
         // The configuration has to exist first because the ETask below stores its id.
         int cfgid = CreateVaMinerTaskCfg(xmlData);

         // Create the ETask.
         ETask task = new ETask();
         task.cfgid = cfgid;
         task.taskName = taskNameParam;
         task.weekFlags = EveryDayOfWeek;
         task.dayFlags = 0;
         task.lastStatus = 9;
         // ID is set to -1 before the save; after SaveToDB the ID the object holds is copied to
         // taskid and returned.
         task.Guid = null;
         task.ID = -1;

         task.SaveToDB(false, DBLoadSaveLevel.Shallow);
         task.taskid = task.ID;

         return task.taskid;
      }

      private static int CreateVaMinerTaskCfg(string xmlData)
      {
         TASK_CFG_DATA cfg = new TASK_CFG_DATA();
         cfg.exeid = TaskHelper.RegisterVaMinerSnapin();
         // The XML is stored as UTF-8 bytes in the configuration's parameter block.
         cfg.sParams = System.Text.Encoding.UTF8.GetBytes(xmlData);
         cfg.cfgid = 0;
         cfg.szCfgName = PatchResources.GetString("Patch.UpdateTask");

         TaskApi taskApi = new TaskApi();
         int cfgId = taskApi.AddTaskConfiguration(cfg);

         return cfgId;
      }

      /// <summary>
      /// Returns the snapin's exeid, or 0 when it can't be registered or still isn't found after
      /// registering.
      /// </summary>
      public static int RegisterVaMinerSnapin()
      {
         SNAPIN_DATA sd;
         TaskApi ta = new TaskApi();
         
         if(!ta.FindSnapin("Update Vulnerability Information", out sd))
         {
            if(!ta.RegisterTaskSnapin("Update Vulnerability Information", "vaminer.exe", "NO TARGETS"))
            {
               return 0;
            }
            
            // Registering only reports success, so a second lookup is needed to get the exeid.
            if(!ta.FindSnapin("Update Vulnerability Information", out sd))
            {
               return 0;
            }
         }

         return sd.exeid;
      }

      /// <summary>
      /// Returns an empty string when the name is valid, otherwise a localized error message. The
      /// name must not be null. Leading and trailing spaces are ignored, so "   " counts as blank.
      /// For "Nightly:Scan", IndexOfAny finds ':' at position 7, so the invalid-characters message
      /// is returned.
      /// </summary>
      public static string ValidateTaskName(string taskName)
      {
         String trimmed = taskName.Trim();
         if (trimmed == "")
            return PatchResources.GetString("Task.NameCannotBeBlank");

         int pos = trimmed.IndexOfAny(IllegalChars.ToCharArray());
         if (pos != -1)
            return String.Format(PatchResources.GetString("Task.InvalidCharacters"), IllegalChars);

         return "";
      }

      public static void FixPackage(string connectionString, int consoleUserId, int taskId)
      {
         // As of 8.5GA RC08, running a VA Solutions wakeup task that contained an automatically-
         // fixed patch caused the (distribution package's) ConsoleUserIdn to default to 0. This
         // made it difficult for people to view any of the distribution packages for vul Fix or
         // LabelledWakeupTask tasks.
         TaskTable table = new TaskTable(connectionString, consoleUserId);
         // The 'as' cast gives null when the result is not a SoftwareDistributionTask; the method
         // then does nothing.
         SoftwareDistributionTask t = table.GetSoftwareDistributionTask(taskId) as SoftwareDistributionTask;
         if (t == null)
            return;

         // The package is given the caller's console user id and then committed.
         t.Package.ConsoleUserIdn = consoleUserId;
         t.Package.Commit();
      }

      /// <summary>
      /// Returns each computer that has compliance settings (ComplianceSettingsID &gt; 0) and was
      /// either never compliance scanned or last scanned before dateLimit. DISTINCT keeps each
      /// computer id only once.
      /// </summary>
      public static int[] ComputersNotRecentlyComplianceScanned(DateTime dateLimit)
      {
         CyviViaDatabase cyviViaDatabase = DBCache.db;
         ArrayList args = new ArrayList();
         args.Add(dateLimit);
         string strSql = @"SELECT distinct (bi.COMPUTER_IDN) FROM BehaviorInfo bi, Computer c 
									WHERE bi.ComplianceSettingsID > 0 AND bi.Computer_Idn = c.Computer_Idn AND (c.ComplianceLastScanDate is NULL OR c.ComplianceLastScanDate < ?)";


         DataTable dataTable = cyviViaDatabase.ExecuteDataTableP(strSql, args.ToArray()); // Avoid exceptions

         if(dataTable != null)
         {
            // The array is sized from the row count, so every row fills exactly one slot.
            int[] returnArray = new int[dataTable.Rows.Count];
            int iRow = 0;
            foreach(DataRow row in dataTable.Rows)
            {
               returnArray[iRow++] = Convert.ToInt32(row["COMPUTER_IDN"]);
            }

            return returnArray;
         }

         return new int[0];
      }

      /// <summary>
      /// A blank or whitespace inScopeClause gives an unscoped query. Otherwise the clause is
      /// appended directly after "sc.Scope_Idn", so it must be a complete predicate tail such as
      /// "IN (3,7)" or "= 5".
      /// </summary>
      public static int[] GetComputersWithCyviViaAVScoped(string inScopeClause)
      {
         CyviViaDatabase cyviViaDatabase = DBCache.db;
         ArrayList args = new ArrayList();
         // The first pattern is matched as written. The second is matched through LOWER on both
         // sides, so it is case-insensitive.
         args.Add("CyviVia%");
         args.Add("quamenia%");
         string strSql = "";
         if(String.IsNullOrWhiteSpace(inScopeClause))
         {
            strSql = "SELECT COMPUTER_IDN FROM ANTIVIRUS WHERE PRODUCTNAME LIKE ? OR LOWER(PRODUCTNAME) LIKE LOWER(?)";
         }
         else
         {
            strSql = String.Format("SELECT av.COMPUTER_IDN FROM ANTIVIRUS av, SCOPECOMPUTER sc WHERE (av.PRODUCTNAME LIKE ? OR LOWER(av.PRODUCTNAME) LIKE LOWER(?)) " +
							"AND av.Computer_Idn = sc.Computer_Idn AND " +
							"sc.Scope_Idn {0}", inScopeClause);
         }
         DataTable dataTable = cyviViaDatabase.ExecuteDataTableParameters(strSql, args); // Avoid exceptions

         if(dataTable != null)
         {
            int[] returnArray = new int[dataTable.Rows.Count];
            int iRow = 0;
            foreach(DataRow row in dataTable.Rows)
            {
               returnArray[iRow++] = Convert.ToInt32(row["COMPUTER_IDN"]);
            }

            return returnArray;
         }
         return new int[0];
      }
      
      public static int[] ComputersWithCyviViaAV
      {
         get
         {
            return GetComputersWithCyviViaAVScoped("");
         } 
      }

      // There really isn't anything in this next section that doesn't already exist above.
      // I debated creating another task type, but decided against it - if needed the switch will be easy.
      public static ArrayList GetAVDefPusherTasks()
      {
         ArrayList taskList = new ArrayList();
         
         // Looking up the snapin registers it when it is missing, so this query can have that side
         // effect. A non-positive id gives an empty list.
         int snapinId = TaskHelper.RegisterAVDefPusherSnapin();
         if (snapinId <= 0)
            return taskList;

         CyviViaDatabase cyviViaDatabase = DBCache.db;
         string strSql = @"SELECT * FROM LD_TASK_CONFIG WHERE LD_SCHEDULE_EXE_IDN = ?";
         DataTable dataTable = cyviViaDatabase.ExecuteDataTableP(strSql, snapinId);
         if (dataTable != null)
         {
            foreach (DataRow row in dataTable.Rows)
            {
               AVConstants.AVScheduledTask task = new AVConstants.AVScheduledTask();
               // Each configuration row becomes one AVScheduledTask that carries only its config
               // id and name.
               task.ID = Convert.ToInt32(row["LD_TASK_CONFIG_IDN"]);
               task.Name = row["CFG_NAME"].ToString();

               taskList.Add(task);
            }
         }
         return taskList;
      }



      /// <summary>
      /// Follows the same steps as CreateVaMinerTask, but the configuration carries no parameter
      /// bytes.
      /// </summary>
      public static int CreateAVDefPusherTask(string taskNameParam)
      {
         int cfgid = CreateAVDefPusherTaskCfg();

         // Create the ETask.
         ETask task = new ETask();
         task.cfgid = cfgid;
         task.taskName = taskNameParam;
         task.weekFlags = EveryDayOfWeek;
         task.dayFlags = 0;
         task.lastStatus = 9;
         task.Guid = null;
         task.ID = -1;

         task.SaveToDB(false, DBLoadSaveLevel.Shallow);
         task.taskid = task.ID;

         return task.taskid;
      }

      private static int CreateAVDefPusherTaskCfg()
      {
         TASK_CFG_DATA cfg = new TASK_CFG_DATA();
         cfg.exeid = TaskHelper.RegisterAVDefPusherSnapin();
         cfg.cfgid = 0;
         cfg.szCfgName = PatchResources.GetString("Patch.AVDefPusherTask");

         TaskApi taskApi = new TaskApi();
         int cfgId = taskApi.AddTaskConfiguration(cfg);

         return cfgId;
      }      
      public static int RegisterAVDefPusherSnapin()
      {
         SNAPIN_DATA sd;
         TaskApi ta = new TaskApi();
         if(!ta.FindSnapin("AV Definition Pusher", out sd))
         {
            if(!ta.RegisterTaskSnapin("AV Definition Pusher", "AVDefPusher.exe", "NO TARGETS"))
            {
               return 0;
            }

            if(!ta.FindSnapin("AV Definition Pusher", out sd))
            {
               return 0;
            }
         }

         return sd.exeid;
      }
   }
}
