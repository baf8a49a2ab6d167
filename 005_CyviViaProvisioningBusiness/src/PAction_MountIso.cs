using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

///
/// This class defines the provisioning action for Mount Iso.
///
namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Defines the actions to perform when Mount Iso is selected.
    /// </summary>
    public class PAction_MountIso : PAction_Base
    {
        #region Keys used to access items in the _dataHashtable

        /// <summary>
        /// Key that refers to the ImagePath parameter for a MountIso
        /// </summary>
        protected const string imagePath_HashtableKey = "ImagePath";

        /// <summary>
        /// Key that refers to the MountPoint parameter for a MountIso
        /// </summary>
        protected const string mountPoint_HashtableKey = "MountPoint";

        #endregion

        /// <summary>
        /// PAction_MountIso CTOR
        /// </summary>
        /// <param name="action"> The action being performed </param>
        public PAction_MountIso(IParameters action)
        {
            // Only the base field is set. Every member reads _action.
            _action = action;
        }

        /// <summary>
        /// Sets the default values
        /// </summary>
        public void InitializeDefaults()
        {
            // no defaults
        }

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
                    // Valid only when the stored action type is MountIso.
                    if (_action.ActionType == (int)ActionTypes.MountIso)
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
            // Mac final operating systems only. A null os throws.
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
            // Only Netboot is accepted as a preboot environment.
            if (pe == PreBoot_Environments.Netboot)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Properties for accessing action parameters

        /// <summary>
        /// Gets or sets the path to the ISO image file to be mounted.
        /// </summary>
        public string pImagePath
        {
            // The stored key names are "ImagePath" and "MountPoint". Both are case-sensitive
            // persisted names.
            get { return GetStringValueByKey(imagePath_HashtableKey); }
            set { SetStringValueByKey(imagePath_HashtableKey, value); }
        }

        /// <summary>
        /// Gets or sets the path to where the image should be mounted.
        /// </summary>
        public string pMountPoint
        {
            get { return GetStringValueByKey(mountPoint_HashtableKey); }
            set { SetStringValueByKey(mountPoint_HashtableKey, value); }
        }

        #endregion
        #endregion
    }
}
