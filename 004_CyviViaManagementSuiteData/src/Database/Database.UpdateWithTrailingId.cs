using System;

namespace CyviVia.ManagementSuite.Database
{
    public partial class Database
    {
        /// <summary>Updates the row with the id given last, writing the values given before it to the columns.</summary>
        public int ExecuteUpdateP(string table, string[] columns, params object[] valuesThenId)
        {
            object[] values = new object[valuesThenId.Length - 1];
            Array.Copy(valuesThenId, values, values.Length);
            return ExecuteUpdateP(table, columns, values, Convert.ToInt32(valuesThenId[valuesThenId.Length - 1]));
        }
    }
}
