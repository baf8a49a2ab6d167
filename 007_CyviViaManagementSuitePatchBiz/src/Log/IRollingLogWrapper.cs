/*
 * Hides logging behind one Log call that takes one message string.
 */
namespace CyviVia.ManagementSuite.PatchBiz.Log
{
    public interface IRollingLogWrapper
    {
        void Log(string message);
    }
}
