using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Defines the actions to perform when Start Template is selected.
    /// </summary>
    public class PAction_StartTemplate : PAction_Base
    {
        #region Environment

        /// <summary>
        /// Valid reads this field, so the constructor sets it alongside _action.
        /// </summary>
        protected IParameters Action;
        #endregion

        #region Keys used to access items in the _dataHashtable
        /// <summary>
        /// Only the template id is stored, under "template", not the template itself.
        /// </summary>
        protected const string pTemplateId_HashtableKey = "template";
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
                    // Valid only when the stored action type is StartTemplate.
                    if (Action.ActionType == (int)ActionTypes.StartTemplate)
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
        /// Gets or sets the template to start.
        /// </summary>
        public PTemplate template
        {
            get 
            { 
                // A missing id gives null instead of a template.
                int? ret = GetIntValueByKey(pTemplateId_HashtableKey);
                PTemplate val = null;
                if (ret != null)
                {
                    // Every read builds a new PTemplate from the id, so two reads give separate
                    // objects.
                    val = new PTemplate((int)ret);
                }
                return val;
            }

            set 
            { 
                // Reads value.Id, so assigning null throws NullReferenceException.
                SetIntValueByKey(pTemplateId_HashtableKey, value.Id); 
            }
        }
        #endregion
        #endregion


        #region Public interface

        /// <summary>
        /// PAction_StartTemplate CTOR
        /// </summary>
        /// <param name="action">The action being performed.</param>
        public PAction_StartTemplate(IParameters action)
        {
            Action = action;
           // Both fields refer to the same parameter set.
           _action = action;
        }

        /// <summary>
        /// Sets default values.
        /// </summary>
        public void InitializeDefaults()
        {
            // no defaults
        }
        #endregion

       
    }
}
