/*
 * Target kinds for a behavior: device targets use 0–4, content targets use 100–103, and a
 * state-definition association uses 1000.
 */
namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public enum SDBehaviorTargetType
    {
        Machine     =   0,
        Query       =   1,
        LDAPQuery   =   2,
        LDAPObject  =   3,
        DeviceGroup =   4,
        Vulnerability = 100,
        Package     = 101,
        VulGroup   = 102,
        PackageGroup = 103,
        StateDefAssoc = 1000
    }
}
