namespace CyviVia.ManagementSuite.Database
{
    /// <summary>The data layer's log: the same rolling file as Diagnostics.RollingLog.</summary>
    public static class RollingLog
    {
        public static void Log(string message)
        {
            Diagnostics.RollingLog.Log(message);
        }

        public static void Log(string format, params object[] args)
        {
            Diagnostics.RollingLog.Log(format, args);
        }

        public static void LogDebug(string format, params object[] args)
        {
            Diagnostics.RollingLog.LogDebug(format, args);
        }
    }
}
