/*
 * Holds one file-transfer event from an agent's shadow copy report and moves it between agent data
 * and the ShadowCopyAction table. One constructor copies an agent Action and splits its
 * pipe-delimited status into cache file, size, file time, device and volume details. The other
 * constructor loads a DataRow through Fill. Save inserts every field and keeps the generated id,
 * and GetActions reads rows joined with the computer table, with optional scope filtering. The
 * Purge methods delete rows by computer, by cut-off day or all at once.
 */
using System;
using System.Data;
using System.Collections;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Database;
using Action = CyviVia.ManagementSuite.PatchBiz.XML.Action;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class ShadowCopyAction
    {
        /// <summary>
        /// Quoted path identifiers under Computer, Security, File Transfers, one per stored field.
        /// </summary>
        public static readonly String FileNameBnf = @"""Computer"".""Security"".""File Transfers"".""File Name""";
        public static readonly String ActionTypeCodeBnf = @"""Computer"".""Security"".""File Transfers"".""Action Type Code""";
        public static readonly String ActionCodeBnf = @"""Computer"".""Security"".""File Transfers"".""Action Code""";
		public static readonly String ActionDateBnf = @"""Computer"".""Security"".""File Transfers"".""Action Date""";
        public static readonly String FileSizeBnf = @"""Computer"".""Security"".""File Transfers"".""File Size""";
        public static readonly String FileDateBnf = @"""Computer"".""Security"".""File Transfers"".""File Date""";
        public static readonly String CachedFilenameBnf = @"""Computer"".""Security"".""File Transfers"".""Cached Filename""";
        public static readonly String DeviceDescriptionBnf = @"""Computer"".""Security"".""File Transfers"".""Device""";
        public static readonly String DeviceLabelBnf = @"""Computer"".""Security"".""File Transfers"".""Device Label""";
        public static readonly String VolumeSerialBnf = @"""Computer"".""Security"".""File Transfers"".""Volume Serial""";
        public static readonly String UserNameBnf = @"""Computer"".""Security"".""File Transfers"".""User name""";
        public static readonly String ConfigGUIDBnf = @"""Computer"".""Security"".""File Transfers"".""Configuration GUID""";
        public static readonly String LocationIdBnf = @"""Computer"".""Security"".""File Transfers"".""Location ID""";
		public static readonly String InstancePathBnf = @"""Computer"".""Security"".""File Transfers"".""Instance Path""";

        public int Computer_Idn;
        /// <summary>
        /// Set only by Fill, from a DisplayName column.
        /// </summary>
        public string ComputerName;
        public String FileName;
        public String CachedFileName;
        public Int64 FileSize;
        public DateTime FileDate;
        public String DeviceDescription;
        public String DeviceLabel;
        public String VolumeSerial;
        public SecurityActionCode ActionCode;
		public DateTime ActionDate;
        public SecurityActionType ActionType;
        public String UserName;
        public String ConfigGUID;
        public String LocationID;
		public string InstancePath;

		#region Constructors ...

		/// <summary>
		/// Stays -1 until Save stores the inserted id or Fill reads a ShadowCopyAction_Idn column.
		/// </summary>
		public int ID = -1;
        public int ShadowCopyAction_Idn
        {
            get 
            {
                return ID;
            }
            set 
            {
                ID = value;
            }

        }

        /// <summary>
        /// Identity fields are copied before the try, so they survive any later parse failure;
        /// everything inside the try is best effort and its exceptions are swallowed.
        /// </summary>
        public ShadowCopyAction(int computer_idn, Action action)
        {
            // this needs to be failsafe. No exceptions are handled upstream.
            this.Computer_Idn = computer_idn;
            this.FileName = action.name;
            this.ActionCode = (SecurityActionCode)action.code;
            this.ActionType = (SecurityActionType)action.type;
            this.UserName = action.user;
            this.ConfigGUID = action.configguid;
            this.LocationID = action.location;
            try
            {
                CyviViaDatabase database = DBCache.db;

				// action.date is converted with TimeTToDateTime; zero or negative falls back to
				// database.GetDate().
				if (action.date > 0)
				{
					// ActionDate
					this.ActionDate = Database.Database.TimeTToDateTime(action.date);
				}
				else
				{
					this.ActionDate = database.GetDate();
				}

				// pipe delimited status such as "CachedFileName|FileSize|FileTimeUtc". It is all strings, because some of the file info is not avilable in .Net middleware.
				String[] statusParts = action.status.Split('|');

                // Parts are read by position, so a status with fewer than six parts throws at the
                // first missing index; fields assigned before that keep their values and the rest
                // stay at defaults. For example "cache.bin|2048|0|Disk|LBL|ABCD" gives FileSize
                // 2048 and a file time of 0, which is earlier than 1970, so Save writes FileDate
                // as null.
                this.CachedFileName = statusParts[0];
                this.FileSize = Convert.ToInt64(statusParts[1]);
                this.FileDate = DateTime.FromFileTimeUtc(Convert.ToInt64(statusParts[2])); // this is why we used a 64-bit utc time of type = DateTime
                this.DeviceDescription = statusParts[3];
                this.DeviceLabel = statusParts[4];
                this.VolumeSerial = statusParts[5];
				// The seventh part is optional; six-part statuses leave InstancePath null.
				if (statusParts.Length > 6)
				{
					this.InstancePath = statusParts[6];
				}

            }
            catch
            {
                // don't log - these might be legitimate given what happened in shadow/file sense
            }
        }

        /// <summary>
        /// Fill returns false instead of throwing, so this turns a failed load into an exception;
        /// GetActions catches it and skips that row.
        /// </summary>
        public ShadowCopyAction(DataRow row)
        {
            if (!Fill(row))
            {
                throw new Exception("ShadowCopyAction constructor for DataRow cannot fill record for " + row);
            }
        }

        #endregion

        #region Table Operations...

        /// <summary>
        /// Each column is read only if present, so a partial result set fills only the matching
        /// fields. Any conversion error is logged and returns false, leaving the fields already set
        /// in place.
        /// </summary>
        public virtual bool Fill(DataRow row)
        {
            // rule #1: do no harm!
            try
            {
                if (row == null)
                {
                    return false;
                }
                if (row.Table.Columns.Contains("ShadowCopyAction_Idn"))
                {
                    this.ShadowCopyAction_Idn = Convert.ToInt32(row["ShadowCopyAction_Idn"]);
                }
                if (row.Table.Columns.Contains("Computer_Idn"))
                {
                    this.Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
                }
                if (row.Table.Columns.Contains("FileName"))
                {
                    this.FileName = GlobalBiz.GetOptionalRowStringValue(row,"FileName");
                }
                if (row.Table.Columns.Contains("CachedFileName"))
                {
					this.CachedFileName = GlobalBiz.GetOptionalRowStringValue(row, "CachedFileName");
                }
                // FileSize alone is guarded against DBNull, since Convert.ToInt64 throws on
                // DBNull.
                if (row.Table.Columns.Contains("FileSize") && row["FileSize"] != DBNull.Value)
                {
                    this.FileSize = Convert.ToInt64(row["FileSize"]);
                }
                if (row.Table.Columns.Contains("FileDate"))
                {
					this.FileDate = Convert.ToDateTime(GlobalBiz.GetOptionalRowStringValue(row, "FileDate"));
                }
                if (row.Table.Columns.Contains("DeviceDescription"))
                {
					this.DeviceDescription = GlobalBiz.GetOptionalRowStringValue(row, "DeviceDescription");
                }
                if (row.Table.Columns.Contains("DeviceLabel"))
                {
					this.DeviceLabel = GlobalBiz.GetOptionalRowStringValue(row, "DeviceLabel");
                }
                if (row.Table.Columns.Contains("VolumeSerial"))
                {
					this.VolumeSerial = GlobalBiz.GetOptionalRowStringValue(row, "VolumeSerial");
                }
                if (row.Table.Columns.Contains("ActionCode"))
                {
                    this.ActionCode = (SecurityActionCode)Convert.ToInt32(row["ActionCode"]);
                }
				if (row.Table.Columns.Contains("ActionDate"))
				{
					this.ActionDate = Convert.ToDateTime(GlobalBiz.GetOptionalRowStringValue(row, "ActionDate"));
				}
                if (row.Table.Columns.Contains("ActionType"))
                {
                    this.ActionType = (SecurityActionType)GlobalBiz.GetOptionalRowIntValue(row, "ActionType");
                }
                if (row.Table.Columns.Contains("UserName"))
                {
					this.UserName = GlobalBiz.GetOptionalRowStringValue(row, "UserName");
                }
                if (row.Table.Columns.Contains("ConfigGUID"))
                {
					this.ConfigGUID = GlobalBiz.GetOptionalRowStringValue(row, "ConfigGUID");
                }
                if (row.Table.Columns.Contains("LocationID"))
                {
					this.LocationID = GlobalBiz.GetOptionalRowStringValue(row, "LocationID");
                }
                // DisplayName comes from the computer table joined in GetActions.
                if (row.Table.Columns.Contains("DisplayName"))
                {
					this.ComputerName = GlobalBiz.GetOptionalRowStringValue(row, "DisplayName");
                }
				if (row.Table.Columns.Contains("InstancePath"))
				{
					this.InstancePath = GlobalBiz.GetOptionalRowStringValue(row, "InstancePath");
				}

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("ShadowCopyAction.Fill Exception: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uses the cached database from DBCache and adds a second catch around the overload's own
        /// handling.
        /// </summary>
        public bool Save()
        {
            try
            {
               CyviViaDatabase database = DBCache.db;
               return Save(database);
            }
            catch (Exception e)
            {
                RollingLog.Log("ShadowCopyAction.Save: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Column names and values are positional pairs, so both arrays must change together and in
        /// the same order. The insert's return value becomes ShadowCopyAction_Idn. A FileDate not
        /// after the start of 1970, including the default left by a failed parse, is written as
        /// null. Failures are logged and return false.
        /// </summary>
        public bool Save(CyviViaDatabase database)
        {
            try
            {
                ShadowCopyAction_Idn = database.ExecuteInsertP("ShadowCopyAction", new string[]
                {
                        "Computer_Idn",
                        "FileName",
                        "CachedFileName",
                        "FileSize",
                        "FileDate",
                        "DeviceDescription",
                        "DeviceLabel",
                        "VolumeSerial",
                        "ActionCode",
                        "ActionDate",
                        "ActionType",
                        "UserName",
                        "ConfigGUID",
                        "LocationID",
						"InstancePath"
                }, new object[]
                {
                        Computer_Idn,
                        FileName,
                        CachedFileName,
                        FileSize,
                        (FileDate > new DateTime(1970, 1, 1) ? (object)FileDate : null),
                        DeviceDescription,
                        DeviceLabel,
                        VolumeSerial,
                        (int)ActionCode,
                        ActionDate,
                        (int)ActionType,
                        UserName,
                        ConfigGUID,
                        LocationID,
						InstancePath
                } );

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("ShadowCopyAction.Save: " + e.ToString());
                return false;
            }
        }


		/// <summary>
		/// Aliases sca and c must match the FROM clause in GetActions. ConfigGUID and LocationID
		/// are not selected, so actions read back through GetActions leave those fields null.
		/// </summary>
		public static string Columns
		{
			get
			{
				String columns = "sca.ShadowCopyAction_Idn, sca.Computer_Idn, sca.FileName, sca.CachedFileName, sca.FileSize, sca.FileDate, "
					+ "sca.DeviceDescription, sca.DeviceLabel, sca.VolumeSerial, sca.InstancePath, sca.ActionCode, sca.ActionDate, sca.ActionType, sca.UserName, "
					+ "c.DisplayName";

				return columns;
			}
		}

		/// <summary>
		/// Scope filtering applies only when both scopeFilter and scopeList are non-empty after
		/// trimming; scopeFilter's text itself never enters the query. filter must be non-null, and
		/// an empty string means no extra condition. When parameters is given, its values are
		/// passed for the placeholders in filter.
		/// </summary>
		public static ArrayList GetActions( string scopeFilter, string scopeList, string filter, object[] parameters )
		{
			// trim the filters
			if( !String.IsNullOrEmpty( scopeFilter ) )
			{
				scopeFilter = scopeFilter.Trim();
			}
			if( !String.IsNullOrEmpty( scopeList ) )
			{
				scopeList = scopeList.Trim();
			}

			// Based on scope use or not use the filter
			CyviViaDatabase database = DBCache.db;

			bool filterScope = !String.IsNullOrEmpty( scopeFilter ) && !String.IsNullOrEmpty( scopeList );
			// For example, scopeFilter "x" and scopeList "3, 5" add the ScopeComputer join and
			// "and sc.Scope_Idn in (3, 5)". DISTINCT keeps a computer in several scopes from
			// repeating rows, and results come newest first.
			string query = string.Format(
				"SELECT DISTINCT " + Columns+ " FROM ShadowCopyAction sca, computer c {0}" +
				"WHERE sca.computer_idn = c.computer_idn {1} {2} {3} " +
				"ORDER BY sca.ActionDate desc",
				( filterScope ? ", ScopeComputer sc " : "" ),
				( filterScope ? "and c.Computer_Idn = sc.Computer_Idn " : "" ),
				( filterScope ? String.Format( "and sc.Scope_Idn in ({0})", scopeList ) : "" ),
				( filter.Length == 0 ? "" : " AND " + filter ) );

			DataTable dt;
			if (parameters != null)
			{
				dt =database.ExecuteDataTableP(query, parameters);
			}
			else
			{
				dt = database.ExecuteDataTable(query);
			}

			// Rows that fail to load are logged and left out, so the list can be shorter than the
			// row count.
			ArrayList aa = new ArrayList();
			foreach( DataRow dr in dt.Rows )
			{
				try
				{
					ShadowCopyAction result = new ShadowCopyAction( dr );
					aa.Add( result );
				}
				catch ( Exception e )
				{
					RollingLog.Log( e.ToString() );
				}
			}
			return aa;
		}



		/// <summary>
		/// Same query with no extra filter and no parameters.
		/// </summary>
		public static ArrayList GetActions(string scopeFilter, string scopeList)
        {
			return GetActions(scopeFilter, scopeList, "", null);
        }  


        /// <summary>
        /// Called by SecurityActivity.RecordActions for shadow-copy codes; this catch covers
        /// failures outside Save, which handles its own.
        /// </summary>
        public static void RecordAction( CyviViaDatabase database, int computer_idn, Action action)
		{
			try 
			{
				ShadowCopyAction ahip = new ShadowCopyAction(computer_idn, action);
				ahip.Save(database);
			}
			catch ( Exception e ) 
			{
				RollingLog.Log("AddShadowCopyAction failed: " + e.Message);
			}
		}


		/// <summary>
		/// Removes every row for one computer, with the id formatted directly into the SQL text.
		/// </summary>
		public static void Purge(int computer_idn)
		{
			try 
			{
				CyviViaDatabase database = null;
				database = DBCache.db;

				RollingLog.Log( "Deleting all Shadow Copy activity for computer idn: {0}", computer_idn );

				database.ExecuteNonQuery(String.Format("DELETE from ShadowCopyAction where Computer_Idn = {0}",computer_idn));
			}
			catch (Exception e)
			{
				RollingLog.Log("Purge failed: " + e.ToString());	
			}
		}

		/// <summary>
		/// The cut-off is truncated to midnight, so with a cut-off at 15:30, rows from earlier that
		/// same day are kept and only earlier days are removed. The date is inlined through
		/// PrepToString, while the computer id goes in as a parameter.
		/// </summary>
		public static void Purge(int computer_idn, DateTime cutOffDate)
		{
			try 
			{
				CyviViaDatabase database = null;
				database = DBCache.db;

				DateTime cutOff = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
				database.ExecuteNonQueryP(String.Format("DELETE from ShadowCopyAction WHERE Computer_Idn = ? AND ActionDate < {0}", database.PrepToString(cutOff)), -1, new object[] { computer_idn });
			}
			catch ( Exception e ) 
			{
				RollingLog.Log("Purge failed: " + e.ToString());	
			}
		}

		/// <summary>
		/// Deletes the rows of all computers; errors are only logged.
		/// </summary>
		public static void PurgeAll()
		{
			try 
			{
				CyviViaDatabase database = null;
				database = DBCache.db;

				database.ExecuteNonQuery("DELETE from ShadowCopyAction");
			}
			catch (Exception e)
			{
				RollingLog.Log("PurgeAll failed: " + e.ToString());	
			}
		}

		/// <summary>
		/// Applies the same midnight truncation as the per-computer overload to all computers,
		/// passing the date as a parameter.
		/// </summary>
		public static void Purge(DateTime cutOffDate)
		{
			try 
			{
				CyviViaDatabase database = null;
				database = DBCache.db;

				DateTime cutOff = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
				RollingLog.Log( "Purging all Shadow copy activity before: {0}", cutOff );
				database.ExecuteNonQueryP( "DELETE from ShadowCopyAction WHERE ActionDate < ?", cutOff );
			}
			catch (Exception e)
			{
				RollingLog.Log("Purge failed: " + e.ToString());	
			}
		}

        #endregion

    }
}
