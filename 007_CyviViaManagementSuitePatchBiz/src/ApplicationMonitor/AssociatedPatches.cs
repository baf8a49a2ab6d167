/*
 * Holds one patch tied to a vulnerability: its ID, name, impact value and a core task ID, which is
 * an empty string when not given.
 */
namespace CyviVia.ManagementSuite.PatchBiz.ApplicationMonitor
{
    public class AssociatedPatches
    {
        public string VulId;
        public string Name;
        public int Impact;
        public string coreTaskID;

        public AssociatedPatches(string VulId, string Name, int Impact, string CoreTaskID = "")
        {
            this.VulId = VulId;
            this.Name = Name;
            this.Impact = Impact;
            this.coreTaskID = CoreTaskID;
        }
    }
}
