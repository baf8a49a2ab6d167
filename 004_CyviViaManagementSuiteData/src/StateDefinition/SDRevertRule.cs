/*
 * An enforcement rule plus a flag marking whether it can revert.
 */
namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public class SDRevertRule : SDEnforceRule
    {
        public bool CanRevert { get; set; }
    }
}
