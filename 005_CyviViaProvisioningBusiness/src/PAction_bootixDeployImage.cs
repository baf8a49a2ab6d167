/*
 * Wraps a provisioning action as the Bootix generic imaging step and holds a RAM disk location, a
 * kernel version and a parameter string in the action's HDParameters table. Each property reads
 * its key only when Valid holds, meaning the action exists with the bootixGenericImaging type, and
 * otherwise reads as empty. Writes on an invalid action are dropped, and every accepted write sets
 * NeedsToCommit on the action.
 */
using System;

namespace CyviVia.Provisioning.Business
{
    public class PAction_bootixDeployImage : PAction_Base
    {
        protected IParameters Action;

        protected const string RAMDiskLocationHashtableKey = "ram_disk_location";
        protected const string KernelVersionHashtableKey = "kernel_version";
        protected const string ParametersHashtableKey = "parameters";

        public PAction_bootixDeployImage(IParameters action)
        {
            this.Action = action;
        }
        public void InitializeDefaults()
        {
            // All three go through their setters, so on an invalid action nothing is stored and
            // NeedsToCommit stays as it was.
            this.RAMDiskLocation = String.Empty;
            this.KernelVersion = String.Empty;
            this.Parameters = String.Empty;
        }
        
        #region Public Properties

        public override bool Valid
        {
            get
            {
                if ((Action != null) && (Action.ActionType == (int)ProvisioningActionType.bootixGenericImaging))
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
            // Only the bootixLinuxPE preboot environment qualifies, so the step pairs a Linux
            // final OS with that preboot.
            if (pe == PreBoot_Environments.bootixLinuxPE)
                return true;
            return false;
        }

        public string RAMDiskLocation
        {
            get
            {
                // Return the stored value if it exists, otherwise return empty
                if (Valid && this.Action.HDParameters.Contains(RAMDiskLocationHashtableKey))
                {
                    return this.Action.HDParameters[RAMDiskLocationHashtableKey].ToString();
                }
                {
                    return String.Empty;
                }
            }
            set
            {
                if (Valid)
                {
                    // Contains chooses between replacing the entry and adding it, so Add never
                    // meets a key that is already present.
                    if (this.Action.HDParameters.Contains(RAMDiskLocationHashtableKey))
                    {
                        this.Action.HDParameters[RAMDiskLocationHashtableKey] = value;
                    }
                    else
                    {
                        this.Action.HDParameters.Add(RAMDiskLocationHashtableKey, value);
                    }
                    // Set after every accepted write, even one that stores the same value again.
                    this.Action.NeedsToCommit = true;
                }
            }
        }

        public string KernelVersion
        {
            get
            {
                // Return the stored value if it exists, otherwise return empty
                if (Valid && this.Action.HDParameters.Contains(KernelVersionHashtableKey))
                {
                    return this.Action.HDParameters[KernelVersionHashtableKey].ToString();
                }
                {
                    return String.Empty;
                }
            }
            set
            {
                // On an invalid action the write is dropped and NeedsToCommit is left untouched.
                if (Valid)
                {
                    if (this.Action.HDParameters.Contains(KernelVersionHashtableKey))
                    {
                        this.Action.HDParameters[KernelVersionHashtableKey] = value;
                    }
                    else
                    {
                        this.Action.HDParameters.Add(KernelVersionHashtableKey, value);
                    }
                    this.Action.NeedsToCommit = true;
                }
            }
        }

        public string Parameters
        {
            get
            {
                // Return the stored value if it exists, otherwise return empty
                if (Valid && this.Action.HDParameters.Contains(ParametersHashtableKey))
                {
                    return this.Action.HDParameters[ParametersHashtableKey].ToString();
                }
                {
                    return String.Empty;
                }
            }
            set
            {
                // Valid also requires a non-null action, so the value is stored only for a
                // bootixGenericImaging action.
                if (Action != null)
                {
                    if (Valid)
                    {
                        if (this.Action.HDParameters.Contains(ParametersHashtableKey))
                        {
                            this.Action.HDParameters[ParametersHashtableKey] = value;
                        }
                        else
                        {
                            this.Action.HDParameters.Add(ParametersHashtableKey, value);
                        }
                        this.Action.NeedsToCommit = true;
                    }
                }
            }
        }

        #endregion
    }
}
