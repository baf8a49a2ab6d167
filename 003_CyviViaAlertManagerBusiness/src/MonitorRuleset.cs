using System.Collections.Specialized;
using System.Data;

namespace CyviVia.AlertManager.Business
{
	/// <summary>
	/// This the monitor ruleset entity
	/// </summary>
	public class MonitorRuleset : Ruleset
	{
        /// <summary>
        /// This is the a static method that can be used to get the underlying entity with out having to do anything
        /// </summary>
        /// <param name="dictionary">The Session dictionary used in the consuming web applications</param>
        /// <param name="idn">THe id that you want back</param>
		public static Ruleset GetRuleset(HybridDictionary dictionary, int idn)
        {
            // Returns a base Ruleset holding only name, description and internal name; its
            // RulesetId stays 0.
            MonitorRuleset entity = new MonitorRuleset(dictionary);
            return entity.GetRuleset(idn);

        }
		/// <summary>
		/// This should be used to build the instance
		/// </summary>
		/// <param name="dictionary">THe Session dictionary</param>
		public MonitorRuleset(HybridDictionary dictionary)
		{
			Initialize(dictionary);
			// The rules object decides which rule type GetRules returns; CloneRuleset casts every
			// entry to MonitorRules.
			_rsrules = new MonitorRules(dictionary);
			RulesetToXMLExe = "monitorrule2xml.exe";
			RulesDirectoryName = "monitorrules";
		}

		/// <summary>
		/// This should be used to convert a datarow to a ruleset
		/// </summary>
		/// <param name="dr">The row of data to convert</param>
		public override Ruleset DataRowToRuleset(DataRow dr)
        {
			// Monitor ruleset rows carry their key in this column instead of the alert one.
			return DataRowToRulesetHelper(dr, "MonitorRulesets_Idn");
		}

		/// <summary>
		/// This is overriden to clone a monitoring ruleset
		/// </summary>
		/// <param name="copyFromRulesetId">THe ruleset id to clone</param>
		public override bool CloneRuleset(int copyFromRulesetId)
		{
			// Calls the base AddRuleset on purpose, so the clone is not first filled with the
			// default disabled rules that the override adds.
			bool blnSuccess = base.AddRuleset();
			if(blnSuccess)
			{
                // One rule object is reused for every copy; each field is overwritten before
                // AddRuleset, so any field not copied here keeps its last value.
                MonitorRules rule = new MonitorRules(_dictionary);
				rule.RulesetsId = RulesetId;
				
				foreach(MonitorRules r in GetRules(copyFromRulesetId))
				{
				    rule.RuleId = r.RuleId;
				    rule.Enabled = r.Enabled;
				    rule.PollingInterval = r.PollingInterval;
				    rule.WarningThreshold=r.WarningThreshold;
				    rule.CriticalThreshold =r.CriticalThreshold;
				    rule.OSType = r.OSType;
				    rule.OSFamily = r.OSFamily;
				    rule.AddRule();
				}
				// Base AddRuleset already started the XML tool for the empty ruleset; this second
				// run picks up the copied rules.
				GenerateXML(RulesetId);
			}
			return blnSuccess;
		}

		/// <summary>
		/// This is overriden to initialize the rules with the newly created ruleset
		/// </summary>
		/// <returns>True if the ruleset was created and False otherwise</returns>
		public override bool AddRuleset()
		{
			bool blnSuccess =  base.AddRuleset();
			if(blnSuccess)
			{
	
				// Tables[0] is read before the null check below, so that check only covers a null
				// table, not a missing table.
				DataTable ruleNamesDataTable = RSMgr.ManageRulesetsData.GetRuleNames().Tables[0];
				DataRow ruleName;
				MonitorRules rule = new MonitorRules(_dictionary);
				rule.RulesetsId = this.RulesetId;
				if(ruleNamesDataTable != null)
				{
					for(int i=0; i< ruleNamesDataTable.Rows.Count; i++)
					{
						ruleName = ruleNamesDataTable.Rows[i];
					    rule.RuleId = ruleName["MonitorId"].ToString();
						// Every known monitor starts disabled with a polling interval of zero
						// until the user configures it.
						rule.Enabled = 0;
						rule.PollingInterval = 0;
						rule.AddRule();
					}
				}
			}
			return blnSuccess;
		}

		/// <summary>
		/// This should be used to remove additional info about the given rulesetId
		/// </summary>
		/// <param name="rulesetId">The primary key for the ruleset table</param>
		public override void DeleteSecondaryTableInfo(int rulesetId)
		{
			// Removes the rule service rows that belong to this monitor ruleset as part of
			// deletion.
			RSMgr.ManageRulesetsData.removeRuleServicesByRulesetId(rulesetId);
        }
		

        
	}
}
