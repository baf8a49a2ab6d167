using System;
using System.Collections;
using System.Collections.Specialized;
using System.Security.Cryptography;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// The Preboot Device Name prompt action, which generates a device name and prompts
    /// for display in the preboot environment.
    /// </summary>
    public class PAction_DeviceNamePrompt : PAction_Base
    {
        // Hashtable entries
        protected const string pTimeout_HashtableKey = "timeout";
        /// <summary>
        /// The default-name choice is stored as the enum's name string and parsed back on read.
        /// </summary>
        protected const string pDefault_HashtableKey = "default";
        protected const string pNameTemplate_HashtableKey = "nameTemplate";
        /// <summary>
        /// A hashtable containing all the active name templates and their caret-style
        /// equivalents. This is used to cache the lookup, which would otherwise have
        /// to take place for each character entered on the preboot screen.
        /// Format: execute-style=caret-style
        /// </summary>
        protected const string pAllTemplates_HashtableKey = "allNameTemplates";

        /// <summary>
        /// Constructor for this PAction class - puts a reference to action into _action
        /// </summary>
        /// <param name="action"></param>
        public PAction_DeviceNamePrompt(IParameters action)
        {
            // Rejects a null action up front, unlike sibling action classes that accept it.
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            _action = action;
        }

        /// <summary>
        /// Initializes the member variables to default values.
        /// </summary>
        public void InitializeDefaults()
        {
            pDefault = DefaultType.HostName;
            // Stored as a string of seconds; 300 is five minutes.
            pTimeout = "300";
        }

        #region Validation


        public override bool Valid
        {
            get
            {
                if (null != _action && _action.ActionType == (int)ActionType.ACTION_TYPE_DEVICE_NAME_PROMPT)
                {
                    return true;
                }
                return false;
            }
        }

        public override bool ValidForFinalOS(POSDef os)
        {
            // Windows and Mac targets are both accepted.
            if (os.Family == POSFamily.Windows || os.Family == POSFamily.Mac) {
                return true;
            }
            return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // PrebootLinux does not yet support this action -- it would require the bootix library
            // to have the ability to write the hostname into the environment
            if(pe == PreBoot_Environments.bootixLinuxPE) {
                return false;
            }
            return true;          
        }
        #endregion Validation

        #region Execute Parameters
        /// <summary>
        /// pTimeout gets and sets the number of seconds that the pre-boot screen
        /// should wait before rebooting and trying this action again.
        /// taken from table P_ACTION_DEVICE_NAME_PROMPT
        /// </summary>
        public string pTimeout
        {
            get {
                return GetStringValueByKey(pTimeout_HashtableKey);
            }
            set {
                SetStringValueByKey(pTimeout_HashtableKey, value);
            }
        }

        /// <summary>
        /// pDefault gets and sets the default name selection in the prompt.
        /// taken from table P_ACTION_DEVICE_NAME_PROMPT
        /// </summary>
        public DefaultType pDefault
        {
            get {
                try {
                    // Parsing ignores case; a missing or unrecognised stored value falls back to
                    // HostName instead of throwing.
                    return (DefaultType)Enum.Parse(typeof(DefaultType), GetStringValueByKey(pDefault_HashtableKey), true);
                } catch (Exception) {
                    return DefaultType.HostName;
                }
            }
            set {
                SetStringValueByKey(pDefault_HashtableKey, value.ToString());
            }
        }

        /// <summary>
        /// pNameTemplate gets and sets the caret template which should be processed
        /// to create the displayed device name.
        /// taken from table P_ACTION_DEVICE_NAME_PROMPT
        /// </summary>
        public string pNameTemplate
        {
            get {
                string name = GetStringValueByKey(pNameTemplate_HashtableKey);
                // Stored templates use '*' where callers use '%', so each direction swaps the
                // character; a null stored value throws here.
                return name.Replace("*", "%");
            }
            set {
                // A literal '*' supplied by a caller also reads back as '%', since the mapping
                // cannot tell them apart.
                string name = value.Replace("%", "*");
                SetStringValueByKey(pNameTemplate_HashtableKey, name);
            }
        }

        /// <summary>
        /// pAllTemplates gets and sets a hashtable records of all name templates.
        /// </summary>
        public HybridDictionary pAllTemplates
        {
            get {
                // Holds the cached execute-style to caret-style template pairs described above.
                return GetSubHDByKey(pAllTemplates_HashtableKey);
            }
            set {
                SetSubHDByKey(pAllTemplates_HashtableKey, value);
            }
        }
        #endregion
    }
}
