using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.SoftwareDistribution.Business
{
    /// <summary>A scheduled task's timing: whether and how often it repeats (LD_TASK.RepeatInterval, in seconds).</summary>
    public class Task
    {
        readonly ETask _task;

        public Task(ETask task)
        {
            _task = task;
        }

        public int RepeatInterval { get { return _task.repeatInterval; } }
        public bool Recurring { get { return _task.repeatInterval > 0; } }
        public bool Hourly { get { return _task.repeatInterval == 3600; } }
        public bool Daily { get { return _task.repeatInterval == 86400; } }
        public bool Weekly { get { return _task.repeatInterval == 604800; } }
        public bool Monthly { get { return _task.repeatInterval == 2592000; } }
    }

    /// <summary>The tasks of the core as one console user sees them.</summary>
    public class TaskTable
    {
        readonly string _connectionString;
        readonly int _consoleUserIdn;

        public TaskTable(string connectionString, int consoleUserIdn)
        {
            _connectionString = connectionString;
            _consoleUserIdn = consoleUserIdn;
        }

        /// <summary>The task as a distribution task when it distributes a package; otherwise null.</summary>
        public object GetSoftwareDistributionTask(int taskIdn)
        {
            using (CyviViaDatabase db = CyviViaDatabase.NewOpen(_connectionString))
            {
                DataRow row = db.ExecuteRowP("SELECT PACKAGE_IDN FROM LD_TASK WHERE LD_TASK_IDN = ?", taskIdn);
                if (row == null || row["PACKAGE_IDN"] == System.DBNull.Value || row.GetInt("PACKAGE_IDN") <= 0)
                    return null;
                return new SoftwareDistributionTask(taskIdn, new DistributionPackage(_connectionString, row.GetInt("PACKAGE_IDN")));
            }
        }
    }

    /// <summary>A task that distributes a package.</summary>
    public class SoftwareDistributionTask
    {
        public SoftwareDistributionTask(int taskIdn, DistributionPackage package)
        {
            TaskIdn = taskIdn;
            Package = package;
        }

        public int TaskIdn { get; private set; }
        public DistributionPackage Package { get; private set; }
    }

    /// <summary>The package a distribution task sends, with the console user who owns it.</summary>
    public class DistributionPackage
    {
        readonly string _connectionString;

        public DistributionPackage(string connectionString, int packageIdn)
        {
            _connectionString = connectionString;
            PackageIdn = packageIdn;
            using (CyviViaDatabase db = CyviViaDatabase.NewOpen(connectionString))
                ConsoleUserIdn = db.ExecuteScalarP("SELECT ConsoleUser_Idn FROM PACKAGE WHERE PACKAGE_IDN = ?", packageIdn);
        }

        public int PackageIdn { get; private set; }
        public int ConsoleUserIdn { get; set; }

        /// <summary>Writes the owner back to the package.</summary>
        public void Commit()
        {
            using (CyviViaDatabase db = CyviViaDatabase.NewOpen(_connectionString))
                db.ExecuteNonQueryP("UPDATE PACKAGE SET ConsoleUser_Idn = ? WHERE PACKAGE_IDN = ?", ConsoleUserIdn, PackageIdn);
        }
    }

    /// <summary>Resolves a query's computers into ScheduledQueriesTemp, as a scheduled resolution does.</summary>
    public class ScheduledQueryResolution
    {
        public void ResolveDalQuery(int queryIdn)
        {
            APMAPI.ResolveDbQueryMachines2(queryIdn, DBCache.CurrentUserIdn);
            EQuery.UpdateLastResolvedDate(queryIdn);
        }
    }

    /// <summary>
    /// The delivery method a kind of task uses when none is chosen: the default behaviour of the
    /// delivery-method type the kind of task takes.
    /// </summary>
    public class DefaultDeliveryMethod
    {
        public class DeliveryMethod
        {
            public int Id;
            public string Guid;
        }

        public DeliveryMethod DefaultDM { get; private set; }

        public static DefaultDeliveryMethod Instance(ETask.TaskTypeEnum taskType)
        {
            int behaviorType;
            switch (taskType)
            {
                case ETask.TaskTypeEnum.Push: behaviorType = (int)BehaviorTypeEnum.DeliveryMethod_Push; break;
                case ETask.TaskTypeEnum.Pull: behaviorType = (int)BehaviorTypeEnum.DeliveryMethod_Pull; break;
                default: behaviorType = (int)BehaviorTypeEnum.DeliveryMethod_PushAndPull; break;
            }
            DeliveryMethod dm = new DeliveryMethod { Id = -1, Guid = EAgentBehavior.GetDefaultBehaviorID(behaviorType) };
            if (!string.IsNullOrEmpty(dm.Guid))
            {
                AgentBehavior ab = AgentBehavior.FindWithGuid(behaviorType, dm.Guid);
                if (ab != null)
                    dm.Id = ab.ID;
            }
            return new DefaultDeliveryMethod { DefaultDM = dm };
        }
    }
}
