/*
 * Passes each message straight to the static RollingLog behind the IRollingLogWrapper interface.
 */
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.Log
{
    public class RollingLogWrapper: IRollingLogWrapper
    {
        public void Log(string message)
        {
            RollingLog.Log(message);
        }
    }
}
