/*
 * Reads, writes and deletes rows of the PatchHistory table and wraps each row in a
 * PatchInstallRecord whose Text is a display string for its ActionCode. Instances come from a
 * DataRow through Fill, or from an id through FindRow and then Fill. Initialize always runs last,
 * so Text matches the loaded ActionCode. Static methods build SQL with positional "?" parameters,
 * run it through the shared DBCache.db connection, and adjust the text for Oracle by removing
 * "(nolock)" and "top 5000". The list builders turn the DataTables into records, and some of them
 * merge rows that share a PatchHistory_Idn into one record.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
	using System;
	using System.Data;
	using System.Collections;
    using CyviVia.ManagementSuite.Data;
    using CyviVia.ManagementSuite.Database;

	/// <summary>
	/// Presentation object for the PatchInstallRecord object.
	/// </summary>
	public class PatchInstallRecord
	{
        /// <summary>
        /// Display string for ActionCode. Initialize sets it only at construction, so changing
        /// ActionCode later leaves Text stale.
        /// </summary>
        public string Text;
        /// <summary>
        /// Another name for ID. Fill and Save both write the key through this property, so ID and
        /// PatchHistory_Idn always hold the same value.
        /// </summary>
        public int PatchHistory_Idn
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

        public int Computer_Idn;
        public string Patch;
        public int ActionCode;
        public DateTime ActionDate;
        public string Message;
        /// <summary>
        /// Stays -1 until Fill loads a row or Save stores the value returned by the insert.
        /// RemoveFromDB on an unsaved record therefore targets PatchHistory_Idn -1.
        /// </summary>
        public int ID = -1;
        public string Severity;
        public string Language;
        public string Vul_ID;
        public string CurrentUser;
        public string DeviceName;

        /// <summary>
        /// Written to the PatchHistory Type column by Save. The queries below treat Type 80 and
        /// Type 10 specially.
        /// </summary>
        public int Type = 0;

        /// <summary>
        /// ActionCode is 0 here, so Text becomes the display string for action code 0.
        /// </summary>
        public PatchInstallRecord()
        {
            Initialize();
        }

        /// <summary>
        /// Severity, Language, Vul_ID and DeviceName stay null, and ID stays -1 until Save inserts
        /// the row. Initialize runs after ActionCode is assigned so that Text reflects it.
        /// </summary>
        public PatchInstallRecord(int computer_idn, string patch, int actionCode, DateTime actionDate, string message, string currentUser, int type)
        {
            Computer_Idn = computer_idn;
            Patch = patch;
            ActionCode = actionCode;
            ActionDate = actionDate;
            Message = message;
            Type = type;
            CurrentUser = currentUser;
            Initialize();
        }

        /// <summary>
        /// Fill returns false for a null row or a failed conversion, and the constructor then
        /// throws. Building a list from many rows therefore stops at the first row that cannot be
        /// read.
        /// </summary>
        public PatchInstallRecord(DataRow row)
        {
            if (!Fill(row))
            {
                throw new Exception("PatchInstallRecord constructor for DataRow cannot fill record for " + row);
            }
            Initialize();
        }

        /// <summary>
        /// FindRow selects only ColumnsToGet, which has no Severity, Lang, Vul_ID or DeviceName, so
        /// those fields depend on how the row helpers in Fill deal with absent columns.
        /// </summary>
        public PatchInstallRecord(int id)
        {
            DataRow row = FindRow(id);
            if (!Fill(row))
            {
                throw new Exception("PatchInstallRecord constructor cannot fill record for id " + id);
            }
            Initialize();
        }

        protected void Initialize()
        {
            // Set the display text on initialization
            Text = Vulnerability.GetActionCodeAsString(ActionCode);
        }

        /// <summary>
        /// Returns false instead of throwing: a null row returns false directly, and any exception
        /// from a conversion or column lookup is logged and also gives false. Fields assigned
        /// before the failing column keep their new values.
        /// </summary>
        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (row == null) return false;

                // These three columns are read with Convert and no default, so a missing column or
                // a DBNull value throws and Fill fails.
                PatchHistory_Idn = Convert.ToInt32(row["PatchHistory_Idn"]);
                ActionCode = Convert.ToInt32(row["ActionCode"]);
                Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
                ActionDate = Convert.ToDateTime(GlobalBiz.GetOptionalRowStringValue(row, "ActionDate"));
                Patch = GlobalBiz.GetOptionalRowStringValue(row, "Patch");
                Type = GlobalBiz.GetOptionalRowIntValue(row, "Type", 0);
                // A missing Severity column is read as -1 before being turned into its string
                // form.
                Severity = Vulnerability.SeverityAsString(GlobalBiz.GetOptionalRowIntValue(row, "Severity", -1));
                Language = GlobalBiz.GetOptionalRowStringValue(row, "Lang");
                Message = GlobalBiz.GetOptionalRowStringValue(row, "Message");
                Vul_ID = GlobalBiz.GetOptionalRowStringValue(row, "Vul_ID");
                CurrentUser = GlobalBiz.GetOptionalRowStringValue(row, "CurrentUser");
                DeviceName = RowHelper.GetString(row, "DeviceName");

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchInstallRecord.Fill Exception: " + e);
            }

            return false;
        }

        /// <summary>
        /// Deletes by the current PatchHistory_Idn. It returns true whenever the statement runs
        /// without an exception, even if no row matched, and false on any exception, which is not
        /// logged.
        /// </summary>
        public bool RemoveFromDB()
        {
            try
            {
                CyviViaDatabase db = null;

                db = DBCache.db;
                db.ExecuteNonQuery(string.Format("DELETE from PatchHistory where PatchHistory_Idn = {0}", this.PatchHistory_Idn));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the shared connection. The overload logs and returns false on its own errors, so
        /// this outer catch only sees failures from getting DBCache.db.
        /// </summary>
        public bool Save()
        {
            try
            {
                CyviViaDatabase database = DBCache.db;
                return this.Save(database);
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchInstallRecord.Save: " + e);
            }

            return false;
        }

        public bool Save(CyviViaDatabase database)
        {
            try
            {
                // Each call inserts a new row, so calling Save twice stores two history entries.
                // Only these seven columns are written; Severity, Language, Vul_ID, DeviceName and
                // Text are never saved. The value returned by ExecuteInsertP becomes the record's
                // id.
                this.PatchHistory_Idn = database.ExecuteInsertP("PatchHistory", new string[] { "Computer_Idn", "Patch", "ActionCode", "ActionDate", "Message", "Type", "CurrentUser" }, new object[] { this.Computer_Idn, this.Patch, this.ActionCode, this.ActionDate, this.Message, this.Type, CurrentUser });


                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchInstallRecord.Save: " + e);
            }

            return false;
        }

        /// <summary>
        /// Delete a range of dates inclusive
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public static bool DeleteDateRange(DateTime startDate, DateTime endDate)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                // Both ends are inclusive through >= and <=, and the dates are passed as
                // parameters in the same order as the two placeholders.
                db.ExecuteNonQueryP("Delete from PatchHistory where ActionDate >= ? AND ActionDate <= ?", new object[] { startDate, endDate });
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchHistory.DeleteDateRange failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns whatever ExecuteRow gives for this id. A null result makes Fill return false, so
        /// the id constructor throws.
        /// </summary>
        private DataRow FindRow(int PatchHistory_Idn)
        {
            CyviViaDatabase db = DBCache.db;
            DataRow row = db.ExecuteRow(String.Format(@"SELECT " + ColumnsToGet + @" FROM PatchHistory ph
					WHERE ph.PatchHistory_Idn = {0}", PatchHistory_Idn));

            return row;
        }

        /// <summary>
        /// Column list that FindRow uses, with every column qualified by the ph alias of
        /// PatchHistory.
        /// </summary>
        public static string ColumnsToGet
        {
            get
            {
                return "ph.PatchHistory_Idn, ph.Computer_Idn, ph.Patch, ph.ActionCode, ph.ActionDate, ph.Message, ph.Type, ph.CurrentUser";
            }
        }

        /// <summary>
        /// Get a DataTable of PatchInstallRecords for all the vulerabilities in the custom group passed in and in the current scope
        /// </summary>
        /// <param name="groupIdn">The Custom group id from CustomGroup 3=dynamic 5=static</param>
        /// <param name="minDate">ActionDate minimum date.</param>
        /// <returns></returns>
        public static DataTable GetPatchInstallRecordsForGroupDataTable(int groupIdn, DateTime minDate)
        {
            CyviViaDatabase db = DBCache.db;

            // Just get the top 5000 records in descending order by patchHistory_Idn so we get the newest records.  Patch history can grow to be 350K records or more and
            // we don't want to run out of memory.
            //
            string sql = @"SELECT DISTINCT top 5000 ph.PatchHistory_Idn, ph.Computer_Idn, c.DeviceName, ph.Patch, ph.ActionCode, ph.ActionDate, ph.Message, ph.Type,
					ph.CurrentUser, v.Severity, v.Lang, v.Vul_ID FROM PatchHistory ph (nolock), Patch p (nolock), Vulnerability v (nolock), Computer c (nolock)
					WHERE v.Vulnerability_Idn in (Select Member_Idn from CustomGroupVuln where CustomGroup_Idn in (" + CustomVulnerabilityGroup.BuildGroupInClause(groupIdn) +
"))" + @"
AND ph.Patch <> '' AND ph.Patch = p.UniqueFilename AND p.vulnerability_Idn = v.vulnerability_Idn AND ph.Computer_Idn = c.Computer_Idn " + CyviVia.ManagementSuite.PatchBiz.Charts.ChartData.GetSingleScopeClause(GlobalBiz.CurrentScopeIdn, "ph") + (minDate > DateTime.MinValue ? "AND ph.ActionDate > ? " : "") +
"ORDER by ph.PatchHistory_Idn DESC";

            // build the parameters
            ArrayList parameterValues = new ArrayList();
            // Values are added in the order their placeholders appear in the SQL. minDate is added
            // only when the date clause was added, so the two conditions must stay identical.
            parameterValues.Add(groupIdn);
            if (minDate > DateTime.MinValue)
            {
                parameterValues.Add(minDate);
            }

            // Oracle accepts neither the SQL Server "(nolock)" hint nor "TOP", so both are
            // removed. The Oracle query then has no 5000-row cap.
            if (db.IsOracle)
            {
                sql = sql.Replace("(nolock)", "");
                sql = sql.Replace("top 5000 ", "");
            }

            DataTable data = db.ExecuteDataTableP(sql, parameterValues.ToArray());
            return data;
        }

        /// <summary>
        /// Parsed from lowercased query text by name, so the exact spelling "suceeded" is what
        /// callers must send.
        /// </summary>
        public enum InstalledPatchResult
        {
            suceeded,
            failed,
            all
        }
        /// <summary>
        /// Reads request settings and turns them into arguments for
        /// GetPatchInstallRecordsForVulDataTable. "id" must be nonzero. "recentThreshold" defaults
        /// to 30 days and must not be negative. "result" defaults to all.
        /// </summary>
        public static DataTable GetDataTableForPatchInstallRecordsForVulnerabilities(NameValueList parameters)
        {
            int vulId = parameters.GetSettingInt("id");

            if (vulId == 0)
            {
                throw new ApplicationException("The vulnerabilityIdn specified as 'id' must be a query string parameter.");
            }

            int recentThreshold = parameters.GetSettingInt("recentThreshold", 30);

            if (recentThreshold < 0)
            {
                throw new ApplicationException("The 'recentthreshold' query string parameter must be a positive number representing the number of days back to search.");
            }

            // scopeIdn equals 2 represents the agent scope which doesn't apply to vulnerabilities.
            // Hence, we should set it to default value 0.
            int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", -1));

            if (scopeIdn == 2)
            {
                scopeIdn = 0;
            }

            int top = parameters.GetSettingInt("top");
            int skip = parameters.GetSettingInt("skip");

            // The text is lowercased to match the lowercase enum names. Enum.TryParse also accepts
            // numeric strings, so "1" parses as failed.
            string result = parameters.GetSetting("result", "all").ToLower();
            InstalledPatchResult resultParsed;

            if (!Enum.TryParse(result, out resultParsed))
            {
                throw new ApplicationException("The 'result' query parameter must match one of following values: suceeded, failed, or all.");
            }

            // The threshold is applied as negative days from now. With 30, minDate is the current
            // time minus 30 days and only rows with a later ActionDate are returned. With 0, only
            // rows dated after this moment match.
            return GetPatchInstallRecordsForVulDataTable(vulId, DateTime.Now.AddDays(0 - recentThreshold), resultParsed, scopeIdn, top, skip);
        }

        /// <summary>
        /// Get a DataTable of PatchInstallRecords for a given vulnerability
        /// </summary>
        /// <param name="vulnerabilityIdn"></param>
        /// <param name="minDate">ActionDate minimum date.</param>
        /// <returns></returns>
        public static DataTable GetPatchInstallRecordsForVulDataTable(int vulnerabilityIdn, DateTime minDate, InstalledPatchResult result, int scopeIdn = -1, int top = 0, int skip = 0)
        {
            CyviViaDatabase db = DBCache.db;

            // Just get the top 5000 records in descending order by patchHistory_Idn so we get the newest records.  Patch history can grow to be 350K records or more and
            // we don't want to run out of memory.
            if (scopeIdn < 0)
            {
                // A negative scopeIdn means no scope was chosen, so the current global scope is
                // used for the scope clause.
                scopeIdn = GlobalBiz.CurrentScopeIdn;
            }

            string iLimit = "";
            // Paging only applies when top is positive, and a negative skip is clamped to 0. For
            // example, top 50 and skip 100 return rows 101 to 150 in descending id order. Without
            // paging, SQL Server falls back to the 5000-row cap.
            if (top > 0)
            {
                if (skip < 0)
                {
                    skip = 0;
                }
                iLimit = String.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", skip, top);
            }

            string successCodes = "0,1,3,4,6,8,23";

            string failCodes = "2,5,7,9,24";

            string whereAppend = "";

            // With all, ActionCode and Type are not filtered. Otherwise the filter keeps Type
            // below 10 and limits ActionCode to one of the two code lists, chosen as the trailing
            // comment on this line describes.
            if (result != InstalledPatchResult.all)
            {
                whereAppend = String.Format(" AND ph.Type < 10 AND ph.ActionCode in ({0})", result == InstalledPatchResult.suceeded ? failCodes : successCodes);  // intentionally "backwards" for backward compatibility        
            }            

            string sql = @"SELECT DISTINCT top 5000 ph.PatchHistory_Idn, ph.Computer_Idn, c.DeviceName, ph.Patch, ph.ActionCode, ph.ActionDate, ph.Message, ph.Type,
					ph.CurrentUser FROM PatchHistory ph (nolock), Patch p (nolock), Vulnerability v (nolock), Computer c (nolock)
					WHERE v.Vulnerability_Idn = ? AND ph.Patch <> '' AND ph.Patch = p.UniqueFilename AND p.vulnerability_Idn = v.vulnerability_Idn AND ph.Computer_Idn = c.Computer_Idn " + CyviVia.ManagementSuite.PatchBiz.Charts.ChartData.GetSingleScopeClause(scopeIdn, "ph") + (minDate > DateTime.MinValue ? "AND ph.ActionDate > ? " : "")
                + whereAppend + "ORDER by ph.PatchHistory_Idn DESC" + iLimit;

            // build the parameters
            ArrayList parameterValues = new ArrayList();
            // The vulnerability id fills the first placeholder and minDate, when present, fills
            // the placeholder in the date clause. whereAppend and iLimit contain no placeholders.
            parameterValues.Add(vulnerabilityIdn);
            if (minDate > DateTime.MinValue)
            {
                parameterValues.Add(minDate);
            }            

            // SQL Server does not allow TOP in the same query as OFFSET/FETCH, so the cap is
            // removed whenever paging is used.
            if (!string.IsNullOrEmpty(iLimit))
            {
                sql = sql.Replace("top 5000 ", "");
            }

            // For Oracle both the hint and the cap are removed whether or not paging is on.
            if (db.IsOracle)
            {
                sql = sql.Replace("(nolock)", "");
                sql = sql.Replace("top 5000 ", "");
            }              

            DataTable data = db.ExecuteDataTableP(sql, parameterValues.ToArray());         
            return data;
        }

        /// <summary>
        /// Get a PatchInstallRecords for all the vulerabilities in the custom group passed in and in the current scope
        /// </summary>
        /// <param name="groupIdn"></param>
        /// <returns></returns>
        public static ArrayList GetPatchInstallRecordsForGroup(int groupIdn)
        {
            return GetPatchInstallRecordsForGroup(groupIdn, DateTime.MinValue);
        }

        /// <summary>
        /// Get a PatchInstallRecords for all the vulerabilities in the custom group passed in and in the current scope
        /// </summary>
        /// <param name="groupIdn"></param>
        /// <param name="minDate">ActionDate minimum date.</param>
        /// <returns>An arraylist of PatchInstallRecord objects.</returns>
        public static ArrayList GetPatchInstallRecordsForGroup(int groupIdn, DateTime minDate)
        {
            // An empty list is returned when the table is null. Rows are not merged here, so a
            // history entry joined to several vulnerabilities can appear more than once.
            ArrayList list = new ArrayList();
            DataTable data = GetPatchInstallRecordsForGroupDataTable(groupIdn, minDate);

            if (data == null)
            {
                return list;
            }

            // Each row goes through the DataRow constructor, which throws when Fill fails, so one
            // unreadable row aborts the whole call.
            foreach (DataRow row in data.Rows)
            {
                PatchInstallRecord record = new PatchInstallRecord(row);
                list.Add(record);
            }

            return list;
        }

        /// <summary>
        /// Get a PatchInstallRecords for a given vulnerability
        /// </summary>
        /// <param name="vulnerabilityIdn"></param>
        /// <returns></returns>
        public static ArrayList GetPatchInstallRecordsForVul(int vulnerabilityIdn)
        {
            return GetPatchInstallRecordsForVul(vulnerabilityIdn, DateTime.MinValue);
        }

        /// <summary>
        /// Get a PatchInstallRecords for a given vulnerability
        /// </summary>
        /// <param name="vulnerabilityIdn"></param>
        /// <param name="minDate">ActionDate minimum date.</param>
        /// <returns>An arraylist of PatchInstallRecord objects.</returns>
        public static ArrayList GetPatchInstallRecordsForVul(int vulnerabilityIdn, DateTime minDate)
        {
            // Asks for every result type with no paging, so on SQL Server at most 5000 of the
            // newest matching rows come back.
            ArrayList list = new ArrayList();
            DataTable data = GetPatchInstallRecordsForVulDataTable(vulnerabilityIdn, minDate, InstalledPatchResult.all);

            if (data == null)
            {
                return list;
            }
            
            foreach (DataRow row in data.Rows)
            {
                PatchInstallRecord record = new PatchInstallRecord(row);
                list.Add(record);
            }

            return list;
        }
        /// <summary>
        /// Request-settings wrapper for the per-device query. "id" is the computer id and must be
        /// nonzero. "vulType" is cast straight to VulnerabilityType and defaults to 0.
        /// </summary>
        public static DataTable GetDataTableForPatchInstallRecordsForDevices(NameValueList parameters)
        {
            VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);
            int machineId = parameters.GetSettingInt("id");

            if (machineId == 0)
            {
                throw new ApplicationException("The computerIdn specified as 'id' must be a query string parameter.");
            }

            int recentThreshold = parameters.GetSettingInt("recentThreshold", 30);

            if (recentThreshold < 0)
            {
                throw new ApplicationException("The 'recentthreshold' query string parameter must be a positive number representing the number of days back to search.");
            }

            // scopeIdn equals 2 represents the agent scope which doesn't apply to vulnerabilities.
            // Hence, we should set it to default value 0.
            int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", -1));

            if (scopeIdn == 2)
            {
                scopeIdn = 0;
            }

            int top = parameters.GetSettingInt("top");
            int skip = parameters.GetSettingInt("skip");

            string result = parameters.GetSetting("result", "all").ToLower();
            InstalledPatchResult resultParsed;

            if (!Enum.TryParse(result, out resultParsed))
            {
                throw new ApplicationException("The 'result' query parameter must match one of following values: suceeded, failed, or all.");
            }

            // The same threshold arithmetic as the vulnerability wrapper: 30 gives a minDate 30
            // days before now. Paging and the result filter are passed through unchanged.
            return GetPatchInstallRecordsDataTable(machineId, type, DateTime.Now.AddDays(0 - recentThreshold), resultParsed, top, skip);
        }
        /// <summary>
        /// Lists one computer's history rows with the severity, language and vulnerability id taken
        /// through LEFT OUTER JOINs. Rows with no matching patch or vulnerability are still
        /// returned, with null values in those columns. One history row can appear once per joined
        /// vulnerability.
        /// </summary>
        public static DataTable GetPatchInstallRecordsDataTable(int computer_idn, VulnerabilityType type, DateTime minDate, 
            InstalledPatchResult result = InstalledPatchResult.all, int top = 0, int skip = 0)
        {
            CyviViaDatabase db = DBCache.db;

            string iLimit = "";
            if (top > 0)
            {
                if (skip < 0)
                {
                    skip = 0;
                }
                iLimit = String.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", skip, top);
            }

            string successCodes = "0,1,3,4,6,8,23";

            string failCodes = "2,5,7,9,24";

            string resultCodes = "";

            // Unlike the vulnerability query, this filter does not add the Type below 10
            // condition.
            if (result != InstalledPatchResult.all)
            {
                resultCodes = String.Format(" AND ph.ActionCode in ({0})", result == InstalledPatchResult.suceeded ? failCodes : successCodes);                
            }

            string exCodes = "";
            // MIARecord is queried as Patch type, and the exclusion of action codes 41 and 43
            // keeps those rows out.
            if (type == VulnerabilityType.MIARecord)
            {
                type = VulnerabilityType.Patch;
                exCodes = "AND ph.ActionCode NOT IN (41, 43) ";
            }

            // Patch rows with an empty UniqueFilename are excluded from the join. Oracle stores an
            // empty string as NULL, so "is not null" stands in for "!= ''" there. The COREGUID
            // conditions are added only when both tables have that column. OFFSET/FETCH needs the
            // ORDER BY that comes just before it.
            string sql = @"SELECT DISTINCT ph.PatchHistory_Idn, ph.Computer_Idn, ph.Patch, ph.ActionCode, ph.ActionDate, ph.Message, ph.Type, ph.CurrentUser, v.Severity, v.Lang, v.Vul_ID 
FROM PatchHistory ph 
LEFT OUTER JOIN Patch p (nolock) ON ph.Patch = p.UniqueFilename and p.UniqueFilename " + (db.IsOracle ? "is not null " : "!= '' ") +
(db.DoesColumnExist("PatchHistory", "COREGUID") && db.DoesColumnExist("Patch", "COREGUID") ? "and ph.COREGUID = p.COREGUID " : "") +
"LEFT OUTER JOIN Vulnerability v (nolock) ON p.vulnerability_Idn = v.vulnerability_Idn " +
(db.DoesColumnExist("PatchHistory", "COREGUID") && db.DoesColumnExist("Patch", "COREGUID") ? "and p.COREGUID = v.COREGUID " : "") +
"WHERE ph.Computer_Idn = ? " + (type == VulnerabilityType.AllPatches ? "AND ph.Type <> 80 " : "AND ph.Type in (?, 10) ") + exCodes + resultCodes + (minDate > DateTime.MinValue ? "AND ph.ActionDate > ? " : "") +
"ORDER by ph.PatchHistory_Idn " + iLimit;

            // build the parameters
            ArrayList parameterValues = new ArrayList();
            // The placeholders appear in this order: computer, then type (only when Type in (?,
            // 10) is used), then minDate. The two conditions here must mirror the ones in the SQL
            // string.
            parameterValues.Add(computer_idn);
            if (type != VulnerabilityType.AllPatches)
            {
                parameterValues.Add((int)type);
            }
            if (minDate > DateTime.MinValue)
            {
                parameterValues.Add(minDate);
            }
            
            // Only the hint is removed for Oracle, because this query has no TOP.
            if (db.IsOracle)
            {
                sql = sql.Replace("(nolock)", "");
            }           

            DataTable data = db.ExecuteDataTableP(sql, parameterValues.ToArray());
            return data;
        }

        /// <summary>
        /// Get a DataTable of PatchInstallRecords for a given date range
        /// </summary>
        /// <returns></returns>
        public static DataTable GetPatchInstallRecordsDataTable(int computer_idn, VulnerabilityType type, DateTime startDate, DateTime endDate)
        {
            CyviViaDatabase db = DBCache.db;

            // Both dates are inclusive. For AllPatches this overload adds no Type condition at
            // all, so unlike the other overloads it also returns Type 80 rows. It has no paging
            // and sorts by ascending id.
            string sql = @"SELECT DISTINCT ph.PatchHistory_Idn, ph.Computer_Idn, ph.Patch, ph.ActionCode, ph.ActionDate, ph.Message, ph.Type, ph.CurrentUser, v.Severity, v.Lang, v.Vul_ID 
FROM PatchHistory ph 
LEFT OUTER JOIN Patch p (nolock) ON ph.Patch = p.UniqueFilename and p.UniqueFilename " + (db.IsOracle ? "is not null " : "!= '' ") +
"LEFT OUTER JOIN Vulnerability v (nolock) ON p.vulnerability_Idn = v.vulnerability_Idn WHERE ph.Computer_Idn = ? " + (type == VulnerabilityType.AllPatches ? "" : "AND ph.Type in (?, 10) ") +
"AND ph.ActionDate >= ? AND ph.ActionDate <= ? ORDER by ph.PatchHistory_Idn";

            // build the parameters
            ArrayList parameterValues = new ArrayList();
            parameterValues.Add(computer_idn);
            if (type != VulnerabilityType.AllPatches)
            {
                parameterValues.Add((int)type);
            }
            parameterValues.Add(startDate);
            parameterValues.Add(endDate);

            if (db.IsOracle)
            {
                sql = sql.Replace("(nolock)", "");
            }

            DataTable data = db.ExecuteDataTableP(sql, parameterValues.ToArray());

            return data;
        }

        /// <summary>
        /// Covers every computer and adds DeviceName through the comma join to Computer. Any
        /// history row whose Computer_Idn has no Computer entry is dropped. A specific type matches
        /// Type exactly, without the extra Type 10 used in the per-device queries.
        /// </summary>
        public static DataTable GetPatchInstallRecordsDataTable(VulnerabilityType type, DateTime minDate)
        {
            CyviViaDatabase db = DBCache.db;

            string sql = @"SELECT DISTINCT c.DeviceName, ph.PatchHistory_Idn, ph.Computer_Idn, ph.Patch, ph.ActionCode, ph.ActionDate, ph.Message, ph.Type, ph.CurrentUser, v.Severity, v.Lang, v.Vul_ID FROM 
Computer c (nolock), PatchHistory ph (nolock) LEFT OUTER JOIN Patch p (nolock) ON ph.Patch = p.UniqueFilename LEFT OUTER JOIN Vulnerability v (nolock) ON p.vulnerability_Idn = v.vulnerability_Idn WHERE ph.Computer_Idn = 
c.Computer_Idn " + (type == VulnerabilityType.AllPatches ? "AND ph.Type <> 80 " : "AND ph.Type = ? ") + (minDate > DateTime.MinValue ? "AND ph.ActionDate > ? " : "") +
"ORDER by ph.PatchHistory_Idn";

            // build the parameters
            ArrayList parameterValues = new ArrayList();
            // No computer placeholder exists here, so the type comes first and minDate follows
            // when present.
            if (type != VulnerabilityType.AllPatches)
            {
                parameterValues.Add((int)type);
            }
            if (minDate > DateTime.MinValue)
            {
                parameterValues.Add(minDate);
            }

            if (db.IsOracle)
            {
                sql = sql.Replace("(nolock)", "");
            }

            DataTable data = db.ExecuteDataTableP(sql, parameterValues.ToArray());
            return data;
        }

        /// <summary>
        /// Get a PatchInstallRecords for a given device
        /// </summary>
        /// <returns>An arraylist of PatchInstallRecord objects.</returns>
        public static ArrayList GetPatchInstallRecords(int computer_idn, VulnerabilityType type)
        {
            return GetPatchInstallRecords(computer_idn, type, DateTime.MinValue);
        }

        /// <summary>
        /// Get a PatchInstallRecords for a given device
        /// </summary>
        /// <param name="minDate">ActionDate minimum date.</param>
        /// <returns>An arraylist of PatchInstallRecord objects.</returns>
        public static ArrayList GetPatchInstallRecords(int computer_idn, VulnerabilityType type, DateTime minDate)
        {
            ArrayList list = new ArrayList();
            // Requests every result type with no paging, so all matching rows arrive sorted by
            // ascending id.
            DataTable data = GetPatchInstallRecordsDataTable(computer_idn, type, minDate, PatchInstallRecord.InstalledPatchResult.all, 0, 0);

            if (data == null)
            {
                return list;
            }

            // Holds the record most recently added to the list. Merging works only because the
            // ORDER BY keeps rows with the same id next to each other.
            PatchInstallRecord last = null;

            foreach (DataRow row in data.Rows)
            {
                // A single record may now have many vulnerabilities (Vul_ID) attached to it.  For this function, we need
                // to combine the Vul_ID into a single string.
                PatchInstallRecord record = new PatchInstallRecord(row);

                // For example, rows (7, V1), (7, V2), (8, V3) produce two records, the first with
                // Vul_ID "V1, V2". Fields other than Vul_ID come from the first row for that id.
                if (last != null && record.PatchHistory_Idn == last.PatchHistory_Idn)
                {
                    last.Vul_ID += ", " + record.Vul_ID;
                }
                else
                {
                    list.Add(record);
                    last = record;
                }
            }

            return list;
        }

        /// <summary>
        /// Get a PatchInstallRecords for a given date range
        /// </summary>
        public static ArrayList GetPatchInstallRecords(int computer_idn, VulnerabilityType type, DateTime startDate, DateTime endDate)
        {
            ArrayList list = new ArrayList();
            // Uses the inclusive date-range query, then applies the same merging of adjacent rows
            // that share an id.
            DataTable data = GetPatchInstallRecordsDataTable(computer_idn, type, startDate, endDate);

            if (data == null)
            {
                return list;
            }

            PatchInstallRecord last = null;
            foreach (DataRow row in data.Rows)
            {
                // A single record may now have many vulnerabilities (Vul_ID) attached to it.  For this function, we need
                // to combine the Vul_ID into a single string.
                PatchInstallRecord record = new PatchInstallRecord(row);

                if (last != null && record.PatchHistory_Idn == last.PatchHistory_Idn)
                {
                    last.Vul_ID += ", " + record.Vul_ID;
                }
                else
                {
                    list.Add(record);
                    last = record;
                }
            }

            return list;
        }

        public static ArrayList GetPatchInstallRecords(VulnerabilityType type, DateTime minDate)
        {
            ArrayList list = new ArrayList();
            // Covers all computers with the type and minDate filters, and merges adjacent rows
            // with the same id into one record with a combined Vul_ID.
            DataTable data = GetPatchInstallRecordsDataTable(type, minDate);

            if (data == null)
            {
                return list;
            }

            PatchInstallRecord last = null;

            foreach (DataRow row in data.Rows)
            {
                // A single record may now have many vulnerabilities (Vul_ID) attached to it.  For this function, we need
                // to combine the Vul_ID into a single string.
                PatchInstallRecord record = new PatchInstallRecord(row);

                if (last != null && record.PatchHistory_Idn == last.PatchHistory_Idn)
                {
                    last.Vul_ID += ", " + record.Vul_ID;
                }
                else
                {
                    list.Add(record);
                    last = record;
                }
            }

            return list;
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void Purge(int computer_idn)
        {
            // Clears one computer's history for all types except 80.
            Purge(VulnerabilityType.AllPatches, computer_idn);
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void Purge(VulnerabilityType type, int computer_idn)
        {
            try
            {
                // The id is written directly into the SQL text as an integer. Any exception is
                // logged and swallowed, so callers get no sign of failure.
                string sql = string.Format("DELETE from PatchHistory where Computer_Idn = {0}", computer_idn);
                    
                if (type != VulnerabilityType.AllPatches)
                {
                    sql += string.Format(" AND Type = {0}", (int)type);
                }
                else
                {
                    // With AllPatches, rows of Type 80 are always kept.
                    sql += " AND type <> 80";
                }

                DBCache.db.ExecuteNonQuery(sql);

            }
            catch (Exception e)
            {
                RollingLog.Log("Purge failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void Purge(int computer_idn, DateTime cutOffDate)
        {
            // Clears one computer's history dated before the start of the cutoff day, for all
            // types except 80.
            Purge(VulnerabilityType.AllPatches, computer_idn, cutOffDate);
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void Purge(VulnerabilityType type, int computer_idn, DateTime cutOffDate)
        {
            try
            {
                ArrayList parameterValues = new ArrayList();
                // Drops the time of day, so the cutoff is midnight at the start of cutOffDate. A
                // cutoff at 14:30 deletes rows before 00:00 of that day and keeps rows from 09:00
                // that same day.
                DateTime nextDay = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
                parameterValues.Add(computer_idn);
                parameterValues.Add(nextDay);

                string sql = "DELETE from PatchHistory WHERE Computer_Idn = ? AND ActionDate < ?";

                if (type != VulnerabilityType.AllPatches)
                {
                    sql += " AND Type = ?";
                    parameterValues.Add((int)type);
                }
                else
                {
                    sql += " AND type <> 80";
                }

                DBCache.db.ExecuteNonQueryP(sql, parameterValues.ToArray());

            }
            catch (Exception e)
            {
                RollingLog.Log("Purge failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void PurgeAll()
        {
            // Deletes every history row except those of Type 80.
            PurgeAll(VulnerabilityType.AllPatches);
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void PurgeAll(VulnerabilityType type)
        {
            try
            {
                string sql = "DELETE from PatchHistory";

                if (type != VulnerabilityType.AllPatches)
                {
                    // A specific type deletes only rows of that type, across every computer and
                    // date.
                    sql += string.Format(" WHERE Type = {0}", (int)type);
                }
                else
                {
                    sql += " WHERE type <> 80";
                }

                DBCache.db.ExecuteNonQuery(sql);

            }
            catch (Exception e)
            {
                RollingLog.Log("PurgeAll failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void Purge(DateTime cutOffDate)
        {
            Purge(VulnerabilityType.AllPatches, cutOffDate);
        }

        /// <summary>
        /// Purge all records
        /// </summary>
        public static void Purge(VulnerabilityType type, DateTime cutOffDate)
        {
            // Only the all-types purge also purges PatchAuditTrail with the same cutoff. This call
            // is outside the try below, so anything it throws reaches the caller and the history
            // delete is skipped.
            if (type == VulnerabilityType.AllPatches)
            {
                PatchAuditTrail.Purge(cutOffDate);
            }
            try
            {
                ArrayList parameterValues = new ArrayList();
                // The same midnight truncation as the per-computer purge: every row dated before
                // the start of the cutoff day is deleted, except Type 80 when all types are
                // purged.
                DateTime nextDay = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
                parameterValues.Add(nextDay);

                string sql = "DELETE from PatchHistory WHERE ActionDate < ?";
                if (type != VulnerabilityType.AllPatches)
                {
                    sql += " AND type = ?";
                    parameterValues.Add((int)type);
                }
                else
                {
                    sql += " AND type <> 80";
                }

                DBCache.db.ExecuteNonQueryP(sql, parameterValues.ToArray());

            }
            catch (Exception e)
            {
                RollingLog.Log("Purge failed: " + e.ToString());
            }
        }
	}
}
