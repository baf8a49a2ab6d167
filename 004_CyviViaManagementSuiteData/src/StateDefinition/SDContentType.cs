/*
 * Content kinds sharing codes 100–103 with behavior targets, plus 104 and a -1 sentinel.
 */
namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public enum SDContentType
    {
        Undefined       = -1,   // for local use here
        Vulnerability   = 100,
        Package         = 101,
        VulGroup        = 102,
        PackageGroup    = 103,
        DeviceGroup     = 104
    }
}
