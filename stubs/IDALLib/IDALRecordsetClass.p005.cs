// Stand-in for the IDALLib COM object (see IDALRecordsetClass.cs): the members that the
// provisioning part calls. Query names ("Class"."Attribute") are known here in English (ENU) for
// the device tables of the core database; GetSQL turns them into a SELECT over those tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IDALLib
{
    public partial class IDALRecordsetClass
    {
        // "Class"."Attribute" (ENU) -> table, column, display mask.
        static readonly Dictionary<string, string[]> Attributes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "\"Computer\".\"ID\"", new[] { "Computer", "Computer_Idn", "" } },
            { "\"Computer\".\"Device ID\"", new[] { "Computer", "DeviceId", "" } },
            { "\"Computer\".\"Device Name\"", new[] { "Computer", "DeviceName", "" } },
            { "\"Computer\".\"Display Name\"", new[] { "Computer", "DisplayName", "" } },
            { "\"Computer\".\"Type\"", new[] { "Computer", "Type", "" } },
            { "\"Computer\".\"Network\".\"TCPIP\".\"Address\"", new[] { "TCP", "Address", "" } },
            { "\"Computer\".\"Network\".\"TCPIP\".\"Host Name\"", new[] { "TCP", "HostName", "" } },
            { "\"Computer\".\"OS\".\"Name\"", new[] { "Operating_System", "OSType", "" } },
            { "\"Computer\".\"OS\".\"Version\"", new[] { "Operating_System", "Version", "" } },
        };

        const string BaseLanguage = "ENU";
        static readonly Regex Name = new Regex("(\"[^\"]*\"\\.)*\"[^\"]*\"");

        /// <summary>Makes the language's names known; only the base language's are held here.</summary>
        public void LoadLanguage(string connectionString, string lang)
        {
            language = lang;
        }

        /// <summary>The text with its query names turned from one language into another; null when a name has no translation.</summary>
        public string TranslateBNF(string connectionString, string text, string fromLang, string toLang)
        {
            if (string.Equals(fromLang, toLang, StringComparison.OrdinalIgnoreCase))
                return text;
            // Only the base language's names are known: a text in another language can't be read.
            return null;
        }

        /// <summary>
        /// The SQL that selects the columns (query names) for the devices the filter (a query
        /// expression over query names, e.g. "Computer"."ID" = 5) picks; the base table and joins
        /// are handed back.
        /// </summary>
        public string GetSQL(string connectionString, string filter, ref object baseTable, ref object joins, ref object columns, int flags)
        {
            var names = ((IEnumerable<object>)(object[])ToObjects(columns)).Select(c => c.ToString()).ToList();
            var tables = new List<string> { "Computer" };
            var select = new List<string>();
            foreach (string n in names)
            {
                string[] a = Lookup(n);
                if (a == null)
                    return null;
                if (!tables.Contains(a[0]))
                    tables.Add(a[0]);
                select.Add(a[0] + "." + a[1]);
            }
            string where = Name.Replace(filter ?? "", m =>
            {
                string[] a = Lookup(m.Value);
                if (a == null)
                    return m.Value;
                if (!tables.Contains(a[0]))
                    tables.Add(a[0]);
                return a[0] + "." + a[1];
            });
            string join = string.Join(" ", tables.Skip(1).Select(t => "LEFT JOIN " + t + " ON " + t + ".Computer_Idn = Computer.Computer_Idn"));
            baseTable = "Computer";
            joins = join;
            return "SELECT " + string.Join(", ", select) + " FROM Computer " + join + (where.Length > 0 ? " WHERE " + where : "");
        }

        /// <summary>The display masks of the columns (query names), as a [column, 1] array.</summary>
        public Array GetMasks(string connectionString, ref object columns)
        {
            object[] names = ToObjects(columns);
            var masks = new string[names.Length, 1];
            for (int i = 0; i < names.Length; i++)
            {
                string[] a = Lookup(names[i].ToString());
                masks[i, 0] = a == null ? "" : a[2];
            }
            return masks;
        }

        static string[] Lookup(string name)
        {
            string[] a;
            return Attributes.TryGetValue(name.Trim(), out a) ? a : null;
        }

        static object[] ToObjects(object columns)
        {
            if (columns is string)
                return new object[] { columns };
            return ((System.Collections.IEnumerable)columns).Cast<object>().ToArray();
        }
    }
}
