/*
 * Declares an internal class with no members or behavior.
 */
namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    internal class DeliveryMethod
    {
    }
}
