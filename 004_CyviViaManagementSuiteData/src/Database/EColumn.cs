using System;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>
    /// Marks a field or property that is kept in a database column. The column may be given as a
    /// select expression ("cu.UserName as Owner"); ReadOnly columns are read but never written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class EColumn : Attribute
    {
        public EColumn() { }

        public EColumn(string columnName, bool readOnly = false, bool isHardCoded = false, bool isViewColumn = false)
        {
            ColumnName = columnName;
            ReadOnly = readOnly;
        }

        public EColumn(bool readOnly = false, bool isHardCoded = false, bool isViewColumn = false)
        {
            ReadOnly = readOnly;
        }

        public string ColumnName { get; private set; }
        public bool ReadOnly { get; private set; }

        /// <summary>The column's name in a result row: the alias, else the name without its table prefix.</summary>
        public string ColumnNameTrimmed
        {
            get
            {
                if (string.IsNullOrEmpty(ColumnName))
                    return ColumnName;
                string s = ColumnName.Trim();
                int a = s.LastIndexOf(" as ", StringComparison.OrdinalIgnoreCase);
                if (a >= 0)
                    return s.Substring(a + 4).Trim();
                int d = s.LastIndexOf('.');
                return d >= 0 ? s.Substring(d + 1) : s;
            }
        }
    }
}
