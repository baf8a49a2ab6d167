/*
 * Holds, as static strings, the SQL that the alert data layer runs against its alert, ruleset,
 * handler, email, log-monitor and inventory tables, and hands it out through static getters. Most
 * getters return a fixed statement whose ? placeholders the caller binds in order. A few assemble
 * a statement from fragments and return, through an out array, the values to bind in placeholder
 * order. Some statements carry {n} composite-format markers instead, which must be filled with
 * string.Format before execution.
 */
using System;

namespace CyviVia.AlertManager.Data
{
	/// <summary>
	/// A fragment that can have another appended to it ends in a space, so plain concatenation
	/// yields valid SQL; any new fragment must keep that trailing space.
	/// </summary>
	public class SQLPackage
	{
		#region MonitorLogFileRules
		//Statement for deletion of a MonitorLogFileRule
		private static string _deleteLogFileRules = "DELETE FROM MonitorLogFileRules WHERE MonitorLogFileRules_Idn = ?";
		// Statement to get monitor log rules
		private static string _getLogFileRules =
			"SELECT * FROM MonitorLogFileRules ";
		/// <summary>
		/// Appended to _getLogFileRules, which ends in a space; it adds the one placeholder that
		/// GetLogFileRulesSQL fills with the id.
		/// </summary>
		private static string _getLogFileRulesById =
			"WHERE MonitorLogFileRules_Idn = ? ";
		/// <summary>
		/// Name filter for the same base query; GetLogFileRulesNameUniqueSQL binds the rule name to
		/// its single placeholder, so every rule carrying exactly that name comes back.
		/// </summary>
		private static string _getLogFileRulesByName =
			"WHERE RuleName = ? ";
		#endregion MonitorLogFileRules

		#region AlertRules
		//Statement for deletion of an AlertRule
		private static string _deleteAlertRules = "DELETE FROM AlertRules WHERE AlertRules_Idn = ?";

		// Statement to get alert rules
		private static string _getAlertRules =
			"SELECT ar.AlertRules_Idn, ar.AlertRulesets_Idn, ar.MonitorRules_Idn, " +
			"ar.AlertHandlerConfigs_Idn, ar.AlertActionFilters_Idn, CASE WHEN an.MonitorType IS NOT NULL THEN mr.DisplayName ELSE ax.StringValue END AS RuleName, ah.Handler, " +
			"ahc.DisplayName AS ConfigName, aaf.DisplayName AS FilterName, ar.State, ar.ContributeToHealth AS Health, an.PossibleStates " +
			"FROM AlertRules ar " +
			"LEFT OUTER JOIN MonitorRules mr ON mr.MonitorRules_Idn = ar.MonitorRules_Idn " +
			"LEFT OUTER JOIN AlertNames an ON an.AlertNames_Idn = mr.AlertNames_Idn " +
			"LEFT OUTER JOIN AlertStrings ax ON an.AlertId = ax.StringId AND ax.Lang = ? " +
			"LEFT OUTER JOIN AlertHandlerConfigs ahc ON ar.AlertHandlerConfigs_Idn = ahc.AlertHandlerConfigs_Idn " +
			"LEFT OUTER JOIN AlertHandlers ah ON ah.AlertHandlers_Idn = ahc.AlertHandlers_Idn " +
			"LEFT OUTER JOIN AlertActionFilters aaf ON ar.AlertActionFilters_Idn = aaf.AlertActionFilters_Idn " +
			"WHERE (ar.AlertRulesets_Idn = ?)";
		#endregion AlertRules

		#region AlertRulesetHierarchy
		// Statement to get entire ruleset hierarchy
		private static string _getAllRulesetHierarchy = "SELECT * FROM AlertRulesetHierarchy ";
		#endregion AlertRulesetHierarchy

		#region AlertRulesets
		// Statement to get ruleset list
		private static string _getRulesets =
			"SELECT ar.AlertRulesets_Idn, ar.RulesetName, ar.RulesetDescription, ar.RulesetInternalName " +
			"FROM AlertRulesets ar ";
		/// <summary>
		/// Appended to _getRulesets only when an id is given; its ar alias must match the alias
		/// declared in that base query.
		/// </summary>
		private static string _getRulesetsById =
			"WHERE ar.AlertRulesets_Idn = ?";
		/// <summary>
		/// The single placeholder is the containing ruleset id, and the comma join pairs each
		/// hierarchy row with the contained ruleset's name and description. DISTINCT folds repeated
		/// hierarchy rows for the same pair into one.
		/// </summary>
		private static string _getRulesetIncludes =
			"SELECT DISTINCT arh.ContainsAlertRulesets_Idn, ar.RulesetName, ar.RulesetDescription FROM AlertRulesetHierarchy arh, AlertRulesets ar WHERE arh.ContainsAlertRulesets_Idn = ar.AlertRulesets_Idn AND arh.AlertRulesets_Idn = ?";
		/// <summary>
		/// Bind the containing ruleset id first and the contained ruleset id second, matching the
		/// placeholder order.
		/// </summary>
		private static string _deleteRulesetIncludes =
			"DELETE FROM AlertRulesetHierarchy WHERE AlertRulesets_Idn = ? AND ContainsAlertRulesets_Idn = ?";
		#endregion AlertRulesets

		#region AlertCategory and AlertCategoryMapping
		// Statement to get monitor category list
		private static string _getMonitorCategory =
			"SELECT DISTINCT a.AlertNames_Idn, a.MonitorType, b.StringId, b.StringValue " +
			"FROM AlertNames a INNER JOIN AlertStrings b ON a.AlertId = b.StringId " +
			"WHERE (a.MonitorType IS NOT NULL) AND (b.Lang = ?) AND (a.CoreOnly = ? OR a.CoreOnly = ?) " +
			"ORDER BY b.StringValue";
		// Statement to get alert category list
		private static string _getAlertCategory =
			"SELECT DISTINCT a.AlertCategory_Idn, b.StringValue " +
			"FROM AlertCategory a INNER JOIN AlertStrings b ON a.CategoryId = b.StringId " +
			"WHERE (b.Lang = ?) AND (a.CoreOnly = ? OR a.CoreOnly = ?) " +
			"ORDER BY b.StringValue";
		#endregion AlertCategory and AlertCategoryMapping

		#region AlertList
		/// <summary>
		/// Base of every list built by GetAlertListSQL; its one placeholder is the language. That
		/// filter sits in the ON clause of a LEFT OUTER JOIN, so an alert with no string in that
		/// language still appears with a null name. Monitor-type rows take name and description
		/// from MonitorRules and the others from the localized strings. Any join fragment must be
		/// appended before _getAlertListWhere.
		/// </summary>
		private static string _getAlertList =
			"SELECT DISTINCT mr.MonitorRules_Idn, mr.SourceCore, mr.Revision, an.MonitorType, an.PossibleStates, CASE WHEN an.MonitorType IS NOT NULL THEN mr.DisplayName ELSE ax.StringValue END AS DisplayName, CASE WHEN an.MonitorType IS NOT NULL THEN mr.Description ELSE ax.Description END AS Description FROM MonitorRules mr INNER JOIN AlertNames an ON mr.AlertNames_Idn = an.AlertNames_Idn LEFT OUTER JOIN AlertStrings ax ON an.AlertId = ax.StringId AND ax.Lang = ? ";
		/// <summary>
		/// Binds three values after the language: NoShow, then two CoreOnly values. GetAlertListSQL
		/// passes 0, 0 and the coreOnly text. With "1", rows whose CoreOnly is 0 or 1 match; with
		/// "0", only rows with CoreOnly 0 match.
		/// </summary>
		private static string _getAlertListWhere =
			"WHERE (an.NoShow = ?) AND (an.CoreOnly = ? OR an.CoreOnly = ?) ";
		/// <summary>
		/// Keeps only alerts that have a category mapping. An alert mapped to several categories
		/// yields one row per mapping, which the DISTINCT in _getAlertList folds back into one,
		/// since no acm column is selected.
		/// </summary>
		private static string _getStandardJoin =
			"INNER JOIN AlertCategoryMapping acm ON acm.AlertNames_Idn = an.AlertNames_Idn ";
		/// <summary>
		/// Adds the fifth placeholder, the category id, and needs _getStandardJoin earlier in the
		/// statement for the acm alias.
		/// </summary>
		private static string _getStandardWhere =
			"AND (acm.AlertCategory_Idn = ?) ";
		/// <summary>
		/// Starts with AND, so it may only follow _getAlertListWhere; it drops monitor-type rows.
		/// </summary>
		private static string _getStandardNoMonitor =
			"AND (an.MonitorType IS NULL) ";
		/// <summary>
		/// Both custom branches use this filter, whatever bIncludeMonitoring says.
		/// </summary>
		private static string _getCustomWhere =
			"AND (an.MonitorType IS NOT NULL) ";
		/// <summary>
		/// Fifth placeholder in the customItem branch, filled with the id compared against
		/// AlertNames_Idn.
		/// </summary>
		private static string _getCustomById =
			"AND (mr.AlertNames_Idn = ?) ";
		/// <summary>
		/// Orders by the DisplayName alias produced by the CASE in _getAlertList.
		/// </summary>
		private static string _getAlertListOrderBy =
			"ORDER BY DisplayName";
		#endregion AlertList
		
		#region AlertEmail configuration
		// Statement to get AlertEmail
		private static string _getAlertEmail =
			"SELECT a.AlertEmail_Idn, a.AlertHandlerConfigs_Idn, a.Subject, a.Distribution, a.Sender, a.SMTPServer, a.SMTPPort, a.SMTPUser, a.Body FROM AlertEmail a ";
		// Statement to get email configurations by id	
		private static string _getAlertEmailById =
			"SELECT a.AlertEmail_Idn, a.AlertHandlerConfigs_Idn, a.Subject, a.Distribution, a.Sender, a.SMTPServer, a.SMTPPort, a.SMTPUser, a.Body FROM AlertEmail a WHERE a.AlertHandlerConfigs_Idn = ?";
		//Statement for deletion of an AlertEmail
		private static string _deleteAlertEmail = "DELETE FROM AlertEmail WHERE AlertHandlerConfigs_Idn = ?";
		#endregion AlertEmail configuration

		#region AlertActionFilters
		//Statement for deletion of an Alert Filter
		private static string _deleteAlertFilter = "DELETE FROM AlertActionFilters WHERE AlertActionFilters_Idn = ?";
		#endregion AlertActionFilters

		#region AlertHandlers
		// Statement to get alert handlers
		private static string _getHandlers =
			"SELECT a.AlertHandlers_Idn, a.Handler, a.DisplayName FROM AlertHandlers a ";
		#endregion AlertHandlers

		#region Alert Handler Configs
		/// <summary>
		/// Used for type "all"; it takes no parameters and no core-only filter. The parentheses
		/// around the first column only group it, and DISTINCT still applies to the whole selected
		/// row.
		/// </summary>
		private static string _getHandlerConfigsAll =
			"SELECT DISTINCT (b.AlertHandlerConfigs_Idn), b.AlertHandlers_Idn, a.Handler, b.DisplayName, b.SourceCore, b.Revision,b.Configuration " +
			"FROM AlertHandlers a, AlertHandlerConfigs b " +
			"WHERE a.AlertHandlers_Idn = b.AlertHandlers_Idn ";
		/// <summary>
		/// Seven placeholders, one per excluded handler name; GetHandlerConfigsSQL binds exactly
		/// seven values, the sixth being an empty string. It ends in a space so that _getCoreOnly
		/// can follow.
		/// </summary>
		private static string _getHandlerConfigsStandardOnly =
			"SELECT DISTINCT (b.AlertHandlerConfigs_Idn), b.AlertHandlers_Idn, a.Handler, b.DisplayName, b.SourceCore, b.Revision, b.Configuration " +
			"FROM AlertHandlers a, AlertHandlerConfigs b " +
			"WHERE a.AlertHandlers_Idn = b.AlertHandlers_Idn " +
			"AND a.Handler NOT IN (?, ?, ?, ?, ?, ?, ?) ";
		/// <summary>
		/// Six != tests and six bound names, one fewer than the other form. Oracle stores an empty
		/// string as NULL, so a != test against a bound empty value would be unknown for every row
		/// and filter out everything. The placeholder count must equal the array length whenever
		/// either list changes.
		/// </summary>
		private static string _getHandlerConfigsStandardOnlyOracle =
			"SELECT DISTINCT (b.AlertHandlerConfigs_Idn), b.AlertHandlers_Idn, a.Handler, b.DisplayName, b.SourceCore, b.Revision, b.Configuration " +
			"FROM AlertHandlers a, AlertHandlerConfigs b " +
			"WHERE a.AlertHandlers_Idn = b.AlertHandlers_Idn " +
			"AND a.Handler != ? AND a.Handler != ? AND a.Handler != ? AND a.Handler != ? AND a.Handler != ? AND a.Handler !=  ? ";

		/// <summary>
		/// Base for configurations of one handler type; a handler filter and then the optional
		/// core-only filter are appended after its trailing space.
		/// </summary>
		private static string _getHandlerConfigsByType =
			"SELECT DISTINCT (b.AlertHandlerConfigs_Idn), b.AlertHandlers_Idn, a.Handler, b.DisplayName, b.SourceCore, b.Revision, b.Configuration " +
			"FROM AlertHandlers a, AlertHandlerConfigs b " +
			"WHERE a.AlertHandlers_Idn = b.AlertHandlers_Idn ";
		/// <summary>
		/// The handler name is the only value bound for this form.
		/// </summary>
		private static string _getHandlerConfigNormal =
			"AND a.Handler = ? ";
		/// <summary>
		/// Takes no parameter; on Oracle an empty handler name is stored as NULL, so the empty type
		/// is matched with IS NULL rather than with an equality test.
		/// </summary>
		private static string _getHandlerConfigEmptyOracle =
			"AND a.Handler IS NULL ";
		/// <summary>
		/// The literal 1 is written into the text rather than bound, so appending it leaves the
		/// parameter array unchanged.
		/// </summary>
		private static string _getCoreOnly =
			"AND a.CoreHandler = 1 ";
		/// <summary>
		/// One placeholder, the configuration id; GetHandlerConfigsSQL returns it whenever an id is
		/// given, ignoring type and coreOnly.
		/// </summary>
		private static string _getHandlerConfigsById =
			"SELECT DISTINCT (b.AlertHandlerConfigs_Idn), b.AlertHandlers_Idn, a.Handler, b.DisplayName, b.SourceCore, b.Revision, b.Configuration " +
			"FROM AlertHandlers a, AlertHandlerConfigs b " +
			"WHERE a.AlertHandlers_Idn = b.AlertHandlers_Idn AND b.AlertHandlerConfigs_Idn = ?";
		// Statement for deletion of an alert handler configuration
		private static string _deleteHandlerConfig = "DELETE FROM AlertHandlerConfigs WHERE AlertHandlerConfigs_Idn = ?";
		#endregion AlertHandlerConfigs

		#region AlertFilterConfigs

		// Statement to get all AlertFilterConfigs
		private static string _getAlertFilterConfigs = "SELECT * from AlertActionFilters";
		// Statement to get AlertFilterConfigs by name
		private static string _getAlertFilterConfigsByName = "SELECT * from AlertActionFilters WHERE DisplayName = ?";
		// Statement to get AlertFilterConfigs by name where not current config
		private static string _getAlertFilterConfigsByNameNotMe = "SELECT * from AlertActionFilters WHERE DisplayName = ? AND AlertActionFilters_Idn <> ?";
		#endregion

		#region MonitorLogFile
		private static string _getLogMonitorRuleIDs =
			"SELECT MonitorLogFileRules_Idn FROM MonitorLogFileRules";
		private static string _getLogMonitorRuleByID =
			"SELECT * FROM MonitorLogFileRules WHERE MonitorLogFileRules_Idn = ?";
		private static string _getLogMonitorRuleByName =
			"SELECT * FROM MonitorLogFileRules WHERE RuleName = ?";
		/// <summary>
		/// Bind the MonitorRule_Idn; the result holds the ids of every log file watched under that
		/// rule.
		/// </summary>
		private static string _getMonitoredLogIDs =
			"SELECT MonitorLogFile_Idn FROM MonitorLogFile WHERE MonitorRule_Idn = ?";
		private static string _getMonitoredLogByID =
			"SELECT * FROM MonitorLogFile WHERE MonitorLogFile_Idn = ?";
		/// <summary>
		/// File name first, rule id second; the getMonitoredLogByPath overload that takes arguments
		/// builds its array in that order.
		/// </summary>
		private static string _getMonitoredLogByPath =
			"SELECT * FROM MonitorLogFile WHERE FileName= ? AND MonitorRule_Idn = ?";
		private static string _getMonitoredLogRulesByLogID =
			"SELECT * FROM MonitorLogFileMap WHERE MonitorLogFile_Idn = ?";
		/// <summary>
		/// Bind the rule id first and the log file id second, the reverse of the order
		/// _removeMonitoredLogRule uses.
		/// </summary>
		private static string _getMonitoredLogRuleInfoByMapID =
			"SELECT * FROM MonitorLogFileMap WHERE MonitorLogFileRules_Idn = ? AND MonitorLogFile_Idn = ?";
		/// <summary>
		/// Columns run FileName, RolledFileName, MonitorWholeFile, MonitorRule_Idn; callers binding
		/// by hand must follow this order, not the argument order of addMonitoredLog.
		/// </summary>
		private static string _addMonitoredLog =
			"INSERT INTO MonitorLogFile (FileName, RolledFileName,MonitorWholeFile,MonitorRule_Idn) VALUES (?,?,?,?)";
		/// <summary>
		/// Eight placeholders in the listed column order, starting with the two keys of the map
		/// row.
		/// </summary>
		private static string _addMonitoredLogConfig =
			"INSERT INTO MonitorLogFileMap (MonitorLogFile_Idn,MonitorLogFileRules_Idn,Run_scan,Send_alert,Alert_severity,Alert_instance,Run_script,Script_path) VALUES (?,?,?,?,?,?,?,?)";
		private static string _addLogMonitorRule =
			"INSERT INTO MonitorLogFileRules (RuleName, RegularExpression) VALUES (?, ?)";
		private static string _updateMonitoredLog =
			"UPDATE MonitorLogFile SET FileName = ?, RolledFileName = ?, MonitorWholeFile = ? WHERE MonitorLogFile_Idn = ?";
		/// <summary>
		/// The six SET values come first and the two keys last, log file id then rule id, so the
		/// bound array has eight entries in that order.
		/// </summary>
		private static string _updateMonitoredLogConfig =
			"UPDATE MonitorLogFileMap SET Run_scan = ?, Send_alert = ?, Alert_severity = ?, Alert_instance = ?, Run_script = ?, Script_path = ? WHERE MonitorLogFile_Idn = ? AND MonitorLogFileRules_Idn = ?";
		/// <summary>
		/// Binds the rule name, then the regular expression, then the rule id for the WHERE.
		/// </summary>
		private static string _updateLogMonitorRule =
			"UPDATE MonitorLogFileRules SET RuleName = ?, RegularExpression = ? WHERE MonitorLogFileRules_Idn = ?";
		private static string _removeMonitoredLog =
			"DELETE FROM MonitorLogFile WHERE MonitorLogFile_Idn = ?";
		/// <summary>
		/// File name first, then rule id, the same order as _getMonitoredLogByPath.
		/// </summary>
		private static string _removeMonitoredLogByPath =
			"DELETE FROM MonitorLogFile WHERE FileName = ? AND MonitorRule_Idn = ?";
		private static string _removeLogMonitorRule =
			"DELETE FROM MonitorLogFileRules WHERE MonitorLogFileRules_Idn = ?";
		private static string _removeLogMonitorRuleByName =
			"DELETE FROM MonitorLogFileRules WHERE RuleName = ?";
		private static string _removeMonitoredLogRule =
			"DELETE FROM MonitorLogFileMap WHERE MonitorLogFile_Idn = ? AND MonitorLogFileRules_Idn = ?";
		/// <summary>
		/// Removes every map row for one rule, across all log files.
		/// </summary>
		private static string _removeMonitoredLogRuleByRuleID =
			"DELETE FROM MonitorLogFileMap WHERE MonitorLogFileRules_Idn = ?";
		/// <summary>
		/// Two placeholders: the alert id, then the ruleset id.
		/// </summary>
		private static string _getHealthContributor = "SELECT ContributeToHealth FROM AlertHealthContrib WHERE AlertId = ? AND AlertRulesets_Idn = ?";
		private static string _getAlertHealthContrib = "SELECT * FROM ALERTHEALTHCONTRIB";
		private static string _deleteAlertHealthContrib = "DELETE FROM ALERTHEALTHCONTRIB WHERE AlertRulesets_Idn = ?";
		#endregion MonitorLogFile

		#region MonitorServices and MonitorOSLogs
		// Statement to get MonitorServices
		private static string _getMonitorServicesByRuleIdn = "SELECT * FROM MonitorServices WHERE MonitorRules_Idn = ?";
		// Statement to get MonitorOSLogs
		private static string _getMonitorOSLogs = "SELECT * FROM MonitorOSLogs WHERE MonitorRules_Idn = ?";
		// Statement to get services by OSFamily
		private static string _getServicesByOSName =
			"SELECT Distinct(a.Name) FROM Services a, Operating_System b WHERE b.OSType LIKE ? AND a.Operating_System_Idn = b.Operating_System_Idn ORDER BY a.Name ASC";
		/// <summary>
		/// Inventory lookups keyed by COMPUTER_IDN; each of these statements takes one bound value.
		/// </summary>
		private static string _getComputerInfoById =
			"SELECT * FROM COMPUTER WHERE COMPUTER_IDN = ?";
		private static string _getTCPInfoById =
			"SELECT * FROM TCP WHERE COMPUTER_IDN = ?";
		private static string _getComputerSystemById =
			"SELECT * FROM COMPSYSTEM WHERE COMPUTER_IDN = ?";
		#endregion MonitorServices and MonitorOSLogs

		/// <summary>
		/// Every member is static, so an instance holds nothing and the constructor does no work.
		/// </summary>
		public SQLPackage()
		{

		}
		/// <summary>
		/// Joins the name filter to the base rule query and returns the name as the only value to
		/// bind.
		/// </summary>
		public static string GetLogFileRulesNameUniqueSQL(string name, out object [] p)
		{
			p = new object[]{name};
			return(_getLogFileRules + _getLogFileRulesByName);
		}
		public static string GetLogFileRulesSQL(string id, out object [] p)
		{
			// An empty id selects every rule and sets p to null. Any other value, null included
			// because null does not equal string.Empty, adds the id filter and binds that value.
			if( id == string.Empty)
			{
				p = null;
				return(_getLogFileRules);
			}
			else 
			{
				p = new object[]{id};
				return(_getLogFileRules + _getLogFileRulesById);
			}
		}
		public static string GetDeleteLogFileRulesSQL()
		{
			return _deleteLogFileRules;
		}
		public static string GetDeleteAlertRulesSQL()
		{
			return _deleteAlertRules;
		}
		/// <summary>
		/// Binds two values in order: the language for AlertStrings, then the AlertRulesets_Idn.
		/// Every join is outer, so a rule whose monitor, configuration or filter row is missing
		/// still comes back with NULLs in those columns. RuleName comes from the monitor rule for
		/// monitor-type alerts and from the localized string otherwise.
		/// </summary>
		public static string GetAlertRulesSQL()
		{
			return _getAlertRules;
		}
		public static string GetAllRulesetsHierarchySQL()
		{
			return _getAllRulesetHierarchy;
		}
		/// <summary>
		/// get the rulesets sql with given conditions
		/// </summary>
		/// <param name="id">pass value only when for retriving single ruleset</param>
		/// <param name="p">parameter binding objects</param>
		/// <returns></returns>
		public static string GetRulesetsSQL(string id, out object [] p)
		{
			// An empty id returns the whole ruleset list with p null; otherwise the id is the
			// single value bound for _getRulesetsById.
			if(id == string.Empty)
			{
				p = null;
				return(_getRulesets);
			}
			else
			{
				p = new object[]{id};
				return(_getRulesets + _getRulesetsById);
			}
		}
		public static string GetRulesetIncludesSQL()
		{
			return _getRulesetIncludes;
		}
		public static string GetDeleteRulesetIncludesSQL()
		{
			return _deleteRulesetIncludes;
		}
		/// <summary>
		/// The caller binds three values itself, since no array is returned: the language, then two
		/// CoreOnly values. Only AlertNames rows with a monitor type are listed, sorted by their
		/// localized text.
		/// </summary>
		public static string GetMonitorCategorySQL()
		{
			return _getMonitorCategory;
		}
		/// <summary>
		/// Takes the same three values as the monitor category query; the join is inner, so a
		/// category with no string in that language is dropped.
		/// </summary>
		public static string GetAlertCategorySQL()
		{
			return _getAlertCategory;
		}

		/// <summary>
		/// get the alert list sql 
		/// </summary>
		/// <param name="id">alert type (explicitly monitor category -> AlertNames_Idn; alert category ->AlertCategory_Idn)  </param>
		/// <param name="type">
		/// standardRoot -> all alerts with an alert category
		/// customRoot -> all monitors
		/// standardItem -> alert category
		/// customItem -> monitor category
		/// anything else -> all alerts and monitors
		/// </param>
		/// <param name="bIncludeMonitoring">values are true or false</param>
		/// <param name="coreOnly">pass 0 or 1 values</param>
		/// <param name="p">binding objects</param>
		/// <returns>sql query</returns>
		public static string GetAlertListSQL(string lang, string id, string type, bool bIncludeMonitoring, string coreOnly, out object [] p)
		{
			// The exclusion is used only by the standard and all branches; the custom branches
			// always add MonitorType IS NOT NULL instead.
			string include = (bIncludeMonitoring) ? String.Empty : _getStandardNoMonitor;
			// param1 fills the four placeholders of the base and where clauses, and param2 appends
			// the id for the one extra placeholder of the item branches.
			object[] param1 = new object[] {lang, 0, 0, coreOnly };
			object[] param2 = new object[] {lang, 0, 0, coreOnly, id };
			// Example: type "standardItem", id "7", bIncludeMonitoring false gives base, category
			// join, where, MonitorType IS NULL, category filter, order. It binds {lang, 0, 0,
			// coreOnly, "7"}, five values for five placeholders.
			if ("standardRoot".Equals(type))
			{ // no selection, just everything
				p = param1;
				// The join must precede the WHERE fragment, and include must follow it because it
				// starts with AND.
				return _getAlertList + _getStandardJoin + _getAlertListWhere + include + _getAlertListOrderBy;
			}
			else if ("customRoot".Equals(type))
			{
				p = param1;
				return _getAlertList + _getAlertListWhere + _getCustomWhere + _getAlertListOrderBy;
			}
			else if ("standardItem".Equals(type) && id != string.Empty)
			{ // specific alert category selected
				// This branch is reached only with a non-empty id; "standardItem" with an empty id
				// falls through to the last branch and lists everything.
				p = param2;
				return _getAlertList + _getStandardJoin + _getAlertListWhere + include + _getStandardWhere + _getAlertListOrderBy;
			}
			else if ("customItem".Equals(type) && id != string.Empty)
			{ // specific monitor type category selected
				p = param2;
				return _getAlertList + _getAlertListWhere + _getCustomWhere + _getCustomById + _getAlertListOrderBy;
			}
			else // all selected
			{
				// Any other type, including an item type with an empty id, lists all visible
				// alerts with no category join and binds the four common values.
				p = param1;
				return _getAlertList + _getAlertListWhere + include + _getAlertListOrderBy;
			}
		}

		/// <summary>
		/// Returns every handler with no filter and no parameters.
		/// </summary>
		public static string GetHandlersSQL()
		{
			return _getHandlers;
		}

		/// <summary>
		/// Get the handler configuration sql query
		/// </summary>
		/// <param name="type">type: "all" || "standard" || handlername (e.g. "email")</param>
		/// <param name="id">if passed, then use to get that specific configuration</param>
		/// <param name="p">sql binding array</param>
		/// <returns>sql query string</returns>
		public static string GetHandlerConfigsSQL(bool IsOracle, string id, string type, string coreOnly, out object [] p)
		{
			// An id takes precedence over type and coreOnly; only the id is bound.
			if (id == string.Empty)
			{
				string and_coreonly = string.Empty;
				// Only the exact text "1" adds the core-only filter, and the "all" branch never
				// uses it.
				if ("1".Equals(coreOnly))
					and_coreonly = _getCoreOnly;

				if ("all".Equals(type)) // "all"
				{
					p = null;
					return _getHandlerConfigsAll;
				}
				else if ("standard".Equals(type)) // "standard"
				{
					// Example: on Oracle, six names fill six != tests. Elsewhere, seven values
					// with the empty string sixth fill the seven NOT IN slots. Each array must
					// stay aligned with its statement.
					p = (IsOracle) ? new object[] { "executecore", "executeclient", "email", "snmptrap", "messagebox", "xmldoc" } : new object[] { "executecore", "executeclient", "email", "snmptrap", "messagebox", "", "xmldoc" };
					return ((IsOracle) ? _getHandlerConfigsStandardOnlyOracle : _getHandlerConfigsStandardOnly) + and_coreonly;
				}
				else if (IsOracle && type == string.Empty) // oracle && empty
				{
					// On Oracle an empty type selects handlers whose name is NULL and binds
					// nothing, so p is null.
					p = null;
					return _getHandlerConfigsByType + _getHandlerConfigEmptyOracle + and_coreonly;
				}
				else // by actual name
				{
					// Any other type, including an empty type on other databases, is bound as the
					// handler name; type "email" matches rows whose Handler equals email.
					p = new object[] { type };
					return _getHandlerConfigsByType + _getHandlerConfigNormal + and_coreonly;
				}
			}
			else // single entry
			{
				p = new object[] { id };
				return _getHandlerConfigsById;
			}
		}
		public static string GetDeleteHandlerConfigSQL()
		{
			return _deleteHandlerConfig;
		}

		public static string GetAlertFilterConfigsSQL()
		{
			return _getAlertFilterConfigs;
		}
		public static string GetAlertFilterConfigsByNameSQL()
		{
			return _getAlertFilterConfigsByName;
		}
		public static string GetAlertFilterConfigsByNameNotMeSQL()
		{
			return _getAlertFilterConfigsByNameNotMe;
		}
		/// <summary>
		/// get the alert email sql 
		/// </summary>
		/// <param name="id">alert email configuration id </param>
		/// <returns>sql query</returns>
		public static string GetAlertEmailSQL(string id)
		{
			
			// An empty id returns every email configuration with no placeholders. Any other id
			// returns the form filtered by AlertHandlerConfigs_Idn, whose one placeholder the
			// caller binds, since no array is returned.
			if(id == string.Empty)
			{
				return _getAlertEmail;
			}
			else 
			{
				return _getAlertEmailById;
			}
		}

		/// <summary>
		/// Statement for deletion of an AlertEmail
		/// </summary>
		/// <returns>sql statement for delete</returns>
		public static string GetDeleteAlertEmailSQL()
		{
			return _deleteAlertEmail;
		}

		public static string GetDeleteAlertFilterSQL()
		{
			return _deleteAlertFilter;
		}
		public static string getLogMonitorRuleIDs()
		{
			return _getLogMonitorRuleIDs;
		}
		public static string getLogMonitorRuleByID()
		{
			return _getLogMonitorRuleByID;
		}
		public static string getLogMonitorRuleByName()
		{
			return _getLogMonitorRuleByName;
		}
		public static string getMonitoredLogIDs()
		{
			return _getMonitoredLogIDs;
		}
		public static string getMonitoredLogByID()
		{
			return _getMonitoredLogByID;
		}
		/// <summary>
		/// Builds the array in the statement's order, path then rule id; the parameterless overload
		/// returns the same text for callers that bind the values themselves.
		/// </summary>
		public static string getMonitoredLogByPath(string path, int ruleID, out object [] p)
		{
			p = new object[]{path, ruleID};
			return _getMonitoredLogByPath;
		}
		public static string getMonitoredLogByPath()
		{
			return _getMonitoredLogByPath;
		}
		public static string getMonitoredLogRulesByLogID()
		{
			return _getMonitoredLogRulesByLogID;
		}
		public static string getMonitoredLogRuleInfoByMapID()
		{
			return _getMonitoredLogRuleInfoByMapID;
		}
		/// <summary>
		/// The arguments arrive as rule id and then the whole-file flag. The array puts
		/// monitorwholefile third and ruleID fourth to match the INSERT's column order.
		/// </summary>
		public static string addMonitoredLog(string filename, string backupfile,int ruleID, int monitorwholefile, out object [] p)
		{
			p = new object[]{filename,backupfile, monitorwholefile, ruleID};
			return _addMonitoredLog;
		}
		public static string addMonitoredLog()//use ? for bindings
		{
			return _addMonitoredLog;
		}
		public static string addMonitoredLogConfig()//use ? for bindings
		{
			return _addMonitoredLogConfig;
		}
		public static string addLogMonitorRule()
		{
			return _addLogMonitorRule;
		}
		public static string updateMonitoredLog(string filename, string backupfile,
			int monitorwholefile, int id, out object [] p)
		{
			// Array order follows the statement: file name, rolled file name, whole-file flag,
			// then the MonitorLogFile_Idn for the WHERE.
			p = new object[]{filename,backupfile,
																	  monitorwholefile,id};
			return _updateMonitoredLog;
		}

		public static string updateMonitoredLog()
		{
			return _updateMonitoredLog;
		}
		public static string updateLogMonitorRule()
		{
			return _updateLogMonitorRule;
		}
		public static string updateMonitoredLogConfig()
		{
			return _updateMonitoredLogConfig;
		}
		public static string removeMonitoredLog()
		{
			return _removeMonitoredLog;
		}
		public static string removeMonitoredLogByPath()
		{
			return _removeMonitoredLogByPath;
		}
		public static string removeLogMonitorRule()
		{
			return _removeLogMonitorRule;
		}
		public static string removeLogMonitorRuleByName()
		{
			return _removeLogMonitorRuleByName;
		}
		public static string removeMonitoredLogRule()
		{
			return _removeMonitoredLogRule;
		}
		public static string removeMonitoredLogRuleByRuleID()
		{
			return _removeMonitoredLogRuleByRuleID;
		}
		public static string GetComputerSystemById()
		{
			return _getComputerSystemById;
		}
		public static string GetTCPInfoById()
		{
			return _getTCPInfoById;
		}
		public static string GetComputerInfoById()
		{
			return _getComputerInfoById;
		}
		public static string GetMonitorOSLogs()
		{
			return _getMonitorOSLogs;
		}

		public static string GetAlertHealthContrib()
		{
			return _getAlertHealthContrib;
		}

		public static string GetHealthContributor()
		{
			return _getHealthContributor;
		}

		/// <summary>
		/// The getters from here on return fields declared in the Alerts region below. Static field
		/// initializers run before any static member reads them, so that declaration order has no
		/// effect.
		/// </summary>
		public static string GetAlertRulesetID()
		{
			return _getAlertRulesetID;
		}
		public static string GetMonitorRulesetID()
		{
			return _getMonitorRulesetID;
		}
		public static string GetAlertRuleFromRuleId()
		{
			return _getAlertRuleFromRuleId;
		}
		public static string GetMonitorRuleFromRuleId()
		{
			return _getMonitorRuleFromRuleId;
		}
		public static string GetEmailIdByConfigId()
		{
			return _getEmailIdByConfigId;
		}
		public static string GetConfigField()
		{
			return _getConfigField;
		}
		public static string GetAlertStatesById()
		{
			return _getAlertStatesById;
		}
		public static string DeleteEmailConfiguration()
		{
			return _deleteEmailConfiguration;
		}
		public static string DeleteAlertHealthContrib()
		{
			return _deleteAlertHealthContrib;
		}
		public static string GetHandlerConfigRowById()
		{
			return _getHandlerConfigRowById;
		}
		public static string GetAlertHandlers()
		{
			return _getAlertHandlers;
		}
		public static string GetHandlerstoRules()
		{
			return _getHandlerstoRules;
		}
		/// <summary>
		/// The statement binds a PossibleStates pattern first and the language second; names whose
		/// states match the pattern are left out.
		/// </summary>
		public static string GetAlertNames()
		{
			return _getAlertNames;
		}
		/// <summary>
		/// The text holds only the {1} marker, so string.Format needs at least two arguments before
		/// execution; a second argument "Name" yields ORDER BY MonitorNames.Name.
		/// </summary>
		public static string GetMonitorNames()
		{
			return _getMonitorNames;
		}
		public static string GetAlertRulesets()
		{
			return _getAlertRulesets;
		}
		public static string GetMonitorRulesets()
		{
			return _getMonitorRulesets;
		}
		public static string GetAlertRulesetById()
		{
			return _getAlertRulesetById;
		}
		public static string GetMonitorRulesetById()
		{
			return _getMonitorRulesetById;
		}
		public static string GetAlertRulesetRules()
		{
			return _getAlertRulesetRules;
		}
		public static string GetMonitorRulesetRules()
		{
			return _getMonitorRulesetRules;
		}
		public static string GetAlertRulesetRulesByState()
		{
			return _getAlertRulesetRulesByState;
		}
		public static string DeleteAlertRulesetById()
		{
			return _deleteAlertRulesetById;
		}
		public static string DeleteAlertRulesByRulesetId()
		{
			return _deleteAlertRulesByRulesetId;
		}
		public static string DeleteMonitorRulesetById()
		{
			return _deleteMonitorRulesetById;
		}
		public static string DeleteMonitorRulesByRulesetId()
		{
			return _deleteMonitorRulesByRulesetId;
		}
		public static string DeleteAlertRuleById()
		{
			return _deleteAlertRuleById;
		}
		public static string DeleteMonitorRuleById()
		{
			return _deleteMonitorRuleById;
		}
		public static string DeleteMonitorServicesByRuleIdn()
		{
			return _deleteMonitorServicesByRuleIdn;
		}
		public static string GetHandlerConfiguration()
		{
			return _getHandlerConfiguration;
		}
		public static string DeleteHandlerConfiguration()
		{
			return _deleteHandlerConfiguration;
		}
		public static string GetDetailsByHandler()
		{
			return _getDetailsByHandler;
		}
		public static string GetAlertRuleById()
		{
			return _getAlertRuleById;
		}
		public static string GetMonitorRuleById()
		{
			return _getMonitorRuleById;
		}
		public static string GetEmailConfigList()
		{
			return _getEmailConfigList;
		}
		public static string GetEmailConfigurationById()
		{
			return _getEmailConfigurationById;
		}
		public static string GetEmailConfigId()
		{
			return _getEmailConfigId;
		}
		public static string DeleteEmailHandlerConfiguration()
		{
			return _deleteEmailHandlerConfiguration;
		}
		public static string GetAlertRulesetsforDeploy()
		{
			return _getAlertRulesetsforDeploy;
		}
		public static string GetMonitorRulesetsforDeploy()
		{
			return _getMonitorRulesetsforDeploy;
		}
		public static string GetMonitorServicesByRuleIdn()
		{
			return _getMonitorServicesByRuleIdn;
		}
		public static string GetServicesByOSName()
		{
			return _getServicesByOSName;
		}
		public static string DeleteOSLogsByRuleIdn()
		{
			return _deleteOSLogsByRuleIdn;
		}
		public static string UpdateAlertRulesetsByID()
		{
			return _updateRulesetsById;
		}
		public static string UpdateMonitorRulesetsByID()
		{
			return _updateMonitorRulesetsById;
		}

		#region Alerts
		/// <summary>
		/// Two placeholders: the PossibleStates pattern excluded by NOT LIKE, then the language.
		/// </summary>
		private static string _getAlertNames = "SELECT * FROM AlertNames, AlertStrings WHERE AlertNames.AlertId = AlertStrings.StringId AND AlertNames.PossibleStates NOT LIKE ? AND AlertStrings.Lang = ?";
		private static string _getAlertStatesById = "SELECT * FROM ALERTNAMES WHERE AlertId = ?";
		private static string _getAlertRulesetID = "SELECT * FROM AlertRulesets WHERE RulesetName = ?";
        private static string _deleteAlertRulesetById = " DELETE FROM AlertRulesets WHERE AlertRulesets_Idn = ?";
        private static string _deleteAlertRulesByRulesetId = "DELETE FROM AlertRules WHERE AlertRulesets_Idn = ? ";
		private static string _getMonitorNames = "SELECT * FROM MonitorNames ORDER BY MonitorNames.{1}";

        /// <summary>
        /// Two bound RulesetStatic values, either of which admits a row; results are ordered by
        /// name.
        /// </summary>
        private static string _getAlertRulesets = "SELECT * FROM AlertRulesets WHERE RulesetStatic = ? or RulesetStatic = ? ORDER BY RulesetName";
		/// <summary>
		/// Compares against literals rather than placeholders, so the statement takes no
		/// parameters.
		/// </summary>
		private static string _getAlertRulesetsforDeploy = "SELECT * FROM ALERTRULESETS WHERE AlertRulesets_Idn != 2 AND RulesetStatic != 4 ORDER BY RulesetName";
		private static string _getAlertRulesetById = "SELECT * FROM AlertRulesets WHERE AlertRulesets_Idn = ?";
		private static string _getAlertRuleFromRuleId = "SELECT * FROM AlertRules WHERE AlertRules_Idn = ?";
		private static string _getMonitorRulesets = "SELECT * FROM MonitorRulesets WHERE RulesetStatic = ? or RulesetStatic = ? ORDER BY RulesetName";
		private static string _getMonitorRulesetsforDeploy = "SELECT * FROM MonitorRulesets WHERE RulesetStatic != 4 ORDER BY RulesetName";
		private static string _getMonitorRulesetID = "SELECT * FROM MonitorRulesets WHERE RulesetName = ?";
		private static string _getMonitorRulesetById = "SELECT * FROM MonitorRulesets WHERE MonitorRulesets_Idn = ?";
		private static string _getMonitorRuleFromRuleId = "SELECT * FROM MonitorRules WHERE MonitorRules_Idn = ?";
		private static string _deleteMonitorRulesetById = " DELETE FROM MonitorRulesets WHERE MonitorRulesets_Idn = ?";
		private static string _deleteMonitorRulesByRulesetId = "DELETE FROM MonitorRules WHERE MonitorRulesets_Idn = ? ";
		/// <summary>
		/// Binds the new RulesetStatic value first and the ruleset id second;
		/// _updateMonitorRulesetsById uses the same order.
		/// </summary>
		private static string _updateRulesetsById = "UPDATE ALERTRULESETS SET RULESETSTATIC = ? WHERE ALERTRULESETS_IDN = ?";
		private static string _updateMonitorRulesetsById = "UPDATE MONITORRULESETS SET RULESETSTATIC = ? WHERE MONITORRULESETS_IDN = ?";
		/// <summary>
		/// The comma join with configurations lists only handlers that have at least one
		/// configuration, each once because of DISTINCT.
		/// </summary>
		private static string _getHandlerstoRules = "SELECT DISTINCT a.AlertHandlers_Idn, a.Handler, a.ExecutablePath, a.CoreHandler, a.ConfigURL, a.UIControlType, a.UIControlFile, a.DisplayName as HandlerName FROM AlertHandlers a, AlertHandlerConfigs b WHERE a.AlertHandlers_Idn = b.AlertHandlers_Idn ";
		private static string _getAlertHandlers = "SELECT a.AlertHandlers_Idn, a.Handler, a.ExecutablePath, a.CoreHandler, a.ConfigURL, a.UIControlType, a.UIControlFile, a.DisplayName as HandlerName FROM AlertHandlers a";
		/// <summary>
		/// {0} is filled with the handler id by string.Format rather than bound. The left joins
		/// keep configurations that no rule uses, and a configuration used by several rules comes
		/// back once per rule.
		/// </summary>
		private static string _getHandlerConfiguration = "SELECT * FROM AlertHandlerConfigs  left join AlertRules on AlertHandlerConfigs.AlertHandlerConfigs_Idn = AlertRules.AlertHandlerConfigs_Idn left join AlertActionFilters on AlertRules.AlertActionFilters_Idn = AlertActionFilters.AlertActionFilters_Idn where AlertHandlerConfigs.AlertHandlers_Idn = {0}";
		private static string _getHandlerConfigRowById = "SELECT * FROM AlertHandlerConfigs left join AlertRules on AlertHandlerConfigs.AlertHandlerConfigs_Idn = AlertRules.AlertHandlerConfigs_Idn left join AlertActionFilters on AlertRules.AlertActionFilters_Idn = AlertActionFilters.AlertActionFilters_Idn where AlertHandlerConfigs.AlertHandlerConfigs_Idn = {0}";
		private static string _deleteHandlerConfiguration = "DELETE FROM AlertHandlerConfigs WHERE AlertHandlerConfigs_Idn = ?";
		private static string _getDetailsByHandler = "SELECT a.Handler, a.ExecutablePath, a.CoreHandler, a.ConfigURL, a.UIControlType, a.UIControlFile, a.DisplayName as HandlerName FROM AlertHandlers a WHERE a.AlertHandlers_Idn = ?";
		private static string _getConfigField = "SELECT CONFIGURATION FROM AlertHandlerConfigs WHERE AlertHandlerConfigs_Idn = ?";
		/// <summary>
		/// Only {1} appears, so string.Format needs two arguments with the rule id second. The
		/// inner comma joins drop a rule whose handler, configuration, name or string row is
		/// missing. The strings join has no language filter, so one rule can yield one row per
		/// language.
		/// </summary>
		private static string _getAlertRuleById = "SELECT a.AlertRules_Idn, a.AlertRulesets_Idn, c.AlertHandlerConfigs_Idn, a.AlertHandlers_Idn, a.AlertId, a.State, b.DisplayName as HandlerName, e.StringValue as AlertName, c.DisplayName FROM alertrules a, alerthandlers b, alerthandlerconfigs c, alertnames d, alertstrings e WHERE a.AlertRules_Idn = {1} AND c.alerthandlers_idn = b.alerthandlers_idn AND a.alerthandlerconfigs_idn = c.alerthandlerconfigs_idn AND a.alertid = d.alertid AND d.alertid = e.stringid";
		private static string _deleteAlertRuleById = "DELETE FROM AlertRules WHERE AlertRules_Idn = ?";
		private static string _getAlertRulesetRules = "SELECT a.AlertRules_Idn, a.AlertRulesets_Idn, a.AlertHandlerConfigs_Idn, a.AlertHandlers_Idn, a.AlertId, a.State, b.DisplayName as HandlerName, e.StringValue as AlertName, c.DisplayName FROM alertrules a, alerthandlers b, alerthandlerconfigs c, alertnames d, alertstrings e WHERE a.alertrulesets_idn = {1} AND c.alerthandlers_idn = b.alerthandlers_idn AND a.alerthandlerconfigs_idn = c.alerthandlerconfigs_idn AND a.alertid = d.alertid AND d.AlertId = e.StringId";
		/// <summary>
		/// Format index 1 is the ruleset id and index 2 the text placed inside the LIKE pattern, so
		/// a rule matches when its State contains that text anywhere.
		/// </summary>
		private static string _getAlertRulesetRulesByState = "SELECT a.AlertRules_Idn, a.AlertRulesets_Idn, a.AlertHandlerConfigs_Idn, a.AlertHandlers_Idn, a.AlertId, a.State, b.DisplayName as HandlerName, e.StringValue as AlertName, c.DisplayName FROM alertrules a, alerthandlers b, alerthandlerconfigs c, alertnames d, alertstrings e WHERE a.alertrulesets_idn = {1} AND c.alerthandlers_idn = b.alerthandlers_idn AND a.alerthandlerconfigs_idn = c.alerthandlerconfigs_idn AND a.alertid = d.alertid AND a.State like '%{2}%' AND d.alertid = e.stringid";
		/// <summary>
		/// {0} selects which monitornames column is returned as MonitorName and {1} is the ruleset
		/// id; both are filled with string.Format before execution.
		/// </summary>
		private static string _getMonitorRulesetRules = "SELECT a.MonitorRules_Idn, a.MonitorRulesets_Idn, a.MonitorId, a.Enabled, a.PollingInterval, a.WarningThreshold, a.CriticalThreshold, a.OSType, a.OSFamily, b.MonitorType as Monitortype, b.{0} as MonitorName FROM monitorrules a, monitornames b WHERE a.monitorrulesets_idn = {1} AND a.monitorid = b.monitorid";
		private static string _getMonitorRuleById = "SELECT a.MonitorRules_Idn, a.MonitorRulesets_Idn, a.MonitorId, a.Enabled, a.PollingInterval, a.WarningThreshold, a.CriticalThreshold, a.OSType, a.OSFamily, b.MonitorType as MonitorType, b.{0} as MonitorName FROM monitorrules a, monitornames b WHERE a.MonitorRules_Idn = {1} AND a.monitorid = b.monitorid";
		private static string _deleteMonitorRuleById = "DELETE FROM MonitorRules WHERE MonitorRules_Idn = ?";
		private static string _deleteMonitorServicesByRuleIdn = "DELETE FROM MonitorServices WHERE MonitorRules_Idn = ?";
		private static string _deleteOSLogsByRuleIdn = "DELETE FROM MonitorOSLogs WHERE MonitorRules_Idn = ?";
		/// <summary>
		/// One placeholder, the AlertHandlers_Idn; each row pairs an email configuration with its
		/// handler configuration's schedule and display name.
		/// </summary>
		private static string _getEmailConfigList = "SELECT a.AlertEmail_Idn, a.AlertHandlerConfigs_Idn, a.Subject, a.Distribution, a.Sender, a.SMTPServer, a.SMTPPort, a.SMTPUser, a.SMTPPassword, a.Body, b.AlertHandlers_Idn, b.WeekDays, b.StartTime, b.EndTime, b.DisplayName FROM AlertHandlerConfigs b, AlertEmail a WHERE b.AlertHandlerConfigs_Idn = a.AlertHandlerConfigs_Idn and b.AlertHandlers_Idn = ?";
		private static string _getEmailConfigurationById = "SELECT a.AlertHandlerConfigs_Idn, a.Subject, a.Distribution, a.Sender, a.SMTPServer, a.SMTPPort, a.SMTPUser, a.SMTPPassword, a.Body, b.AlertHandlers_Idn, b.WeekDays, b.StartTime, b.EndTime, b.DisplayName FROM AlertEmail a, AlertHandlerConfigs b WHERE a.AlertHandlerConfigs_Idn = b.AlertHandlerConfigs_Idn and a.AlertHandlerConfigs_Idn = ?";
		private static string _deleteEmailConfiguration = "DELETE FROM AlertEmail WHERE AlertHandlerConfigs_idn = ? ";
		/// <summary>
		/// {0} is the configuration id filled with string.Format, unlike _deleteEmailConfiguration,
		/// which binds its id.
		/// </summary>
		private static string _deleteEmailHandlerConfiguration = " DELETE FROM AlertHandlerConfigs WHERE AlertHandlerConfigs_idn = {0}";
		/// <summary>
		/// Two placeholders: the handler id, then the display name.
		/// </summary>
		private static string _getEmailConfigId = "SELECT * FROM AlertHandlerConfigs WHERE AlertHandlers_Idn = ? AND DisplayName = ? ";
		private static string _getEmailIdByConfigId = "SELECT * FROM AlertEmail WHERE AlertHandlerConfigs_Idn = ?";
		#endregion Alerts
	}
}
