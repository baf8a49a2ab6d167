/*
 * Reads one column of a DataRow as a typed value and falls back to a caller-supplied default.
 * Every typed getter first calls ContainsColumn, so a null row, an absent column or a DBNull cell
 * returns the default without reaching RowHelper. Only a present, non-null cell goes on to the
 * matching RowHelper static method, or, for the enum and 16/32-bit variants, is parsed from its
 * string form with Convert. Each overload without a default forwards to the one that takes it,
 * with a fixed default.
 */
using System;
using System.Data;


namespace CyviVia.ManagementSuite.Data
{
    public static class DataRowExtension
    {
        /// <summary>
        /// This is the gate for every getter here. It is true only when the row is non-null, its
        /// table defines the column and the cell is not DBNull, so a defined column holding null
        /// counts as absent.
        /// </summary>
        public static bool ContainsColumn(this DataRow row, string columnName)
        {
            if (row == null)
            {
                return false;
            }
            // The && short-circuit matters: IsNull throws ArgumentException for a column the table
            // lacks, so the Contains test must run first.
            return row.Table.Columns.Contains(columnName) && !row.IsNull(columnName);
        }

        public static byte[] GetByteArray(this DataRow row, string columnName)
        {
            // Defaults to null. RowHelper reads the cell with an as cast, so a cell holding
            // anything other than a byte array also comes back null.
            return GetByteArray(row, columnName, null);
        }

        public static byte[] GetByteArray(this DataRow row, string columnName, byte[] defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetByteArray(row, columnName);
            }
            return defaultValue;
        }

        public static string GetString(this DataRow row, string columnName)
        {
            // Defaults to an empty string, while RowHelper.GetString yields null for a missing
            // column; a present value comes back trimmed by RowHelper.
            return GetString(row, columnName, "");
        }

        public static string GetString(this DataRow row, string columnName, string defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetString(row, columnName);
            }
            return defaultValue;
        }

        public static int GetInt(this DataRow row, string columnName)
        {
            // -1 is returned for a missing or null column and, through RowHelper, for a cell that
            // fails Int32 conversion.
            return DataRowExtension.GetInt(row, columnName, -1);
        }

        public static int GetInt(this DataRow row, string columnName, int defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                // Passing defaultValue on lets RowHelper return it when Convert.ToInt32 fails. For
                // example, a cell holding "abc" with default 7 gives 7.
                return RowHelper.GetInt(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static long GetLong(this DataRow row, string columnName)
        {
            return row.GetLong(columnName, -1L);
        }

        public static long GetLong(this DataRow row, string columnName, long defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetLong(row, columnName, defaultValue);
            }
            return defaultValue;
        }
        public static long? GetLongNullable(this DataRow row, string columnName)
        {
            return GetLongNullable(row, columnName, null); 
        }

        public static long? GetLongNullable(this DataRow row, string columnName, long? defaultValue)
        {
            // ContainsColumn filters out DBNull first, so a null cell yields defaultValue rather
            // than null. For example, GetLongNullable(row, "c", 5) on a DBNull cell returns 5,
            // while RowHelper.GetLongNullable would return null.
            if (row.ContainsColumn(columnName)) 
            {
                return RowHelper.GetLongNullable(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static uint GetUint(this DataRow row, string columnName)
        {
            // Uses 0 as the default because -1 is not representable in uint.
            return row.GetUint(columnName, 0);
        }

        public static uint GetUint(this DataRow row, string columnName, uint defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetUint(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static int? GetIntNullable(this DataRow row, string columnName)
        {
            return GetIntNullable(row, columnName, null); 
        }

        public static int? GetIntNullable(this DataRow row, string columnName, int? defaultValue)
        {
            // Same DBNull filtering as the long? form: a null cell gives defaultValue, and
            // RowHelper only sees non-null cells.
            if (row.ContainsColumn(columnName)) 
            {
                return RowHelper.GetIntNullable(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static bool GetBool(this DataRow row, string columnName)
        {
            return GetBool(row, columnName, false); 
        }

        public static bool GetBool(this DataRow row, string columnName, bool defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                // defaultValue is not passed on. A present cell that cannot be read as a number
                // yields false from RowHelper.GetBool; a cell holding 0 gives false and any other
                // integer gives true.
                return RowHelper.GetBool(row, columnName);
            }
            return defaultValue;
        }

        public static int GetEnum(this DataRow row, string columnName)
        {
            return row.GetEnum(columnName, 0); 
        }

        public static int GetEnum(this DataRow row, string columnName, int defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                // Parses the cell's string form, so an integer cell or a numeric string such as
                // "3" gives 3. A non-numeric string, an enum name or a fractional value such as
                // 3.5 throws FormatException, and values outside Int32 throw OverflowException;
                // neither is caught here.
                return Convert.ToInt32(row[columnName].ToString());
            }
            return defaultValue;
        }

        public static double GetDouble(this DataRow row, string columnName)
        {
            return DataRowExtension.GetDouble(row, columnName, 0);
        }

        public static double GetDouble(this DataRow row, string columnName, double defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetDouble(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static DateTime GetDateTime(this DataRow row, string columnName)
        {
            // new DateTime() equals DateTime.MinValue, the value
            // LanguageHelper.GetLocalizedDateString turns into an empty string.
            return GetDateTime(row, columnName, new DateTime());
        }

        public static DateTime GetDateTime(this DataRow row, string columnName, DateTime defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetDateTime(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static DateTime? GetDateTimeNullable(this DataRow row, string columnName)
        {
            return GetDateTimeNullable(row, columnName, new DateTime?());
        }

        public static DateTime? GetDateTimeNullable(this DataRow row, string columnName, DateTime? defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                return RowHelper.GetDateTimeNullable(row, columnName, defaultValue);
            }
            return defaultValue;
        }

        public static Int16 GetInt16(this DataRow row, string columnName)
        {
            return row.GetInt16(columnName, (Int16)0); 
        }

        public static Int16 GetInt16(this DataRow row, string columnName, Int16 defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                // Same string-parse path as GetEnum, narrowed to Int16: values outside
                // -32768..32767 throw OverflowException.
                return Convert.ToInt16(row[columnName].ToString());
            }
            return defaultValue;
        }

        public static UInt16 GetUInt16(this DataRow row, string columnName)
        {
            return row.GetUInt16(columnName, (UInt16)0); 
        }

        public static UInt16 GetUInt16(this DataRow row, string columnName, UInt16 defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                // UInt16 covers 0..65535, so a negative cell such as "-1" throws
                // OverflowException.
                return Convert.ToUInt16(row[columnName].ToString());
            }
            return defaultValue;
        }

        public static UInt32 GetUInt32(this DataRow row, string columnName)
        {
            return row.GetUInt32(columnName, (UInt32)0); 
        }

        public static UInt32 GetUInt32(this DataRow row, string columnName, UInt32 defaultValue)
        {
            if (row.ContainsColumn(columnName)) 
            { 
                // Parsed here with Convert rather than through RowHelper.GetUint, so a conversion
                // failure throws instead of producing defaultValue.
                return Convert.ToUInt32(row[columnName].ToString());
            }
            return defaultValue;
        }
    }
}
