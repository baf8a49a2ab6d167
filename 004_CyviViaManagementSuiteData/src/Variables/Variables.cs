/*
 * Manages named variables stored in the Variables table and the per-behavior override values kept
 * as XML under the "Variables" key of agent behaviors. The table methods go through DBCache.db,
 * log failures and return -1, false, null or an empty result instead of throwing. Deleting
 * variables also strips their overrides from every behavior. GetVariableValues ties the parts
 * together: it picks one behavior, reads its overrides, matches the requested names against all
 * stored variables, then decrypts SENSITIVE values or resolves BNF values for one device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;

namespace CyviVia.ManagementSuite.Data.Variables
{
	public class Variables
	{
        /// <summary>
        /// Passed to every AgentBehavior.GetBehaviors call in this class, so override reads,
        /// override counting and override deletion all work on the same set of behaviors.
        /// </summary>
        private const int VARIABLES_BEHAVIOR = 46;

        /// <summary>
        /// Inserts one row and returns what ExecuteInsertP yields as the new id; a null variable or
        /// any database exception gives -1. ID and OverrideValue are not part of the row, since
        /// overrides are kept in agent behavior XML (see SerializeOverrides).
        /// </summary>
        public int AddVariable(Variable v)
		{
            try
            {
                if (v == null)
                {
                    return -1;
                }
                int variableIdn = DBCache.db.ExecuteInsertP(
                    "Variables",
                    new string[]
                    {
                    "Name",
                    "Description",
                    "Type",
                    "DefaultValue",
                    "IsReadOnly"
                    },
                    new object[] {
                    v.Name, v.Description, v.Type, v.DefaultValue, v.IsReadOnly
                 });
                return variableIdn;
            }
            catch (Exception e)
            {
                // v cannot be null here, because the null case returns before anything in the try
                // body can throw.
                RollingLog.Log(string.Format("Variables.AddVariable: Unable to create variable with name: [{0}], error was: [{1}]", v.Name, e.ToString()));
            }
            return -1;
		}

        /// <summary>
        /// Shared row-to-Variable mapping for both GetVariable overloads: reads one row with
        /// ExecuteRow and returns null for empty SQL, no row, or any exception. OverrideValue
        /// starts empty because overrides come from agent behaviors, not from this table.
        /// </summary>
        private Variable InternalGetVariable(string sql, bool warnIfNotExist = true)
        {
            try
            {
                if (string.IsNullOrEmpty(sql))
                {
                    return null;
                }
                DataRow row = DBCache.db.ExecuteRow(sql);
                if (row == null)
                {
                    // The name overload passes false, so a miss by name is silent while a miss by
                    // id is logged.
                    if (warnIfNotExist)
                    {
                        RollingLog.Log("Variables.InternalGetVariable: Unable to find variable.");
                    }
                    return null;
                }
                Variable v = new Variable();
                v.ID = row.GetInt("Variables_Idn");
                v.Name = row.GetString("Name");
                v.Description = row.GetString("Description");
                v.Type = (VariableType)row.GetInt("Type");
                v.DefaultValue = row.GetString("DefaultValue");
                v.OverrideValue = "";
                v.IsReadOnly = row.GetBool("IsReadOnly");
                return v;
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.InternalGetVariable: Unable to get variable, error was: [{0}]", e.ToString()));
            }
            return null;
        }

        public Variable GetVariable(int idn)
        {
            try
            {
                // Ids of zero or below are rejected before any query is built.
                if (idn <= 0)
                {
                    RollingLog.Log(string.Format("Variables.GetVariable: Variable idn: [{0}] is invalid.", idn));
                    return null;
                }
                string sql = string.Format("select * from variables where variables_idn={0}", idn);
                return InternalGetVariable(sql);
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.GetVariable: Unable to get variable, error was: [{0}]", e.ToString()));
            }
            return null;
        }

        public Variable GetVariable(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    RollingLog.Log("Variables.GetVariable: Variable name is invalid.");
                    return null;
                }
                // The match ignores case on both sides, so "Path" finds a stored "PATH"; single
                // quotes are doubled, so it's becomes it''s inside the SQL literal.
                string sql = "select * from variables where lower(name)=lower('" + name.Replace("'", "''") + "')";
                return InternalGetVariable(sql, false);
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.GetVariable: Unable to get variable, error was: [{0}]", e.ToString()));
            }
            return null;
        }

        public bool UpdateVariable(Variable v)
		{
            try
            {
                // Only a negative id is rejected here; the existence check below turns an id with
                // no row into false.
                if (v == null || v.ID < 0)
                {
                    return false;
                }

                // -1 is the fallback handed to ExecuteScalar and is read as no matching row.
                int idn = DBCache.db.ExecuteScalar(string.Format("select variables_idn from variables where variables_idn={0}", v.ID), -1);
                if (-1 == idn)
                {
                    RollingLog.Log(string.Format("Variables.UpdateVariable: Unable to update variable, variable with id: [{0}] does not exist.", v.ID));
                    return false;
                }

                // The same five columns as AddVariable are rewritten, keyed by v.ID; the override
                // value is not stored in this table.
                DBCache.db.ExecuteUpdateP(
                    "Variables",
                    new string[]
                    {
                    "Name",
                    "Description",
                    "Type",
                    "DefaultValue",
                    "IsReadOnly"
                    },
                    new object[] {
                    v.Name, v.Description, v.Type, v.DefaultValue, v.IsReadOnly
                    }, v.ID);

                return true;
            }
            catch (Exception e) 
            {
                RollingLog.Log(string.Format("Variables.UpdateVariable: Unable to update variable, error was: [{0}]", e.ToString()));
            }
            return false;
		}

        public bool DeleteVariable(Variable v)
        {
            try
            {
                // Ids of zero or below return false without touching the database.
                if (v == null || v.ID <= 0)
                {
                    return false;
                }

                return DeleteVariables(v);
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.DeleteVariable: Unable to delete variable, error was: [{0}]", e.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Removes the rows by id first, then strips overrides by name from every behavior; if the
        /// override cleanup throws, the rows are already deleted and the method still returns
        /// false.
        /// </summary>
        public bool DeleteVariables(params Variable[] variables)
        {
            try
            {
                if (variables == null)
                {
                    return false;
                }

                // A null element in the array throws inside the Select and is reported as false by
                // the catch.
                DBCache.db.ExecuteDelete("variables", variables.Select(v => v.ID).ToArray());

                DeleteOverrideFromAgentBehaviors(variables.Select(v => v.Name));

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.DeleteVariables: Unable to delete variables, error was: [{0}]", e.ToString()));
            }
            return false;
        }

        public bool DeleteVariables(List<Variable> variables)
        {
            try
            {
                if (variables == null)
                {
                    return false;
                }

                // Converted to an array so the params overload performs both the row deletion and
                // the override cleanup.
                return DeleteVariables(variables?.ToArray());
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.DeleteVariables: Unable to delete variables, error was: [{0}]", e.ToString()));
            }
            return false;
        }

        public bool DeleteAllVariables()
        {
            try
            {
                // Clears the whole table but leaves behavior override XML untouched, unlike
                // DeleteVariables.
                DBCache.db.ExecuteNonQuery("delete from variables");
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.DeleteAllVariables: Unable to delete all variables, error was: [{0}]", e.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Builds a new Variable per row with an empty OverrideValue, so callers can change the
        /// returned objects without affecting anything else; any exception yields null rather than
        /// an empty list.
        /// </summary>
        public List<Variable> GetAllVariables()
        {
            try
            {
                var vList = DBCache.db.ExecuteDataTable("select * from variables").AsEnumerable()
                    .Select(row => new Variable()
                    {
                        ID = row.GetInt("Variables_Idn"),
                        Name = row.GetString("Name"),
                        Description = row.GetString("Description"),
                        Type = (VariableType)row.GetInt("Type"),
                        DefaultValue = row.GetString("DefaultValue"),
                        OverrideValue = "",
                        IsReadOnly = row.GetBool("IsReadOnly")
                    }).ToList();
                return vList;
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.GetAllVariables: Unable to get variables, error was: [{0}]", e.ToString()));
            }
            return null;
        }

        /// <summary>
        /// Returns the value of one BNF expression for one device as text, or an empty string for a
        /// missing or non-GUID device id, an empty expression, an empty result or any error.
        /// </summary>
        public static string ResolveBNF(string deviceId, string bnf)
        {
            try
            {
                Guid guid;
                if (string.IsNullOrEmpty(deviceId) || 
                    !Guid.TryParse(deviceId, out guid))
                {
                    RollingLog.Log("Variables.ResolveBNF: Unable to resolve bnf, device id is invalid.");
                    return string.Empty;
                }
                if (string.IsNullOrEmpty(bnf))
                {
                    RollingLog.Log("Variables.ResolveBNF: Unable to resolve bnf, bnf string is invalid.");
                    return string.Empty;
                }
                // Guid.TryParse accepts the id with or without braces, so trimming and then
                // wrapping normalizes both forms: "abc" and "{abc}" both become "{abc}" before
                // being placed in the condition.
                deviceId = deviceId.Trim('{', '}');
                deviceId = '{' + deviceId + '}';

                // The column arrays are declared as object because GetSQL takes them by ref; the
                // BNF string is the single select column.
                object wherecolumns = new string[] { };
                object selectcolumns = new string[] { bnf };
                object orderByColumns = new string[] { };
                string condition = Bnf.Computer.DeviceID + " = " + deviceId;
                // GetSQL builds the query text from the connection string, the device condition
                // and the select column, and the text is then run as an ordinary data table query.
                string sql = DBCache.db.IDal.GetSQL(DBCache.db.ConnectionString, condition, ref wherecolumns, ref orderByColumns, ref selectcolumns, 0);
                var result = DBCache.db.ExecuteDataTable(sql);
                // Only the first column of the first row is read; an empty table throws here and
                // the catch turns it into an empty string.
                return Convert.ToString(result.Rows[0][0]);
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.ResolveBNF: Failed to resolve bnf, error was: [{0}]", e.Message));
            }
            return string.Empty;
        }

        /* Returns a dictionary of all the overridden variables among all AgentBehavior objects where
         * the value being the dictionary of overridden values mapped to the number of times they occur.
         * This is being used to suggest to the user what override value should be made the default 
         * one after the override variable has been deleted. */
        public Dictionary<string, Dictionary<string, int>> GetAllOverrides(string excludeGuid="")
        {
            Dictionary<string, Dictionary<string, int>> overrides = new Dictionary<string, Dictionary<string, int>>();
            try
            {
                // Each behavior returned for VARIABLES_BEHAVIOR is read in turn; a non-empty
                // excludeGuid skips the one behavior with that Guid.
                ArrayList behaviorsList = AgentBehavior.GetBehaviors(VARIABLES_BEHAVIOR);
                foreach (AgentBehavior ab in behaviorsList)
                {
                    if (!string.IsNullOrEmpty(excludeGuid) && ab.Guid == excludeGuid)
                        continue;
                    // Example: behaviors A and B override X as "1" and behavior C overrides it as
                    // "2", giving X -> {"1": 2, "2": 1}.
                    Dictionary<string, string> abOverrides = GetOverridesFromAgentBehavior(ab);
                    foreach (var kvp in abOverrides)
                    {
                        var var = kvp.Key;
                        var val = kvp.Value;
                        if (!overrides.ContainsKey(var))
                        {
                            // First time adding this variable to the dictionary, add the first override that we see for it.
                            // Note that the override count of the variable will be 1 then.
                            overrides.Add(var, new Dictionary<string, int>());
                            overrides[var].Add(val, 1);
                        }
                        else if (!overrides[var].ContainsKey(val))
                        {
                            // Adding another override value for a variable that has already been added. This is a different override
                            // value, count will be 1 then.
                            overrides[var].Add(val, 1);
                        }
                        else
                        {
                            // The same override value for a variable is being added again. Increment the count for the override value
                            // that already exists.
                            overrides[var][val] += 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Override XML that fails to parse in any behavior stops the scan; whatever was
                // counted before it is still returned.
                RollingLog.Log("Variables.GetAllOverrides: Error in reading override xmls. Error was " + e.ToString());
            }
            return overrides;
        }

        /// <summary>
        /// Parses a behavior's override XML into name-to-value pairs. A missing or empty value
        /// gives an empty dictionary, a repeated name keeps its last value, and XML that does not
        /// parse, or a Variable element without a Value child, throws to the caller.
        /// </summary>
        public static Dictionary<string, string> GetOverridesFromAgentBehavior(AgentBehavior ab)
        {
            Dictionary<string, string> overrides = new Dictionary<string, string>();
            string abOverridesXml = ab.GetValue("Variables");
            if (string.IsNullOrEmpty(abOverridesXml))
            {
                return overrides;
            }

            // Xml structure: <Variables><Variable Name="Variable1"><Value>DefValue</Value></Variable></Variables>
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(abOverridesXml);
            // The root is taken as the document's first child, so the stored XML is expected to
            // start with the Variables element itself.
            XmlElement r = (XmlElement)doc.FirstChild;
            var variableNodes = r.GetElementsByTagName("Variable");
            foreach (XmlElement v in variableNodes)
            {
                var name = v.GetAttribute("Name");
                var val = v.GetElementsByTagName("Value")[0].InnerText;
                overrides[name] = val;
            }
            return overrides;
        }

        /// <summary>
        /// Writes the OverrideValue of each given variable into the behavior under the "Variables"
        /// key, in the structure GetOverridesFromAgentBehavior reads back; an empty sequence still
        /// writes an empty Variables element. Values are stored verbatim, and GetVariableValues
        /// decrypts SENSITIVE ones after reading them.
        /// </summary>
        public static void SerializeOverrides(IEnumerable<Variable> overriddenVars, AgentBehavior ab)
        {
            // Xml structure: <Variables><Variable Name="Variable1"><Value>DefValue</Value></Variable></Variables>
            XmlDocument doc = new XmlDocument();
            var root = doc.CreateElement("Variables");

            foreach (var v in overriddenVars)
            {
                var newNode = doc.CreateElement("Variable");
                newNode.SetAttribute("Name", v.Name);
                var valueNode = doc.CreateElement("Value");
                valueNode.InnerText = v.OverrideValue;
                newNode.AppendChild(valueNode);
                root.AppendChild(newNode);
            }

            // The root is attached after its children are built; doc.InnerXml then gives the tree
            // with no XML declaration, so the Variables element is the first child when the text
            // is parsed again.
            doc.AppendChild(root);
            ab.AddPair("Variables", doc.InnerXml);
        }

        /// <summary>
        /// Resolves the requested names into Variables for one device. Names are matched ignoring
        /// case, unknown names are skipped, and overrides come from the behavior chosen by
        /// GetMostSpecificVarBehavior. Any exception returns the variables collected up to that
        /// point.
        /// </summary>
        public List<Variable> GetVariableValues(IEnumerable<string> requiredVariables, string agentBehaviorGuid, string deviceID)
        {
            List<Variable> variableList = new List<Variable>();

            try
            {
                AgentBehavior ab = GetMostSpecificVarBehavior(agentBehaviorGuid);
                // If no behavior is found, ab is null, and no overrides apply, so only the default
                // values are used.
                Dictionary<string, string> overrides = ab == null ? new Dictionary<string, string>() : GetOverridesFromAgentBehavior(ab);

                List<Variable> vList = GetAllVariables();

                foreach (string varName in requiredVariables)
                {
                    string varNameLower = varName.ToLower();
                    // A null vList from a failed GetAllVariables throws on the first requested
                    // name and ends the method with an empty list.
                    Variable v = vList.FirstOrDefault(var => var.Name.ToLower() == varNameLower);
                    if (v != null)
                    {
                        // Override keys are compared using the stored name's exact case, after the
                        // case-insensitive match above.
                        if (overrides.ContainsKey(v.Name))
                        {
                            v.OverrideValue = overrides[v.Name];
                        }
                        if (v.Type == VariableType.SENSITIVE)
                        {
                            // Note that we don't want to send the encrypted overrides value from the AgentBehavior to the client because it doesn't maintain the same 
                            // CryptoHelper when it decrypts the values
                            v.DefaultValue = CryptoHelper.Decrypt(v.DefaultValue, 1);
                            v.OverrideValue = string.IsNullOrEmpty(v.OverrideValue) ? "" : CryptoHelper.Decrypt(v.OverrideValue, 1);
                        }
                        else if (v.Type == VariableType.BNF)
                        {
                            // BNF defaults and overrides are replaced by their values for this
                            // device; an expression that cannot be resolved becomes an empty
                            // string.
                            v.DefaultValue = ResolveBNF(deviceID, v.DefaultValue);
                            v.OverrideValue = string.IsNullOrEmpty(v.OverrideValue) ? "" : ResolveBNF(deviceID, v.OverrideValue);
                        }
                        variableList.Add(v);
                    }
                }
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Variables.GetVariableValues: Error retrieving variable values, error was: {0}", e.ToString()));
            }
            return variableList;
        }

        /// <summary>
        /// Returns the behavior whose Guid matches, falling back to the first behavior flagged
        /// Default when the guid is empty or not found, and null when neither exists. Example: a
        /// guid "G" absent from the list is logged, then the first Default behavior is returned.
        /// </summary>
        private AgentBehavior GetMostSpecificVarBehavior(string agentBehaviorGuid)
        {
            AgentBehavior ab = null;
            ArrayList behaviorsList = AgentBehavior.GetBehaviors(VARIABLES_BEHAVIOR);
            bool checkDefBeSinceVarOverridesAreApp = false;
            
            bool needToLookUpSpecificBehavior = !string.IsNullOrEmpty(agentBehaviorGuid);
            if (needToLookUpSpecificBehavior)
            {
                foreach (AgentBehavior currentAgentBehavior in behaviorsList)
                {
                    if (currentAgentBehavior.Guid == agentBehaviorGuid)
                    {
                        ab = currentAgentBehavior;
                        break;
                    }
                }
                // Specific behavior guid was provided but we didn't find the behavior in the database? Use the default one.
                if(ab == null)
                {
                    RollingLog.Log("Variables.GetAgentBehavior: Could not find behavior " + agentBehaviorGuid + " in the database. Using default.");
                    checkDefBeSinceVarOverridesAreApp = true;
                }
            }
            if (ab == null && (string.IsNullOrEmpty(agentBehaviorGuid) || checkDefBeSinceVarOverridesAreApp))
            {
                foreach (AgentBehavior currentAgentBehavior in behaviorsList)
                {
                    if (currentAgentBehavior.Default)
                    {
                        ab = currentAgentBehavior;
                        break;
                    }
                }
            }
            return ab;
        }

        /* Takes list of varible names and deletes all the overrides from AgentBehaviors that have these 
         * variables as overriden. */
        private void DeleteOverrideFromAgentBehaviors(IEnumerable<string> namesToDelete)
        {
            // The Select is lazy, so the lowering runs again each time an override node is
            // compared against the names.
            IEnumerable<string> varNamesLower = namesToDelete.Select(v => v.ToLower());
            ArrayList behaviorsList = AgentBehavior.GetBehaviors(VARIABLES_BEHAVIOR);
            foreach (AgentBehavior ab in behaviorsList)
            {
                List<XmlElement> variablesToRemove = new List<XmlElement>();
                bool shouldSave = false;
                string abOverridesXml = ab.GetValue("Variables");
                if (!string.IsNullOrEmpty(abOverridesXml))
                {
                    // Xml structure: <Variables><Variable Name="Variable1"><Value>DefValue</Value></Variable></Variables>
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(abOverridesXml);
                    XmlElement r = (XmlElement)doc.FirstChild;
                    var variableNodes = r.GetElementsByTagName("Variable");
                    foreach (XmlElement v in variableNodes)
                    {
                        var name = v.GetAttribute("Name");
                        var nameLower = name.ToLower();
                        foreach (var varNameLower in varNamesLower)
                        {
                            if (nameLower == varNameLower)
                            {
                                RollingLog.Log("Variables.DeleteOverrides: Found override for " + name + " in " + ab.Guid + ". Removing.");
                                variablesToRemove.Add(v);
                                break;
                            }
                        }
                    }

                    // Matches are gathered first and removed afterwards because the node list from
                    // GetElementsByTagName is live, and removing while iterating it would skip
                    // nodes. A behavior is saved only when at least one override was removed.
                    shouldSave = variablesToRemove.Count > 0;
                    foreach (XmlElement v in variablesToRemove)
                    {
                        r.RemoveChild(v);
                    }
                    // k, now save the ab
                    if(shouldSave)
                    {
                        ab.SetPair("Variables", doc.InnerXml);
                        ab.Save();
                    }
                }
            }
        }


    }
}
