/*
 * Presents an action record as a script-injection step that stores a script target and a script
 * id. It is valid for type code 12, on a Windows final system or in WindowsPE. Both values are
 * read and written directly in the action's HDParameters; null is stored as an empty string and
 * each write marks the action for commit. A display name comes from fetching the stored id through
 * the ScriptedOsScriptFactory singleton, with a labelled fallback that shows the raw id.
 */
using System;
using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Inject_script.
	/// </summary>
	public class PAction_Inject_script : PAction_Base
	{
		/// <summary>
		/// Set by the constructor; Valid and every accessor here read through this field.
		/// </summary>
		protected IParameters action;

		protected const string pScriptTarget_HashtableKey					= "target";
	    /// <summary>
	    /// Same key text as the deploy-image step's script id entry.
	    /// </summary>
	    private const string pScriptLuid_HashtableKey                       = "scriptid";

		public void InitializeDefaults()
		{
		}
	
		public override bool Valid
		{
			get
			{
				if((action != null) && ((int)action.ActionType == 12) )
					return true;
				else
					return false;
			}
		}

		#region OSBoundTasks

		public override bool ValidForFinalOS(POSDef os)
		{
			if(os.Family == POSFamily.Windows)
				return true;
			else
				return false;
		}

		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			if(PreBoot_Environments.WindowsPE == pe)
				return true;
			else
				return false;
		}

		#endregion OSBoundTasks

		#region Script target

		public string pScriptTarget 
		{ 
			get
			{
				// An invalid step or a missing entry reads as an empty string.
				if(this.Valid == true)
				{
					if (action.HDParameters.Contains(pScriptTarget_HashtableKey))
					{
						String val = action.HDParameters[pScriptTarget_HashtableKey].ToString();
						return val;
					}
				}
				return string.Empty;
			}
			set 
			{
				if(this.Valid == true)
				{
					// Null is stored as an empty string, so the getter returns an empty string
					// rather than calling ToString on null.
					string strVal = value;
					if (strVal == null)
						strVal = string.Empty;

					if (action.HDParameters.Contains(pScriptTarget_HashtableKey))
					{
						action.HDParameters[pScriptTarget_HashtableKey] = strVal;
					}
					else
					{
						action.HDParameters.Add(pScriptTarget_HashtableKey, strVal);
					}
					action.NeedsToCommit = true;
				}
			}
		}

		#endregion Script target

        #region Script LUID

        /// <summary>
        /// Holds the script id under the "scriptid" key, with the same read, null-to-empty and
        /// commit rules as pScriptTarget.
        /// </summary>
        public string pScriptID
        {
            get
            {
                if (this.Valid == true)
                {
                    if (action.HDParameters.Contains(pScriptLuid_HashtableKey))
                    {
                        string val = action.HDParameters[pScriptLuid_HashtableKey].ToString();
                        return val;
                    }
                }
                return string.Empty;
            }
            set
            {
                if (this.Valid == true)
                {
                    string strVal = value;
                    if (strVal == null)
                        strVal = string.Empty;

                    if (action.HDParameters.Contains(pScriptLuid_HashtableKey))
                    {
                        action.HDParameters[pScriptLuid_HashtableKey] = strVal;
                    }
                    else
                    {
                        action.HDParameters.Add(pScriptLuid_HashtableKey, strVal);
                    }
                    action.NeedsToCommit = true;
                }
            }
        }

        #endregion Script LUID

        public string scriptName
        {
            get
            {
                string retVal = String.Empty;
                

                if (this.Valid == true)
                {
                    if (action.HDParameters.Contains(pScriptLuid_HashtableKey))
                    {
                        retVal = action.HDParameters[pScriptLuid_HashtableKey].ToString();
                        // Looks the stored id up through the factory singleton; a found script
                        // supplies its Name.
                        ScriptedOsScript script = ScriptedOsScriptFactory.getInstance().fetch(retVal);
                        if (null != script)
                        {
                            return script.Name;
                        }
                    }
                }

                // Fallback when the step is invalid, no id is stored or no script matches: the
                // localized label plus the id. An unmatched id "abc" gives "<label> (LUID=abc)",
                // and an invalid step gives "<label> (LUID=)".
                return String.Format("{0} (LUID={1})",L10n.GetString("ui.label.REG_NONE"), retVal);
            }
        }

		public PAction_Inject_script(IParameters action)
		{
			this.action = action;
		}
	}
}
