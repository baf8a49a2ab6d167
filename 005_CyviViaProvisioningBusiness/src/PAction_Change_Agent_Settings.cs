using System;
using System.Collections.Specialized;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

///
/// This class defines the provisioning action for Change Deployment Agent Settings
///
namespace CyviVia.Provisioning.Business
{
    public class PAction_Change_Agent_Settings : PAction_Base
    {
        #region Keys used to access items in the _dataHashtable

        /// <summary>
        /// The settings are kept as a nested dictionary under a single key, not as separate
        /// parameters.
        /// </summary>
        protected const string pAgentSettings_HashtableKey = "AgentSettings";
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
                if (_action != null)
                {
                    // Valid only when the stored action type is ChangeAgentSettings.
                    if (_action.ActionType == (int)ActionTypes.ChangeAgentSettings)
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
            // Both Windows and Mac final operating systems qualify. A null os throws.
            if (os.Family == POSFamily.Windows || os.Family == POSFamily.Mac)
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

        /// <summary>
        /// AgentSettings Parameter.
        /// </summary>
        public HybridDictionary pAgentSettings
        {
            // The nested dictionary is read and written through the base helpers under
            // "AgentSettings".
            get { return GetSubHDByKey(pAgentSettings_HashtableKey); }
            set { SetSubHDByKey(pAgentSettings_HashtableKey, value); }

        }
        #endregion


        #region Public interface
        /// <summary>
        /// PAction_Change_Agent_Settings CTOR
        /// </summary>
        /// <param name="action"></param>
        public PAction_Change_Agent_Settings(IParameters action)
        {
            // A null parameter set is refused at construction.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            _action = action;
        }

        /// <summary>
        /// Sets defaults
        /// </summary>
        public void InitializeDefaults()
        {
           // no defaults
        }
        #endregion
    
    }
}
