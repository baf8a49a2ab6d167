using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

///
/// This class defines the provisioning action for CompareVariable.
///
namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Defines the actions to perform when Compare Variable is selected.
    /// </summary>
    public class PAction_CompareVariable : PAction_Base
    {
        #region Keys used to access items in the _dataHashtable

        /// <summary>
        /// The stored key names are persisted strings. The operation is stored under "operation".
        /// </summary>
        protected const string pCompareVariable_HashtableKey = "compareVariable";
        protected const string pCompareValue1_HashtableKey = "compareValue1";
        protected const string pCompareValue2_HashtableKey = "compareValue2";
        protected const string pVariableIdn_HashtableKey = "variableIdn";
        protected const string pRealtimeLookup_HashtableKey = "realTimeLookup";
        protected const string pRetvalOperation_HashtableKey = "operation";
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
                    // Valid only when the stored action type is CompareVariable.
                    if (_action.ActionType == (int)ActionTypes.CompareVariable)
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
            // Only WindowsPE is accepted as a preboot environment.
            if (pe == PreBoot_Environments.WindowsPE)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Properties for accessing action parameters
        /// <summary>
        /// Get or sets the variable being compared.
        /// </summary>
        public string pCompareVariable
        {
            get { return GetStringValueByKey(pCompareVariable_HashtableKey); }
            set { SetStringValueByKey(pCompareVariable_HashtableKey, value); }
        }
        /// <summary>
        /// Get or sets the value being compared.
        /// </summary>
        public string pCompareValue1
        {
            get { return GetStringValueByKey(pCompareValue1_HashtableKey); }
            set { SetStringValueByKey(pCompareValue1_HashtableKey, value); }
        }
        /// <summary>
        /// Get or sets the second value being compared.  This is the check value if the 
        /// operation is set to 'between'.
        /// </summary>
        public string pCompareValue2
        {
            // This value is meaningful only for Between, because the pOperation setter deletes it
            // for every other operation.
            get { return GetStringValueByKey(pCompareValue2_HashtableKey); }
            set { SetStringValueByKey(pCompareValue2_HashtableKey, value); }
        }

        /// <summary>
        /// Stored as an integer. A missing key reads as 0.
        /// </summary>
        public int pVariableIdn
        {
            get
            {
                int? value = GetIntValueByKey(pVariableIdn_HashtableKey);
                return value == null ? 0 : (int)value;
            }
            set { SetIntValueByKey(pVariableIdn_HashtableKey, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating if the lookup of the variable should have 
        /// realtime applied.  This only applies for inventory realtime variables.
        /// </summary>
        public bool pRealtimeLookup
        {
            // A missing key reads as false.
            get { return (GetBoolValueByKey(pRealtimeLookup_HashtableKey) ?? false); }
            set { SetBoolValueByKey(pRealtimeLookup_HashtableKey, value); }
        }

        /// <summary>
        /// Gets or sets the comparison operation to be performed on the variable being 
        /// compared.
        /// </summary>
        public Operations pOperation
        {
            get
            {
                // The operation is stored by enum name, for example "LessThan".
                string t = GetStringValueByKey(pRetvalOperation_HashtableKey);
                // A missing or empty value means EqualTo.
                if (t == null || t == String.Empty)
                    return Operations.EqualTo;
                else
                    return (Operations)Enum.Parse(typeof(Operations), t);
            }

            // Setting the operation writes the name and then clears the second value unless the
            // operation is Between. Assign pCompareValue2 after pOperation, or it is lost.
            set
            {
                SetStringValueByKey(pRetvalOperation_HashtableKey, value.ToString());

                // Every case except Between removes the second value, including any operation
                // added to the enum later.
                switch (value)
                {
                    case Operations.EqualTo:
                    case Operations.LessThan:
                    case Operations.GreaterThan:
                    case Operations.Contains:
                        RemoveKey(pCompareValue2_HashtableKey);   // These operations don't need the second test value.
                        break;
                    // Between keeps the second value as the upper check.
                    case Operations.Between:
                        break;

                    default:
                        RemoveKey(pCompareValue2_HashtableKey);   // Only need the 2nd test value for between.
                        break;
                }
            }
        }
        #endregion
        #endregion

        #region Public interface

        /// <summary>
        /// PAction_CompareVariable CTOR
        /// </summary>
        /// <param name="action"></param>
        public PAction_CompareVariable(IParameters action)
        {
            // A null parameter set is refused at construction.
            if (action == null)
                throw new System.ArgumentNullException("action");
            _action = action;
        }

        /// <summary>
        /// Sets the defaults.
        /// </summary>
        public void InitializeDefaults()
        {
        // no defaults
        }

		// Compare Variable operations
		public enum Operations
		{
			/// <summary>
			/// Members are stored by name, not by number. Reordering them is harmless, but renaming
			/// one makes stored values fail to parse with ArgumentException.
			/// </summary>
			EqualTo,
			LessThan,
			GreaterThan,
			Between,
			Contains
		}

        #endregion
    }
}
