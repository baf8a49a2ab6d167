using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

///
/// This class defines the provisioning action for Mapped Software.
///
namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class keeps no settings of its own. It only validates the action type and its targets.
    /// </summary>
    public class PAction_MappedSoftwareInstaller : PAction_Base
    {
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
                    // Valid only when the stored action type is MappedSoftwareInstaller.
                    if (_action.ActionType == (int)ActionTypes.MappedSoftwareInstaller)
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
            // Only WindowsPE is accepted, even though Mac final operating systems are allowed.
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
        /// PAction_MappedSoftwareInstaller CTOR
        /// </summary>
        /// <param name="action"></param>
        public PAction_MappedSoftwareInstaller(IParameters action)
        {
            // A null parameter set is refused, so Valid's null check only guards later changes to
            // _action.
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
           // no defaults
        }

        #endregion
    
    }
}
