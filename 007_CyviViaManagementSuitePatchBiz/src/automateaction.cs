/*
 * Holds one record of an automated action taken on a device, with the fields serialized as XML
 * attributes. A record is filled from individual values or parsed from a pipe-delimited agent
 * action status, then inserted into the AutomateAction table. Save reports success or failure as a
 * bool instead of throwing.
 */
using System;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Database;
using System.Security.Cryptography;

namespace CyviVia.ManagementSuite.PatchBiz
{
    [XmlRoot("AutomateAction")]
    public class AutomateAction
    {
        /// <summary>
        /// Set from the value ExecuteInsertP returns; it is not serialized.
        /// </summary>
        [XmlIgnore]
        public int AutomateActionID { get; set; }
        [XmlAttribute]
        public int ComputerID { get; set; }
        [XmlAttribute]
        public string ActionDate { get; set; }
        [XmlAttribute]
        public string Username { get; set; }
        [XmlAttribute]
        public int ActionCode { get; set; }
        [XmlAttribute]
        public string ActionTaken { get; set; }
        [XmlAttribute]
        public string Description { get; set; }
        [XmlAttribute]
        public string MalwareType { get; set; }
        [XmlAttribute]
        public string LogInfo { get; set; }

        public AutomateAction() { }

        public AutomateAction(int computerID, string actionDate, string username, int actionCode, string actionTaken, string description, string malwareType, string logInfo)
        {
            ComputerID = computerID;
            ActionDate = actionDate;
            Username = username;
            ActionCode = actionCode;
            ActionTaken = actionTaken;
            Description = description;
            MalwareType = malwareType;
            LogInfo = logInfo;
        }

        /// <summary>
        /// Parses only actions of type 92 for a positive computer id; any other input leaves every
        /// property at its default.
        /// </summary>
        public AutomateAction(int computer_idn, XML.Action action)
        {
            if (computer_idn > 0 && action.type == 92)
            {
                string[] tmp = null;
                try
                {
                    tmp = action.status.Split(new char[] { '|' });
                    // Exactly eight fields are required; with any other count, nothing is
                    // assigned.
                    if (tmp.Length == 8)
                    {
                        int temp = 0;
                        // Numeric fields that fail to parse become 0. For example,
                        // "7|d|u|3|a|x|m|l" gives ComputerID 7 and ActionCode 3. The ComputerID
                        // comes from the status text, not from computer_idn.
                        Int32.TryParse(tmp[0], out temp);
                        this.ComputerID = temp;
                        this.ActionDate = tmp[1];
                        this.Username = tmp[2];
                        Int32.TryParse(tmp[3], out temp);
                        this.ActionCode = temp;
                        this.ActionTaken = tmp[4];
                        this.Description = tmp[5];
                        this.MalwareType = tmp[6];
                        this.LogInfo = tmp[7];
                    }
                }
                catch (Exception e)
                {
                    // A null status makes Split throw; that error is logged here and the
                    // properties keep their defaults.
                    RollingLog.Log("AutoAction: Exception: {0}", e.ToString());
                }
            }
        }

        #region Save

        public bool Save()
        {
            return Save(DBCache.db);
        }

        public bool Save(CyviViaDatabase database)
        {
            try
            {
                // An ActionDate that does not parse is stored as the current local time.
                DateTime actionDate = DateTime.TryParse(ActionDate, out actionDate) ? actionDate : DateTime.Now;
                AutomateActionID = database.ExecuteInsertP("AutomateAction",
                                                         new string[] { "Computer_Idn", "ActionDate", "UserName", "ActionCode", "ActionTaken", "Description", "MalwareType", "LogInfo" },
                                                         new object[] { ComputerID, actionDate, Username, ActionCode, ActionTaken, Description, MalwareType, LogInfo });
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("AutomateAction.Save: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Saves each action on its own; individual failures are only logged, and their return
        /// values are ignored.
        /// </summary>
        public static void SaveActions(AutomateAction[] actions)
        {
            foreach (AutomateAction action in actions)
            {
                action.Save();
            }
        }

        #endregion //Save
    }
}
