/*
 * Wraps a provisioning action as the Bootix execute-script step and keeps the script text in the
 * action's HDParameters table under "script". Reads and writes go through only when Valid holds,
 * that is, when the action exists and has the BootixExecuteScript type. Each accepted write flags
 * the action with NeedsToCommit.
 */
using System;

namespace CyviVia.Provisioning.Business
{
    public class PAction_BootixExecuteScript : PAction_Base
    {
        protected IParameters Action;

        protected const string ScriptHashtableKey = "script";

        public PAction_BootixExecuteScript(IParameters action)
        {
            this.Action = action;
        }
        public void InitializeDefaults()
        {
            // Goes through the Script setter, so on an invalid action it changes nothing.
            this.Script = String.Empty;
        }
        
        #region Public Properties

        public override bool Valid
        {
            get
            {
                if ((Action != null) && (Action.ActionType == (int)ProvisioningActionType.BootixExecuteScript))
                    return true;
                return false;
            }
        }

        // This action is valid on any Linux-based OS
        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Linux)
                return true;
            return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // Only the bootixLinuxPE preboot environment qualifies.
            if (pe == PreBoot_Environments.bootixLinuxPE)
                return true;
            return false;
        }

        public string Script
        {
            get
            {
                // Return the stored script if it exists, otherwise return empty
                if (Valid && this.Action.HDParameters.Contains(ScriptHashtableKey))
                {
                    return this.Action.HDParameters[ScriptHashtableKey].ToString();
                }
                {
                    return String.Empty;
                }
            }
            set
            {
                if (Valid)
                {
                    if (this.Action.HDParameters.Contains(ScriptHashtableKey))
                    {
                        this.Action.HDParameters[ScriptHashtableKey] = value;
                    }
                    else
                    {
                        this.Action.HDParameters.Add(ScriptHashtableKey, value);
                    }
                    // Set after every accepted write, even one that stores the same value again.
                    this.Action.NeedsToCommit = true;
                }
            }
        }
        
        #endregion
    }
}
