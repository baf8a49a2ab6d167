/*
 * Represents a stored database query: a BNF filter string, a list of output columns (QueryFields)
 * and a list of sort columns (QuerySorts), kept in the Query, QueryFields and QuerySort tables.
 * Columns and sorts are not read when the row loads; they are read on first access or before a
 * file export, and on save they are rewritten by deleting and reinserting their rows. Export turns
 * the numeric group IDs in the filter's device-group clause into group full names, and import
 * turns them back into IDs. GetSQL passes the filter, the columns (with required computer columns
 * added) and the sorts to DBCache.IDAL to build SQL. Static helpers split that group clause off
 * around QueryClauseCollection, a regex-built list of QueryClause objects, and find or rebuild a
 * named query for the current user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using CyviVia.ManagementSuite.Database;
using static CyviVia.ManagementSuite.Database.Bnf;

namespace CyviVia.ManagementSuite.Data
{
    public class EQuery : Exportable
    {
        #region public members

        /// <summary>ScheduledQueries.Query_Type of a task's database queries.</summary>
        public const int ThisType = (int)ETask.QueryType.DbQuery;

        /// <summary>How an LDAP target came to a task (LD_LDAP_TARGETS.LDAP_SOURCE_TYPE).</summary>
        public enum SourceType
        {
            None = 0,
            DbQuery = 1,
            LdapQuery = 2,
            DeviceGroup = 3,
            User = 4,
        }

        /// <summary>
        /// Computer columns that GetColumnsAndQualifiers adds, with an empty qualifier, whenever
        /// the query's own fields do not already contain them (compared with double quotes
        /// removed).
        /// </summary>
        public static readonly string[] RequiredColumns = {
            Computer.ID,                 
            Computer.DisplayName,        
            Computer.Type,               
			Computer.DeviceID,
            Computer.Network.TcpIp.HostName,  
            Computer.Network.TcpIp.Address,   
            Computer.HWMonitoringType,   
            Computer.CyviViaManagement.LDMSManaged,
            Computer.CyviViaManagement.WUserAgent.Installed,
            Computer.OperatingSystem.Name,
            Computer.CyviViaManagement.InventoryScannerVersion,
            Computer.AgentState.Available,
            Computer.AgentState.LegacyHTML5RemoteControlEnabled,
            Computer.AgentState.LegacyRemoteControlEnabled
            };

        /// <summary>
        /// -1 means no type is set, so EnumerateFilter adds no restriction. GroupMemberType treats
        /// 2 as a column set, and FindOrCreateQueryWithFields creates queries of type 0.
        /// </summary>
        [EColumn]
		public int QueryType = -1;

        /// <summary>
        /// BNF condition text. It may end with the clause AND "Computer":"Group"."ID" IN (ids),
        /// which the import, export and Prepare/UnPrepare helpers locate by that exact text.
        /// </summary>
        [EColumn]
		public string Filter;

        /// <summary>
        /// Not a database column. It holds group full names only for file export and import; null
        /// means there is no device-group clause to rewrite.
        /// </summary>
        public List<string> DeviceFilters;

        [XmlElement]
        [EColumn]
		public string QuerySQL;

        /// <summary>
        /// Not serialized to XML. It is filled from the database through the setter of
        /// _LastResolvedDateDummy.
        /// </summary>
        [XmlIgnore]
        public DateTime LastResolvedDate;

		public EQuery()
		{
		}

		public EQuery(int queryType)
		{
			QueryType = queryType;
		}


        public override string TableName
        {
            get { return "Query"; }
        }

        public override string EnumerateFilter
        {
            get
            {
                // For example, QueryType 0 gives "(e.QueryType = 0)", while the default of -1
                // gives an empty string, so every query type is enumerated.
                if (QueryType >= 0)
                {
                    return string.Format("(e.QueryType = {0})", QueryType);
                }
                return "";
            }
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);

            // At member-data level, reading the child tables is deferred: the flags make the first
            // get of QueryFields or QuerySorts load them, and they make OnSaveToDB leave those
            // tables alone until then.
            if (whatToLoad >= DBLoadSaveLevel.MemberData)
            {
                shouldDelayLoadQueryFields = true;
                shouldDelayLoadSortFields = true;
            }
        }

        public override void AfterImport()
        {
            // Each name is found or created under the computer group root of this query's owner.
            // The resulting IDs are collected as a comma list and spliced into the existing ID
            // list in Filter.
            if (DeviceFilters != null)
            {
                string filterClause = "";
                GetOwnerID();

                foreach (string groupName in DeviceFilters)
                {
                    ECustomGroup root = ECustomGroup.GetRoot(GroupMemberType.Computer, OwnerIDAsInt);
                    ECustomGroup group = root.FindOrCreateGroup(groupName, true);
                    if (group != null)
                    {
                        filterClause += group.ID.ToString() + ",";
                    }
                }

                // Removes the trailing comma: IDs 12 and 40 give "12,40," and then "12,40". If no
                // group resolves, the result is an empty string.
                filterClause = filterClause.Trim(new char[] { ',' });

                int offset;
                // The splice happens only when Filter already has a non-empty ID list. For
                // example, "... IN (5,7)" has offset at '5', and "5,7" is replaced by "12,40".
                // Otherwise the collected IDs are discarded.
                string oldFilterClause = FindDeviceFilterInClause(out offset);
                if (!string.IsNullOrEmpty(oldFilterClause))
                {
                    Filter = Filter.Substring(0, offset) + filterClause + Filter.Substring(offset + oldFilterClause.Length);
                }
            }

            base.AfterImport();
        }

        public override void BeforeExport()
        {
            base.BeforeExport();

            // For a file export, the columns and sorts are reread from the tables, which replaces
            // any unsaved in-memory lists, and group IDs are converted to names. A database save
            // skips all of this.
            if (!ExportableSaveState.SavingToDB)
            {
                RollingLog.Log("EQuery.BeforeExport for '{0}': reloading query fields and sort info", Name);
                LoadQueryFields();
                LoadSortFields();
                PrepareToExportDeviceFilter();
            }
            else
            {
                RollingLog.Log("EQuery.BeforeExport for '{0}': NOT reloading info", Name);
            }
        }

        /// <summary>
        /// Returns the text between the exact, case-sensitive "AND ... IN (" token and the next
        /// ")", and sets offset to where that text starts. It returns null when Filter is empty,
        /// the token is missing or there is no closing parenthesis; offset is only meaningful when
        /// the result is non-null.
        /// </summary>
        private string FindDeviceFilterInClause(out int offset)
        {
            if (string.IsNullOrEmpty(Filter))
            {
                offset = -1;
                return null;
            }

            string startToken = "AND \"Computer\":\"Group\".\"ID\" IN (";
            offset = Filter.IndexOf(startToken);
            if (offset < 0)
            {
                return null;
            }

            offset += startToken.Length;

            // The search starts after the token, so a ")" earlier in the filter cannot end the ID
            // list.
            int endOffset = Filter.IndexOf(")", offset);
            if (endOffset < 0)
            {
                return null;
            }

            return Filter.Substring(offset, endOffset - offset);
        }

        /// <summary>
        /// Resets DeviceFilters to null. Then, when a clause exists, it builds one full name per ID
        /// that parses and matches an existing group. Unparsable or unknown IDs are skipped, so the
        /// list can be shorter than the ID list, or empty but not null.
        /// </summary>
        private void PrepareToExportDeviceFilter()
        {
            DeviceFilters = null;

            int unused;
            string filterClause = FindDeviceFilterInClause(out unused);
            if (string.IsNullOrEmpty(filterClause))
            {
                return;
            }

            string[] groupIDs = filterClause.Split(new char[] { ',' });
            DeviceFilters = new List<string>();
            foreach(string groupIDStr in groupIDs)
            {
                int groupID;
                if (int.TryParse(groupIDStr, out groupID))
                {
                    ECustomGroup group = ECustomGroup.Find(groupID);
                    if (group != null)
                    {
                        DeviceFilters.Add(group.GetFullName());
                    }
                }
            }
        }

        #endregion

        #region dummies

        /// <summary>
        /// Maps the LastResolvedDate column. Loading writes the value to the public field through
        /// the setter, while the getter always reports DateTime.MinValue instead of the field.
        /// </summary>
        [EColumn("LastResolvedDate")]
        protected DateTime _LastResolvedDateDummy
        {
            get { return DateTime.MinValue; }
            set { LastResolvedDate = value; }
        }

        #endregion

        #region query fields

        /// <summary>
        /// True while _queryFields has not yet been read from the database for this object.
        /// </summary>
        private bool shouldDelayLoadQueryFields;
        private List<QueryField> _queryFields = new List<QueryField>();
		public List<QueryField> QueryFields
		{
            get
            {
                if (shouldDelayLoadQueryFields)
                {
                    LoadQueryFields();
                }
                return _queryFields;
            }
            // Assigning a list clears the deferred flag, so this list is what OnSaveToDB writes,
            // and it is not overwritten by a later load.
            set
            {
                shouldDelayLoadQueryFields = false;
                _queryFields = value;
            }
		}

		/// <summary>
		/// Always replaces the list and clears the flag. An object with a negative ID has no stored
		/// rows and gets an empty list. Ordering by QueryFields_Idn returns rows in the order
		/// OnSaveToDB inserted them.
		/// </summary>
		public void LoadQueryFields()
		{
		    shouldDelayLoadQueryFields = false;
            _queryFields = new List<QueryField>();

			if (ID< 0)
            {
                return;
            }

			string sql = "SELECT * from QueryFields where Query_Idn = ? ORDER BY QueryFields_Idn";
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, ID);

			if (dt != null)
			{
				foreach (DataRow dr in dt.Rows)
				{
					QueryField queryField = new QueryField(dr);
					_queryFields.Add(queryField);
				}
			}
		}

        #endregion


        #region sort fields
        /// <summary>
        /// Works like the query-field flag: true until the QuerySort rows have been read or a list
        /// has been assigned.
        /// </summary>
        private bool shouldDelayLoadSortFields;
        private List<QuerySort> _sortFields = new List<QuerySort>();
		public List<QuerySort> QuerySorts
		{
            get
            {
                if (shouldDelayLoadSortFields)
                {
                    LoadSortFields();
                }
                return _sortFields;
            }
            set
            {
                shouldDelayLoadSortFields = false;
                _sortFields = value;
            }
        }

        /// <summary>
        /// Same pattern as LoadQueryFields, ordered by QuerySort_Idn so that sort priority keeps
        /// its insertion order.
        /// </summary>
        public void LoadSortFields()
        {
            shouldDelayLoadSortFields = false;
            _sortFields = new List<QuerySort>();

			if (ID< 0)
			{
				return;
			}

			string sql = "SELECT * from QuerySort where Query_Idn = ? ORDER BY QuerySort_Idn";
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, ID);

			if (dt != null)
			{
				foreach (DataRow dr in dt.Rows)
				{
					QuerySort sortField = new QuerySort(dr);
					_sortFields.Add(sortField);
				}
			}
        }

        #endregion Sort Fields

        #region Hierarchy Overrides

        public override string FilenamePrefix
        {
            get
            {
                return this.Name;
            }
        }

        protected override string OrderBy
        {
            get { return "order by e.name asc"; }
        }

        /// <summary>
        /// QueryType 2 is a column set; every other value is a plain query. OnDeleteFromDB uses
        /// this to choose the audit wording.
        /// </summary>
        public override GroupMemberType GroupMemberType
        {
            get
            {
                return (QueryType == 2 ) ? GroupMemberType.ColumnSet : GroupMemberType.Query;
            }
        }

        #endregion Hierarchy Overrides

        #region save/load/delete DB actions

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // Convert filter string from TV-based to RC-based.
            if (!string.IsNullOrEmpty(Filter))
            {
                try
                {
                    // The filter is translated to the "DEF" language form before the base save. An
                    // empty result or any exception leaves Filter unchanged.
                    string translatedBNF = DBCache.IDAL.TranslateQueryFilter(DBCache.db.ConnectionString, Filter, DBCache.IDAL.language, "DEF");
                    if (!string.IsNullOrEmpty(translatedBNF))
                    {
                        Filter = translatedBNF;
                    }
                }
                catch
                {
                    // Revert to orginal BNF on any error.
                }
            }

            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            // Below member-data level, only the base row is saved and the child tables are left
            // untouched.
            if (whatToSave < DBLoadSaveLevel.MemberData)
            {
                return;
            }

            // If the fields were never loaded or assigned, the stored rows are kept. Deleting here
            // would replace them with the still-empty in-memory list. The rows are keyed by ID as
            // it stands after the base save.
            if (!shouldDelayLoadQueryFields)
            {
                DBCache.db.ExecuteNonQueryP("delete from QueryFields where Query_Idn = ?", -1, ID);
                foreach (QueryField field in QueryFields)
                {
                    DBCache.db.ExecuteInsertP("QueryFields",
                                        new string[] {"Query_Idn", "DispName", "BNFFields", "Qualifier"},
                                        ID, field.DispNameDef, field.BNFFieldsDef, field.QualifierDef);
                }
            }
            
            // Same rule as for the fields: the QuerySort rows are rewritten only when the sort
            // list has been loaded or assigned.
            if (!shouldDelayLoadSortFields)
            {
                DBCache.db.ExecuteNonQueryP("delete from QuerySort where Query_Idn = ?", -1, ID);
                foreach (QuerySort sort in QuerySorts)
                {
                    DBCache.db.ExecuteInsertP("QuerySort",
                                        new string[] {"Query_Idn", "BNFSort"},
                                        ID, sort.BNFSortDef);
                }
            }
        }

        /// <summary>
        /// Refuses deletion with a specific exception when distribution packages, tasks or SLM
        /// computer groups reference this query. These checks run before the transaction opens, so
        /// nothing has been changed when they throw.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            CyviViaDatabase db = DBCache.db;

            // Check to see if any packages are associated with this query
            string[] associatedPackages = Task.AssociatedDistributionPackages(db, ID);
            if (associatedPackages.Length > 0)
            {
                throw new QueryAssociatedWithPackagesException(associatedPackages);
            }

            // Check to see if any running tasks are associated with this query
            string[] associatedTasks = Task.AssociatedDistributionTasks(db, ID, QueryType);
            if (associatedTasks.Length > 0)
            {
                throw new QueryAssociatedWithTasksException(associatedTasks);
            }

            // Check to see if any SLM device group are associated with this query
            string strSLMDeviceGroups = GetQuerySLMAssociation(ID);
            if (!string.IsNullOrEmpty(strSLMDeviceGroups))
            {
                throw new QueryAssociatedWithSLMException(strSLMDeviceGroups);
            }

            // Child rows, group memberships and package prerequisite links are removed in the same
            // transaction as the base row, so a failure leaves none of them half-deleted.
            db.BeginTransaction();
            try
            {
                db.ExecuteNonQueryP("delete from QueryFields where Query_Idn = ?", -1, ID);
                db.ExecuteNonQueryP("delete from QuerySort where Query_Idn = ?", -1, ID);
                db.ExecuteNonQueryP("delete from CustomGroupQuery where Member_Idn = ?", -1, ID);
                db.ExecuteNonQueryP("delete from CustomGroupColumnSet where Member_Idn = ?", -1, ID);
                db.ExecuteNonQueryP("delete from CustomGroupDynamic where Member_Idn = ?", -1, ID);
                db.ExecuteNonQueryP("Update package set Pre_Req_Query_Idn = NULL where Pre_Req_Query_Idn = ?", -1, ID);

                base.OnDeleteFromDB();
                db.CommitTransaction();

                // Log to Audit
                string audit_objectType = ( GroupMemberType.ColumnSet == this.GroupMemberType ? "Column Set" : "Query" );
                string audit_objectAction = ( GroupMemberType.ColumnSet == this.GroupMemberType ? "Delete Column Set" : "Delete Query" );
                // The audit entry is written only after the commit.
                ExportableChange.AuditDelete(audit_objectType, audit_objectAction, this, this.RemoteConsole);
            }
            catch
            {
                // Any failure rolls back and the exception is passed on to the caller.
                db.RollbackTransaction();
                throw;
            }
        }

        #endregion
        #region static methods

        /// <summary>
        /// Returns null on any exception from loading, so a missing ID and a load failure look the
        /// same to callers.
        /// </summary>
        public static EQuery Find(int query_idn)
        {
            try
            {
                return (EQuery)Exportable.LoadFromDB(typeof(EQuery), query_idn);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reading QuerySorts triggers the deferred load. A query with no sorts is sorted by the
        /// supplied default column alone.
        /// </summary>
        private List<string> GetSortColumnBnfs(string defaultSortColumnBnf)
        {
            List<string> sortColumnBnfsDef = new List<string>();

            if ((QuerySorts == null) || QuerySorts.Count == 0)
            {
                sortColumnBnfsDef.Add(defaultSortColumnBnf);
                return sortColumnBnfsDef;
            }

            foreach (QuerySort sortColumn in QuerySorts)
            {
                sortColumnBnfsDef.Add(sortColumn.BNFSortDef);
            }

            return sortColumnBnfsDef;
        }

        /// <summary>
        /// Returns a 2-dimensional Array of Columns and their corresponding Qualifiers.
        /// 
        /// Column[0]   Qualifier[0]
        /// Column[1]   Qualifier[1]
        /// Column[2]   Qualifier[2]
        /// etc etc
        /// 
        /// </summary>
        /// <returns></returns>
        private string[,] GetColumnsAndQualifiers()
        {
            // Row 0 of the result holds column BNFs and row 1 their qualifiers, at matching
            // indexes. The query's own fields come first, in order, followed by each missing
            // required column. For example, 2 fields of which one matches a required column give a
            // 2 x 15 array, because there are 14 required columns.
            List<string> columnHeaders = new List<string>();
            List<string> filter = new List<string>();

            foreach (QueryField queryField in this.QueryFields)
            {
                filter.Add(queryField.BNFFieldsDef);
                columnHeaders.Add(queryField.QualifierDef);
            }

            // Ensure that required columns are in the query:
            foreach (string requiredColumnBnf in RequiredColumns)
            {
                bool bFound = false;
                foreach (string header in filter)
                {
                    // Only double quotes are removed; the comparison is otherwise exact and
                    // case-sensitive. Appended required columns join the list being searched, so a
                    // repeated required column would not be added twice.
                    if (requiredColumnBnf.Replace("\"", "") == header.Replace("\"", ""))
                    {
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    filter.Add(requiredColumnBnf);
                    columnHeaders.Add("");
                }
            }

            string[,] ColumnIndex = new string[2, filter.Count];
            for (int i = 0; i < filter.Count; i++)
            {
                ColumnIndex[0, i] = filter[i];
                ColumnIndex[1, i] = columnHeaders[i];
            }

            return ColumnIndex;
        }

        /// <summary>
        /// Returns only the query's own field BNFs, without the required columns that
        /// GetColumnsAndQualifiers adds.
        /// </summary>
        public List<string> GetColumnBnfs_DEF()
        {
            List<string> BNFFields = new List<string>();
            foreach (QueryField queryField in this.QueryFields)
            {
                BNFFields.Add(queryField.BNFFieldsDef);
            }
            return BNFFields;
        }

        public List<string> GetColumnAliases()
        {
            List<string> returnVal = new List<string>();
            foreach (QueryField queryField in this.QueryFields)
            {
                if (string.IsNullOrEmpty(queryField.DispName))
                {
                    // External query column name
                    string[] otherQueryDataHeader = queryField.BNFFields.Split('.');
                    // Without a display name, the alias is the last dot-separated segment of
                    // BNFFields with quotes trimmed. For example, "Computer"."Display Name" gives
                    // Display Name.
                    returnVal.Add(otherQueryDataHeader[otherQueryDataHeader.Length - 1].Trim('\"'));
                }
                else
                {
                    returnVal.Add(queryField.DispName);
                }
            }

            return returnVal;
        }

        public Hashtable GetMasks()
        {
            List<string> columnBnfsDef = this.GetColumnBnfs_DEF();
            object columnBnfsDef_RA = columnBnfsDef.ToArray();
            // The returned array is read by index (0, i), matching the i-th column BNF sent in.
            System.Array mask_translation_RA = (System.Array)DBCache.IDAL.GetMasks(DBCache.db.ConnectionString, ref columnBnfsDef_RA);

            Hashtable returnVal = new Hashtable();

            int i = 0;
            foreach (string bnfDef in columnBnfsDef)
            {
                // Keeps only non-null, non-empty masks. If a BNF appears twice, the first mask is
                // kept and the later one is skipped.
                if (returnVal.ContainsKey(bnfDef) == false && mask_translation_RA.GetValue(0, i) != null && (!mask_translation_RA.GetValue(0, i).ToString().Equals(string.Empty)))
                    returnVal.Add(bnfDef, mask_translation_RA.GetValue(0, i));
                i++;
            }

            return returnVal;
        }

        public string GetSQL()
        {
            // Built outside the try block, so a failure here happens before IDAL.UserID is
            // changed.
            string[,] ColumnIndex = GetColumnsAndQualifiers();
            try
            {
                string filter_RA = this.Filter;

                // We want to pass over whatever language the query was saved in, so we'll always use the creating user (the Owner of the Query)
                //   unless DBConsoleUser level is lower.  -- that will imply a workstation query being runned ad-hoc, so we'll 
                //   use DBConsoleUser in that case.
                int userID;
                // The current console user is used when the owner is unknown (-1), has ID 1 or is
                // a team; otherwise the owner's ID is used.
                if ((this.OwnerIDAsInt == -1) || (this.OwnerID == 1) || DBConsoleUser.IsTeam(this.OwnerID.Value))
                {
                    userID = DBConsoleUser.CurrentUser.ID;
                }
                else
                {
                    userID = this.OwnerIDAsInt;
                }

                // The default sort is the first column: the first query field, or the first
                // required column when the query has no fields.
                List<string> sortFields = GetSortColumnBnfs(ColumnIndex[0, 0]);
                
                object queryFields_RA = ColumnIndex;
                object sortFields_RA = sortFields.ToArray();
                object sortIndexOut = null;

                DBCache.IDAL.UserID = userID;
                string sql = DBCache.IDAL.GetSQL(DBCache.db.ConnectionString, filter_RA, ref sortFields_RA, ref sortIndexOut, ref queryFields_RA, 0);
                return sql;
            }
            finally
            {
                // Always restores the shared IDAL user to the console user, even if GetSQL throws,
                // so other callers do not build SQL as this query's owner.
                DBCache.IDAL.UserID = DBConsoleUser.CurrentUser.ID;
            }
		}

        #region Queries and AMP Search

        /// <summary>
        /// This Gets the SLM Device that are associated with a Query ID
        /// </summary>
        /// <param name="queryID"></param>
        /// <returns>Should only be one SLM Device associated with a query, so it will return a single string</returns>
        public string GetQuerySLMAssociation(int queryID)
        {
            // Joins all matching group names with ", ". An empty string means no association,
            // which is how OnDeleteFromDB reads the result.
            string device_name = "";

            DataTable dt = DBCache.db.ExecuteDataTableP("SELECT GROUPNAME FROM SLM_COMPUTERGROUP WHERE QUERYID = ?", queryID);
            if ((dt != null) && (dt.Rows.Count > 0))
            {
                foreach (DataRow dr2 in dt.Rows)
                {
                    if (device_name.Length > 0)
                    {
                        device_name += ", ";
                    }
                    device_name += dr2["GROUPNAME"].ToString();
                }
            }

            return device_name;
        }

        /// <summary>
        /// Removes Queries, that are not associated with CustomGroupQuery
        /// This removes the orphaned queries that are created when an AMP Search is done,
        /// So DB does not get filled with useless Queries.
        /// </summary>
        private static bool ampTablesExist = true;
        /// <summary>
        /// Deletes type-0 queries that are not members of any query group, and, while AMP tables
        /// are usable, also not referenced by AMP_MetaCIDEFINITION.
        /// </summary>
        private static void DeleteOrphanedQueries(CyviViaDatabase db)
        {
            if (ampTablesExist)
            {
                try
                {
                    //Now delete Queries that were created from an AMP search
                    db.ExecuteNonQuery("delete Query where QueryType = 0 AND Query_Idn not in (select member_idn from CustomGroupQuery) and Query_Idn not in (select CiQuery_Idn from AMP_MetaCIDEFINITION)");
                }
                catch
                {
                    ampTablesExist = false;
                }
            }
            if (!ampTablesExist)
            {
                db.ExecuteNonQuery("delete Query where QueryType = 0 AND Query_Idn not in (select member_idn from CustomGroupQuery)");
            }
        }

        public void UpdateLastResolvedDate()
        {
            UpdateLastResolvedDate(ID);
        }

        public static void UpdateLastResolvedDate(int queryIdn)
        {
            string sql = "update Query set LastResolvedDate = #CURRENT_DATE# WHERE Query_Idn = ?";
            DBCache.db.ExecuteNonQueryP(sql, -1, queryIdn);
        }

        public static DateTime GetLastResolvedDate(string queryGuid)
        {
            // Returns DateTime.MinValue when no row has this Guid.
            DataTable dt = DBCache.db.ExecuteDataTableP("Select LastResolvedDate from Query where Guid = ?", queryGuid);
            if ((dt == null) || (dt.Rows.Count < 1))
            {
                return DateTime.MinValue;
            }

            return RowHelper.GetDateTime(dt.Rows[0], "LastResolvedDate", DateTime.MinValue);
        }

        /// <summary>
        /// Looks for Network Location String in the BNF and strips it out
        /// Then adds it back in at the end.  This is because the Location string has multiple brackets
        /// and the regex pattern does not handle it very well.  Since we don't want to include network location
        /// in the query objects anyway, we are stripping it out, and then adding it back for saving out to DB.
        /// </summary>
        public static string PrepareBNF(string bnf)
        {
            // The device-group clause is split off first, the remaining conditions are rebuilt
            // through QueryClauseCollection, and then the clause is reattached.
            StringBuilder sb = new StringBuilder();

            string filters = string.Empty;
            StripFilters(ref bnf, ref filters);

            QueryClauseCollection qcc = new QueryClauseCollection(bnf);
            sb.Append(qcc.GetBnfString());

            AppendFilters(sb, filters);

            // An empty result means no clause matched and there was no group clause, so the input
            // is returned unchanged.
            if (sb.Length == 0)
            {
                return bnf;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same steps as PrepareBNF, but the clauses are rendered in their UI form instead of BNF.
        /// </summary>
        public static string UnPrepareBNF(string bnf)
        {
            StringBuilder sb = new StringBuilder();
            string filters = string.Empty;
            StripFilters(ref bnf, ref filters);

            QueryClauseCollection qcc = new QueryClauseCollection(bnf);
            sb.Append(qcc.GetUIString());

            AppendFilters(sb, filters);

            string val = sb.ToString();

            if (string.IsNullOrEmpty(val))
            {
                return bnf;
            }

            return val;
        }

        private static void StripFilters(ref string bnf, ref string filters)
        {
            // Case-insensitive, and it needs a space before AND. For "(A) AND
            // "Computer":"Group"."ID" IN (5)" the match is at index 3: filters becomes " AND ...IN
            // (5)" and bnf becomes Substring(1, 1) = "A". This assumes the conditions are wrapped
            // in one pair of parentheses just before the space.
            Match match = Regex.Match(bnf, @"\ AND\ ""Computer"":""Group""\.""ID""\ IN\ \(", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                filters = bnf.Substring(match.Index);
                bnf = bnf.Substring(1, match.Index - 2);
            }
        }

        private static void AppendFilters(StringBuilder builder, string filters)
        {
            // With a group clause present, this restores the parentheses that StripFilters
            // removed: "(" + conditions + ")" + clause.
            if (filters.Length > 0)
            {
                builder.Insert(0, "(");
                builder.Append(")");
                builder.Append(filters);
            }
        }

        /// <summary>
        /// Reuses the current user's query of this name when it matches well enough. Otherwise it
        /// builds a fresh type-0 query that takes the existing ID, so that SaveToDB replaces the
        /// stored query. It then places the query in a new group under the user's query root.
        /// </summary>
        public static EQuery FindOrCreateQueryWithFields(string groupName, string queryName, string bnf, List<QueryField> additionalQueryFields, List<QuerySort> sortBy = null)
        {
            EQuery existing = (EQuery)Exportable.LoadFromDBByNameAndOwner(typeof(EQuery), queryName, DBConsoleUser.CurrentUser.ID);
            if ((existing != null) && QueryMatchesWellEnough(existing, bnf, additionalQueryFields, sortBy))
            {
                return existing;
            }

            EQuery query = new EQuery(0);

            if (existing != null)
            {
                query.ID = existing.ID;
            }

            // Build the query!
            query.Name = queryName;
            query.OwnerID = DBConsoleUser.CurrentUser.ID;

            // reset all the QuerySQL
            query.QuerySQL = null;          // It gets set in GetSQL
            query.Filter = bnf;     // The TV Query does not contain an Extra filter
            query.QueryFields = new List<QueryField>();
            // Display Name is always the first column. The default sort below and the comparison
            // in QueryContainsField rely on that order.
            query.QueryFields.Add(new QueryField(DataStrings.TextDisplayName, @"""Computer"".""Display Name""", null));

            foreach (QueryField additionalField in additionalQueryFields)
            {
                if (QueryContainsField(query, additionalField) == false)
                {
                    query.QueryFields.Add(additionalField);
                }
            }

            query.QuerySorts = new List<QuerySort>();

            if (sortBy != null && sortBy.Count > 0)
            {
                query.QuerySorts.AddRange(sortBy);
            }
            else
            {
                query.QuerySorts.Add(new QuerySort(query.QueryFields[0].BNFFieldsDef));
            }

            // get the QuerySQL now that we have the updated fields
            query.QuerySQL = query.GetSQL();
            // let's save it
            query.SaveToDB();

            // Now let's save it to the group
            ECustomGroup root = ECustomGroup.GetRoot(GroupMemberType.Query, DBConsoleUser.CurrentUser.ID);
            if (root != null)
            {
                ECustomGroup group = root.NewGroup(groupName);
                if (group != null)
                {
                    group.NewMember(query.ID);
                }
            }
            return query;
        }

        /// <summary>
        /// The filter must match exactly, using a case-sensitive compare. Every requested field
        /// must be present, but extra existing fields are allowed. Sorts are compared in order, and
        /// only when some are requested.
        /// </summary>
        private static bool QueryMatchesWellEnough(EQuery existing, string bnf, IList<QueryField> queryFields, IList<QuerySort> sortBy)
        {
            // The bnf string must match
            if (string.Compare(existing.Filter, bnf) != 0)
            {
                return false;
            }

            // Either the endpoint query has blown up some how and no longer works OR
            // something fundamental has changed like the columns we want to query.
            foreach (QueryField field in queryFields)
            {
                if (!QueryContainsField(existing, field))
                {
                    return false;
                }
            }

            if (sortBy != null && sortBy.Count > 0)
            {
                if (sortBy.Count != existing.QuerySorts.Count)
                {
                    return false;
                }

                for (int i = 0; i < sortBy.Count; i++)
                {
                    if(sortBy[i].BNFSortDef != existing.QuerySorts[i].BNFSortDef)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Compares case-insensitively against both the requested field's BNFFieldsDef and its
        /// BNFFields, because either form may be stored in the existing query.
        /// </summary>
        private static bool QueryContainsField(EQuery q, QueryField field)
        {
            foreach (QueryField f in q.QueryFields)
            {
                // You would think we would store these strings consistently...
                if (string.Compare(f.BNFFieldsDef, field.BNFFieldsDef, true) == 0)
                {
                    return true;
                }
                else if (string.Compare(f.BNFFieldsDef, field.BNFFields, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion static methods
        #endregion save/load/delete DB actions
    }

    /// <summary>
    /// A strongly-typed collection of QueryClause objects.
    /// </summary>
    [Serializable()]
    public class QueryClauseCollection : System.Collections.CollectionBase, IDisposable
    {
        #region stuff

        public QueryClause this[int index]
        {
            get
            {
                return (QueryClause)base.List[index];
            }
            set
            {
                base.List[index] = value;
            }
        }

        public int Add(QueryClause value)
        {
            return base.List.Add(value);
        }

        public int IndexOf(QueryClause value)
        {
            return base.List.IndexOf(value);
        }

        public void Insert(int index, QueryClause value)
        {
            base.List.Insert(index, value);
        }

        public void Remove(QueryClause value)
        {
            base.List.Remove(value);
        }

        /// <summary>
        /// A fixed limit exposed to callers; nothing in this class enforces it.
        /// </summary>
        private static readonly int _maxCount = 5;
        public static int MaxParameterCount
        {
            get
            {
                return _maxCount;
            }
        }

        public bool Contains(QueryClause value)
        {
            return base.List.Contains(value);
        }

        /// <summary>
        /// Demands the exact type, so a subclass of QueryClause is rejected. CollectionBase calls
        /// this on Add, Insert and indexer set, and the ArgumentException reaches the caller.
        /// </summary>
        protected override void OnValidate(object value)
        {
            if (value.GetType() != System.Type.GetType("CyviVia.ManagementSuite.Data.QueryClause"))
            {
                throw new ArgumentException("value must be of type QueryClause.", "value");
            }
        }

        #endregion STuff

        /// <summary>
        /// Constructor
        /// </summary>
        public QueryClauseCollection()
        {
        }

        /// <summary>
        /// Constructor that takes a BNF string.
        /// </summary>
        /// <param name="bnf">BNF string that represents the query conditions.</param>
        /// <remarks>
        /// This creates a collection of QueryClauses that represents the query conditions.
        /// If the BNF string has been modified outside the AMP controls, the results may be
        /// unpredictable.  This is only for example and no other use is recommended.
        /// </remarks>
        public QueryClauseCollection(string bnf)
        {
            // Each regex match becomes one clause, in text order. Text that does not match the
            // pattern is dropped, so GetBnfString may not reproduce the input.
            MatchCollection matches = Regex.Matches(bnf, QueryClause.RegexPattern, RegexOptions.IgnoreCase);
            foreach (Match currentMatch in matches)
                Add(QueryClause.FromRegexMatch(currentMatch));
        }

        /// <summary>
        /// Returns a collection of the parameter clauses in the collection.
        /// </summary>
        /// <returns>A collection of the parameter clauses.</returns>
        public QueryClauseCollection GetParameters()
        {
            // Returns copies, so editing the returned parameters does not change this collection.
            QueryClauseCollection parms = new QueryClauseCollection();
            foreach (QueryClause qc in base.List)
                if (qc.IsParameter)
                {
                    QueryClause newqc = qc.GetCopy();
                    parms.Add(newqc);
                }
            return parms;
        }

        /// <summary>
        /// Returns a UI representation of the collection.
        /// </summary>
        /// <returns>A UI string.</returns>
        public string GetUIString()
        {
            return GetString(false);
        }

        /// <summary>
        /// Returns a BNF representation of the collection.
        /// </summary>
        /// <returns>A BNF string.</returns>
        public string GetBnfString()
        {
            return GetString(true);
        }

        /// <summary>
        /// Concatenates the clause strings with no separator. The clauses must carry their own
        /// spacing and connectors.
        /// </summary>
        private string GetString(bool bnf)
        {
            StringBuilder sb = new StringBuilder();
            lock (base.List.SyncRoot)
            {
                foreach (Object o in base.List)
                {
                    QueryClause qc = (QueryClause)o;
                    sb.Append(bnf ? qc.GetBNFString() : qc.GetUIString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Frees resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only clears the list. Calling it with false does nothing.
        /// </summary>
        public void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.Clear();
                GC.SuppressFinalize(this);
            }
        }
    }
}
