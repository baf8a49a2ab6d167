using System;
using System.Data;
using System.Collections.Generic;
using System.Text;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Defines the actions to perform when Join Domain is selected.
    /// </summary>
    public class PAction_Join_Domain : PAction_Base
    {
        #region Environment

        /// <summary>
        /// Valid reads this field, so the constructor sets it together with the base field.
        /// </summary>
        protected IParameters Action;
        #endregion

        //public constants
        public const string bogusPassword = "**********";

        #region Keys used to access items in the _dataHashtable
        /// <summary>
        /// Key that refers to the domain parameter. The original name of the domain can be 
        /// retrieved using the key.
        /// </summary>
        protected const string pDomainName_HashtableKey = "domain";
        /// <summary>
        /// Key that refers to the parameter referencing a work group name.
        /// </summary>
        protected const string pWorkgroupName_HashtableKey = "workgroup";
        /// <summary>
        /// Key that refers to the user name parameter.
        /// </summary>
        protected const string pUsername_HashtableKey = "username";
        /// <summary>
        /// Key that refers to the password parameter.
        /// </summary>
        protected const string pPassword_HashtableKey = "password";
        /// <summary>
        /// The stored name is "ou". It holds the organisational unit text passed through unchanged.
        /// </summary>
        protected const string pOu_HashtableKey = "ou";
        /// <summary>
        /// PasswordIsVariable and PasswordIsEncrypted are kept as opposites by the
        /// pPasswordIsVariable setter.
        /// </summary>
        protected const string pPasswordIsVariable_HashtableKey = "PasswordIsVariable";
        /// <summary>
        /// Key to determine if the password is encrypted.
        /// </summary>
        protected const string pPasswordIsEncrypted_HashtableKey = "PasswordIsEncrypted";

        //localized strings
        protected const string joinDomainLocalizedKey = "ui.JoinDomain.OperationType.Join_domain";
        /// <summary>
        /// The localized keys are lookup names for L10n, not stored parameters.
        /// </summary>
        protected const string joinWorkgroupLocalizedKey = "ui.JoinDomain.OperationType.Join_workgroup";

        #endregion

        /// <summary>
        /// PAction_Join_Domain CTOR
        /// </summary>
        /// <param name="action"> The action being performed </param>
        public PAction_Join_Domain(IParameters action)
        {
            Action = action;
           // Both fields refer to the same parameter set.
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
                if (Action != null)
                {
                    // Valid only when the stored action type is JoinDomain.
                    if (Action.ActionType == (int)ActionTypes.JoinDomain)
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

        #region Properties for accessing action parameters
        /// <summary>
        /// Gets or sets the name of the domain being joined.
        /// </summary>
        public string pDomainName
        {
            get { return GetStringValueByKey(pDomainName_HashtableKey); }
            set { SetStringValueByKey(pDomainName_HashtableKey, value); }
        }
        /// <summary>
        /// Gets or sets the name of the work group being joined.
        /// </summary>
        public string pWorkgroupName
        {
            get { return GetStringValueByKey(pWorkgroupName_HashtableKey); }
            set { SetStringValueByKey(pWorkgroupName_HashtableKey, value); }
        }
        /// <summary>
        /// Gets or sets the name of the user performing the system action.
        /// </summary>
        public string pUsername
        {
            get { return GetStringValueByKey(pUsername_HashtableKey); }
            set { SetStringValueByKey(pUsername_HashtableKey, value); }
        }
        /// <summary>
        /// Gets or sets the password used to perform the action on the system.
        /// </summary>
        public string pPassword
        {
            get 
            {
                // Returns the stored text as is. When the password is not a variable, that text is
                // the encrypted form, not the plain password.
                return GetStringValueByKey(pPassword_HashtableKey);
            }

            // The choice to encrypt depends on pPasswordIsVariable at the moment of the call, so
            // set that flag before the password. If the flag is flipped afterwards, the stored
            // text keeps its old form.
            set { SetStringValueByKey(pPassword_HashtableKey, (pPasswordIsVariable ? value : PPassword.Encrypt(value))); }
        }
        public string pOu
        {
            get { return GetStringValueByKey(pOu_HashtableKey); }
            set { SetStringValueByKey(pOu_HashtableKey, value); }
        }

        public bool pPasswordIsVariable
        {
            // A missing key reads as false, which means a password assigned later gets encrypted.
            get { bool? value = GetBoolValueByKey(pPasswordIsVariable_HashtableKey); return (value.HasValue && value.Value == true); }
            set {
            // Writes both flags, so a password stored as a variable is always marked as not
            // encrypted, and the reverse.
            SetBoolValueByKey(pPasswordIsVariable_HashtableKey, value);
            SetBoolValueByKey(pPasswordIsEncrypted_HashtableKey, !value);
            
            }

        }
        #endregion
        #endregion

        //for picklists
        public string joinDomainLocalized
        {
            get
            {
                // The text is looked up on every read, so it follows the current localization.
                return L10n.GetString(joinDomainLocalizedKey);
            }
        }

        //for picklists
        public string joinWorkgroupLocalized
        {
            get
            {
                return L10n.GetString(joinWorkgroupLocalizedKey);
            }
        }

        /// <summary>
        /// Returns the domain option first and the workgroup option second. Callers that match by
        /// position depend on this order.
        /// </summary>
        public List<string> GetAllOperationType()
        {
            List<string> operations = new List<string>(2);
            operations.Add(joinDomainLocalized);
            operations.Add(joinWorkgroupLocalized);

            return operations;
        }
    }
}
