/*
 * Workflow kinds, where Unknown is zero and is the default for an unset field.
 */
namespace CyviVia.ManagementSuite.Data.Workflow
{
    public enum WorkflowTypeEnum
    {
        Unknown=0,
        Patch=1,
        SWD=2,
        Provisioning=3        
    }
}
