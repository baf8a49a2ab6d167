/*
 * Works with the query language's attribute paths as strings. Split picks the delimiter from the
 * form of the path: a % anywhere means the console-tree form, and otherwise the quoted "."
 * separator is used. PopAttribute and PopParentClassString rebuild the last part, or the rest, in
 * that same form and restore the quotes the split cut off. ApplyMask formats numeric values for
 * display, and the nested Computer classes hold the full paths of attributes named in code.
 */
using System;
using System.Globalization;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>
    /// The query language's names of inventory attributes: a path of quoted parts,
    /// "Computer"."Network"."TCPIP"."Address" (the console's trees write the parts joined by %),
    /// and the names of the attributes the code asks for by name.
    /// </summary>
    public static class Bnf
    {
        /// <summary>
        /// Splitting "\"Computer\".\"OS\".\"Name\"" on the quoted separator gives "\"Computer",
        /// "OS" and "Name\"", so the outer quotes stay on the end parts. A null path is treated as
        /// empty.
        /// </summary>
        static string[] Split(string bnf, out string delimiter)
        {
            bnf = bnf ?? "";
            if (bnf.IndexOf('%') >= 0)
            {
                delimiter = "%";
                return bnf.Split('%');
            }
            delimiter = "\".\"";
            return bnf.Split(new[] { "\".\"" }, StringSplitOptions.None);
        }

        /// <summary>The last part of the path (the attribute).</summary>
        public static string PopAttribute(string bnf)
        {
            string d;
            string[] parts = Split(bnf, out d);
            string last = parts[parts.Length - 1];
            // In the quoted example the last part "Name\"" gets its opening quote back, giving
            // "\"Name\"". With one part, or in % form such as "Computer%OS%Name", the part is
            // returned as is ("Name").
            return parts.Length > 1 && d != "%" ? "\"" + last : last;
        }

        /// <summary>The path without its last part (the class the attribute belongs to).</summary>
        public static string PopParentClassString(string bnf)
        {
            string d;
            string[] parts = Split(bnf, out d);
            // A single part has no parent, so the result is empty.
            if (parts.Length < 2)
                return "";
            string parent = string.Join(d, parts, 0, parts.Length - 1);
            // Joining "\"Computer" and "OS" with the separator and closing the quote gives
            // "\"Computer\".\"OS\"", while "Computer%OS%Name" gives "Computer%OS".
            return d != "%" ? parent + "\"" : parent;
        }

        /// <summary>A number shown through the attribute's display mask ("#,##0", "0.0 MB", ...).</summary>
        public static string ApplyMask(string value, string mask)
        {
            if (string.IsNullOrEmpty(mask) || string.IsNullOrEmpty(value))
                return value;
            double d;
            // The value is read with the invariant culture but written in the current one. In
            // en-US, "1234567" with "#,##0" gives "1,234,567", and "12.34" with "0.0 MB" gives
            // "12.3 MB".
            if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return value;
            try
            {
                // A mask that .NET can't use throws FormatException, and the value then comes back
                // unchanged.
                return d.ToString(mask, CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
                return value;
            }
        }

        /// <summary>
        /// Each constant is a whole quoted path, ready for PopAttribute and PopParentClassString.
        /// The nesting follows the path, though the class names need not match its parts
        /// (OperatingSystem holds the "OS" paths).
        /// </summary>
        public static class Computer
        {
            public const string ID = "\"Computer\".\"ID\"";
            public const string DeviceID = "\"Computer\".\"Device ID\"";
            public const string DeviceName = "\"Computer\".\"Device Name\"";
            public const string DisplayName = "\"Computer\".\"Display Name\"";
            public const string Type = "\"Computer\".\"Type\"";
            public const string LoginName = "\"Computer\".\"Login Name\"";
            public const string InventoryServer = "\"Computer\".\"Inventory Server\"";
            public const string HWMonitoringType = "\"Computer\".\"HW Monitoring Type\"";

            public static class Network
            {
                public const string NicAddress = "\"Computer\".\"Network\".\"NIC Address\"";

                public static class TcpIp
                {
                    public const string Address = "\"Computer\".\"Network\".\"TCPIP\".\"Address\"";
                    public const string SubnetMask = "\"Computer\".\"Network\".\"TCPIP\".\"Subnet Mask\"";
                    public const string HostName = "\"Computer\".\"Network\".\"TCPIP\".\"Host Name\"";

                    public static class BoundAdapter
                    {
                        public const string IPAddress = "\"Computer\".\"Network\".\"TCPIP\".\"Bound Adapter\".\"IP Address\"";
                        /// <summary>
                        /// Not the same as TcpIp.SubnetMask: this one lies under the bound adapter.
                        /// </summary>
                        public const string SubnetMask = "\"Computer\".\"Network\".\"TCPIP\".\"Bound Adapter\".\"Subnet Mask\"";
                        public const string PhysicalAddress = "\"Computer\".\"Network\".\"TCPIP\".\"Bound Adapter\".\"Physical Address\"";
                    }
                }
            }

            public static class OperatingSystem
            {
                public const string Name = "\"Computer\".\"OS\".\"Name\"";
                public const string Version = "\"Computer\".\"OS\".\"Version\"";
            }

            public static class CyviViaManagement
            {
                public const string LDMSManaged = "\"Computer\".\"CyviVia Management\".\"LDMS Managed\"";
                public const string InventoryScannerVersion = "\"Computer\".\"CyviVia Management\".\"Inventory Scanner Version\"";

                public static class WUserAgent
                {
                    public const string Installed = "\"Computer\".\"CyviVia Management\".\"Web User Agent\".\"Installed\"";
                }
            }

            public static class AgentState
            {
                public const string Available = "\"Computer\".\"Agent State\".\"Available\"";
                public const string LegacyHTML5RemoteControlEnabled = "\"Computer\".\"Agent State\".\"Legacy HTML5 Remote Control Enabled\"";
                public const string LegacyRemoteControlEnabled = "\"Computer\".\"Agent State\".\"Legacy Remote Control Enabled\"";
            }
        }
    }
}
