/*
 * Business objects for the rules of a ruleset, in a monitor variant and an alert variant over a
 * shared RSRules base. Each variant turns a database row into an object (DataRowToRule), turns its
 * properties back into a column-name hashtable for writes (Bind_Properties_Rules), and decides
 * whether an existing row already matches it (IsRuleDuplicateOfMe). The base class drives saving:
 * UpdateRule binds properties, checks for duplicates, inserts or updates, writes secondary tables
 * and then calls RSMgr.SP.CreateSigFile. All database access goes through the static RSMgr
 * objects, so RSMgr.Init must first have been called with the matching ruleset type.
 */
using System;
using System.Xml.Schema;
using System.Data;
using System.Data.OleDb;
using System.DirectoryServices;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Net.Mail;
using CyviVia.AlertManager.Data;

namespace CyviVia.AlertManager.Business
{
	public class MonitorRules : RSRules
	{
		/// <summary>
		/// One OS log name with its severity; UpdateSecondaryTables casts every OSLogs entry to
		/// this type.
		/// </summary>
		public class LogSeverities
		{
			public string logName=string.Empty;
			public string severity=string.Empty;
		}

		/// <summary>
		/// Integer settings start at -1 and text at empty until they are set, typically from a row
		/// in DataRowToRule.
		/// </summary>
		private int _pollingInterval=-1;
		private int _enabled=-1;
		private ArrayList _alServices=null;
		private ArrayList _logSeverities=null;
		private int _warningThreshold=-1;
		private int _criticalThreshold=-1;
		private string _OSType=string.Empty;
		private string _OSFamily=string.Empty;
		private string _monitorType=string.Empty;

		/*********PROPERTIES***********************/

		public bool HasServices
		{
			get
			{
				// Each Has* flag is true when its digit character appears anywhere in MonitorType.
				// For example, "0127" turns on the enable/disable, polling interval, hit count and
				// OS log flags and leaves the others false.
				return !(_monitorType.IndexOf("5")==-1);
			}
		}

		public bool HasCriticalThreshold
		{
			get
			{
				return !(_monitorType.IndexOf("4")==-1);
			}
		}
		public bool HasOSLogs
		{
			get
			{
				return !(_monitorType.IndexOf("7")==-1);
			}
		}

		public bool HasWarningThreshold
		{
			get
			{
				return !(_monitorType.IndexOf("3")==-1);
			}
		}

		public bool HasHitCountThreshold
		{
			get
			{
				return !(_monitorType.IndexOf("2")==-1);
			}
		}

		public bool HasPollingInterval
		{
			get
			{
				return !(_monitorType.IndexOf("1")==-1);
			}
		}

		public bool HasEnableDisable
		{
			get
			{
				return !(_monitorType.IndexOf("0")==-1);
			}
		}

		public int PollingInterval
		{
			get{return _pollingInterval;}
			set{_pollingInterval = value;}
		}

		public string MonitorType
		{
			get{return _monitorType;}
			set{_monitorType = value;}
		}

		public int Enabled
		{
			get{return _enabled;}
			set{_enabled = value;}
		}

		public ArrayList Services
		{
			get{return _alServices;}
			set{_alServices = value;}
		}

		public ArrayList OSLogs
		{
			get{return _logSeverities;}
			set{_logSeverities = value;}
		}

		public int WarningThreshold
		{
			get{return _warningThreshold;}
			set{_warningThreshold = value;}
		}

		public int CriticalThreshold
		{
			get{return _criticalThreshold;}
			set{_criticalThreshold = value;}
		}

		public string OSType
		{
			get{return _OSType;}
			set{_OSType = value;}
		}

		public string OSFamily
		{
			get{return _OSFamily;}
			set{_OSFamily = value;}
		}
		/*******************************************/

		public MonitorRules()
		{
		}

		public MonitorRules( HybridDictionary dictionary )
		{
			Initialize( dictionary );
		}

		/// <summary>
		/// Builds a new rule that shares this instance's dictionary. Convert.ToInt32 throws
		/// InvalidCastException when an integer column is DBNull, so those columns must be
		/// populated. MonitorType is trimmed so that trailing spaces from the column take no part
		/// in later comparisons.
		/// </summary>
		public override RSRules DataRowToRule( DataRow dr )
		{
			return new MonitorRules( _dictionary )
			{
				Id					= Convert.ToInt32( dr["MonitorRules_Idn"] ),
				RulesetsId			= Convert.ToInt32( dr["MonitorRulesets_Idn"] ),
				RuleId				= dr["MonitorId"].ToString(),
				RuleName			= dr["MonitorName"].ToString(),
				PollingInterval		= Convert.ToInt32( dr["PollingInterval"] ),
				Enabled				= Convert.ToInt32( dr["Enabled"] ),
				WarningThreshold	= Convert.ToInt32( dr["WarningThreshold"] ),
				CriticalThreshold	= Convert.ToInt32( dr["CriticalThreshold"] ),
				OSType				= dr["OSType"].ToString(),
				OSFamily			= dr["OSFamily"].ToString(),
				MonitorType			= dr["MonitorType"].ToString().Trim()
			};
		}

		/// <summary>
		/// Maps properties to column names for InsertRule or UpdateRule. Null or empty text becomes
		/// DBNull, so NULL is stored instead of an empty string. Integer settings are written as
		/// they are, including the -1 defaults if they were never set.
		/// </summary>
		public override Hashtable Bind_Properties_Rules()
		{
			Hashtable ht = new Hashtable();

			ht["PollingInterval"] = PollingInterval;
			ht["Enabled"]		  = Enabled;
			ht["MonitorRulesets_Idn"] = RulesetsId;

			if((RuleId!=null) && (RuleId!=String.Empty))
				ht["MonitorId"]	= RuleId;
			else
				ht["MonitorId"]	= DBNull.Value;

			if((OSFamily!=null) && (OSFamily!=String.Empty))
				ht["OSFamily"]		  = OSFamily;
			else
				ht["OSFamily"]		  = DBNull.Value;

			if((OSType!=null) && (OSType!=String.Empty))
				ht["OSType"]		  = OSType;
			else
				ht["OSType"]		  = DBNull.Value;
			
			ht["WarningThreshold"]  = WarningThreshold;
			ht["CriticalThreshold"] = CriticalThreshold;
			

			return ht;
		}

		/// <summary>
		/// Matches only when every listed column agrees; text is compared case-insensitively and
		/// MonitorType is trimmed on both sides. The row's own id is not compared, so a rule saved
		/// unchanged matches its own row.
		/// </summary>
		protected override bool IsRuleDuplicateOfMe( DataRow dr )
		{
			bool sRetVal = false;
			
			if( 
				(Convert.ToInt32(dr["MonitorRulesets_Idn"])==RulesetsId)	&&
				(dr["MonitorId"].ToString().ToUpper() == RuleId.ToUpper()) &&
				(Convert.ToInt32(dr["PollingInterval"])==PollingInterval) &&
				(Convert.ToInt32(dr["Enabled"])==Enabled) &&
				(Convert.ToInt32(dr["WarningThreshold"])==WarningThreshold) &&
				(Convert.ToInt32(dr["CriticalThreshold"])==CriticalThreshold) &&
				(dr["OSType"].ToString().ToUpper() == OSType.ToUpper()) &&
				(dr["OSFamily"].ToString().ToUpper() == OSFamily.ToUpper()) && 
				(dr["MonitorType"].ToString().ToUpper().Trim() == MonitorType.ToUpper().Trim())
				)
			{
				// The service list is not part of the comparison, so a rule with services is never
				// reported as a duplicate, and UpdateRule always writes it.
				if(this.HasServices)
					sRetVal = false;
				else
					sRetVal = true;
			}

			return sRetVal;
		}

		public override void UpdateSecondaryTables()
		{
			if( HasServices ){
				// Hands the whole Services list to the data layer together with the ruleset and
				// rule ids.
				RSMgr.ManageRulesetsData.setRuleServices(RulesetsId, Id, Services);
			}
			if(HasOSLogs){
				// Existing log rows are removed first, so the table ends up holding exactly the
				// current OSLogs list. OSLogs must be non-null and hold only LogSeverities
				// entries; otherwise the loop or the cast throws.
				RSMgr.ManageRulesetsData.removeOSLogs(Id);
				for(int i=0; i < OSLogs.Count; i++){
					RSMgr.ManageRulesetsData.setOSLogs(Id, ((LogSeverities) OSLogs[i]).logName, ((LogSeverities) OSLogs[i]).severity);
				}
			}
		}

		/// <summary>
		/// When the type has OS logs, replaces OSLogs with a fresh list loaded for this rule's Id;
		/// the list stays empty if no rows come back. Otherwise returns OSLogs unchanged, which may
		/// be null.
		/// </summary>
		public ArrayList getMonitorOSLogs(){
			if(HasOSLogs){
				OSLogs = new ArrayList();
				DataTable dt =	RSMgr.ManageRulesetsData.getMonitorLogs(Id);
				if(dt != null && dt.Rows.Count >0){
					for(int i=0;i < dt.Rows.Count;i++){
						LogSeverities l = new LogSeverities();
						l.logName = dt.Rows[i]["LogName"].ToString();
						l.severity = dt.Rows[i]["Severity"].ToString();
						OSLogs.Add(l);
					}
				}        
			}
			return OSLogs;
		}
		/// <summary>
		/// Loads the services and OS logs kept outside the rule row. GetRulesetRules and
		/// GetRulesetRule call it right after DataRowToRule.
		/// </summary>
		public override void getSecondaryTableInfo()
		{
			if( HasServices )
			{
				DataTable dt = RSMgr.ManageRulesetsData.getRuleServices( Id );
				if( (dt != null) && ( dt.Rows != null ) )
				{
					// Services is replaced only when a table comes back, and each entry is the raw
					// ServiceName column value rather than a converted string.
					Services = new ArrayList();
					foreach( DataRow dr in dt.Rows )
						Services.Add( dr["ServiceName"] );
				}
			}
			if( HasOSLogs )
				OSLogs = getMonitorOSLogs();
		}
	}

	public class AlertRules : RSRules
	{
		public AlertRules()
		{
		}

		public AlertRules( HybridDictionary dictionary )
		{
			Initialize(dictionary);
		}

		/// <summary>
		/// Unlike MonitorRules, the result is built with the parameterless constructor, so its
		/// dictionary and connection string stay unset.
		/// </summary>
		public override RSRules DataRowToRule(DataRow dr)
		{
			ManageRulesets mrs = RSMgr.ManageRulesetsData;

			AlertRules am = new AlertRules();
			am.Id					= Convert.ToInt32(dr["AlertRules_Idn"]);
			am.RulesetsId			= Convert.ToInt32(dr["AlertRulesets_Idn"]);
			am.HandlerConfigsId		= Convert.ToInt32(dr["AlertHandlerConfigs_Idn"]);
			am.HandlersId			= Convert.ToInt32(dr["AlertHandlers_Idn"]);

			//State is a string and not an integer because it contains various bits -
			//extract the bits and popualte am.AlertStates with status.
			if( ( dr["State"] != DBNull.Value ) && ( dr["State"].ToString() != string.Empty ) )
			{
				// A value made only of spaces trims to empty and matches neither branch below.
				// That leaves States null and AlertStates at its default zeros.
				string states = dr["State"].ToString().Trim();
				if( states.Length > 1 )
				{
					am.States = states;
					for( int i = 0; i < states.Length; i++ )
						am.AlertStates[i] = Convert.ToInt32( states[ i ] ) - 48;
				}
				else if( ( states != null ) && ( states != string.Empty ) )
				{
					am.States = states;
					// With a single character, State is parsed as a number and also stored in
					// AlertStates[0]. A non-digit character makes the parse throw.
					am.State = Convert.ToInt32( states );
					am.AlertStates[ 0 ] = Convert.ToInt32( states[ 0 ] ) - 48;
				}
			}
			else
			{
				am.States = "";
				am.AlertStates = null;
			}

			am.ConfigName			= dr["DisplayName"].ToString();
			am.HandlerName			= dr["HandlerName"].ToString();
			am.RuleName				= dr["AlertName"].ToString();
			am.RuleId				= dr["AlertId"].ToString();	
			// The health flag comes from a separate lookup by alert id and ruleset, not from the
			// row itself.
			am.healthContributor	= mrs.GetHealthContributor( am.RuleId, am.RulesetsId );
			return am;
		}

		/// <summary>
		/// Zero ids and empty text become DBNull, so the row stores NULL rather than 0 or an empty
		/// string.
		/// </summary>
		public override Hashtable Bind_Properties_Rules()
		{
			Hashtable ht = new Hashtable();

			if( RulesetsId != 0 )
				ht["AlertRulesets_Idn"]  = RulesetsId;
			else
				ht["AlertRulesets_Idn"]  = DBNull.Value;

			if(HandlerConfigsId!=0)
				ht["AlertHandlerConfigs_Idn"]  = HandlerConfigsId;
			else
				ht["AlertHandlerConfigs_Idn"]  = DBNull.Value;

			if( HandlersId != 0 )
				ht["AlertHandlers_Idn"] = HandlersId;
			else
				ht["AlertHandlers_Idn"] = DBNull.Value;

			if((States!=null) && (States!=String.Empty))
				ht["State"] = States;
			else
				ht["State"] = DBNull.Value;

			if((RuleId!=null) && (RuleId!=String.Empty))
				ht["AlertId"]  = RuleId;
			else
				ht["AlertId"]  = DBNull.Value;

			// These columns are written as NULL for every alert rule.
			ht["Instance"] = DBNull.Value;
			ht["OSType"] = DBNull.Value;
			ht["OSFamily"] = DBNull.Value;
			ht["Terminal"] = DBNull.Value;
			

			return ht;

		}

		protected override bool IsRuleDuplicateOfMe( DataRow dr )
		{
			bool sRetVal = false;

			// Only the ruleset, the alert id (case-insensitive) and the handler configuration are
			// compared here; HandlersId is not.
			if(	(Convert.ToInt32(dr["AlertRulesets_Idn"]) == RulesetsId) &&
				(dr["AlertId"].ToString().ToUpper() == RuleId.ToUpper()) &&
				(Convert.ToInt32(dr["AlertHandlerConfigs_Idn"]) == HandlerConfigsId)
				)
			{
				// DBNull.Value.ToString() is an empty string, so a rule with empty States matches
				// a row whose State is NULL. Otherwise States is padded to five characters before
				// comparing: "0134" becomes "0134 ".
				if( (dr["State"] == DBNull.Value) && (States == System.DBNull.Value.ToString()))
				sRetVal = true;
				else if( dr["State"].ToString() == States.PadRight(5, ' ') )//NOTE: Use States.PadRight(5, ' ') to process "00000 " note the trailing space.
				sRetVal = true;
			}

			return sRetVal;
		}

		public override void UpdateSecondaryTables()
		{
			// The health flag is keyed by ruleset and alert id rather than by the rule's own Id.
			RSMgr.ManageRulesetsData.setRuleHealthContrib(RulesetsId, RuleId, healthContributor);     
		}

	}

	/// <summary>
	/// Holds the fields both variants map to columns. Here Bind_Properties_Rules and DataRowToRule
	/// return null and the duplicate test always matches. As a result, a plain RSRules never writes
	/// a row while its ruleset has any rule for its State.
	/// </summary>
	public class RSRules
	{
		#region Data Elements
		protected HybridDictionary	_dictionary;
		protected String			_connectionString;

		private int				_id;
		private int				_rulesets_Idn;
		private int				_handlerConfigs_Idn;
		private int				_handlers_Idn;
		private int				_state;
		/// <summary>
		/// Five slots, one per character of States. AlertRules.DataRowToRule fills them and
		/// StateStrings reads them.
		/// </summary>
		private int[]			_alertStates=new int[5];
		private string			_ruleName;
		private string			_handlerName;
		private string			_configName;
		private string			_ruleId;
		private string			_states;
		private bool			_healthContrib = false;

		/// <summary>
		/// The values match the digit values parsed from the State column, so digit 4 is Critical.
		/// All (0) has no display text in StateStrings or StateString.
		/// </summary>
		public enum StateEnum
		{
			All				= 0, 
			Information		= 1,
			Ok				= 2,
			Warning			= 3, 
			Critical		= 4, 
		}

		#endregion
		#region constructors
		public RSRules( HybridDictionary dictionary)
		{
			Initialize(dictionary);
		}

		public RSRules(){}

		/// <summary>
		/// Requires a "ConnectionString" entry; if it is missing, the indexer yields null and
		/// ToString throws.
		/// </summary>
		protected virtual void Initialize( HybridDictionary dictionary )
		{		
			_dictionary			= dictionary;
			_connectionString	= dictionary["ConnectionString"].ToString();
		}
		#endregion


		#region Database Overis
		public int Id
		{
			get{ return _id;}
			set{ _id = value;}
		}

		public int RulesetsId
		{
			get{ return _rulesets_Idn;}
			set{ _rulesets_Idn = value;}
		}

		public int HandlerConfigsId
		{
			get{ return _handlerConfigs_Idn;}
			set{ _handlerConfigs_Idn = value;}
		}

		public int HandlersId
		{
			get{ return _handlers_Idn;}
			set{ _handlers_Idn = value;}
		}

		public int State
		{
			get{ return _state;}
			set{ _state = value;}
		}

		public int[] AlertStates
		{
			get{return _alertStates;}
			set{_alertStates=value;}
		}

		public string States
		{
			get{return _states;}
			set{_states=value;}
		}

		/// <summary>
		/// Gives one localized label per character of States, taken from the matching AlertStates
		/// slot; slots holding All or an unknown value stay null. States must be non-null. A rule
		/// read with a NULL State (States "", AlertStates null) returns five nulls.
		/// </summary>
		public string[] StateStrings
		{
			get
			{
				string[] stateStrArray = new string[5];
				for( int i = 0; i < _states.Length; i++ )
				{
					if( _alertStates[ i ] == Convert.ToInt32( StateEnum.Ok ) )
						stateStrArray[i] = L10n.GetString( "AlertState.Ok" );
					
					if( _alertStates[ i ] == Convert.ToInt32( StateEnum.Information ) )
						stateStrArray[i] = L10n.GetString( "AlertState.Information" );
					
					if( _alertStates[ i ] == Convert.ToInt32( StateEnum.Warning ) )
						stateStrArray[i] = L10n.GetString( "AlertState.Warning" );
					
					if( _alertStates[ i ] == Convert.ToInt32( StateEnum.Critical ) )
						stateStrArray[i] = L10n.GetString( "AlertState.Critical" );
				}
				return stateStrArray;
			}
		}

		public string StateString
		{
			get
			{
				// Describes the single State value. 0 (All) and any value outside 1 to 4 give the
				// "not configured" text, and that includes multi-character States, where State
				// stays 0.
				if( _state == Convert.ToInt32( StateEnum.Ok ) )
					return L10n.GetString( "AlertState.Ok" );

				if( _state == Convert.ToInt32( StateEnum.Information ) )
					return L10n.GetString( "AlertState.Information" );

				if( _state == Convert.ToInt32( StateEnum.Warning ) )
					return L10n.GetString( "AlertState.Warning" );

				if( _state == Convert.ToInt32( StateEnum.Critical ) )
					return L10n.GetString( "AlertState.Critical" );

				return L10n.GetString( "Alerts.NotConfigured" );
			}
		}

		public string RuleName
		{
			get{ return _ruleName;}
			set{ _ruleName = value;}
		}

		public string HandlerName
		{
			get{ return _handlerName;}
			set{ _handlerName = value;}
		}

		public string ConfigName
		{
			get{ return _configName;}
			set{ _configName = value;}
		}

		public string RuleId
		{
			get{ return _ruleId;}
			set{ _ruleId = value;}
		}

		public bool healthContributor
		{	
			get { return _healthContrib; }
			set { _healthContrib = value; }
		}

		#endregion

		#region Helpers
		public string CurrentLanguage 
		{
			get
			{
	   			return RSMgr.ManageRulesetsData.CurrentLanguage;
			}
		}

		public DataSet GetRuleNames()
		{
	   		return RSMgr.ManageRulesetsData.GetRuleNames();
	   
		}
		/// <summary>
		/// Subclasses return the column-name-to-value map that UpdateRule passes to InsertRule or
		/// UpdateRule.
		/// </summary>
		public virtual Hashtable Bind_Properties_Rules()
		{
			return null;//Overwritten by subclasses
		}

		public virtual RSRules DataRowToRule( DataRow dr )
		{
			return null;//Overwritten by subclasses
		}

		/// <summary>
		/// The base answer is always a match; subclasses narrow it to rows with the same settings.
		/// </summary>
		protected virtual bool IsRuleDuplicateOfMe( DataRow dr )
		{
			return true;
		}

		/// <summary>
		/// Loads the rules of this rule's ruleset filtered by its State and stops at the first row
		/// IsRuleDuplicateOfMe accepts. A null table counts as no duplicate.
		/// </summary>
		public bool DuplicateRuleExist()
		{
			bool sRetVal = false;

			DataTable dt = RSMgr.ManageRulesetsData.
				GetRulesetRules( RulesetsId, State );

			if( dt != null )
			{
				for( int i = 0; !sRetVal && ( i < dt.Rows.Count ); i++ )
				{
					sRetVal = IsRuleDuplicateOfMe( dt.Rows[i] );
				}
			}

			return sRetVal;
		}

		public virtual void UpdateSecondaryTables()
		{
			//does nothing.
		}
		
		public virtual void getSecondaryTableInfo()
		{
			//does nothing.
		}

		public void DeleteRule( int ruleId )
		{
			// The ruleset is found through the rule id, so this must run before the rule row is
			// deleted.
			ModifyRulesetTimeFromRuleId( ruleId );
			RSMgr.ManageRulesetsData.DeleteRuleById(ruleId);
		}

		public bool Update()
		{
			return UpdateRule( this.Id );
		}

		/// <summary>
		/// Pass -1 to insert a new rule, or an existing rule id to update it. Properties are bound
		/// before the duplicate check. Returns true only when the rule row was written.
		/// </summary>
		public bool UpdateRule( int ruleId_p )
		{
			bool retVal = false;
			
			ManageRulesets mrd = RSMgr.ManageRulesetsData;

			Hashtable ht = Bind_Properties_Rules();

			if( !(DuplicateRuleExist()) )
			{
				if( ruleId_p == -1 )
					retVal = mrd.InsertRule( ht );
				else
				  	retVal = mrd.UpdateRule( ht, ruleId_p );

				// Secondary tables are keyed by Id, so a newly inserted rule gets its Id before
				// UpdateSecondaryTables runs. The ruleset time is updated last.
				if( retVal )
				{
					// The new rule's id, which InsertRule puts in the hash.
					if( ruleId_p == -1 )
						Id = Convert.ToInt32( ht[ "RulesId" ] );
					UpdateSecondaryTables();
					ModifyRulesetTime( RulesetsId );
				}
			}
			else
			{
				// When a matching rule already exists, nothing is written to the rule table and
				// false is returned. Secondary tables are still saved and CreateSigFile still
				// runs, but the ruleset date is not updated.
				UpdateSecondaryTables();
				RSMgr.SP.CreateSigFile();
			}
			

			return retVal;
		}

		public bool AddRule()
		{
			return UpdateRule( -1 );
		}
	   
		/// <summary>
		/// Runs after each successful save and before each delete: CreateSigFile is called first,
		/// then the ruleset's date and time are updated.
		/// </summary>
		public void ModifyRulesetTime( int rulesetId )
		{
			RSMgr.SP.CreateSigFile();
			RSMgr.ManageRulesetsData.UpdateRulesetDateTime( rulesetId );
		}

		public void ModifyRulesetTimeFromRuleId( int ruleId )
		{
			ModifyRulesetTime( RSMgr.ManageRulesetsData.GetRulesetByRuleId(ruleId) );
		}

		public int[] GetPossibleStates( string Id )
		{
			return RSMgr.ManageRulesetsData.GetStatesById( Id );
		}

		/// <summary>
		/// Each row becomes an object of the calling instance's variant, so call this on a
		/// MonitorRules or an AlertRules. Every rule also has its secondary data loaded. A null
		/// table gives an empty list.
		/// </summary>
		public ArrayList GetRulesetRules( int rulesetId, int state )
		{
			ManageRulesets mrd = RSMgr.ManageRulesetsData;

			RSRules rule = null;
			ArrayList rulesetRules = new ArrayList();
			DataTable ruleTable = RSMgr.ManageRulesetsData.GetRulesetRules( rulesetId, state );

			if( ruleTable != null )
			{
				for( int i = 0; i < ruleTable.Rows.Count; i++ )
				{
					rule = DataRowToRule( ruleTable.Rows[i] );
					rule.getSecondaryTableInfo();
					rulesetRules.Add( rule );
				}
			}

			return rulesetRules;
		}

		/// <summary>
		/// Returns null unless the lookup yields exactly one row.
		/// </summary>
		public RSRules GetRulesetRule( int ruleId )
		{
			RSRules rule = null;
			DataTable ruleTable = RSMgr.ManageRulesetsData.GetRuleData( ruleId );
			
			if( ( ruleTable != null ) && ( ruleTable.Rows.Count == 1 ) )
			{
				rule = DataRowToRule( ruleTable.Rows[ 0 ] );
				rule.getSecondaryTableInfo();
			}

			return rule;
		}
		
		public DataTable GetAllServices( string osName ){
			// Passes the OS name straight to the data layer and returns its table unchanged.
			return RSMgr.ManageRulesetsData.GetAllServices(osName);
		}

		#endregion
	}//class RSRules
}
