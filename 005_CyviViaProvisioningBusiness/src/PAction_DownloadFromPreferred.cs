using System;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// A class to represent the Download From Preferred command
    /// </summary>
    public class PAction_DownloadFromPreferred : PAction_Base
    {
        //protected for future expansion
        protected IParameters Action;

        //Hashtable entries
        protected const string DestinationHashtableKey = "destination";
        protected const string SourceHashtableKey = "source";
        protected const string pIsDirectory_HashtableKey = "isdirectory";
        protected const string pUsePeer_HashtableKey = "usepeer";
        protected const string pUseSource_HashtableKey = "usesource";
        protected const string pUsePref_HashtableKey = "usepref";
        protected const string pMaxWanBandwidth_HashtableKey = "maxwanbandwidth";
        protected const string pMaxLanBandwidth_HashtableKey = "maxlanbandwidth";

        /// <summary>
        /// Initializes the action attributes to default values.
        /// </summary>
        public void InitializeDefaults()
        {
            // Source and destination start empty while all three download routes start enabled.
            Source = "";
            Destination = "";
            pUsePeer = true;
            pUsePreferred = true;
            pUseSource = true;
        }

        #region Validation
        /// <summary>
        /// Function to valid this P_Action object. Checks that the action is present
        /// and is a Download From Preferred action.
        /// </summary>
        /// <returns>True if valid, false if not.</returns>
        public override bool Valid
        {
            get
            {
                // True only when an action is present and its type is download-from-preferred;
                // every accessor below depends on this check.
                if (null != Action && Action.ActionType == (int)ActionType.ACTION_TYPE_DOWNLOAD_FROM_PREFERRED)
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
            // This action is never offered in any preboot environment.
            return false;
        }

        #endregion
        #region Public Parameter Accessor

        /// <summary>
        /// Gets and sets the destination relative path for this action.
        /// </summary>
        public string Destination
        {
            get
            {
                // Reads and writes are ignored while the action is not valid, so an absent or
                // mistyped action reads as empty text.
                if (Valid && Action.HDParameters.Contains(DestinationHashtableKey))
                {
                    return Action.HDParameters[DestinationHashtableKey].ToString();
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
                    if (Action.HDParameters.Contains(DestinationHashtableKey))
                    {
                        Action.HDParameters[DestinationHashtableKey] = value;
                    }
                    else
                    {
                        Action.HDParameters.Add(DestinationHashtableKey, value);
                    }
                    // Marks the action dirty so the change is persisted; an ignored write leaves
                    // it unchanged.
                    Action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the source relative path for this action.
        /// </summary>
        public string Source
        {
            get
            {
                if (Valid && Action.HDParameters.Contains(SourceHashtableKey))
                {
                    return Action.HDParameters[SourceHashtableKey].ToString();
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
                    if (Action.HDParameters.Contains(SourceHashtableKey))
                    {
                        Action.HDParameters[SourceHashtableKey] = value;
                    }
                    else
                    {
                        Action.HDParameters.Add(SourceHashtableKey, value);
                    }
                    Action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Gets and sets the true or false value for whether pSource is a directory.
        /// </summary>
        public bool pIsDirectory
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(pIsDirectory_HashtableKey))
                    {
                        // Booleans are kept as "True"/"False" strings; a stored text other than
                        // those throws when converted.
                        returnVal = Convert.ToBoolean(Action.HDParameters[pIsDirectory_HashtableKey]);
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
                        if (Action.HDParameters.Contains(pIsDirectory_HashtableKey))
                        {
                            // Values are written as strings so the dictionary holds the same
                            // representation the getters parse.
                            Action.HDParameters[pIsDirectory_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(pIsDirectory_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the pUsePeer property. True indicates to use a peer during the download.
        /// </summary>
        public bool pUsePeer
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(pUsePeer_HashtableKey))
                    {
                        returnVal = Convert.ToBoolean(Action.HDParameters[pUsePeer_HashtableKey]);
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
                        if (Action.HDParameters.Contains(pUsePeer_HashtableKey))
                        {
                            Action.HDParameters[pUsePeer_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(pUsePeer_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the pUseSource property. True to use the original "source" server during the download.
        /// </summary>
        public bool pUseSource
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(pUseSource_HashtableKey))
                    {
                        returnVal = Convert.ToBoolean(Action.HDParameters[pUseSource_HashtableKey]);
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
                        if (Action.HDParameters.Contains(pUseSource_HashtableKey))
                        {
                            Action.HDParameters[pUseSource_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(pUseSource_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the pUsePreferred property. True to use the "Preferred" server during the download.
        /// </summary>
        public bool pUsePreferred
        {
            get
            {
                bool returnVal = false;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(pUsePref_HashtableKey))
                    {
                        returnVal = Convert.ToBoolean(Action.HDParameters[pUsePref_HashtableKey]);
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
                        if (Action.HDParameters.Contains(pUsePref_HashtableKey))
                        {
                            Action.HDParameters[pUsePref_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(pUsePref_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the pMaxWanBandwidth property. Indicates the maximum bandwidth available across WAN links.
        /// </summary>
        public int pMaxWanBandwidth
        {
            get
            {
                // With no stored value, or an invalid action, the bandwidth reads as 100.
                int returnVal = 100;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(pMaxWanBandwidth_HashtableKey))
                    {
                        // A non-numeric stored value throws when converted.
                        returnVal = Convert.ToInt32(Action.HDParameters[pMaxWanBandwidth_HashtableKey]);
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
                        if (Action.HDParameters.Contains(pMaxWanBandwidth_HashtableKey))
                        {
                            Action.HDParameters[pMaxWanBandwidth_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(pMaxWanBandwidth_HashtableKey, value.ToString());
                        }
                        Action.NeedsToCommit = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the pMaxLanBandwidth  property. Indicates the maximum bandwidth available across LAN links.
        /// </summary>
        public int pMaxLanBandwidth
        {
            get
            {
                // Defaults to 100 exactly like the WAN limit.
                int returnVal = 100;
                if (null != Action)
                {
                    if (Valid && Action.HDParameters.Contains(pMaxLanBandwidth_HashtableKey))
                    {
                        returnVal = Convert.ToInt32(Action.HDParameters[pMaxLanBandwidth_HashtableKey]);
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
                        if (Action.HDParameters.Contains(pMaxLanBandwidth_HashtableKey))
                        {
                            Action.HDParameters[pMaxLanBandwidth_HashtableKey] = value.ToString();
                        }
                        else
                        {
                            Action.HDParameters.Add(pMaxLanBandwidth_HashtableKey, value.ToString());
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
        public PAction_DownloadFromPreferred(IParameters action)
        {
            Action = action;
        }
        #endregion
    }
}
