using CyviVia.AlertManager.Data;
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Collections.Specialized;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.AlertManager.Business
{
    /// <summary>
    /// This is the base ruleset class
    /// If just a ruleset needs to be represented, this is the class to use.
    /// IF a rule is needed, use the derived rule.
    /// </summary>
    public class Ruleset
    {
        /// <summary>
        /// This is the private variable that holds the ruleset that is composed in this class(yes, this class should be a composition as well as an inheritance)
        /// </summary>
        protected  RSRules _rsrules;
        /// <summary>
        /// The private variable that holds the id
        /// </summary>
        protected  int _rulesetId;
        /// <summary>
        /// The private variable to hold the name
        /// </summary>
	    protected  string _rulesetName;
        /// <summary>
        /// The private variable to hold the description
        /// </summary>
		protected string _rulesetDescription;

        /// <summary>
        /// This is the dictionary used to set the state of the class
        /// </summary>
        protected HybridDictionary _dictionary;
        /// <summary>
        /// This is the connection string
        /// <value>This is the connection string.</value>
        /// </summary>
        protected  String _connectionString;
        /// <summary>
        /// This is the current language that you currently are in
        /// </summary>
		protected string _currentLanguage;
        /// <summary>
        /// This is used to get the RulesetInternalName,which in turn sets the XML generation behavior
        /// </summary>
		protected string _rulesetInternalName;
        /// <summary>
        /// The name of the exe, useful for subclasses
        /// </summary>
        protected string _rulesetToXMLExe;
        /// <summary>
        /// The name of the sub directory to place rules in
        /// </summary>
        protected string _rulesDirectoryName;
        /// <summary>
        /// This is the ip address to work
        /// </summary>
        private string _ipaddress;
        /// <summary>
        /// this is the computer name
        /// </summary>
        private string _computerName;
        
    
        /// <summary>
        /// This is a getter only property for the underlying class RSRules
        /// </summary>
        public virtual RSRules RSRULES
        {
            get
            {
                return _rsrules;
            }
        }
		/// <summary>
		/// This is the getter setter for the RulesetInternalName
		/// </summary>
		public string RulesetInternalName
		{
			get{return _rulesetInternalName;}
			set{_rulesetInternalName = value;}
		}
 		
        /// <summary>
        /// This is the property window for the Id
        /// </summary>
        public int RulesetId
        {
            get
            {
                return _rulesetId;
            }
            set
            {
                _rulesetId = value;
            }
        }
		/// <summary>
		/// This is the property for the DerivedRulesetToXMLExe
		/// </summary>
        public string RulesetToXMLExe
        {
            get { return _rulesetToXMLExe; }
			set{_rulesetToXMLExe = value;}
        }
		/// <summary>
		/// Setter/getter of the rules directory
		/// </summary>
		public string RulesDirectoryName
		{
			get{return _rulesDirectoryName;}
			set{_rulesDirectoryName = value;}
		}
		
		/// <summary>
		/// THe setter/getter for the Ruleset Name
		/// </summary>
        public string RulesetName
        {
            get
            {
                return _rulesetName;
            }
            set
            {
                _rulesetName = value;
            }
        }

        /// <summary>
        /// Getter and setter for the IP address
        /// </summary>
        public string IPAddress
        {
            get
            {
                return _ipaddress;
            }
            set
            {
                _ipaddress = value;
            }
        }
        /// <summary>
        /// Setter and getter for the Computer name
        /// </summary>

        public string ComputerName
        {
            get
            {
                return _computerName;
            }
            set
            {
                _computerName = value;
            }
        }

		/// <summary>
		/// This should be used to setter/getter the RulesetDescription
		/// </summary>
        public string RulesetDescription
        {
            get
            {
                return _rulesetDescription;
            }
            set
            {
                _rulesetDescription = value;
            }
        }   
      
        /// <summary>
        /// This is the setter and getter for the language of the class
        /// </summary>
		public string CurrentLanguage
		{
			get{return _currentLanguage;}
			set{_currentLanguage = value;}
		}
        /// <summary>
        /// This is the public constructor
        /// </summary>
        /// <param name="dictionary">The session dictionary</param>
        public Ruleset(HybridDictionary dictionary)
        {
            Initialize(dictionary);
        }

        /// <summary>
        /// This should be used to initialize the object
        /// </summary>
        /// <param name="dictionary">THe Session dictionary that gets passed in</param>
        protected void Initialize(HybridDictionary dictionary)
        {
            _dictionary = dictionary;
            // Throws if the dictionary has no "ConnectionString" entry; every data call in this
            // class depends on it.
            _connectionString = dictionary["ConnectionString"].ToString();
            
        }
        /// <summary>
        /// Base class constructor, used only by the GetRuleset method in the derived class to check to see if the underlying machine
        /// is agent driven or ldplatform driven
        /// </summary>
        public Ruleset()
        {
        }

        /// <summary>
        /// This method is used to check if the machine in the given rulesetId
        /// is an agent or agentless machine to enable/disable the checkbox
        /// at the ConfigureRule's webpage
        /// </summary>
        /// <param name="machineId">THe machine that is being evaluated</param>
        /// <returns>If TRUE, the machine is an agent machine and should have the checkbox enabled.Otherwise it is LDPlatform machine and should be disabled on the .aspx page.</returns>
        public Boolean GetAgentLessStatus(int machineId)
        {
            ManageAlerts ma = new ManageAlerts(_connectionString);
            return ma.GetAgentLessStatus(machineId);
        }

        /// <summary>
        /// This should be used to get all the agent driven machines in the ruleset
        /// </summary>
        /// <param name="tc">A namevalue collection</param>
        /// <param name="agentDevices">An array list by reference</param>
        /// <returns>Will return true if there is atleast ONE agent driven machine, otherwise false</returns>
        public bool GetAgentLessStatus(NameValueCollection tc, out ArrayList agentDevices)
        {
            bool returnVal = false;
            agentDevices = new ArrayList();
            if (tc != null && tc.Count > 0)
            {
                //This will enable the checkbox for this machine
                for (int k = 0; k < tc.Count; k++)
                {
                    // Keys must parse as integers or Convert throws. A key that reports false here
                    // is added to agentDevices.
                    if (GetAgentLessStatus(Convert.ToInt32(tc.GetKey(k))))
                    {
                        // The result is true if any one machine reports true; the loop still
                        // visits every key so agentDevices is complete.
                        returnVal = true;//This means atleast ONE of the machine in RuleSetMachines Table is an AGENT driven machine
                    }
                    else
                    {
                        agentDevices.Add(tc.GetKey(k));
                    }

                }
            }
            return returnVal;
        }

        /// <summary>
        /// This gets the computer name and IP address of the given machine
        /// This is used in the configurerule.aspx page to display the machine info
        /// </summary>
        /// <param name="machineId">The machine is to get the info for</param>
        /// <returns>An instance of this entity with the name and IP set</returns>
        public Ruleset GetComputerInfoById(int machineId)
        {
            // Built with the parameterless constructor, so the result has no connection string and
            // is only a carrier for the name and IP.
            Ruleset resRuleset = new Ruleset();
            ManageAlerts ma = new ManageAlerts(_connectionString);
            DataTable dtblComputerInfo = ma.GetComputerInfoById(machineId);
            // Fields are filled only when exactly one row comes back; zero or several rows leave
            // them null.
            if (dtblComputerInfo.Rows.Count == 1)
            {
                // A DBNull value passes this check and turns into an empty string.
                if (dtblComputerInfo.Rows[0]["DisplayName"] != null)
                {
                    resRuleset.ComputerName = dtblComputerInfo.Rows[0]["DisplayName"].ToString();
                }
            }
            dtblComputerInfo = ma.GetTCPInfoById(machineId);
            if (dtblComputerInfo.Rows.Count == 1)
            {
                resRuleset.IPAddress = dtblComputerInfo.Rows[0]["Address"].ToString();
            }
            return resRuleset;
        }


		/// <summary>
		/// This is used to retrieve the rules for a rulset
		/// </summary>
		/// <param name="rulesetID">The ruleset to get for its rules</param>
		/// <returns>THe rules for the given rulesetId</returns>
        public ArrayList GetRules(int rulesetID)
        {
            // The second argument is always passed as 0 here.
            return RSRULES.GetRulesetRules(rulesetID, 0);
        }

        /// <summary>
        /// This is used to retrieve the rules for a rulset, given its own ID
        /// </summary>
        /// <returns>THe rules for the current rulesetId</returns>
        public ArrayList GetRules()
        {
            return GetRules(this.RulesetId);
        }

		/// <summary>
		/// This is a convinience method to turn a row into a ruleset
		/// </summary>
		/// <param name="dr">THe row to convert</param>
		/// <returns>THe resulting entity</returns>
		public virtual Ruleset DataRowToRuleset(DataRow dr)
		{
			// The base class returns null, so GetRulesets on a plain Ruleset fills the list with
			// nulls; the subclasses override this.
			return null;
		}

		/// <summary>
		/// This should be used to work with the getting the name, idn and description
		/// </summary>
		/// <param name="row">THe data row</param>
		/// <param name="idnName">The id, whether health alert rulset id, or monitor id is required</param>
		/// <returns>THe resulting ruleset</returns>
		public virtual Ruleset DataRowToRulesetHelper(DataRow row, string idnName)
		{
			Ruleset ruleset = new Ruleset();

			ruleset.RulesetName = row["RulesetName"].ToString();
			// The id goes through ToString and back, so a DBNull value throws a FormatException.
			ruleset.RulesetId = Convert.ToInt32(row[idnName].ToString());
			ruleset.RulesetDescription = row["RulesetDescription"].ToString();
			return ruleset;

		}

		/// <summary>
		/// This should be used to ensure that the name and description are at the minimum,not null.
		/// </summary>
		public void CheckNullValues()
		{
			if(RulesetName == null || RulesetName == string.Empty)
			{
				// DBNull.Value.ToString() gives an empty string, so an empty name stays empty and
				// a null becomes empty.
				RulesetName = System.DBNull.Value.ToString();
			}
			if(RulesetDescription==null ||RulesetDescription == string.Empty)
			{
				RulesetDescription = System.DBNull.Value.ToString();
			}
		}


		/// <summary>
		/// This is used to retrieve one instance of the given ruleset.
		/// </summary>
        /// <param name="rulesetId">The rulset Id to get</param>
		/// <returns>THe ruleset that is found.</returns>
		public  Ruleset GetRuleset(int rulesetId)
        {
            DataTable dt = RSMgr.ManageRulesetsData.GetRulesetById(rulesetId);
            Ruleset rset = new Ruleset();
			if (dt != null)
			{
                // A missing id or duplicate rows give back a Ruleset whose fields are all null;
                // RulesetId is never set here.
                if (dt.Rows.Count == 1)
				{
					rset.RulesetName = dt.Rows[0]["RulesetName"].ToString();
					rset.RulesetDescription = dt.Rows[0]["RulesetDescription"].ToString();
					rset.RulesetInternalName = dt.Rows[0]["RulesetInternalName"].ToString();
                }
            }
            return rset;

        }
        /// <summary>
        /// This is used to retrieve the rulesets.
        /// </summary>
        /// <returns>THe sorted list of your rulesets</returns>
        
        public ArrayList GetRulesets(int deploy)
        {
            DataTable dt = RSMgr.ManageRulesetsData.GetRulesets(deploy);
            ArrayList ss = new ArrayList();
            if (dt != null && dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
				{
					ss.Add(DataRowToRuleset(dt.Rows[i]));
				}
            }
            return ss;
        }
		/// <summary>
        /// This is used to add the ruleset to the data store
        /// </summary>
        /// <returns>THe bool that indicates the operation was a sucess or failure</returns>
        public virtual bool AddRuleset()
        {
            bool ss = true;
			ManageRulesets mr = RSMgr.ManageRulesetsData;
			// RulesetId is reset so a failed insert leaves 0 and not an earlier id.
			this.RulesetId = 0;
			this.CheckNullValues();
			if(mr.InsertRuleset(this.RulesetName,this.RulesetDescription))
			{
				// The new id is found again by name, so two rulesets with the same name could
				// return the wrong id.
				this.RulesetId = mr.GetRulesetID(this.RulesetName);
				// The internal name follows the new id, for example id 42 gives "internal.42".
				string internalName = "internal."+this.RulesetId.ToString();
                
				mr.UpdateRulesetInternalName(this.RulesetId,internalName);
                // XML generation runs only after the internal name is saved, so the tool reads the
                // finished row.
                GenerateXML(this.RulesetId);
			}
			else
			{
				ss = false;
			}
			
            return ss;
        }

        /// <summary>
        /// This should be used to descover a rulesetId given a name
        /// </summary>
        /// <param name="name">The name to find</param>
        /// <returns>The id of the name</returns>
		public int GetRulesetId(string name)
		{
			return RSMgr.ManageRulesetsData.GetRulesetID(name);
		}

        /// <summary>
        /// This is used to generate the XML that the polling agent for monitoring or health alert needs to work with...implied here is that it
        /// also writes the files out.
        /// </summary>
        /// <param name="RulesetID">The ruleset to write out</param>
        public void GenerateXML(int RulesetID)
        {
			// SetupPath is joined without a separator, so it has to end with a backslash; the same
			// holds for the LDLOGON paths below.
			string rulesetToXMLExeFQFN  =DB.SetupPath+RulesetToXMLExe;
			// For id 7 with folder "alertrules" the arguments are -i=7
			// -f="<setup>LDLOGON\alertrules\" -l="<setup>LDLOGON\". The escaped quotes wrap each
			// path.
			string args = String.Format("-i={0} -f=\"{1}LDLOGON\\{2}\\\" -l=\"{1}LDLOGON\\\"",RulesetID,DB.SetupPath,RulesDirectoryName);
			// The tool starts without waiting and its exit code is never checked, so a caller
			// returns before the files are written and never learns of a failure.
			Process xmlBldProc = Process.Start(rulesetToXMLExeFQFN, args);
		}

		/// <summary>
		/// This should be called to clone an existing ruleset
		/// </summary>
		/// <param name="copyFromRulesetId">THe ruleset id to clone</param>
		/// <returns>The boolean indicating if the operation was successful</returns>
		public virtual bool CloneRuleset(int copyFromRulesetId)
		{
			// Virtual dispatch calls the subclass AddRuleset, which may add default rules before
			// the copies are added.
			bool blnSuccess = AddRuleset();
			if(blnSuccess)
			{
				// The base clone copies alert rules only; each item from GetRules is cast to
				// AlertRules and throws if it is another type.
				AlertRules rule = new AlertRules(_dictionary);
				rule.RulesetsId = RulesetId;
				
				foreach(AlertRules r in GetRules(copyFromRulesetId))
				{
				    rule.RuleId = r.RuleId;
				    rule.RuleName = r.RuleName;
				    rule.HandlerConfigsId = r.HandlerConfigsId;
				    rule.HandlersId = r.HandlersId;
				    rule.ConfigName = r.ConfigName;
				    rule.HandlerName = r.HandlerName;
				    rule.healthContributor = r.healthContributor;
					rule.States = r.States;
					rule.State = r.State;
				    rule.AlertStates = r.AlertStates;

					rule.AddRule();
				}
                GenerateXML(RulesetId);
			}
			return blnSuccess;
		}

		/// <summary>
		/// This should be used in the delete ruleset process to remove any secondary table information.
		/// </summary>
		/// <param name="rulesetId">The ruleset id in question</param>
		public virtual void DeleteSecondaryTableInfo(int rulesetId)
		{
		}

		/// <summary>
		/// This should be used to delete the ruleset
		/// </summary>
		/// <param name="rulesetId">THe ruleset in question</param>
		public void DeleteRuleSet(int rulesetId)
		{
			// The delete depends on RSMgr.RSType. DeleteSecondaryTableInfo is not called here, so
			// the caller must call it.
			RSMgr.ManageRulesetsData.DeleteRulesetById(rulesetId,RSMgr.RSType);
		}

        /// <summary>
        /// This is used to update the ruleset
        /// </summary>
        /// <param name="rulesetId">The ruleset to update</param>
        /// <returns>Will be true if the operation was a success</returns>
		public bool UpdateRuleset(int rulesetId)
		{
			// The empty name and description are saved as empty strings, not as nulls.
			this.CheckNullValues();
			bool blnReturn = RSMgr.ManageRulesetsData.UpdateRuleset(rulesetId,RulesetName,RulesetDescription);
			if(blnReturn)
			{
				// The rule files are rebuilt only after the update succeeds.
				GenerateXML(rulesetId);
			}
			return blnReturn;
		}

        /// <summary>
        /// This is used to get the alert log info
        /// </summary>
        /// <param name="filterColumn">The column to filter</param>
        /// <param name="filterValue">the value to use</param>
        /// <param name="sortCol">The column to sort on</param>
        /// <param name="sortOrd">The Sort Order</param>
        /// <param name="itemPerPage">THe items per page</param>
        /// <param name="endIndex">The end index</param>
        /// <param name="total">This is the total in the store</param>
        /// <returns>A table view of the info</returns>
        public DataTable getAlertLogInfo(string filterColumn, 
                                      string filterValue, 
                                      string sortCol, 
                                      string sortOrd,
                                      int itemPerPage,
                                      int endIndex,ref int total)
        {
            return RSMgr.ManageRulesetsData.QueryAlertLog(filterColumn, filterValue,
                                                                                                     sortCol, sortOrd,
                                                                                                     itemPerPage,
                                                                                                     endIndex,
                                                                                                     ref total);
        }
        /// <summary>
        /// This is used to delete or clear an alert logs entry
        /// </summary>
        /// <param name="alertLogID">The alert log id</param>
        /// <param name="typeDel">The type to delete</param>
        public void DeleteAlertLogEntry(string alertLogID ,string typeDel)
        {

            RSMgr.ManageRulesetsData.DeleteAlertLogRow(alertLogID,typeDel);
            // Any value other than "clear", including a different case, is treated as a delete
            // when picking the signal file; a null throws after the row is already deleted.
            if (typeDel.Equals("clear"))
            {
                RSMgr.SP.CreateSigFileClear();
            }
            else
            {
                RSMgr.SP.CreateSigFileDelete();
            }
        }
        /// <summary>
        /// This is used to get the current language used.
        /// </summary>
		public string getLanguage()
        {
              return RSMgr.ManageRulesetsData.getLangCode();
        } 
        /// <summary>
        /// This gets additional alert parameters for a given alert
        /// </summary>
        /// <param name="alertIdn">The id of an alert</param>
        /// <param name="total">THe total</param>
        public DataTable getAlertParams(ulong alertIdn,ref int total)
        {
            return RSMgr.ManageRulesetsData.QueryAlertParameters(alertIdn, ref total);
        }
    }
}
