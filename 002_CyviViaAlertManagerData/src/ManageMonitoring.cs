using System;
using System.Collections;
using System.Data;

using CyviVia.DataServices;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.AlertManager.Data
{
	/// <summary>
	/// Summary description for ManageMonitoring.
	/// </summary>
	public class ManageMonitoring : ManageRulesets
	{
		/// <summary>
		/// class constructor, need to get the connection string to create rulesets
		/// </summary>
		/// <param name="connectionString">the coneection string to create ruleset object</param>
		public ManageMonitoring(string connectionString)
		{
			// Initialize is virtual, so the override below also runs its base version before the
			// monitor-specific SQL is assigned.
			Initialize(connectionString);
		}

		/// <summary>
		/// initialize the member variables and for class instantiation
		/// </summary>
		/// <param name="connectionString"></param>
		protected  override void Initialize(string connectionString)
		{
			//make sure to initialize base class
			base.Initialize(connectionString);

			DeleteRuleByIDSQL				= SQLPackage.DeleteMonitorRuleById();
			GetRuleByIDSQL					= SQLPackage.GetMonitorRuleById();
			GetRuleFromRuleIDSQL			= SQLPackage.GetMonitorRuleFromRuleId();
			GetRuleNamesSQL					= SQLPackage.GetMonitorNames();
			GetRulesetRulesSQL				= SQLPackage.GetMonitorRulesetRules();
			// Empty strings mark operations monitor rules do not have; DeleteHealthContribute in
			// the alert class skips its delete when the SQL is empty, and the same check is needed
			// anywhere this SQL is used.
			GetRulesetRulesByStateSQL		= string.Empty;
			DeleteHealthContribSQL			= string.Empty;
			DeleteRulesByRulesetIdSQL		= SQLPackage.DeleteMonitorRulesByRulesetId();
			DeleteRulesetByIdSQL			= SQLPackage.DeleteMonitorRulesetById();
			// string.Format with no arguments returns the text as is, but any brace in the SQL
			// would make it throw.
			GetRulesetsSQL					= string.Format(SQLPackage.GetMonitorRulesets());
			GetRulesetsForDeploySQL			= string.Format(SQLPackage.GetMonitorRulesetsforDeploy());
			GetRulesetIDSQL					= SQLPackage.GetMonitorRulesetID();
			GetRulesetByRuleIDSQL			= SQLPackage.GetMonitorRulesetById();
			
			// These names tie the shared ruleset code to the monitor tables; they must match the
			// column list returned by RuleColumns.
			RulesetsTableName				= "MonitorRulesets";
			RulesTableName					= "MonitorRules";
			RulesetsIdnColumnName			= "MonitorRulesets_Idn";		
		}	
		
		/// <summary>
		/// returns an array list of the columns name for monitor rules
		/// </summary>
		/// <returns></returns>
		protected override string[] RuleColumns()
		{
			// Order matters if the base class pairs these names with values by position.
			return (new string[]{"MonitorRulesets_Idn", "MonitorId", "Enabled", "PollingInterval", "WarningThreshold", "CriticalThreshold", "OSType", "OSFamily"});
		}		

		//-------------------------------------------------------------------------

		/// <summary>
		/// set the services for the files and directories if there are any
		/// </summary>
		/// <param name="rulesetId"></param>
		/// <param name="ruleIdn"></param>
		/// <param name="alSvc"></param>
		/// <returns></returns>
		public override bool setRuleServices(int rulesetId, int ruleIdn, ArrayList alSvc)
		{
			//remove all old services
			removeRuleServices(ruleIdn);

			//add the services for the given alert rule
			return addRuleServices(rulesetId, ruleIdn, alSvc);	
		}

		/// <summary>
		/// sets the os logs for a given rule
		/// </summary>
		/// <param name="ruleIdn">rule to set os logs for</param>
		/// <returns>true/false</returns>
		public override bool setOSLogs(int ruleIdn, string logName, string severity)
		{
			// Any insert failure turns into false, so the caller cannot tell a failed insert from
			// other faults.
			try
			{
				//do the insert for the data needed
				if (!addOSLogs(ruleIdn, logName, severity))
					return false;

				return true;
			}
			catch (Exception)
			{
				return false;	
			}
		}

		/// <summary>
		/// delete all the os logs for a given rule
		/// </summary>
		/// <param name="ruleIdn">rule to delete os logs for</param>
		/// <returns>true/false</returns>
		public override bool removeOSLogs(int ruleIdn)
		{
			try
			{
				//start up the logs database
				using(IDatabase db = DBProvider.GetDatabaseInstance())
				{
					// Unlike removeRuleServices, a failed delete here is reported as false instead
					// of thrown.
					db.ExecuteNonQuery(SQLPackage.DeleteOSLogsByRuleIdn(), ruleIdn); //perform the delete
				}
				return true;
			}
			catch (Exception)
			{
				return false;	
			}
		}

		/// <summary>
		/// sets the os logs for a given rule
		/// </summary>
		/// <param name="ruleIdn"></param>
		/// <param name="logName"></param>
		/// <param name="severity"></param>
		/// <returns></returns>
		public bool addOSLogs(int ruleIdn, string logName, string severity)
		{
			bool bRes = true;

			//for now don't try to do an update, jsut insert and delete everytime
			string[] columns	= new string[]{"MonitorRules_Idn","LogName","Severity"};
			// The placeholder strings are overwritten right below; only ruleIdn in slot 0 is kept.
			object[] values		= new object[]{ruleIdn,"LogName","Severity"};

			values[1] = logName;
			values[2] = severity;

			try
			{
				// Each call opens its own database handle, so repeated inserts do not share a
				// transaction.
				using(CyviViaDatabase db = _provider.Database)
				{
					//update or insert the rows needed
					db.ExecuteInsert("MonitorOSLogs", columns, values);
				}
			}
			catch (Exception)
			{
				bRes = false;
			}

			return bRes;
		}

		/// <summary>
		/// remove the services that were setup for a rule
		/// </summary>
		/// <param name="ruleIdn"></param>
		public void removeRuleServices(int ruleIdn)
		{
			//do the delete of rows
			try
			{
				//open the database and delete the services
				using(IDatabase db = DBProvider.GetDatabaseInstance())
				{
					//perform the delete
					db.ExecuteNonQuery(SQLPackage.DeleteMonitorServicesByRuleIdn(), ruleIdn); 
				}
			}
			catch(Exception e)
			{
				//rethrow the exception back up the stack
				throw e;
			}
		}

		/// <summary>
		/// remove the rule services for a given ruleset, first do a search on the rules by ruleset Id,
		/// then delete the services for those rules.
		/// </summary>
		/// <param name="ruleSetIdn"></param>
		public override void removeRuleServicesByRulesetId(int ruleSetIdn)
		{
			//1st get details about a given ruleset
			DataTable dt = GetRulesetRules(ruleSetIdn,0);

			//check the pointer
			if(dt != null && dt.Rows != null)
			{
				//do the foreach loop
				foreach(DataRow r in dt.Rows)
				{
					//delete every occurence of this column
					removeRuleServices(Convert.ToInt32(r["MonitorRules_Idn"]));
				}
			}
		}

		/// <summary>
		/// add services to a given rule (for 2.x style level rules)
		/// </summary>
		/// <param name="rulesetId"></param>
		/// <param name="ruleIdn"></param>
		/// <param name="alSvc"></param>
		/// <returns></returns>
		public bool addRuleServices(int rulesetId, int ruleIdn, ArrayList alSvc)
		{
			// Services inserted before a failure stay in the table; a false result can mean a
			// partial set.
			bool bRes = true;
			int counter;

			//for now don't try to do an update, jsut insert 
			string[] columns	= new string[]{"MonitorRules_Idn","ServiceName"};
			// One values array is reused for every row, with only the service name changed per
			// pass; a null or empty list inserts nothing and returns true.
			object[] values		= new object[]{ruleIdn,"ServiceName"};

			//do the insert for the new data if the values are given
			if(alSvc != null)
			{
				// For three services a failure on the second leaves the first stored and skips the
				// third.
				for(counter = 0; counter < alSvc.Count; counter++)
				{
					//add the service here
					values[1] = alSvc[counter].ToString();

					try
					{
						using(CyviViaDatabase db = _provider.Database)
						{
							//update or insert the rows needed
							db.ExecuteInsert("MonitorServices", columns, values);
						}
					}
					catch (Exception)
					{
						bRes = false;
						break;
					}
				}
			}

			return bRes;
		}

		/// <summary>
		/// get a list of monitor logs from a certain rule
		/// </summary>
		/// <param name="ruleIdn"></param>
		/// <returns></returns>
		public override DataTable getMonitorLogs(int ruleIdn)
		{
			//init the datatable object
			DataTable dt = null;
    
			// A query failure is swallowed and null is returned, so callers must handle a null
			// table as well as an empty one.
			try
			{
				//get the os logs for this rule
				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					dt = db.ExecuteDataTable(SQLPackage.GetMonitorOSLogs(), ruleIdn);
				}
			}
			catch (Exception)
			{
			}

			return dt;
		}

		/// <summary>
		/// get a list of services that needs to be monitored for a given rule
		/// </summary>
		/// <param name="ruleIdn"></param>
		/// <returns></returns>
		public override DataTable getRuleServices(int ruleIdn)
		{
			//init the datatable object
			DataTable dt = null;
    
			// Errors give null, the same as getMonitorLogs.
			try
			{
				//get the services for this rule
				using (IDatabase db = DBProvider.GetDatabaseInstance())
				{
					dt = db.ExecuteDataTable(SQLPackage.GetMonitorServicesByRuleIdn(), ruleIdn);
				}
			}
			catch (Exception)
			{
			}

			return dt;
		}
	}
}
