/*
 * Represents one row of the ReturnCodeMapping table: a return code string inside a template, the
 * status code it maps to (MapToCode), and one description column per language. The save framework
 * uses the EColumn-marked fields, ID/IDColumnName and Save. CompareTo lets EReturnCodeTemplate
 * tell whether a mapping from an imported file differs from the stored one. The static helpers run
 * parameterized SQL through DBCache.db to list return codes that map to a given status, to keep
 * the single "Default" row of a template that holds its fallback status, and to delete all rows of
 * a template.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
	public class DBReturnCodeMapping : DBSaveable, IComparable
	{
        /// <summary>
        /// Column names that SetDefaultActionByTemplateId accepts before it splices a name into SQL
        /// text; they must match the description fields below.
        /// </summary>
        private static readonly string[] DescriptionColumns = new string[]
        {
            "EnuDescription", "DeuDescription", "FraDescription", "JpnDescription", "ChsDescription",
            "ChtDescription", "PtbDescription", "EspDescription", "RusDescription", "KorDescription"
        };

        /// <summary>
        /// Wraps ReturnCodeMapping_Idn so the save framework and EReturnCodeTemplate.OnSaveToDB,
        /// which sets -1 for new rows, work on the same value.
        /// </summary>
        public int ID
        {
            get { return ReturnCodeMapping_Idn; }
            set { ReturnCodeMapping_Idn = value; }
        }
		public string TableName { get { return "ReturnCodeMapping"; } }
		public string IDColumnName { get { return "ReturnCodeMapping_Idn"; } }

		/// <summary>
		/// Not marked EColumn: it is the identity column named by IDColumnName, not a data column.
		/// </summary>
		public int ReturnCodeMapping_Idn;

		[EColumn] public int ReturnCodeTemplate_Idn;
		[EColumn] public string ReturnCode;
		[EColumn] public int MapToCode;
		[EColumn] public string EnuDescription;
		[EColumn] public string DeuDescription;
		[EColumn] public string FraDescription;
		[EColumn] public string JpnDescription;
		[EColumn] public string ChsDescription;
		[EColumn] public string ChtDescription;
		[EColumn] public string PtbDescription;
		[EColumn] public string EspDescription;
		[EColumn] public string RusDescription;
		[EColumn] public string KorDescription;

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
		}

        public int Save()
        {
            return DB.Save(this);
        }

        /// <summary>
        /// Return codes are ordered first, ignoring case. When they are equal, any difference in a
        /// description or in MapToCode gives -1, and 0 comes only when every field matches.
        /// Descriptions are compared with ordinal string equality. So "ERR" against "err" with
        /// identical fields returns 0. EReturnCodeTemplate only checks whether the result is zero.
        /// </summary>
        public int CompareTo(object obj)
        {
            DBReturnCodeMapping other = obj as DBReturnCodeMapping;
            int retVal = String.Compare(this.ReturnCode, other.ReturnCode, true);
            if ( retVal != 0 )
                return retVal;

            if (this.ChsDescription != other.ChsDescription) return -1;
            if (this.EnuDescription != other.EnuDescription) return -1;
            if (this.DeuDescription != other.DeuDescription) return -1;
            if (this.FraDescription != other.FraDescription) return -1;
            if (this.JpnDescription != other.JpnDescription) return -1;
            if (this.ChtDescription != other.ChtDescription) return -1;
            if (this.PtbDescription != other.PtbDescription) return -1;
            if (this.EspDescription != other.EspDescription) return -1;
            if (this.RusDescription != other.RusDescription) return -1;
            if (this.KorDescription != other.KorDescription) return -1;

            if (this.MapToCode != other.MapToCode) return -1;
            return 0;
        }

        private static string[] LoadMappingsByTemplateId(int templateId, MACSTATUS status)
        {
            System.Collections.Generic.List<string> returnCodes = new System.Collections.Generic.List<string>();
            // string.Format with no arguments leaves the text unchanged; the two ? parameters bind
            // in order to templateId and then the status as an int.
            string sql = string.Format("select ReturnCode from ReturnCodeMapping where ReturnCodeTemplate_Idn = ? and MapToCode = ?");
            DataTable dt = DBCache.db.ExecuteDataTableP(sql, new object[] { templateId, (int)status });

            // The first column of each row is converted to a string; when no rows match, an empty
            // array is returned.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                returnCodes.Add(Convert.ToString(dt.Rows[i][0]));
            }
            return returnCodes.ToArray();
        }
        public static string[] LoadSuccessMappingsByTemplateId(int templateId)
        {
            return LoadMappingsByTemplateId(templateId, MACSTATUS.DONE);
        }
        public static string[] LoadFailedMappingsByTemplateId(int templateId)
        {
            return LoadMappingsByTemplateId(templateId, MACSTATUS.FAILED);
        }
        public static void SetDefaultActionByTemplateId(int templateId, MACSTATUS status, string description, string descColName)
        {
            // The check ignores case, and an unknown name throws before any database access.
            if (Array.FindIndex(DescriptionColumns, c => string.Equals(c, descColName, StringComparison.OrdinalIgnoreCase)) < 0)
                throw new ArgumentException("Invalid description column name.", "descColName");

            string sql = "select count(*) from ReturnCodeMapping where ReturnCodeTemplate_Idn = ? and ReturnCode = ?";
            // Any status other than DONE is stored as FAILED.
            int mapToStatus = (status == MACSTATUS.DONE) ? (int)MACSTATUS.DONE : (int)MACSTATUS.FAILED;

            // When no "Default" row exists for the template, one is inserted; otherwise every
            // matching row is updated.
            if (DBCache.db.ExecuteScalarP(sql, new object[] { templateId, "Default" }) == 0)
            {
                //当前 Default 返回码的配置数据不存在，使用 insert into
                sql = string.Format("insert into ReturnCodeMapping (ReturnCodeTemplate_Idn, ReturnCode, MapToCode, {0}) values (?, ?, ?, ?)", descColName);
                // The insert sets only the chosen description column; the other description
                // columns get no value from this statement.
                DBCache.db.ExecuteNonQueryP(sql, new object[] { templateId, "Default", mapToStatus, description });
            }
            else
            {
                //当前 Default 返回码的配置数据已经存在，使用 update
                sql = string.Format("update ReturnCodeMapping set MapToCode=?, {0}=? where ReturnCodeTemplate_Idn=? and ReturnCode=?", descColName);
                DBCache.db.ExecuteNonQueryP(sql, new object[] { mapToStatus, description, templateId, "Default" });
            }
        }
        /// <summary>
        /// Reads MapToCode of the template's "Default" row and returns true only when it equals
        /// DONE; any other stored value gives false.
        /// </summary>
        public static bool GetDefaultActionByTemplateId(int templateId)
        {
            MACSTATUS status = (MACSTATUS)DBCache.db.ExecuteScalarP(
                "select MapToCode from ReturnCodeMapping where ReturnCodeTemplate_Idn=? and ReturnCode=?",
                new object[] { templateId, "Default" }
                );
            return status == MACSTATUS.DONE;
        }
        public static void DeleteByTemplateId(int templateId)
        {
            // Removes every mapping of the template, the "Default" row included.
            string sql = "delete ReturnCodeMapping where ReturnCodeTemplate_Idn = ?";
            DBCache.db.ExecuteNonQueryP(sql, new object[] { templateId });
        }

	}
}
