/*
 * Extension methods that let a DataRow call GlobalBiz's optional-column readers directly. Each
 * passes its arguments on unchanged and returns whatever GlobalBiz gives.
 */
using System;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>GlobalBiz's optional-column readers in the form callers use on a row (row.GetOptionalRow...).</summary>
    public static class DataRowOptionalValues
    {
        public static string GetOptionalRowStringValue(this DataRow row, string name)
        {
            return GlobalBiz.GetOptionalRowStringValue(row, name);
        }

        public static int GetOptionalRowIntValue(this DataRow row, string columnName, int defaultValue)
        {
            return GlobalBiz.GetOptionalRowIntValue(row, columnName, defaultValue);
        }

        /// <summary>
        /// The default is a nullable DateTime, so a caller may pass null as the default.
        /// </summary>
        public static DateTime? GetOptionalRowDateTimeValue(this DataRow row, string columnName, DateTime? defaultValue)
        {
            return GlobalBiz.GetOptionalRowDateTimeValue(row, columnName, defaultValue);
        }
    }
}
