using System;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// A class to represent the Map to Prefered command
    /// </summary>
    public class PAction_MaptoPreferred : PAction_Base
    {
        //protected for future expansion
        protected IParameters Action;

        //Hashtable entries
        protected const string PathHashtableKey = "path";
        protected const string DriveLetterHashtableKey = "driveletter";
        protected const string UnMap_HashtableKey = "unmap";
        protected const string NoPref_HashtableKey = "nopref";
        protected const string RequirePref_HashtableKey = "requirepref";
        protected const string AttemptPref_HashtableKey = "attemptpref";

        /// <summary>
        /// Initializes the action attributes to default values.
        /// </summary>
        public void InitializeDefaults()
        {
            // Path and drive letter start empty; only AttemptPref starts true.
            Path = "";
            DriveLetter = "";
            UnMap = false;
            NoPref = false;
            AttemptPref = true;
            RequirePref = false;
        }

        #region Validation
        /// <summary>
        /// Function to valid this P_Action object. Checks that the action is present
        /// and is a Map to Preferred action.
        /// </summary>
        /// <returns>True if valid, false if not.</returns>
        public override bool Valid
        {
            get
            {
                // True only when an action is present and its type is map-to-preferred; accessors
                // below are no-ops otherwise.
                if (null != Action && Action.ActionType == (int)ActionType.ACTION_TYPE_MAP_TO_PREFERRED)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Given a POSDef, determine if this action can be mapped for that OS.
        /// </summary>
        /// <param name="os">The POSDef for the OS</param>
        /// <returns>true of the validation passes, false otherwise.</returns>
        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Given a PreBoot_Environment, determine if this action can be mapped for that preboot OS.
        /// </summary>
        /// <param name="pe">The enumeration that will direct which prebootOS is valid.</param>
        /// <returns>true of the validation passes, false otherwise.</returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // Of the preboot environments, only Windows PE accepts this action.
            if (pe == PreBoot_Environments.WindowsPE) {
                return true;
            } else {
                return false;
            }
        }

        #endregion
        #region Public Parameter Accessor

        /// <summary>
        /// Gets and sets the server UNC path to map the preferred server to
        /// </summary>
        public string Path
        {
            get
            {
                // An invalid action or a missing entry reads as empty text rather than null.
                if (Valid && Action.HDParameters.Contains(PathHashtableKey))
                {
                    return Action.HDParameters[PathHashtableKey].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                if (Valid)
                {
                    if (Action.HDParameters.Contains(PathHashtableKey))
                    {
                        Action.HDParameters[PathHashtableKey] = value;
                    }
                    else
                    {
                        Action.HDParameters.Add(PathHashtableKey, value);
                    }
                    // Only writes that pass the validity check mark the action for commit.
                    Action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the drive letter in the form X:
        /// </summary>
        public string DriveLetter
        {
            get
            {
                if (Valid && Action.HDParameters.Contains(DriveLetterHashtableKey))
                {
                    return Action.HDParameters[DriveLetterHashtableKey].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                if (Valid)
                {
                    if (Action.HDParameters.Contains(DriveLetterHashtableKey))
                    {
                        // The value is stored as given; nothing here enforces the X: form.
                        Action.HDParameters[DriveLetterHashtableKey] = value;
                    }
                    else
                    {
                        Action.HDParameters.Add(DriveLetterHashtableKey, value);
                    }
                    Action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the true or false value for whether this is an unmap action
        /// </summary>
        public bool UnMap
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(UnMap_HashtableKey))
                    {
                        // Stored as "True"/"False" text; other stored text throws when converted.
                        returnVal = Convert.ToBoolean(Action.HDParameters[UnMap_HashtableKey]);
                    }
                }
                return returnVal;
            }
            set
            {
                if (null != Action)
                {
                    if (Valid)
                    {
                        if (Action.HDParameters.Contains(UnMap_HashtableKey))
                        {
                            // Written as a string to match the representation the getter parses.
                            Action.HDParameters[UnMap_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(UnMap_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets and sets the true or false value for whether to fail silently if a new preferred server cannot be located
        /// </summary>
        public bool NoPref
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(NoPref_HashtableKey))
                    {
                        returnVal = Convert.ToBoolean(Action.HDParameters[NoPref_HashtableKey]);
                    }
                }
                return returnVal;
            }
            set
            {
                if (null != Action)
                {
                    if (Valid)
                    {
                        if (Action.HDParameters.Contains(NoPref_HashtableKey))
                        {
                            Action.HDParameters[NoPref_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(NoPref_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets and sets the true or false value for whether to retain mapping new preferred server
        /// </summary>
        public bool RequirePref
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(RequirePref_HashtableKey))
                    {
                        returnVal = Convert.ToBoolean(Action.HDParameters[RequirePref_HashtableKey]);
                    }
                }
                return returnVal;
            }
            set
            {
                if (null != Action)
                {
                    if (Valid)
                    {
                        if (Action.HDParameters.Contains(RequirePref_HashtableKey))
                        {
                            Action.HDParameters[RequirePref_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(RequirePref_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets and sets the true or false value indicating whether to try to connect to the preferred server before trying the entry below
        /// </summary>
        public bool AttemptPref
        {
            get
            {
                bool returnVal = false;
                // Missing flag reads as false even though InitializeDefaults sets it true.
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(AttemptPref_HashtableKey))
                    {
                        returnVal = Convert.ToBoolean(Action.HDParameters[AttemptPref_HashtableKey]);
                    }
                }
                return returnVal;
            }
            set
            {
                if (null != Action)
                {
                    if (Valid)
                    {
                        if (Action.HDParameters.Contains(AttemptPref_HashtableKey))
                        {
                            Action.HDParameters[AttemptPref_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(AttemptPref_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        #endregion
        #region ctor
        /// <summary>
        /// Constructor for this PAction class - puts a reference to action into Action
        /// </summary>
        /// <param name="action"></param>
        public PAction_MaptoPreferred(IParameters action)
        {
            Action = action;
        }
        #endregion
    }
}
