using System.Data;

namespace CyviVia.ManagementSuite.Data
{
    public partial class RowHelper
    {
        /// <summary>The column's value as an int, or null when it is null or absent.</summary>
        public static int? GetIntNullable(DataRow row, string columnName)
        {
            return GetIntNullable(row, columnName, null);
        }
    }
}
