/*
 * Gives FiltrableOS values a display string: Linux becomes "Linux/Unix" and every other value uses
 * its enum name from ToString.
 */
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;

using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.PatchBiz {
    public static class PlatformExtensions
    {
        public static string ToFriendlyString(this FiltrableOS me) {
            if (me == FiltrableOS.Linux) { return "Linux/Unix"; }
            return me.ToString();
        }
    }
}
