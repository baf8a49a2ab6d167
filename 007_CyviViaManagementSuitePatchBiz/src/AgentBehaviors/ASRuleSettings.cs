/*
 * Links an adaptive settings rule to the agent behaviors it applies, reading and replacing those
 * links in the ASRuleSettings table. GetALL joins the link rows with AgentBehavior to fill in each
 * entry's type, GUID, row id and a prefix looked up from DBBehaviorType. SaveSettings replaces a
 * rule's links wholesale. It deletes every row for the rule id and then inserts one row per entry,
 * so the stored set ends up matching the list passed in, minus any entry whose insert failed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class ASRuleSettings : IEquatable<ASRuleSettings>
    {
        public ASRuleSettings() { }

        public ASRuleSettings(int behaviorType, string behaviorUID, int behaviorIdn, string behaviorPrefix)
        {
            this.BehaviorType = behaviorType;
            this.BehaviorUID = behaviorUID;
            this.AgentBehavior_Idn = behaviorIdn;
            this.BehaviorPrefix = behaviorPrefix;
        }

        [XmlAttribute]
        public string BehaviorPrefix;

        [XmlAttribute]
        public int BehaviorType;

        [XmlAttribute]
        public string BehaviorUID;

        [XmlIgnore]
        public int AgentBehavior_Idn;

        /// <summary>
        /// Equality looks only at BehaviorType, so two entries with the same type but different
        /// GUIDs or row ids are equal. List lookups that use IEquatable, such as Contains or
        /// IndexOf, follow this rule.
        /// </summary>
        public bool Equals(ASRuleSettings other)
        {
            return this.BehaviorType == other.BehaviorType;
        }

        public static List<ASRuleSettings> GetALL(int RuleIDN)
        {
            List<ASRuleSettings> retList = new List<ASRuleSettings>();
            DataTable dt = DBCache.db.ExecuteDataTableP("Select rs.*, b.BehaviorType, b.Guid as BehaviorUID from ASRuleSettings rs, AgentBehavior b Where b.AgentBehavior_Idn = rs.AgentBehavior_Idn AND AdaptiveSettingsRule_Idn = ?", RuleIDN);
            // A null table or an empty one yields an empty list rather than null, so callers can
            // iterate without a check.
            if (dt == null || dt.Rows.Count == 0)
            {
                return retList;
            }
            foreach (DataRow r in dt.Rows)
            {
                // A missing BehaviorType reads as -1 and a missing GUID as an empty string. The
                // prefix comes from indexing BehaviorTypes with that same type value.
                retList.Add(new ASRuleSettings(r.GetInt("BehaviorType", -1), r.GetString("BehaviorUID", ""), r.GetInt("AgentBehavior_Idn"), DBBehaviorType.BehaviorTypes[r.GetInt("BehaviorType", -1)].Prefix));
            }
            return retList;
        }

        public static void SaveSettings(List<ASRuleSettings> settings, int ruleIdn)
        {
            // Deleting first lets the insert loop write the list without checking for existing
            // rows. An empty list leaves the rule with no links at all.
            ASRuleSettings.RemoveAllSettings(ruleIdn);
            ASRuleSettings.SaveNewSettings(settings, ruleIdn);
        }

        private static void RemoveAllSettings(int ruleIdn)
        {
            DBCache.db.ExecuteNonQueryP("Delete from ASRuleSettings Where AdaptiveSettingsRule_Idn = ?", -1, ruleIdn);
        }

        private static void SaveNewSettings(List<ASRuleSettings> settings, int ruleIdn)
        {
            foreach (ASRuleSettings rs in settings)
            {
                try
                {
                    // The behavior row id is resolved from BehaviorUID by a subquery, so the
                    // object's AgentBehavior_Idn is not used here. A failed insert is reported as
                    // an error progress event, and the loop goes on with the next entry.
                    DBCache.db.ExecuteNonQueryP("insert into ASRuleSettings (AdaptiveSettingsRule_Idn, AgentBehavior_Idn) values (?,(Select AgentBehavior_Idn from AgentBehavior where Guid = ?))", ruleIdn, rs.BehaviorUID);
                }
                catch (Exception ex)
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.Error, String.Format(PBResources.Event_FailedToWriteASBehaviorSetting, rs.BehaviorPrefix, rs.BehaviorUID, ex.Message));

                }
            }
        }
    }
}
