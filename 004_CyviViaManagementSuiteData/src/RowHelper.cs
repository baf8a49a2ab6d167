/*
 * Reads typed values out of a DataRow column, converting with System.Convert and logging
 * conversion failures. Each type has three layers. A static GetValue(row, column, ref val) writes
 * val and returns true only on success. A static Get* seeds a local with the default and returns
 * whatever GetValue left there, and instance wrappers pass the wrapped Row. A missing column, a
 * DBNull cell or a failed conversion leaves val untouched and returns false, except that the int?
 * and long? variants treat DBNull as success and store null. GetForType picks a getter from a
 * runtime Type.
 */
using System;
using System.Data;
using System.Linq;
using ldms = CyviVia.ManagementSuite;
using System.Runtime.CompilerServices;

namespace CyviVia.ManagementSuite.Data
{
    public class RowHelper
    {

        /// <summary>
        /// Public and settable; every instance method reads this field at call time.
        /// </summary>
        public DataRow Row;

        /// <summary>
        /// The row is stored unchecked; with a null Row the static methods throw
        /// NullReferenceException on row.Table.
        /// </summary>
        public RowHelper(DataRow row)
        {
            Row = row;
        }

        /// <summary>
        /// Maps a runtime type to the matching getter and its default: -1 for int and long, 0 for
        /// uint, enums and double, DateTime.MinValue for DateTime, and null for the nullable and
        /// reference types. Enums come back as a boxed int, not as the enum type, so the caller
        /// must convert.
        /// </summary>
        internal object GetForType(string columnName, Type type)
        {
            if (type == typeof(Byte[]))
            {
                return GetByteArray(columnName);
            }
            else if (type == typeof(System.String))
            {
                return GetString(columnName);
            }
            else if (type == typeof(int))
            {
                return GetInt(columnName, -1);
            }
            else if (type == typeof(long))
            {
                return GetLong(columnName);
            }
            else if (type == typeof(long?))
            {
                return GetLongNullable(columnName);
            }
            else if (type == typeof(uint))
            {
                return GetUint(columnName, 0);
            }
            else if (type == typeof(int?))
            {
                return GetIntNullable(columnName);
            }
            else if (type == typeof(bool))
            {
                return GetBool(columnName);
            }
            else if (type.BaseType == typeof(Enum))
            {

                return GetInt(columnName, 0);
            }
            else if (type == typeof(double))
            {
                return GetDouble(columnName);
            }
            else if (type == typeof(DateTime))
            {
                return GetDateTime(columnName, DateTime.MinValue);
            }
            else if (type == typeof(DateTime?))
            {
                return GetDateTimeNullable(columnName);
            }
            else
            {
                // This indexer is not preceded by a Columns.Contains check, so an unknown column
                // name raises ArgumentException from DataRow. A known column returns the raw cell
                // object, with DBNull mapped to null.
                if (Row[columnName] == DBNull.Value)
                    return null;
                else
                    return Row[columnName];
            }
        }

        public bool GetValue(string columnName, ref byte[] val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref byte[] val)
        {
            // The indexer would throw for an absent column, so Contains must be tested before the
            // DBNull comparison.
            if (row.Table.Columns.Contains(columnName) == false || row[columnName] == DBNull.Value)
            {
                return false;
            }
            // The as cast yields null for a cell of any other type, and the method still returns
            // true in that case.
            val = row[columnName] as byte[];
            return true;
        }

        public byte[] GetByteArray(string columnName)
        {
            return GetByteArray(Row, columnName);
        }

        public static byte[] GetByteArray(DataRow row, string columnName)
        {
            byte[] val = null;
            GetValue(row, columnName, ref val);
            return val;
        }

        public bool GetValue(string columnName, ref bool val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref bool val)
        {
            if (row.Table.Columns.Contains(columnName) == false || row[columnName] == DBNull.Value)
            {
                return false;
            }
            try
            {
                // Any value Convert.ToInt32 accepts is read as a number and compared with 0. A
                // bool true gives 1, so true; "0" gives false and "5" gives true. The string
                // "true" throws FormatException and is reported as false with val unchanged.
                val = (Convert.ToInt32(row[columnName]) != 0);
            }
            catch
            {

                return false;
            }
            return true;
        }


        public bool GetBool(string columnName)
        {
            return GetBool(Row, columnName);
        }

        public static bool GetBool(DataRow row, string columnName)
        {
            // Seeded false, so a missing, null or unconvertible cell reads as false.
            bool val = false;
            GetValue(row, columnName, ref val);
            return val;
        }

        public bool GetValue(string columnName, ref string val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref string val)
        {
            if (row.Table.Columns.Contains(columnName) == false || row[columnName] == DBNull.Value)
            {
                return false;
            }
            // The value is trimmed, so "abc  " comes back as "abc"; a cell of any type is accepted
            // through ToString.
            val = row[columnName].ToString().Trim();
            return true;
        }

        public string GetString(string columnName)
        {
            return GetString(Row, columnName);
        }

        public static string GetString(DataRow row, string columnName)
        {
            // Seeded null, so a missing column or DBNull yields null rather than an empty string.
            string val = null;
            GetValue(row, columnName, ref val);
            return val;
        }

        public bool GetValue(string columnName, ref int? val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref int? val)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                return false;
            }

            // In the nullable form a DBNull cell counts as a successful read of null, so a default
            // the caller seeded into val is overwritten.
            if (row[columnName] == DBNull.Value)
            {
                val = null;
                return true;
            }

            try
            {
                // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so 2.5
                // becomes 2 and 3.5 becomes 4. A value outside Int32, such as 3000000000, throws
                // OverflowException and ends in the catch.
                val = Convert.ToInt32(row[columnName]);
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} ('{1}') to int32", columnName, row[columnName]);
                return false;
            }
            return true;
        }

        public int GetInt(string columnName)
        {
            return GetInt(columnName, -1);
        }

        public int GetInt(string columnName, int defaultValue)
        {
            return GetInt(Row, columnName, defaultValue);
        }

        public static int GetInt(DataRow row, string columnName)
        {
            return GetInt(row, columnName, -1);
        }

        public static int GetInt(DataRow row, string columnName, int defaultValue)
        {
            // Starts from the default so that a missing column or a failed conversion, which leave
            // val untouched, return it. A DBNull cell sets val to null, and the check below turns
            // that back into the default. With default 7: missing gives 7, DBNull gives 7, "12"
            // gives 12.
            int? val = defaultValue;

            RowHelper.GetValue(row, columnName, ref val);
            if (val.HasValue == false)
            {
                val = defaultValue;
            }
            return val.Value;
        }


        public int? GetIntNullable(string columnName)
        {
            return GetIntNullable(columnName, null);
        }

        public int? GetIntNullable(string columnName, int? defaultValue)
        {
            return GetIntNullable(Row, columnName, defaultValue);
        }

        public static int? GetIntNullable(DataRow row, string columnName)
        {
            return GetIntNullable(row, columnName, null);
        }

        public static int? GetIntNullable(DataRow row, string columnName, int? defaultValue)
        {
            // There is no null check afterwards. With default 5, a DBNull cell returns null, while
            // a missing column or a failed conversion returns 5.
            int? val = defaultValue;

            RowHelper.GetValue(row, columnName, ref val);
            return val;
        }

        public bool GetValue(string columnName, ref long val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref long val)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                return false;
            }

            // The non-nullable long form treats DBNull as a failure, so the caller's default
            // survives.
            if (row[columnName] == DBNull.Value)
            {
                return false;
            }

            try
            {
                val = Convert.ToInt64(row[columnName]);
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} to int64", columnName);
                return false;
            }
            return true;
        }


        public bool GetValue(string columnName, ref long? val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref long? val)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                return false;
            }

            if (row[columnName] == DBNull.Value)
            {
                val = null;
                return true;
            }

            try
            {
                // Convert.ToInt64 accepts numeric cells and numeric strings; fractional numbers
                // round to the nearest even integer, as in the Int32 case.
                val = Convert.ToInt64(row[columnName]);
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} ('{1}') to int32", columnName, row[columnName]);
                return false;
            }
            return true;
        }

        public long GetLong(string columnName)
        {
            return GetLong(columnName, -1L);
        }

        public long GetLong(string columnName, long defaultValue)
        {
            return GetLong(Row, columnName, defaultValue);
        }

        /// <summary>
        /// Returns defaultValue for a missing column, a DBNull cell or a value Convert.ToInt64
        /// rejects; the overload that takes only a column name supplies -1.
        /// </summary>
        public static long GetLong(DataRow row, string columnName, long defaultValue)
        {
            var temp = defaultValue;
            if (!GetValue(row, columnName, ref temp))
            {
                temp = defaultValue;
            }
            return temp;
        }

        public long? GetLongNullable(string columnName)
        {
            return GetLongNullable(columnName, null);
        }

        public long? GetLongNullable(string columnName, long? defaultValue)
        {
            return GetLongNullable(Row, columnName, defaultValue);
        }

        public static long? GetLongNullable(DataRow row, string columnName, long? defaultValue)
        {
            // Same DBNull rule as GetIntNullable: a DBNull cell returns null whatever defaultValue
            // is.
            long? val = defaultValue;

            RowHelper.GetValue(row, columnName, ref val);
            return val;
        }

        public bool GetValue(string columnName, ref uint val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref uint val)
        {
            if (!row.Table.Columns.Contains(columnName))
            {
                return false;
            }

            if (row[columnName] == DBNull.Value)
            {
                return false;
            }

            try
            {
                // Convert.ToUInt32 rejects negatives and values above 4294967295 with
                // OverflowException, so a cell holding -5 is logged and the caller's default is
                // kept.
                val = Convert.ToUInt32(row[columnName]);
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} to UInt32", columnName);
                return false;
            }
            return true;
        }

        public uint GetUint(string columnName)
        {
            return GetUint(columnName, 0);
        }

        public uint GetUint(string columnName, uint defaultValue)
        {
            return GetUint(Row, columnName, defaultValue);
        }

        public static uint GetUint(DataRow row, string columnName, uint defaultValue)
        {
            var temp = defaultValue;
            GetValue(row, columnName, ref temp);
            return temp;
        }

        public bool GetValue(string columnName, ref double val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref double val)
        {
            if (row.Table.Columns.Contains(columnName) == false || row[columnName] == DBNull.Value)
            {
                return false;
            }

            try
            {
                // A string cell is parsed with the thread's current culture, so its decimal
                // separator must match the culture LanguageHelper.SetCurrentLanguage applied to
                // that thread.
                val = Convert.ToDouble(row[columnName]);
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} to double", columnName);
                return false;
            }
            return true;
        }

        public double GetDouble(string columnName)
        {
            return GetDouble(columnName, 0);
        }

        public double GetDouble(string columnName, double defaultValue)
        {
            return GetDouble(Row, columnName, defaultValue);
        }

        public static double GetDouble(DataRow row, string columnName, double defaultValue)
        {
            var temp = defaultValue;
            // Seeded with defaultValue (0 from the overload that takes only a column name), which
            // is returned unchanged on any failure.
            GetValue(row, columnName, ref temp);
            return temp;
        }

        public bool GetValue(string columnName, ref DateTime val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref DateTime val)
        {
            if (row.Table.Columns.Contains(columnName) == false || row[columnName] == DBNull.Value)
            {
                return false;
            }

            try
            {
                // A string cell is parsed with the thread's current culture, as for doubles.
                val = Convert.ToDateTime(row[columnName]);
                // A value whose Kind is Unspecified is labelled Local without shifting its clock
                // time; Utc and Local values keep their Kind.
                if (val.Kind == DateTimeKind.Unspecified)
                {
                    val = DateTime.SpecifyKind(val, DateTimeKind.Local);
                }
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} to DateTime", columnName);
                return false;
            }
            return true;
        }

        public DateTime GetDateTime(string columnName)
        {
            return GetDateTime(columnName, DateTime.MinValue);
        }

        public DateTime GetDateTime(string columnName, DateTime defaultValue)
        {
            return GetDateTime(Row, columnName, defaultValue);
        }

        public static DateTime GetDateTime(DataRow row, string columnName, DateTime dateTime)
        {
            // temp keeps the caller's default when the column is missing, DBNull or unparsable.
            var temp = dateTime;
            GetValue(row, columnName, ref temp);
            return temp;
        }

        public bool GetValue(string columnName, ref DateTime? val)
        {
            return GetValue(Row, columnName, ref val);
        }

        public static bool GetValue(DataRow row, string columnName, ref DateTime? val)
        {
            if (row.Table.Columns.Contains(columnName) == false || row[columnName] == DBNull.Value)
            {
                // Unlike the int? and long? forms, DBNull is a failure here and leaves val
                // unchanged. GetDateTimeNullable therefore returns the caller's default for a null
                // cell, and null when no default was given.
                return false;
            }

            try
            {
                val = Convert.ToDateTime(row[columnName]);
                if (val.Value.Kind == DateTimeKind.Unspecified)
                {
                    val = DateTime.SpecifyKind(val.Value, DateTimeKind.Local);
                }
            }
            catch
            {
                ldms.Diagnostics.RollingLog.Log("Failed to convert row column {0} to DateTime?", columnName);
                return false;
            }
            return true;
        }

        public DateTime? GetDateTimeNullable(string columnName)
        {
            return GetDateTimeNullable(columnName, null);
        }

        public DateTime? GetDateTimeNullable(string columnName, DateTime? defaultValue)
        {
            return GetDateTimeNullable(Row, columnName, defaultValue);
        }

        public static DateTime? GetDateTimeNullable(DataRow row, string columnName, DateTime? dateTime)
        {
            DateTime? temp = dateTime;
            GetValue(row, columnName, ref temp);
            return temp;
        }
    }
}
