/*
 * Exposes an unzip action's application, arguments, source and destination as string properties
 * that read and write the parameter table directly through the local action field. Each getter
 * returns an empty string when the action is missing, is of another type or lacks the key. Each
 * setter adds or replaces its entry and flags the action for commit, doing nothing on an invalid
 * action. The action runs on Windows final systems and in WindowsPE.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Web.Services;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Unzip_file : PAction_Base
    {
        protected IParameters action;

        /// <summary>
        /// The tool to run is stored under "application", the key pApplication reads.
        /// </summary>
        protected const string pTool_HashtableKey = "application";
        protected const string pArguments_HashtableKey = "arguments";
        protected const string pSource_HashtableKey = "source";
        protected const string pDestination_HashtableKey = "destination";

        /// <summary>
        /// Only source and destination are seeded; application and arguments stay absent and read
        /// as empty.
        /// </summary>
        public void InitializeDefaults()
        {
            pSource = "";
            pDestination = "";
        }
        public override bool Valid
        {
            get
            {
                if (action != null && action.ActionType == (int)ProvisioningAction.UNZIP_FILE) return true;
                return false;
            }
        }

        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows) return true;
            else
                return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            if (pe == PreBoot_Environments.WindowsPE) return true;
            else return false;
        }


        public string pApplication
        {
            get
            {
                string sResult = string.Empty;
                if (action != null && Valid && action.HDParameters.Contains(pTool_HashtableKey))
                    return action.HDParameters[pTool_HashtableKey].ToString();
                return sResult;
            }
            set
            {
                if (action != null && Valid)
                {
                    // Contains is checked first so a new key is added and an existing one is
                    // overwritten; the other setters follow the same pattern.
                    if (action.HDParameters.Contains(pTool_HashtableKey))
                        action.HDParameters[pTool_HashtableKey] = value;
                    else action.HDParameters.Add(pTool_HashtableKey, value);
                    action.NeedsToCommit = true;
                }
            }
        }
        public string pArguments
        {
            get
            {
                string sResult = string.Empty;
                if (action != null && Valid && action.HDParameters.Contains(pArguments_HashtableKey))
                    return action.HDParameters[pArguments_HashtableKey].ToString();
                return sResult;
            }
            set
            {
                if (action != null && Valid)
                {
                    if (action.HDParameters.Contains(pArguments_HashtableKey))
                        action.HDParameters[pArguments_HashtableKey] = value;
                    else action.HDParameters.Add(pArguments_HashtableKey, value);
                    action.NeedsToCommit = true;
                }
            }
        }

        public string pSource
        {
            get
            {
                string sResult = string.Empty;
                if (action != null && Valid && action.HDParameters.Contains(pSource_HashtableKey))
                    return action.HDParameters[pSource_HashtableKey].ToString();
                return sResult;
            }
            set
            {
                if (action != null && Valid)
                {
                    if (action.HDParameters.Contains(pSource_HashtableKey))
                        action.HDParameters[pSource_HashtableKey] = value;
                    else action.HDParameters.Add(pSource_HashtableKey, value);
                    action.NeedsToCommit = true;
                }
            }
        }
        public string pDestination
        {
            get
            {
                string sResult = string.Empty;
                if (action != null && Valid && action.HDParameters.Contains(pDestination_HashtableKey))
                    return action.HDParameters[pDestination_HashtableKey].ToString();
                return sResult;
            }
            set
            {
                if (action != null && Valid)
                {
                    if (action.HDParameters.Contains(pDestination_HashtableKey))
                        action.HDParameters[pDestination_HashtableKey] = value;
                    else action.HDParameters.Add(pDestination_HashtableKey, value);
                    action.NeedsToCommit = true;
                }
            }
        }
        public PAction_Unzip_file(IParameters action)
        {
            // Sets the local field used by Valid and the properties, and the inherited _action as
            // well.
            this.action = action;
            this._action = action;
        }

    }
}
