using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

///
/// This class defines the provisioning action for HII.
///
namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Defines the actions to perform when HII is selected.
    /// </summary>
    public class PAction_HII : PAction_Base
    {
        #region Environment

        /// <summary>
        /// Valid reads this field, so the constructor assigns both it and _action.
        /// </summary>
        protected IParameters Action;
        #endregion

        #region Keys used to access items in the _dataHashtable
        /// <summary>
        /// pProvisionOsType_HashtableKey has no property in this class.
        /// </summary>
        protected const string pProvisionOsType_HashtableKey = "ProvisionOsType";
        protected const string pForceUnsigned_HashtableKey = "ForceUnsigned";
        /// <summary>
        /// The stored key is "GetDriverFilesMethod". It holds the text "copy" or "download", not a
        /// boolean.
        /// </summary>
        protected const string pHIIUsingUNCPath_HashtableKey = "GetDriverFilesMethod";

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
                if (Action != null)
                {
                    // Valid only when the stored action type is HII.
                    if (Action.ActionType == (int)ActionTypes.HII)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion

        #region Valid OS
        /// <summary>
        /// Gets a value indicating whether the OS passed in is a valid target for this action.
        /// </summary>
        /// <param name="os"></param>
        /// <returns></returns>
        public override bool ValidForFinalOS(POSDef os)
        {
            // Windows final operating systems only. A null os throws.
            if (os.Family == POSFamily.Windows)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Valid PreBoot OS
        /// <summary>
        /// Gets a value indicating whether the Preboot Environment passed in is a valid target for this action.
        /// </summary>
        /// <param name="pe"></param>
        /// <returns></returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // Only WindowsPE is accepted as a preboot environment.
            if (pe == PreBoot_Environments.WindowsPE)
            {
                return true;
            }
            return false;
        }
        #endregion

       

        #endregion

        #region Public interface

        /// <summary>
        /// PAction_HII CTOR
        /// </summary>
        /// <param name="action"></param>
        public PAction_HII(IParameters action)
        {
            Action = action;
           _action = action;
        }

        /// <summary>
        /// Sets the default values
        /// </summary>
        public void InitializeDefaults()
        {
            // no defaults
        }
        #endregion

        #region Properties for accessing action parameters

        // ForceUnsigned
        public bool pForceUnsigned
        {
            // Comparing the nullable to true makes a missing key read as false.
            get { return (GetBoolValueByKey(pForceUnsigned_HashtableKey) == true); }
            set { SetBoolValueByKey(pForceUnsigned_HashtableKey, value); }
        }

        /// <summary>
        /// Gets the UsingUNCPath property.
        /// </summary>
        public bool pUsingUNCPath
        {
            get
            {
                string tmp = GetStringValueByKey(pHIIUsingUNCPath_HashtableKey);
                // Only the exact text "copy" means true. "download", a missing key or any other
                // text reads false.
                if (tmp == "copy")
                {
                    return true;
                }
                return false;
            }

            set
            {
                // true is stored as "copy" and false as "download", which keeps the stored text
                // within those two words.
                string tmp = (value) ? "copy" : "download";
                SetStringValueByKey(pHIIUsingUNCPath_HashtableKey, tmp);
            }
        }
        #endregion

      
    }
}
