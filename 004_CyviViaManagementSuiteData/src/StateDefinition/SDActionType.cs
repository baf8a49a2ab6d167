/*
 * Action modes for a state definition, stored as spaced explicit integer codes.
 */
namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public enum SDActionType
    {
        ScanOnly=0,
        OptionalEnforce=10,
        Enforce=15,
        BlockEnforce=20,
        Revert=23,
        BlockScan=25
    }
}
