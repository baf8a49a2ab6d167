namespace CyviVia.ManagementSuite.Database
{
    /// <summary>Error codes of the task API's COM calls.</summary>
    public enum API_ERROR
    {
        SUCCESS = 0,
        DB_NOTINIT = 1,
        DB_QUERYFAIL = 2,
    }

    /// <summary>Error codes the policy API hands back in its errRet values.</summary>
    public static class API_RET
    {
        public const int Success = 0;
        public const int InvalidParameterError = 1;
        public const int ConnectedDbError = 2;
    }

    /// <summary>Kinds of APM policy queries (APM_POLICY_QUERY.QUERY_TYPE), as APM_QUERY_TYPE numbers them.</summary>
    public static class APMQUERYTYPE
    {
        public const int TYPE_MACH = 1;
        public const int TYPE_LDAP = 2;
        public const int TYPE_DEVICEGROUP = 3;
    }

    /// <summary>Kinds of task targets in ScheduledQueries.Query_Type (the numbers of ETask.QueryType).</summary>
    public static class ScheduleTargetType
    {
        public const int DbQuery = 1;
        public const int LdapQuery = 2;
        public const int DeviceGroup = 3;
        public const int Scope = 401;
    }

    public enum QueryTypes
    {
        Db = 1,
        Ldap = 2,
    }

    public enum QUERY
    {
        DBQUERYOBJECTID = 1,
        LDAPQUERYOBJECTID = 2,
    }

    public enum QUERYTYPE
    {
        FILE_SUMMARY = 1,
        LDAP = 2,
    }

    /// <summary>LD_TASK.TASK_STATUS of a task that is scheduled to run (STATUS.WAITING).</summary>
    public enum TASK_STATUS
    {
        TASK_STATUS_ENABLED = 0,
    }

    /// <summary>
    /// LD_TASK_MACHINE.MAC_STATUS as the scheduler names it; the values shared with MACSTATUS are
    /// MACSTATUS's.
    /// </summary>
    public enum MACHINE_STATUS
    {
        TARGETED = 0,
        EXECUTING = 1,
        DONE = 2,
        FAILED = 3,
        ACTIVE = 4,
        QUEUED = 9,
        WAITING = 10,
        FAILED_RETRYING = 11,
        CONNECTED_BUT_TASK_NOT_STARTED = 14,
        FAILED_TO_AUTHENTICATE = 15,
    }

    /// <summary>Package.Type of the jobs a return-code template is chosen for.</summary>
    public enum JOB_TYPE
    {
        CUSTOMIZED_TASK = 0,
        SOFTWARE_DISTRIBUTION = 1,
        IMAGING = 2,
        TASK_SERVER_SIDE_SUBSCRIPTION = 3,
    }


    /// <summary>Named loggers over the rolling log.</summary>
    public class LogForNet
    {
        readonly string _name;

        LogForNet(string name)
        {
            _name = name;
        }

        public static LogForNet GetLogger(string name)
        {
            return new LogForNet(name);
        }

        public void Debug(string message)
        {
            RollingLog.LogDebug("{0}: {1}", _name, message);
        }
    }

    /// <summary>Strings of the data layer's resources by name; null when there is none.</summary>
    public static class DataResources
    {
        public static string GetString(string name)
        {
            try
            {
                return Data.DataStrings.ResourceManager.GetString(name);
            }
            catch (System.Resources.MissingManifestResourceException)
            {
                return null;
            }
        }
    }
}
