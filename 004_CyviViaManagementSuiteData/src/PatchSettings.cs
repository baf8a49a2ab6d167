/*
 * Stores named settings as text in the PatchSettings table and provides int and date views over
 * them. Reads go through GetStringValue, which looks a name up with a parameterized query, trims
 * the value and reports the row id. Writes go through SetStringValue, which uses that id to update
 * an existing row or else inserts a new one. Database errors are caught: reads fall back to null
 * or a default, and writes return false.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class PatchSettings
	{
		public PatchSettings()
		{
		}

        /// <summary>
        /// Missing, empty or non-numeric text yields defaultValue; e.g. a stored " 42" is trimmed
        /// and gives 42, while "4x" gives the default.
        /// </summary>
        public static int GetIntValue(string valueName, int defaultValue)
        {
            int val = defaultValue;
            string strVal = GetStringValue(valueName);
            try
            {
                if (!string.IsNullOrEmpty(strVal))
                {
                    val = Convert.ToInt32(strVal);
                }
            }
            catch (Exception) { }
            return val;
        }

        public static int GetIntValue(string valueName)
        {
            return GetIntValue(valueName, 0);
        }

        /// <summary>
        /// id stays -1 unless a row is found. A row whose Value is DBNull returns an empty string,
        /// not null, so SetStringValue updates that row instead of inserting a second one.
        /// </summary>
        public static string GetStringValue(string valueName, out int id)
        {
            id = -1;
            try
            {
                System.Data.DataRow row = DBCache.db.ExecuteRowP("SELECT PatchSettings_Idn, PatchSettings.Value FROM PatchSettings WHERE PatchSettings.Name = ?", new object[] { valueName });
                if (row == null)
                    return null;
                id = Convert.ToInt32(row["PatchSettings_Idn"]);
                return row["Value"].ToString().Trim();
            }
            catch
            {
                return null;
            }
        }

        public static string GetStringValue(string valueName)
        {
            int id;
            return GetStringValue(valueName, out id);
        }

        public static bool SetIntValue(string valueName, int val)
        {
            return SetStringValue(valueName, val.ToString());
        }

        public static bool SetStringValue(string valueName, string val, out int id)
        {
            try
            {
                // A null result, meaning no row or a failed read, leads to an insert; otherwise
                // the out id from the lookup is the row that gets updated.
                if( null == GetStringValue(valueName, out id) )
                {
                    id = DBCache.db.ExecuteInsertP("PatchSettings", new string[] {"Name", "Value"}, new object[]{valueName, val});
                    return ( 0 < id );
                }
                else
                {
                    DBCache.db.ExecuteUpdateP("PatchSettings", new string[] {"Value"}, new object[] {val}, id );
                    return true;
                }
            }
            catch
            {
                id = -1;
                return false;
            }
        }
        /// <summary>
        /// Stored as a Windows file time, the count of 100-nanosecond intervals since 1601 UTC,
        /// written as a decimal string.
        /// </summary>
        public static bool SetDateValue(string valueName, DateTime val)
        {
	        // Windows file times are in UTC, so we explicitly convert the date value 
	        // "val" to UTC before storing it
	        return SetStringValue(valueName, val.ToFileTimeUtc().ToString());
        }

        public static bool SetStringValue(string valueName, string val)
        {
            int id = -1;
            return SetStringValue(valueName, val, out id);
        }

        /// <summary>
        /// Reports success whenever the delete does not throw, including when no row had that name.
        /// </summary>
        public static bool DeleteValue(string valueName)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                db.ExecuteNonQueryP("DELETE from PatchSettings Where PatchSettings.Name = ?", -1, new object[] { valueName } );
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool DeleteValue(int id)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                db.ExecuteNonQueryP("DELETE from PatchSettings Where PatchSettings_Idn = ?", -1, new object[] { id });
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static DateTime GetDateValue(string name)
        {
	        // Windows file times are stored in UTC; the value is returned as a UTC time.
	        DateTime returnval = DateTime.MinValue;
	        string datestr = GetStringValue(name);
            if( string.IsNullOrEmpty(datestr))
		        return returnval;

	        try 
	        {
		        long FileTime;
		        // Numeric text is read as a UTC file time, the form SetDateValue writes; other
		        // text goes to DateTime.Parse with the current culture, and anything unparsable
		        // yields DateTime.MinValue.
		        if (Int64.TryParse(datestr, out FileTime))
			        return DateTime.FromFileTimeUtc(FileTime);
		        else
			        return DateTime.Parse(datestr);
	        }
	        catch
	        {
		        return returnval;
	        }

        }

	}
}
