/*
 * Lists patch task kinds; UNKNOWN comes first, so a default zero value reads as UNKNOWN.
 */
namespace CyviVia.ManagementSuite.PatchBiz.Tasks
{
    public enum PatchTaskType
    {
        UNKNOWN,
        SCAN,
        REPAIR,
        UNINSTALL,
        REBOOT
    }
}
