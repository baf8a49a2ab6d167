using System;
using System.Linq;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>
    /// IPv4 addresses as the inventory keeps them: each part padded to three digits
    /// ("010.001.002.003"), so that text order is address order.
    /// </summary>
    public static class IpAddressString
    {
        static bool IsV4(string[] parts)
        {
            int n;
            return parts.Length == 4 && parts.All(p => p.Length > 0 && p.Length <= 3 && int.TryParse(p, out n) && n >= 0 && n <= 255);
        }

        /// <summary>"10.1.2.3" as "010.001.002.003"; anything that is no IPv4 address comes back as it is.</summary>
        public static string Pad(string address)
        {
            if (string.IsNullOrEmpty(address))
                return address;
            string[] parts = address.Trim().Split('.');
            return IsV4(parts) ? string.Join(".", parts.Select(p => int.Parse(p).ToString("000"))) : address;
        }

        /// <summary>"010.001.002.003" as "10.1.2.3"; anything that is no IPv4 address comes back as it is.</summary>
        public static string Unpad(string address)
        {
            if (string.IsNullOrEmpty(address))
                return address;
            string[] parts = address.Trim().Split('.');
            return IsV4(parts) ? string.Join(".", parts.Select(p => int.Parse(p).ToString())) : address;
        }
    }
}
