/*
 * Handles alert rulesets and their rules, and queries and updates the alert log. Most ruleset and
 * rule queries take their SQL text, table names and id column name from protected properties. The
 * SQL properties start empty and the names start null, so they must be set through the protected
 * setters before the methods that use them run. RuleColumns, which InsertRule and UpdateRule
 * depend on, returns null here, and the health-contributor, service and OS-log members return
 * false or null or do nothing. Initialize creates the provider and picks the language code that
 * the localized rule queries are formatted with.
 */
using System;
using System.Collections;
using System.Data;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;

namespace CyviVia.AlertManager.Data
{
	public class ManageRulesets
	{
		/// <summary>
		/// The SQL texts are used in two ways: some are format strings filled by String.Format,
		/// such as GetRulesetRulesSQL with {0} language and {1} ruleset id, and others are passed
		/// to ExecuteDataTable or ExecuteNonQuery with the id bound as a parameter, such as
		/// GetRuleFromRuleIDSQL.
		/// </summary>
		protected string m_strSQLDeleteRuleByID = string.Empty;
		protected string m_strSQLGetRuleByID = string.Empty;
		protected string m_strSQLGetRuleFromRuleID = string.Empty;
		protected string m_strSQLGetRuleNames = string.Empty;
		protected string m_strSQLGetRulesetRulesByState = string.Empty;
		protected string m_strSQLGetRulesetRules = string.Empty;
		protected string m_strSQLDeleteRulesByRulesetId = string.Empty;
		protected string m_strSQLDeleteRulesetById = string.Empty;
		protected string m_strSQLDeleteHealthContrib = string.Empty;
		/// <summary>
		/// Unlike the SQL fields, this column name and the two table names below have no
		/// initializer, so they are null until set.
		/// </summary>
		protected string m_strRulesetsIdnColumnName;
		protected string m_strSQLGetRulesetByRuleID = string.Empty;
		protected string m_strSQLGetRulesetID = string.Empty;
		protected string m_strSQLGetRulesets = string.Empty;
		protected string m_strSQLGetRulesetsForDeploy = string.Empty;
		protected string m_strRulesTableName;
		protected string m_strRulesetsTableName;
		protected DatabaseProvider _provider;
		/// <summary>
		/// Language code used in the rule queries; a database language of ITA is replaced by ENU
		/// when Initialize sets it.
		/// </summary>
		private string _currentLanguage;

		protected string DeleteRuleByIDSQL
		{
			get
			{
				return m_strSQLDeleteRuleByID;
			}
			set
			{
				m_strSQLDeleteRuleByID = value;
			}
		}

		protected string GetRuleByIDSQL
		{
			get
			{
				return m_strSQLGetRuleByID;
			}
			set
			{
				m_strSQLGetRuleByID = value;
			}
		}

		protected string GetRuleFromRuleIDSQL
		{
			get
			{
				return m_strSQLGetRuleFromRuleID;
			}
			set
			{
				m_strSQLGetRuleFromRuleID = value;
			}
		}

		protected string GetRuleNamesSQL
		{
			get
			{
				return m_strSQLGetRuleNames;
			}
			set
			{
				m_strSQLGetRuleNames = value;
			}
		}

		protected string GetRulesetRulesByStateSQL
		{
			get
			{
				return m_strSQLGetRulesetRulesByState;
			}
			set
			{
				m_strSQLGetRulesetRulesByState = value;
			}
		}

		protected string GetRulesetRulesSQL
		{
			get
			{
				return m_strSQLGetRulesetRules;
			}
			set
			{
				m_strSQLGetRulesetRules = value;
			}
		}

		protected string DeleteRulesByRulesetIdSQL
		{
			get
			{
				return m_strSQLDeleteRulesByRulesetId;
			}
			set
			{
				m_strSQLDeleteRulesByRulesetId = value;
			}
		}

		protected string DeleteRulesetByIdSQL
		{
			get
			{
				return m_strSQLDeleteRulesetById;
			}
			set
			{
				m_strSQLDeleteRulesetById = value;
			}
		}

		protected string DeleteHealthContribSQL
		{
			get
			{
				return m_strSQLDeleteHealthContrib;
			}
			set
			{
				m_strSQLDeleteHealthContrib = value;
			}
		}

		protected string RulesetsIdnColumnName
		{
			get
			{
				return m_strRulesetsIdnColumnName;
			}
			set
			{
				m_strRulesetsIdnColumnName = value;
			}
		}

		protected string RulesetsTableName
		{
			get
			{
				return m_strRulesetsTableName;
			}
			set
			{
				m_strRulesetsTableName = value;
			}
		}

		protected string RulesTableName
		{
			get
			{
				return m_strRulesTableName;
			}
			set
			{
				m_strRulesTableName = value;
			}
		}

		protected string GetRulesetByRuleIDSQL
		{
			get
			{
				return m_strSQLGetRulesetByRuleID;
			}
			set
			{
				m_strSQLGetRulesetByRuleID = value;
			}
		}

		protected string GetRulesetIDSQL
		{
			get
			{
				return m_strSQLGetRulesetID;
			}
			set
			{
				m_strSQLGetRulesetID = value;
			}
		}

		protected string GetRulesetsSQL
		{
			get
			{
				return m_strSQLGetRulesets;
			}
			set
			{
				m_strSQLGetRulesets = value;
			}
		}

		protected string GetRulesetsForDeploySQL
		{
			get
			{
				return m_strSQLGetRulesetsForDeploy;
			}
			set
			{
				m_strSQLGetRulesetsForDeploy = value;
			}
		}

		/// <summary>
		/// Setting this overrides the code Initialize chose; GetRuleNames lower-cases it, while
		/// GetRulesetRules and GetRuleData use it as given.
		/// </summary>
		public string CurrentLanguage
		{
			get
			{
				return _currentLanguage;
			}
			set
			{
				_currentLanguage = value;
			}
		}

		/// <summary>
		/// Leaves _provider and the language unset, so Initialize has to run before any method that
		/// reads _provider or _currentLanguage.
		/// </summary>
		public ManageRulesets()
		{
		}

		public ManageRulesets(string connectionString)
		{
			Initialize(connectionString);
		}

		/// <summary>
		/// Because the constructor calls this virtual method, an override runs before the derived
		/// class's own constructor body.
		/// </summary>
		protected virtual void Initialize(string connectionString)
		{
			_provider = new DatabaseProvider(connectionString);
			using (CyviViaDatabase db = _provider.Database)
			{
				// ITA is matched in any case; any other language is kept exactly as the database
				// reports it.
				if(db.CurrentLanguage.ToUpper() == "ITA")
					_currentLanguage = "ENU";
				else
					_currentLanguage = db.CurrentLanguage;
			}
		}

		/// <summary>
		/// State 0 and the lower-cased language are both formatted into GetRuleNamesSQL as {0} and
		/// {1} and bound as parameters, so the SQL text can use either form. The one result table
		/// is wrapped in a new DataSet.
		/// </summary>
		public DataSet GetRuleNames()
		{
			try
			{
				int state = 0;
				DataSet ds = new DataSet();

				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					DataTable dt = db.ExecuteDataTable(String.Format(GetRuleNamesSQL, state, _currentLanguage.ToLower()), state.ToString(), _currentLanguage.ToLower());
					ds.Tables.Add(dt);
				}
				return ds;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// deploy 1 runs GetRulesetsForDeploySQL through _provider with no parameters; any other
		/// value runs GetRulesetsSQL through DBProvider with 2 and 0 bound. String.Format with no
		/// arguments throws on any unescaped brace, so neither text may contain one.
		/// </summary>
		public DataTable GetRulesets(int deploy)
		{
			try
			{
				DataTable dataTable = new DataTable();

				string strSQL = String.Empty;
                                
				if (deploy == 1)
				{
					strSQL = String.Format(GetRulesetsForDeploySQL);
					using (CyviViaDatabase db = _provider.Database)
						dataTable = db.ExecuteDataTable(strSQL);
				}
				else
				{
					strSQL = String.Format(GetRulesetsSQL);
					using (IDatabase db = DBProvider.GetDatabaseInstance())
						dataTable = db.ExecuteDataTable(strSQL, 2, 0);
				}

				return dataTable;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		public DataTable GetRulesetById(int rulesetId)
		{
			try
			{
				DataTable dataTable = new DataTable();

				using (IDatabase db = DBProvider.GetDatabaseInstance())
					dataTable = db.ExecuteDataTable(GetRulesetByRuleIDSQL, rulesetId);

				return dataTable;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}


		/// <summary>
		/// State 0 means no state filter: GetRulesetRulesSQL gets {0} language and {1} rulesetId,
		/// and any other state uses GetRulesetRulesByStateSQL with state as {2}. For example,
		/// GetRulesetRules(7) calls this with state 0.
		/// </summary>
		public DataTable GetRulesetRules(int rulesetId, int state)
		{
			try
			{
				string strSQL = String.Empty;
				DataTable dataTable = new DataTable();

				using (CyviViaDatabase db = _provider.Database)
				{
					if(state == 0)
						strSQL = String.Format(GetRulesetRulesSQL, _currentLanguage, rulesetId);
					else
						strSQL = String.Format(GetRulesetRulesByStateSQL, _currentLanguage, rulesetId, state);
					dataTable = db.ExecuteDataTable(strSQL);
				}

				return dataTable;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		public DataTable GetRulesetRules(int rulesetId)
		{
			return GetRulesetRules(rulesetId, 0);
		}

		public DataTable GetRuleData(int ruleId)
		{
			try
			{
				DataTable dataTable = new DataTable();

				string strSQL =string.Empty;

				using (CyviViaDatabase db = _provider.Database)
				{
					// {0} is the language and {1} the rule id.
					strSQL = String.Format(GetRuleByIDSQL, _currentLanguage, ruleId);
					dataTable = db.ExecuteDataTable(strSQL);
				}

				return dataTable;

			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		public DataTable GetAllServices(string osName)
		{
			try
			{
				DataTable dataTable = new DataTable();
								
				using (IDatabase db = DBProvider.GetDatabaseInstance())
					dataTable = db.ExecuteDataTable(SQLPackage.GetServicesByOSName(), osName);

				return dataTable;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Runs an update rather than a delete. rsType equal to "monitor" picks the monitor query,
		/// and any other value, including empty or null, picks the alert query. Both queries get 4
		/// and rulesetId bound in that order.
		/// </summary>
		public void DeleteRulesetById(int rulesetId, string rsType)
		{
			try
			{
				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
                    string sql = String.Empty;
                    if (rsType != String.Empty && rsType == "monitor")
                        sql = SQLPackage.UpdateMonitorRulesetsByID();
                    else
                        sql = SQLPackage.UpdateAlertRulesetsByID();
					db.ExecuteNonQuery(sql, 4, rulesetId);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// values[3] and values[4] hold placeholder text until the database date and core name
		/// replace them. ConsoleUser_Idn is always 1. The id returned by the insert then builds
		/// Guid as core name, underscore, id; a core named X and id 42 give "X_42".
		/// </summary>
		public bool InsertRuleset(string rulesetName, string description)
		{
			string[] columns = new string[5] {"RulesetName", "RulesetDescription", "ConsoleUser_Idn", "LastSavedDate", "SourceCore"};
			object[] values = new object[5] {rulesetName, description, 1, "LastSavedDate", "SourceCore"};

			try
			{
				using (CyviViaDatabase db = _provider.Database)
				{
					values[3] = db.GetDate();
					values[4] = db.CoreName;

					int idn = db.ExecuteInsert(RulesetsTableName, columns, values);

					db.ExecuteUpdateP(RulesetsTableName, new string[] { "Guid" }, new object[] { String.Format("{0}_{1}", db.CoreName, idn) }, idn);
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Values follow the order of RuleColumns so they pair with it by position, and a field
		/// missing from the hash gives null. If RuleColumns is not overridden, the foreach over
		/// null throws NullReferenceException.
		/// </summary>
		protected object[] RuleValues(Hashtable hash)
		{
			ArrayList columns = new ArrayList();

			foreach(string field in this.RuleColumns())
			{
				columns.Add(hash[field]);
			}
			
			return columns.ToArray();
		}

		/// <summary>
		/// ruleId is put into the caller's hash as RulesId so the AlertActions values pick it up.
		/// The last argument makes the action row be found by its AlertRules_Idn column rather than
		/// by its own id. Any exception, including the one from a null RuleColumns, gives false.
		/// </summary>
		public bool UpdateRule (Hashtable hash, int ruleId)
		{
			try
			{
				using (CyviViaDatabase db = _provider.Database)
				{
					//Update the AlertRule table
					db.ExecuteUpdate(RulesTableName, RuleColumns(), RuleValues(hash), ruleId);

					//Update the rule's own row of the AlertActions table
					hash["RulesId"] = ruleId;
					string[] columns = {"AlertRules_Idn", "AlertHandlerConfigs_Idn", "AlertActionFilters_Idn"};
					object[] values = {hash["RulesId"], hash["HandlerConfigId"], hash["DefaultAlertFilterId"]};
					db.ExecuteUpdate("AlertActions", columns, values, ruleId, "AlertRules_Idn");		
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// ExecuteInsert returns the new rule's id, which is stored in hash["RulesId"] so the
		/// AlertActions row links to that rule; the caller's hash keeps this id afterwards.
		/// </summary>
		public bool InsertRule (Hashtable hash)
		{
			try
			{
				using (CyviViaDatabase db = _provider.Database)
				{
					//Insert into the AlertRule table
					hash["RulesId"] = db.ExecuteInsert(RulesTableName, RuleColumns(), RuleValues(hash));					

					//Insert into the AlertActions table
					string[] columns = {"AlertRules_Idn", "AlertHandlerConfigs_Idn", "AlertActionFilters_Idn"};
					object[] values = {hash["RulesId"], hash["HandlerConfigId"], hash["DefaultAlertFilterId"]};
					db.ExecuteInsert("AlertActions", columns, values);			
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public void DeleteRuleById(int ruleId)
		{
			try
			{
				//delete the record in table
				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					db.ExecuteNonQuery(DeleteRuleByIDSQL, ruleId);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// With this null, RuleValues throws, so InsertRule and UpdateRule return false until a
		/// derived class supplies the columns.
		/// </summary>
		protected virtual string[] RuleColumns()
		{
			//Info: This is implemented in derived classes, just Ruleset Alerts/Monitors
			return null;
		}

		public virtual bool GetHealthContributor(string alertId, int RulesetId)
		{
			//Info: This is implemented in derived classes, just Ruleset Alerts/Monitors
			return false;
		}

		public virtual bool setRuleHealthContrib(int rulesetId, string ruleId, bool bContributes)
		{
			//Info: This is implemented in derived classes, just Ruleset Alerts/Monitors
			return false;
		}

		/// <summary>
		/// Like the virtual members that follow, the base version only returns a default, so calls
		/// on a plain ManageRulesets report false, return null or do nothing.
		/// </summary>
		public virtual bool setRuleServices (int rulesetId, int ruleIdn, ArrayList alSvc)
		{
			return false;
		}

		public virtual bool removeOSLogs (int ruleIdn)
		{
			return false;
		}

		public virtual bool setOSLogs (int ruleIdn, string logName, string severity)
		{
			return false;
		}

		public virtual DataTable getMonitorLogs(int ruleIdn)
		{
			return null;
		}

		public virtual DataTable getRuleServices(int ruleIdn)
		{
			return null;
		}

		public virtual void DeleteHealthContribute(int rulesetId)
		{
			//Implemented in derived classes :  Alert & Monitors
		}

		public virtual void removeRuleServicesByRulesetId(int ruleSetIdn)
		{
			//Implemented in derived classes :  Alert & Monitors
		}

		/// <summary>
		/// Reads PossibleStates for Id, removes trailing spaces and single quotes, and turns each
		/// remaining character into a number by subtracting 48, the code of '0'. For example,
		/// "'135' " becomes {1, 3, 5}. Returns null when the row is not found exactly once or when
		/// anything throws.
		/// </summary>
		public int[] GetStatesById(string Id)
		{
			try
			{
				int[] values;
				DataTable dt = new DataTable();

				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					dt = db.ExecuteDataTable(SQLPackage.GetAlertStatesById(), Id);
					
					if (dt != null && dt.Rows.Count == 1)
					{
						string states = dt.Rows[0]["PossibleStates"].ToString();
                        states = states.TrimEnd(' ');
						states = states.Replace("'", "");

						values = new int[states.Length];
						for (int i = 0; i < states.Length; i++)
							values[i] = Convert.ToInt32(states[i]) - 48;
					}
					else 
						return null;
				}
				return values; 
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads the id from the column named by RulesetsIdnColumnName only when exactly one row
		/// matches, otherwise 0; exceptions here are not caught.
		/// </summary>
		public int GetRulesetByRuleId(int ruleId)
		{
			int rulesetId = 0;

			DataTable dt = new DataTable();

			using (IDatabase db = DBProvider.GetDatabaseInstance())
				dt = db.ExecuteDataTable(GetRuleFromRuleIDSQL, ruleId);

			if (dt != null && dt.Rows.Count == 1)
				rulesetId = Convert.ToInt32(dt.Rows[0][RulesetsIdnColumnName]);

			return rulesetId;
			
		}

		public bool UpdateRuleset(int rulesetId, string rulesetName, string description)
		{
			// The "LastSavedDate" entry holds placeholder text until it is replaced with the
			// database date before the update.
			string[] columns = new string[3] {"RulesetName", "RulesetDescription", "LastSavedDate"};
			object[] values = new object[3] {rulesetName, description, "LastSavedDate"};

			try
			{
				using (CyviViaDatabase db = _provider.Database)
				{
					values[2] = db.GetDate();
					db.ExecuteUpdate(RulesetsTableName, columns, values, rulesetId);
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public void UpdateRulesetDateTime(int rulesetId)
		{
			try
			{
				string[] columns = new string[2] {"RulesetDate", "LastSavedDate"};
				object[] values = new object[2] {"RulesetDate", "LastSavedDate"};
				
				using (CyviViaDatabase db = _provider.Database)
				{
					// One database time is read and written to both columns, so they always hold
					// the same value.
					DateTime now = db.GetDate();
					values[0] = now;
					values[1] = now;
					db.ExecuteUpdate(RulesetsTableName, columns, values, rulesetId);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		public void UpdateRulesetInternalName(int rulesetId, string internalName)
		{
			string[] columns = new string[1] {"RulesetInternalName"};
			object[] values = new object[1] {internalName};

			try
			{
				using (CyviViaDatabase db = _provider.Database)
				{
					db.ExecuteUpdate(RulesetsTableName, columns, values, rulesetId);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Returns the id only for exactly one row with that name; no match or several matches give
		/// 0.
		/// </summary>
		public int GetRulesetID(string rulesetName)
		{
			try
			{
				int rulesetID = 0;
				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					DataTable dt = db.ExecuteDataTable(GetRulesetIDSQL, rulesetName);
					
					if (dt != null && dt.Rows.Count == 1)
						rulesetID = Convert.ToInt32(dt.Rows[0][RulesetsIdnColumnName]);
				}
				return rulesetID;
			}
			catch(Exception ex)
			{
                throw ex;
			}
		}

		/// <summary>
		/// Gives the database language as reported, without the ITA to ENU mapping that Initialize
		/// applies.
		/// </summary>
		public string getLangCode()
		{
			string strLangCode;
			using(CyviViaDatabase db = _provider.Database)
				strLangCode = db.CurrentLanguage;
			return strLangCode;
		}

		/// <summary>
		/// Checks a name against the column schema of a query's result. Callers append 1 = 0, so no
		/// rows come back and only the columns matter. A null column or null table gives false.
		/// </summary>
		private bool HasColumn(string sql, string column)
		{
			using (CyviViaDatabase db = _provider.Database)
			{
				DataTable schema = db.ExecuteDataTable(sql);
				return schema != null && column != null && schema.Columns.Contains(column);
			}
		}

		/// <summary>
		/// Returns one page of AlertLog rows joined with AlertNames and sets total to the count of
		/// all matching rows. The paging query takes the endIndex rows that come last in the
		/// requested order, keeps the first itemPerPage of them, and returns them in the requested
		/// order. For example, 100 matches, ascending, endIndex 30 and itemPerPage 10 give rows 71
		/// to 80.
		/// </summary>
		public DataTable QueryAlertLog(string filterColumn, 
									   string filterValue, 
									   string sortCol1,
									   string sortOrd, 
									   int	  itemPerPage,
									   int 	  endIndex,
									   ref int total)
		{
			try
			{
				// The name column is b. plus the language code, and the instance description
				// column is InstanceDesc plus the code. The code comes from getLangCode here, not
				// from _currentLanguage.
				string descColumn = string.Format("b.{0}", getLangCode());
				string strSQL_1 = "select distinct a.AlertLog_Idn, " +
								"a.AlertId, " +
								"a.GMTTime, " +
								"a.EffectiveState, " +
								"a.Instance, " +
								"a.HostName, " +
								"a.RemoteAddr, " +
								descColumn +
								", b.InstanceDesc" + getLangCode();

				string strSQL_2 = " from AlertLog a, AlertNames b ";
				string strSQL_3 = string.Empty;
				
				// An empty column or an empty value means no filter. Every branch keeps the join
				// and Purge = 0 and starts with where, so text can be appended later with AND.
				// filterColumn and filterValue must not be null.
				if (filterColumn.Equals(string.Empty) ||
					filterValue.Equals(string.Empty))
				{
					strSQL_3 = "where a.AlertId = b.AlertId AND a.Purge = 0";
				}
				else
				{
					// Quotes in the value are doubled so it fits inside a string literal. The
					// column name goes into the SQL as is, so it must be "alertName" or a real
					// AlertLog column, checked against an empty AlertLog result; anything else
					// raises ArgumentException.
					string safeFilterValue = filterValue.Replace("'", "''");
					if (!filterColumn.Equals("alertName") &&
						!HasColumn("select * from AlertLog where 1 = 0", filterColumn))
					{
						throw new ArgumentException("Unknown filter column.", "filterColumn");
					}
					// A % anywhere in the value switches = to LIKE, so the caller supplies the
					// wildcards; "alertName" compares the localized name column of AlertNames
					// instead of an AlertLog column.
					if (filterValue.IndexOf("%") != -1)
					{
						if (filterColumn.Equals("alertName"))
						{
							strSQL_3 = "where a.AlertId = b.AlertId AND " + descColumn + " LIKE '" + safeFilterValue + "' AND a.Purge = 0";
						}
						else
						{
							strSQL_3 = String.Format("where a.AlertId = b.AlertId AND a.{0} LIKE'{1}' AND a.Purge = 0", filterColumn, safeFilterValue );
						}
					}
					else
					{
						if (filterColumn.Equals("alertName"))
						{
							strSQL_3 = "where a.AlertId = b.AlertId AND " + descColumn + "='" + safeFilterValue + "' AND a.Purge = 0";
						}
						else
						{
							strSQL_3 = String.Format("where a.AlertId = b.AlertId AND a.{0} ='{1}' AND a.Purge = 0", filterColumn, safeFilterValue);
						}
					}
				}

				// Full query
				string strSQL = strSQL_1 + strSQL_2 + strSQL_3;

				// This is for the Count
				string strSQLCount = "count(*)" + strSQL_2 + strSQL_3;

				//rearrange the sort order
				string strHighlightedSortCol = string.Empty;
				// The outer queries sort the derived table, so the sort column must be an output
				// column name without the a. or b. prefix; any name other than alertName is
				// checked against the full query's schema.
				if (sortCol1.Equals("alertName"))
				{
					strHighlightedSortCol = getLangCode();   // the derived tables' own column (ENU)
				}
				else
				{
					if (!HasColumn(strSQL + " AND 1 = 0", sortCol1))
					{
						throw new ArgumentException("Unknown sort column.", "sortCol1");
					}
					strHighlightedSortCol = sortCol1;
				}

				// Anything other than DESC, in any case, sorts ascending; the reverse order is
				// what the inner paging step uses to take rows from the end.
				string strSortOrd = sortOrd.Equals("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

				string strRevSortOrd = string.Empty;
				if (strSortOrd.Equals("DESC"))
				{
					strRevSortOrd = "ASC";
				}
				else
				{
					strRevSortOrd = "DESC";
				}
				
				string strSQL2 = string.Empty;
				// Oracle uses ROWNUM instead of TOP, so each limit is written as ROWNUM < n + 1 to
				// keep n rows.
				if (_provider.Database.IsOracle)
				{
					strSQL2 = String.Format(@"
								SELECT * FROM (
									SELECT * FROM (
										{6}
										ORDER BY {3} {5}
									) WHERE ROWNUM < {0} ORDER BY {3} {4}
								) WHERE ROWNUM < {1} ORDER BY {3} {4}
							",
						endIndex + 1,			// {0}
						itemPerPage + 1,		// {1}
						strSQL,					// {2}
						strHighlightedSortCol,	// {3}
						strSortOrd,				// {4}
						strRevSortOrd,			// {5}
						strSQL					// {6}
						);
				}
				else
				{
					strSQL2 = String.Format(@"
								SELECT * FROM (
									SELECT top {1} * FROM (
										SELECT top {0} * FROM 
										(
											{2}
										) 
										AS newtbl0 ORDER BY {3} {5}
									) AS newtbl ORDER BY {3} {4}
								) AS newtbl2 ORDER BY {3} {4}
								",
						endIndex,				// {0}
						itemPerPage,			// {1}
						strSQL,					// {2}
						strHighlightedSortCol,	// {3}
						strSortOrd,				// {4}
						strRevSortOrd			// {5}
						);
				}

				DataTable dt = null;
				using (CyviViaDatabase db = _provider.Database)
				{
					dt = db.ExecuteDataTable(strSQL2);
					// The count reuses the same FROM and WHERE without paging, and its single cell
					// becomes total; total is set only when both queries succeed.
					total = Convert.ToInt32(db.ExecuteDataTable("select " + strSQLCount).Rows[0][0].ToString());
				}
				return dt;
			}
			catch(Exception ex)
			{
				throw (ex);
			}
		}

		/// <summary>
		/// Returns every AlertParameters column for one AlertLog_Idn, which is formatted into the
		/// SQL as a quoted literal.
		/// </summary>
		public DataTable QueryAlertParameters(ulong alertIdn,
											  ref int total)
		{
			try
			{
				string strSQL_1 = string.Empty;

				string strColumns = String.Format("distinct a.* ", "" );

				strSQL_1 = "select " + strColumns;

				string strSQL_2 = " from AlertParameters a ";

				string strSQL_3 = String.Format("where a.AlertLog_Idn = '{0}'", alertIdn);

				// Full query
				string strSQL = strSQL_1 + strSQL_2 + strSQL_3;

				DataTable dt = null;
				using (CyviViaDatabase db = _provider.Database)
					dt = db.ExecuteDataTable(strSQL);
				return dt;
			}
			catch(Exception ex)
			{
				throw (ex);
			}
		}

		/// <summary>
		/// typeDel must match exactly. "purge" sets Purge to 1 on every AlertLog row and ignores
		/// alertLogID. "delete" sets Purge to 1 for each comma-separated id, one statement per id.
		/// "clear" updates the rows related to each id. Any other value does nothing. Ids must
		/// parse as Int32, or Convert throws.
		/// </summary>
		public void DeleteAlertLogRow(string alertLogID, string typeDel)
		{
			try
			{
				string strSQL = string.Empty;

				using( IDatabase db = DBProvider.GetDatabaseInstance())
				{
					if (typeDel.Equals("purge"))
					{
						strSQL = "UPDATE AlertLog SET Purge = '1'";
						db.ExecuteDataTable(strSQL);
					}
					else if (typeDel.Equals("delete"))
					{
						strSQL = "UPDATE AlertLog SET Purge = ? WHERE AlertLog_Idn IN (?)";
						foreach (string id in alertLogID.Split(','))
							db.ExecuteNonQuery(strSQL, 1, Convert.ToInt32(id));
					}
					else if (typeDel.Equals("clear"))
					{
						string[] strList = alertLogID.Split(',');
						if (strList != null && strList.Length > 0)
						{
							for (int ctr = 0; ctr < strList.Length; ctr++)
							{
								// The same id is bound three times, once per subquery, and
								// ClearState gets 1 and EffectiveState gets 2. This updates every
								// row that shares AlertId, Instance and Computer_Idn with the
								// given row, including that row.
								strSQL = String.Format("UPDATE AlertLog SET ClearState = ?, EffectiveState = ? " +
									              "WHERE AlertLog_Idn IN " +
                                                  "(select AlertLog_Idn from AlertLog where AlertId in (select AlertId from AlertLog where ALertLog_Idn = ?) " +
                                                  "and Instance in (select Instance from AlertLog where AlertLog_Idn = ?) " +
                                                  "and Computer_Idn in (select Computer_Idn from AlertLog where AlertLog_Idn = ?)) ",
													Convert.ToInt32(strList[ctr]));
								db.ExecuteNonQuery(strSQL, 1, 2, Convert.ToInt32(strList[ctr]),
									Convert.ToInt32(strList[ctr]), Convert.ToInt32(strList[ctr]));
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				throw (ex);
			}
		}

	}
}
