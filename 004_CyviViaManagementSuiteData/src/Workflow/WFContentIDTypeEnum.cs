/*
 * Tells whether an id is a content id or a content-to-workflow id.
 */
namespace CyviVia.ManagementSuite.Data.Workflow
{
    public enum WFContentIDTypeEnum
    {
        ContentID       = 0,
        ContentToWorkflowID = 1
    }
}
