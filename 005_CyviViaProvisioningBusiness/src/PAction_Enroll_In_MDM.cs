using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class defines the provisioning action for Enroll In MDM. 
    /// </summary>
    public class PAction_Enroll_In_MDM : PAction_Base
    {
        #region Environment

        /// <summary>
        /// Kept alongside the base class's _action field. Valid reads this copy, so both must be
        /// assigned together in the constructor.
        /// </summary>
        protected IParameters action;
        #endregion

        #region Keys used to access items in the _dataHashtable

        /// <summary>
        /// These key strings name the stored parameters, so renaming one orphans any values already
        /// saved under the old key.
        /// </summary>
        protected const string pForceUserApproval_HashtableKey = "forceUserApproval";
        protected const string pUseAgentCertificate_HashtableKey = "useAgentCertificate";
        protected const string pUseAgentRTCInfo_HashtableKey = "useAgentRTCInfo";
        #endregion

        #region Initialize defaults

        /// <summary>
        /// Enables all three options. This matters because the getters report false for any key
        /// that was never written.
        /// </summary>
        public void InitializeDefaults()
        {
            pForceUserApproval = true;
            pUseAgentCertificate = true;
            pUseAgentRTCInfo = true;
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
                // With no parameters attached, the action is never valid.
                if (action != null)
                {
                    // Valid only when the stored action type matches this class's type, so a
                    // parameter set built for another action is rejected.
                    if (action.ActionType == (int)ActionTypes.EnrollInMDM)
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
            // Only Mac final operating systems qualify. os must not be null, because Family is
            // read without a check.
            if (os.Family == POSFamily.Mac)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Gets a value indicating whether the Preboot Environment passed in is a valid target for this action.
        /// </summary>
        /// <param name="pe"></param>
        /// <returns></returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // The only preboot environment accepted is Netboot.
            if (pe == PreBoot_Environments.Netboot)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Properties for accessing action parameters

        public bool pForceUserApproval
        {
            // A missing key reads as false, not as the default that InitializeDefaults sets.
            get { return GetBoolValueByKey(pForceUserApproval_HashtableKey) ?? false; }
            set { SetBoolValueByKey(pForceUserApproval_HashtableKey, value); }
        }

        public bool pUseAgentCertificate
        {
            get { return GetBoolValueByKey(pUseAgentCertificate_HashtableKey) ?? false; }
            set { SetBoolValueByKey(pUseAgentCertificate_HashtableKey, value); }
        }

        public bool pUseAgentRTCInfo
        {
            get { return GetBoolValueByKey(pUseAgentRTCInfo_HashtableKey) ?? false; }
            set { SetBoolValueByKey(pUseAgentRTCInfo_HashtableKey, value); }
        }

        #endregion
        #endregion


        #region Public interface

        // CTOR
        public PAction_Enroll_In_MDM(IParameters action)
        {
            this.action = action;
            // Assigns the base field as well, so base class helpers see the same parameter set.
            _action = action;
        }

        #endregion
    }

   
}
