using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;


namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class defines the provisioning action for CTOS.
    /// </summary>
    public class PAction_CTOS : PAction_Base
    {
        #region Environment

        /// <summary>
        /// This is the field Valid reads. The constructor must also set the base _action field.
        /// </summary>
        protected IParameters Action;
        #endregion

        #region Keys used to access items in the _dataHashtable

        /// <summary>
        /// The key strings are case-sensitive stored names. "Insert_uniqueID" and "UniqueID" must
        /// match existing saved data.
        /// </summary>
        protected const string insertUID_HashtableKey = "Insert_uniqueID";
        protected const string uniqueID_HashtableKey = "UniqueID";
        #endregion

        #region Initialize defaults

        /// <summary>
        /// No defaults, so pInsertUID reads false until it is set.
        /// </summary>
        public void InitializeDefaults()
        {
            // no defaults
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
                if (Action != null)
                {
                    // The stored type checked here is ChangeComputerObjects, which is the type
                    // this class represents.
                    if (Action.ActionType == (int)ActionTypes.ChangeComputerObjects)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion

        #endregion


        #region Public interface

        /// <summary>
        /// Constructor for creating a new CTOS action.
        /// </summary>
        /// <param name="action"></param>
        public PAction_CTOS(IParameters action)
        {
            Action = action;
           _action = action;
        }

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
            // Only WindowsPE is accepted as a preboot environment.
            if (pe == PreBoot_Environments.WindowsPE)
            {
                return true;
            }
            return false;
        }
        #endregion
        #region Properties for accessing action parameters


        // Insert_uniqueID
        public bool pInsertUID
        {
            // A missing key reads as false.
            get { return GetBoolValueByKey(insertUID_HashtableKey) ?? false; }
            set { SetBoolValueByKey(insertUID_HashtableKey, value); }
        }

        // UniqueID
        public string pUniqueID
        {
            get { return GetStringValueByKey(uniqueID_HashtableKey); }
            set { SetStringValueByKey(uniqueID_HashtableKey, value); }
        }
        #endregion
        #endregion

       
    }
}
