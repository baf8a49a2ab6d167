using System.Data;
using System.Collections.Specialized;

namespace CyviVia.AlertManager.Business
{
    /// <summary>
    /// This class will be used to represent a rule in health monitoring
    /// </summary>
    public class AlertRuleset : Ruleset
    {
        /// <summary>
        /// This should be used to get the underlying object without even intantiating it.
        /// </summary>
        /// <param name="dictionary">This is the session dictionary that contains the connection string required.</param>
        /// <param name="idn">This is the ruleset ID that you want back.</param>
        /// <returns>The underlying ruleset object.</returns>
        public static Ruleset GetRuleset(HybridDictionary dictionary, int idn)
        {   
            // The instance exists only to supply the connection settings; the returned object is a
            // plain Ruleset, not an AlertRuleset.
            AlertRuleset entity = new AlertRuleset(dictionary);
            return entity.GetRuleset(idn);

        }
        /// <summary>
        /// The First constructor
        /// </summary>
        /// <param name="dictionary">The Session dictionary that contains objects from setting the for the whole session.</param>
        public AlertRuleset(HybridDictionary dictionary)
        {
            // Initialize must run first because the rules object and later data calls rely on the
            // connection string it reads from the dictionary.
            Initialize(dictionary);
            _rsrules = new AlertRules(dictionary);
            // GenerateXML joins this name directly onto the setup path, so it must be a bare file
            // name with no leading separator.
            RulesetToXMLExe = "alertrule2xml.exe";
            // This folder name goes inside the LDLOGON folder passed to the tool, and the rule
            // files are written there.
            RulesDirectoryName = "alertrules";
        }

        /// <summary>
        /// This should be used to convert a datarow to a view without bothering with how it really gets in there.
        /// The one caveat is that this class does not contain the data neccessary to do a full conversion.
        /// The consumer should be careful to note which fields are available depending on the context.
        /// </summary>
        /// <param name="dr">The data row that contains the data from the health monitoring database</param>
        /// <returns>The object with which the row was converted too</returns>
        public override Ruleset DataRowToRuleset(DataRow dr)
        {
            // Alert ruleset rows carry their key in this column; a row without it throws when
            // read.
            return DataRowToRulesetHelper(dr, "AlertRulesets_Idn");
        }

        /// <summary>
        /// This should be used to remove additional info about a rulesetId
        /// </summary>
        /// <param name="rulesetId">The ruleset id to delete the additional info for.</param>
        public override void DeleteSecondaryTableInfo(int rulesetId)
        {
            // Called during ruleset deletion to remove the health contribute rows tied to this
            // ruleset.
            RSMgr.ManageRulesetsData.DeleteHealthContribute(rulesetId);
            
        }

       
    }
}
