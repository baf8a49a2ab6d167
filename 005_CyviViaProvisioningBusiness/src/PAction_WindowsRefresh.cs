using System;
using System.Collections.Generic;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// PAction_WindowsRefresh provides worker methods for XML to P_Action conversions, and obtaining
    /// information about specific aspects of this kind of action.
    /// </summary>
    public class PAction_WindowsRefresh : PAction_Base
    {
        /// <summary>
        /// protected for future expansion
        /// </summary>
        protected IParameters Action;

        /// <summary>
        /// Hashtable entries
        /// </summary>
        protected const string pOperation_HashtableKey = "operation";
        protected const string pFull_Reset_HashtableKey = "full_reset";
        protected const string pUse_Local_HashtableKey = "use_local";
        protected const string pFailOver_HashtableKey = "failover";
        protected const string pWimFile_HashtableKey = "wimfile";

        /// <summary>
        /// Method to initialize member variables to default values.
        /// </summary>
        public void InitializeDefaults()
        {
        }

        #region Validation
        /// <summary>
        /// Function to return whether or not this PAction_WindowsRefresh is valid.
        /// Checks that the action is present and is a Windows Refresh action.
        /// </summary>
        /// <returns></returns>
        public override bool Valid
        {
            get
            {
                // True only when an action is present and its type is Windows Refresh.
                if (null != Action && Action.ActionType == (int)ActionType.ACTION_TYPE_WINDOWS_REFRESH)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Given a POSDef, determine if this action can be mapped for that OS.
        /// </summary>
        /// <param name="os">The POSDef for the OS</param>
        /// <returns>true of the validation passes, false otherwise.</returns>
        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Given a PreBoot_Environment, determine if this action can be mapped for that preboot OS.
        /// </summary>
        /// <param name="pe">The enumeration that will direct which prebootOS is valid.</param>
        /// <returns>true of the validation passes, false otherwise.</returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // This action is never offered in any preboot environment.
            return false;
        }

        #endregion

        #region ctor
        /// <summary>
        /// Constructor for this PAction_WindowsRefresh class
        /// </summary>
        /// <param name="action">The IParameters to create this object from.</param>
        public PAction_WindowsRefresh(IParameters action) {
            // The action is stored in both fields, since the shared Get/Set helpers use _action
            // while Valid checks Action.
            Action = action;
            _action = action;
        }
        #endregion

        ///<summary>
        /// NOP => Windows XP only, system restore point operation
        /// CREATE_RESTOREPOINT => Windows 2000/2003/XP
        /// CREATE_WIM => Windows 2000/2003/XP
        /// RETURN => Windows 2000/2003/XP
        ///</summary>
        public string pOperation
        {
            get {
                // Read and written through the shared string helpers under the "operation" key.
                return GetStringValueByKey(pOperation_HashtableKey);
            }
            set {
                SetStringValueByKey(pOperation_HashtableKey, value);
            }
        }

        ///<summary>
        /// Full Reset => Windows XP only.
        ///</summary>
        public Boolean pFull_Reset
        {
            get {
                // A missing flag reads as false.
                return GetBoolValueByKey(pFull_Reset_HashtableKey).GetValueOrDefault();
            }
            set {
                SetBoolValueByKey(pFull_Reset_HashtableKey, value);
            }
        }

        ///<summary>
        /// Use Local File => Windows XP only.
        ///</summary>
        public Boolean pUse_Local
        {
            get {
                return GetBoolValueByKey(pUse_Local_HashtableKey).GetValueOrDefault();
            }
            set {
                SetBoolValueByKey(pUse_Local_HashtableKey, value);
            }
        }

        ///<summary>
        /// Fail over mode => Windows 2000/2003/XP
        ///</summary>
        public Boolean pFailOver
        {
            get {
                // A missing flag reads as false.
                return GetBoolValueByKey(pFailOver_HashtableKey).GetValueOrDefault();
            }
            set {
                SetBoolValueByKey(pFailOver_HashtableKey, value);
            }
        }

        ///<summary>
        /// Wim file => Windows 2000/2003/XP
        ///</summary>
        public string pWimFile
        {
            get {
                // Read and written through the shared string helpers under the "wimfile" key.
                return GetStringValueByKey(pWimFile_HashtableKey);
            }
            set {
                SetStringValueByKey(pWimFile_HashtableKey, value);
            }
        }

    }
}
