/*
 * Shared enums whose default integer values, starting at 0, decode the numeric reason and
 * patch-impact fields in reports.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
    public class AppMonitorShared
    {
        public enum IssueReason
        {
            Crash,
            Slow,
            NotResponding,
            NotWorkingAsExpected,
            Other
        }

        public enum PatchImpact
        {
            Unknown,
            DllModified,
            DependentApplicationModified
        }
    }
}
