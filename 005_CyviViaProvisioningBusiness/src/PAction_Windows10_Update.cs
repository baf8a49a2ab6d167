using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class defines the provisioning action for Windows 10 Update. 
    /// </summary>
    public class PAction_Windows10_Update : PAction_Base
    {
        #region Environment

        /// <summary>
        /// Valid checks this field, not the base field, so both are assigned in the constructor.
        /// </summary>
        protected IParameters action;
        #endregion

        #region Keys used to access items in the _dataHashtable

        /// <summary>
        /// The stored key name is "sourceiso". Existing saved actions depend on that exact string.
        /// </summary>
        protected const string pSource_HashtableKey = "sourceiso";
        #endregion

        #region Valid OS type and PreBoot provider function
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
        /// <summary>
        /// Gets a value indicating whether the Preboot Environment passed in is a valid target for this action.
        /// </summary>
        /// <param name="pe"></param>
        /// <returns></returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
                // This action is never offered for any preboot environment.
                return false;
        }
        #endregion

        #region Initialize defaults

        public void InitializeDefaults()
        {
            // The source starts as an empty string, so code reading it sees "" rather than a
            // missing key.
            pSource = "";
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
                if (action != null)
                {
                    // Valid only when the stored action type is Install_Windows_10_Update.
                    if (action.ActionType == (int)ActionTypes.Install_Windows_10_Update)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion



        #region Properties for accessing action parameters

        public string pSource
        {
            get { return GetStringValueByKey(pSource_HashtableKey); }
            set { SetStringValueByKey(pSource_HashtableKey, value); }
        }
        #endregion
        #endregion


        #region Public interface

        // CTOR
        public PAction_Windows10_Update(IParameters action)
        {
            this.action = action;
           _action = action;
        }

        #endregion
    }

   
}
