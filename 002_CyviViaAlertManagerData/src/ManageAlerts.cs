using System;
using System.Data;

using CyviVia.DataServices;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.AlertManager.Data
{
	/// <summary>
	/// Summary description for ManageAlerts.
	/// </summary>
	public class ManageAlerts : ManageRulesets
	{
		/// <summary>
		/// class constructor, need to get the connection string to create rulesets
		/// </summary>
		/// <param name="connectionString">the coneection string to create ruleset object</param>
		public ManageAlerts(string connectionString)
		{
			// Runs the alert override of Initialize, which sets the base members first.
			Initialize(connectionString);
		}

		/// <summary>
		/// initialize the member variables and for class instantiation
		/// </summary>
		/// <param name="connectionString"></param>
		protected override void Initialize(string connectionString)
		{
			//make sure to initialize base class
			base.Initialize(connectionString);

			DeleteRuleByIDSQL				= SQLPackage.DeleteAlertRuleById();
			GetRuleByIDSQL					= SQLPackage.GetAlertRuleById();
			GetRuleFromRuleIDSQL			= SQLPackage.GetAlertRuleFromRuleId();
			GetRuleNamesSQL					= SQLPackage.GetAlertNames();
			GetRulesetRulesByStateSQL		= SQLPackage.GetAlertRulesetRulesByState();
			GetRulesetRulesSQL				= SQLPackage.GetAlertRulesetRules();
			// Alert rules have a health-contribution delete, which monitor rules leave empty.
			DeleteHealthContribSQL			= SQLPackage.DeleteAlertHealthContrib();
			DeleteRulesByRulesetIdSQL		= SQLPackage.DeleteAlertRulesByRulesetId();
			DeleteRulesetByIdSQL			= SQLPackage.DeleteAlertRulesetById();
			GetRulesetsSQL					= string.Format(SQLPackage.GetAlertRulesets());
			GetRulesetsForDeploySQL			= string.Format(SQLPackage.GetAlertRulesetsforDeploy());
			GetRulesetIDSQL					= SQLPackage.GetAlertRulesetID();
			GetRulesetByRuleIDSQL			= SQLPackage.GetAlertRulesetById();
			
			RulesetsTableName				= "AlertRulesets";
			RulesTableName					= "AlertRules";
			RulesetsIdnColumnName			= "AlertRulesets_Idn";			
		}

		/// <summary>
		/// returns an array list of the columns name for alert rules
		/// </summary>
		/// <returns></returns>
		protected override string[] RuleColumns()
		{
			return (new string[]{"AlertRulesets_Idn", "AlertHandlerConfigs_Idn", "AlertHandlers_Idn", "State", "AlertId", "OSType", "OSFamily", "Terminal"});
		}


		//------------------------------------------------------------------

		/// <summary>
		/// gets the health contribution state for a given ruleset and for a given alert Id
		/// </summary>
		/// <param name="alertId"></param>
		/// <param name="RulesetId"></param>
		/// <returns></returns>
		public override bool GetHealthContributor(string alertId, int RulesetId)
		{
			// Any failure, including a missing row read as DBNull, ends in false, the same as
			// "does not contribute".
			try
			{
				//define something
				int bRes;

				//get a database handle
				using(IDatabase db = DBProvider.GetDatabaseInstance())
				{
					//read the health contribution value
					bRes = Convert.ToInt32(db.ExecuteScalar(SQLPackage.GetHealthContributor(), alertId, RulesetId));
				}

				//return that we worked without an error
				return Convert.ToBoolean(bRes);
			}
			catch (Exception)
			{
				//don't do anything
			}
			// Reached only when the query or conversion threw.
			return false;
		}

		/// <summary>
		/// sets the health state: on / off for a given ruleset and for a given alert id
		/// </summary>
		/// <param name="rulesetId"></param>
		/// <param name="alertId"></param>
		/// <param name="bContributes"></param>
		/// <returns></returns>
		public override bool setRuleHealthContrib(int rulesetId, string alertId, bool bContributes)
		{
			//define the columns now
			string[] columns	= new string[]{"AlertRulesets_Idn","AlertId","ContributeToHealth"};
			// The same values serve for update and insert, so a matched row is overwritten with
			// all three columns.
			object[] values		= new object[]{rulesetId,alertId,bContributes};

			try
			{
				using(CyviViaDatabase db = _provider.Database)
				{
					// The whole health-contribution table is read and scanned in memory instead of
					// filtered in SQL.
					string strSQL = string.Format(SQLPackage.GetAlertHealthContrib());
					DataTable tmpTable = db.ExecuteDataTable(strSQL);
                        
					// A null table skips both branches, so nothing is written yet true is still
					// returned.
					if(tmpTable != null && tmpTable.Rows.Count > 0)
					{
						//loop through the ids to find the key id properly
						for(int x = 0; x < tmpTable.Rows.Count; x++)
						{
							//compare the id
							if(tmpTable.Rows[x]["AlertId"].ToString().ToUpper() == alertId.ToString().ToUpper() &&
							   Convert.ToInt32(tmpTable.Rows[x]["Alertrulesets_Idn"]) == rulesetId)
							{
								//update the record
								db.ExecuteUpdate("AlertHealthContrib", columns, values, Convert.ToInt32(tmpTable.Rows[x]["AlertHealthContrib_Idn"]));
								// Only the first matching row is updated; duplicates with the same
								// id and ruleset are left as they are.
								break;
							}
							else if (x == tmpTable.Rows.Count - 1)
							{
								// An insert happens only after the last row fails to match; the id
								// match ignores case.
								db.ExecuteInsert("AlertHealthContrib", columns, values);
							}
						}
					}
					else if(tmpTable != null)
					{
						//no records yet, insert the first one
						db.ExecuteInsert("AlertHealthContrib", columns, values);
					}

				}
				// True covers update, insert, and the null-table case where nothing was written.
				return true;
			}
			catch (Exception)
			{
				return false;	
			}
		}

		/// <summary>
		/// deletes the health contribute options
		/// </summary>
		/// <param name="rulesetId"></param>
		public override void DeleteHealthContribute(int rulesetId)
		{
			//delete the health contribute
			if(DeleteHealthContribSQL != String.Empty)
			{
				//do the delete now
				try
				{
					//make sure to cleanup the allusers rulesets
					using(IDatabase db = DBProvider.GetDatabaseInstance())
					{
						// Any failure is rethrown to the caller rather than returned as a flag.
						db.ExecuteNonQuery(DeleteHealthContribSQL, rulesetId);
					}
				}
				catch(Exception e)
				{
					//rethrow the exception
					throw e;
				}
			}
		}

		//-------------------------------------------------------------------

		/// <summary>
		/// get the agentless status for a given machine
		/// </summary>
		/// <param name="machineId"></param>
		/// <returns></returns>
		public bool GetAgentLessStatus(int machineId)
		{
			// The machine counts as agentless if its device id reads "UNASSIGNED" or "AGENTLESS"
			// (any case, trimmed), or else if the computer-system row has AgentlessInstall set to
			// "YES".
			try
			{
				bool bRes = false;

				//get a database handle
				using(IDatabase db = DBProvider.GetDatabaseInstance())
				{
					DataTable dt = db.ExecuteDataTable(SQLPackage.GetComputerInfoById(), machineId);
                    
					//check DB results
					if(dt != null && dt.Rows.Count == 1)
					{
						//check if the device id is 'unassigned'
						if(dt.Rows[0]["DeviceId"].ToString().ToUpper().Trim() == "UNASSIGNED" ||
						   dt.Rows[0]["DeviceId"].ToString().ToUpper().Trim() == "AGENTLESS")
						{
							bRes = true;
						}
					}

					//if the device is not known as agentless yet then
					// check the agentless install flag
					if(bRes == false)
					{
						//get the computer system info
						dt = db.ExecuteDataTable(SQLPackage.GetComputerSystemById(), machineId);
						// Exactly one row is needed; otherwise the result stays false.
						if(dt != null && dt.Rows.Count == 1)
						{
							//check if the agent less install flag is on
							if(dt.Rows[0]["AgentlessInstall"] != null &&
								dt.Rows[0]["AgentlessInstall"].ToString().ToUpper().Trim() == "YES")
							{
								bRes = true;
							}
						}
					}					
				}
				//return the value
				return bRes;
			}
			catch (Exception)
			{
				//don't do anything
			}
			// On any database error the machine is reported as agentless, not as having an agent.
			return true;

		}

		//----------------------------------------------------------------------------

		/// <summary>
		/// gets the computer information for a given machine Id
		/// </summary>
		/// <param name="machineId">the machine to query details about</param>
		/// <returns>a datatable with the computer information</returns>
		public DataTable GetComputerInfoById(int machineId)
		{
			// The empty table is replaced by whatever the query returns; errors are not caught
			// here.
			DataTable dt = new DataTable();
			using(IDatabase db = DBProvider.GetDatabaseInstance())
			{
				dt = db.ExecuteDataTable(SQLPackage.GetComputerInfoById(), machineId);
			}
			return dt;
		}

		/// <summary>
		/// gets the TCP information for a given machine Id
		/// </summary>
		/// <param name="machineId"></param>
		/// <returns></returns>
		public DataTable GetTCPInfoById(int machineId)
		{
			DataTable dt = new DataTable();
			using(IDatabase db = DBProvider.GetDatabaseInstance())
			{
				dt = db.ExecuteDataTable(SQLPackage.GetTCPInfoById(), machineId);
			}
			return dt;
		}

	}
}
