/*
 * Holds a single service-name parameter for an uninstall-service action, reading and writing the
 * parameter table directly through its own action field. The action targets Windows final systems
 * only and no preboot environment.
 */
using System;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Uninstall_service : PAction_Base
    {
        protected IParameters action;

        protected const string pServiceName_HashtableKey = "servicename";
        public void InitializeDefaults()
        {
            pServiceName = "";
        }
        public override bool Valid
        {
            get
            {
                if (action != null && action.ActionType == (int)ProvisioningAction.UNINSTALL_SERVICE) return true;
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
            return false;
        }


        public string pServiceName
        {
            get
            {
                string sResult = string.Empty;
                // Empty when the action is missing, is of another type, or has no service name
                // yet.
                if (action != null && Valid && action.HDParameters.Contains(pServiceName_HashtableKey))
                    return action.HDParameters[pServiceName_HashtableKey].ToString();
                return sResult;
            }
            set
            {
                // Writes are ignored on an invalid action; otherwise the name is added or replaced
                // and the action is flagged for commit.
                if (action != null && Valid)
                {
                    if (action.HDParameters.Contains(pServiceName_HashtableKey))
                        action.HDParameters[pServiceName_HashtableKey] = value;
                    else action.HDParameters.Add(pServiceName_HashtableKey, value);
                    action.NeedsToCommit = true;
                }
            }
        }

        public PAction_Uninstall_service(IParameters action)
        {
            // Only the local field is assigned; every member here works through it.
            this.action = action;
        }
    }
}
