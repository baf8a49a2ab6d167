using System;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.SoftwareDistribution.Apm
{
    /// <summary>
    /// A policy status that an agent reports for a task it was targeted by, as
    /// "TaskId=12;DeviceId={guid};Status=3;Completed=1" (names without case, parts in any order).
    /// </summary>
    public class PolicyStatus
    {
        public int _taskId;
        public string _devideId;
        public int _status;
        public bool _bCompleted;

        /// <summary>Reads the status text; false when it names no task or no device.</summary>
        public bool ParseStatusString(string status)
        {
            if (string.IsNullOrEmpty(status))
                return false;
            foreach (string part in status.Split(';', '&'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    continue;
                string name = part.Substring(0, eq).Trim().ToLowerInvariant();
                string value = part.Substring(eq + 1).Trim();
                switch (name)
                {
                    case "taskid": int.TryParse(value, out _taskId); break;
                    case "deviceid": _devideId = value; break;
                    case "status": int.TryParse(value, out _status); break;
                    case "completed": _bCompleted = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); break;
                }
            }
            return _taskId > 0 && !string.IsNullOrEmpty(_devideId);
        }
    }

    /// <summary>Tasks that the core targets at devices: keeps each device's task status.</summary>
    public class ServerTargetedApmTasks
    {
        /// <summary>Writes the reported status on the device's row of the task.</summary>
        public void UpdateStatus(string status)
        {
            PolicyStatus ps = new PolicyStatus();
            if (!ps.ParseStatusString(status))
            {
                RollingLog.Log("ServerTargetedApmTasks: unreadable policy status '{0}'", status);
                return;
            }
            CyviViaDatabase db = DBCache.db;
            int computerIdn = db.ExecuteScalarP("SELECT Computer_Idn FROM Computer WHERE DeviceID = ?", new object[] { ps._devideId });
            if (computerIdn <= 0)
                return;
            db.ExecuteNonQueryP("UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, STATUS_TIME = ? WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?",
                new object[] { ps._status, DateTime.Now, ps._taskId, computerIdn });
        }
    }
}
