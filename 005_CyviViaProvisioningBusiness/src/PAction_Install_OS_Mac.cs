/*
 * Exposes the settings of a macOS install provisioning step as typed properties over the base
 * class's keyed parameter store. The constructor keeps the passed parameters in both this class's
 * own field and the base field, and Valid checks only the own field, matching its type against
 * InstallOSMac. Each property reads or writes one key through the base helpers, and
 * InitializeDefaults fills most of them for a new step. Both target checks return false for every
 * input.
 */
using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class defines the provisioning action for Install_OS_Mac. 
    /// </summary>
    public class PAction_Install_OS_Mac : PAction_Base
    {
        #region Environment

        /// <summary>
        /// Set by the constructor along with the base field; Valid reads this field, so a null here
        /// makes the action invalid.
        /// </summary>
        protected IParameters action;
        #endregion

        #region Keys used to access items in the _dataHashtable

        protected const string pInstallerURL_HashtableKey = "macOSinstallerURL";
        protected const string pOptPkgURL_HashtableKey = "otherPackageURL";
        protected const string pConfigURL_HashtableKey = "agentConfigURL";
        protected const string pEraseFirst_HashtableKey = "eraseFirst";
        protected const string pInstallAgent_HashtableKey = "installAgent";
        protected const string pPreserveContainer_HashtableKey = "preserveContainer";
        #endregion

        #region Initialize defaults

        /// <summary>
        /// Leaves pOptPkgURL unset, so its key stays absent until a caller assigns it.
        /// </summary>
        public void InitializeDefaults()
        {
            pInstallerURL = "";
            pConfigURL = "";
            // Written explicitly because the bool getters below report false for an absent key;
            // without this call a new step would read as erase and install agent both off.
            pEraseFirst = true;
            pInstallAgent = true;
            pPreserveContainer = false;
        }
        #endregion

        #region Properties

        #region Implement base class's PAction_Valid function

        /// <summary>
        /// Checks if the object is a valid action.
        /// </summary>
        /// <value>Returns true if this is a valid action.</value>
        public override bool Valid
        {
            get
            {
                // A null action is treated as invalid rather than throwing.
                if (action != null)
                {
                    if (action.ActionType == (int)ActionTypes.InstallOSMac)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion

        #region Valid OS type and PreBoot provider function
        /// <summary>
        /// Gets a value indicating whether the OS passed in is a valid target for this action.
        /// </summary>
        /// <param name="os"></param>
        /// <returns></returns>
        public override bool ValidForFinalOS(POSDef os)
        {
            // Returns false whatever the OS, so this action never qualifies as valid for a final
            // OS.
            return false;
        }
        /// <summary>
        /// Gets a value indicating whether the Preboot Environment passed in is a valid target for this action.
        /// </summary>
        /// <param name="pe"></param>
        /// <returns></returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
                // Likewise false for every preboot environment.
                return false;
        }
        #endregion

        #region Properties for accessing action parameters

        public string pInstallerURL
        {
            get { return GetStringValueByKey(pInstallerURL_HashtableKey); }
            set { SetStringValueByKey(pInstallerURL_HashtableKey, value); }
        }

        public string pOptPkgURL
        {
            get { return GetStringValueByKey(pOptPkgURL_HashtableKey); }
            set { SetStringValueByKey(pOptPkgURL_HashtableKey, value); }
        }

        public string pConfigURL
        {
            get { return GetStringValueByKey(pConfigURL_HashtableKey); }
            set { SetStringValueByKey(pConfigURL_HashtableKey, value); }
        }

        public bool pEraseFirst
        {
            // A missing stored value reads as false, which is why InitializeDefaults sets the true
            // defaults explicitly.
            get { return GetBoolValueByKey(pEraseFirst_HashtableKey) ?? false; }
            set { SetBoolValueByKey(pEraseFirst_HashtableKey, value); }
        }

        public bool pInstallAgent
        {
            get { return GetBoolValueByKey(pInstallAgent_HashtableKey) ?? false; }
            set { SetBoolValueByKey(pInstallAgent_HashtableKey, value); }
        }

        public bool pPreserveContainer
        {
            get { return GetBoolValueByKey(pPreserveContainer_HashtableKey) ?? false; }
            set { SetBoolValueByKey(pPreserveContainer_HashtableKey, value); }
        }
        #endregion
        #endregion


        #region Public interface

        // CTOR
        public PAction_Install_OS_Mac(IParameters action)
        {
            // Both fields are assigned: Valid reads the one above, while the base class keeps its
            // own _action.
            this.action = action;
           _action = action;
        }

        #endregion
    }

   
}
