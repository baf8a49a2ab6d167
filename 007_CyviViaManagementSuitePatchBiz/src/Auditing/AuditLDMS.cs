/*
 * Gives PatchBiz three overloads for writing an audit entry. The shorter ones fill what they leave
 * out with null and pass on to the nine-argument one, which alone calls the core's
 * Diagnostics.Audit.Add with its arguments unchanged.
 */
namespace CyviVia.Auditing.Proxy
{
    /// <summary>The audit service as PatchBiz calls it: each entry goes to the core's audit trail (Diagnostics.Audit).</summary>
    public static class AuditLDMS
    {
        public static void Add(string userName, string machineName, string feature, string eventName, string itemName,
            string oldValue, string newValue, string data, string coreName)
        {
            CyviVia.ManagementSuite.Diagnostics.Audit.Add(userName, machineName, feature, eventName, itemName, oldValue, newValue, data, coreName);
        }

        public static void Add(string userName, string machineName, string feature, string eventName, string itemName,
            string oldValue, string newValue, string coreName)
        {
            Add(userName, machineName, feature, eventName, itemName, oldValue, newValue, null, coreName);
        }

        /// <summary>
        /// For an event with nothing before and after, such as an item being created: the old
        /// value, new value and data all go as null.
        /// </summary>
        public static void Add(string userName, string machineName, string feature, string eventName, string itemName, string coreName)
        {
            Add(userName, machineName, feature, eventName, itemName, null, null, null, coreName);
        }
    }
}
