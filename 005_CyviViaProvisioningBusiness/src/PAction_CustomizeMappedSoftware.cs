using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;

///
/// This class defines the provisioning action for Change Customize Mapped Software.
///
namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Unlike several sibling actions, this class keeps no field of its own. Valid reads the base
    /// _action directly.
    /// </summary>
    public class PAction_CustomizeMappedSoftware : PAction_Base
    {
        #region Keys used to access items in the _dataHashtable
        /// <summary>
        /// The timeout is stored as a string, not as an integer.
        /// </summary>
        protected const string pTimeout_HashtableKey = "timeout";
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
                // Because the constructor rejects null, this check only matters if _action is
                // changed later.
                if (_action != null)
                {
                    if (_action.ActionType == (int)ActionTypes.CustomizeMappedSoftware)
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

        #region Timeout Property
        /// <summary>
        /// this is used to calculate how long the process will run before it times out
        /// </summary>
        public string pTimeout
        {
            // The value comes back as the raw stored string. Callers parse it themselves, and the
            // default is "300".
            get { return GetStringValueByKey(pTimeout_HashtableKey); }
            set { SetStringValueByKey(pTimeout_HashtableKey, value); }
        }
        #endregion

        #endregion


        #region Public interface
        /// <summary>
        /// PAction_CustomizeMappedSoftware CTOR
        /// </summary>
        /// <param name="action"></param>
        public PAction_CustomizeMappedSoftware(IParameters action)
        {
            // A null parameter set is refused up front, so every later member can rely on _action.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            _action = action;
        }

        /// <summary>
        /// Sets the default values
        /// </summary>
        public void InitializeDefaults()
        {
            // The default timeout is the string "300".
            pTimeout = "300";
        }
        #endregion
    }
}
