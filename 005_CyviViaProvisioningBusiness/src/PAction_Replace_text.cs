/*
 * Presents a text-replacement action's file name, search text, replacement text and replace mode
 * as properties stored through the base class's string helpers. The action targets Windows final
 * systems and the WindowsPE preboot environment.
 */
using CyviVia.ManagementSuite.Database;
using System.Web.Services;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Replace_text : PAction_Base
    {
        protected IParameters action;

        protected const string srcPath_HashtableKey = "filename";
        protected const string findwhat_HashtableKey = "findtext";
        protected const string replaceWith_HashtableKey = "replacetext";
        protected const string replaceMode_HashtableKey = "replacemode";

        /// <summary>
        /// Defaults to replacing only the first match, with an empty path and empty texts.
        /// </summary>
        public void InitializeDefaults()
        {
            pReplaceAll = false;
            pSourcePath = "";
            pFindWhat = "";
            pReplaceWith = "";
        }
        public override bool Valid
        {
            get
            {
                // Reads the local action field, which the constructor sets alongside the inherited
                // _action.
                if (action != null && action.ActionType == (int)ProvisioningAction.REPLACE_TEXT) return true;
                return false;
            }
        }


        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows) return true;
            else
                return false;
        }
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            if (pe == PreBoot_Environments.WindowsPE) return true;
            else return false;
        }

        public string pSourcePath
        {
            get
            {
                return GetStringValueByKey(srcPath_HashtableKey);
            }
            set
            {
                SetStringValueByKey(srcPath_HashtableKey, value);
            }
        }

        public string pFindWhat
        {
            get
            {
                return GetStringValueByKey(findwhat_HashtableKey);
            }
            set
            {
                SetStringValueByKey(findwhat_HashtableKey, value);
            }
        }

        public string pReplaceWith
        {
            get
            {
                return GetStringValueByKey(replaceWith_HashtableKey);
            }
            set
            {
                SetStringValueByKey(replaceWith_HashtableKey, value);
            }
        }
        public bool pReplaceAll
        {
            get
            {
                // Only the exact value "all" reads true; a missing or any other value means
                // first-only.
                string sResult = GetStringValueByKey(replaceMode_HashtableKey);
                if (sResult == "all") return true;
                else return false;
            }

            set
            {
                // The mode is kept as text: true stores "all", false stores "first".
                string sResult = value ? "all" : "first";
                SetStringValueByKey(replaceMode_HashtableKey, sResult);
            }
        }

        public PAction_Replace_text(IParameters action)
        {
            // Both references point at the same parameters object: Valid uses the local field, and
            // _action is the base class field.
            this.action = action;
            this._action = action;
        }
    }
}
