////////////////////////////////////////////////////////////////
///  PAction_Install_service.cs
///  This script is called from the model (CyviVia_Actions_BE) layer and implements
///  the InstallService action.
////////////////////////////////////////////////////////////////
using System;
using System.Collections;

using CyviVia.Provisioning;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// PAction_Install_service is an action class that holds the properties of
    /// the install service action. 
    /// </summary>
    public class PAction_Install_service: PAction_Base
    {
        /// <summary>
        /// The wrapped parameter set. Every property reads and writes its HDParameters table and
        /// flags NeedsToCommit after a write. A null value makes Valid false, so all getters fall
        /// back to their defaults.
        /// </summary>
        protected IParameters action;

        /// <summary>
        /// Holds the same string as pSvcOptions_HashtableKey, so bInteractive and pSvcOptions share
        /// one table entry. Setting bInteractive to true writes "interactive" there, and setting it
        /// to false deletes whatever pSvcOptions stored.
        /// </summary>
        protected const string pInteractive_HashtableKey = "serviceoptions";
        protected const string pArguments_HashtableKey   = "arguments";
        /// <summary>
        /// The installer executable is stored under the "path" entry of the table.
        /// </summary>
        protected const string pInstaller_HashtableKey   = "path";
        protected const string pServiceName_HashtableKey = "servicename";
        protected const string pDisplayName_HashtableKey = "displayname";
        protected const string pDescription_HashtableKey = "description";
        protected const string pSvcOptions_HashtableKey   = "serviceoptions";
        /// <summary>
        /// The startup type is stored as a lower-case enum name, written by StartTypeToString and
        /// read back case-insensitively by StringToStartupType.
        /// </summary>
        protected const string pServiceStartupType_HashtableKey   = "starttype";

        /// <summary>
        /// Public method to initialize the Service Install values
        /// </summary>
        public void InitializeDefaults()
        {
            // Each assignment goes through a setter that is ignored unless Valid holds, so for a
            // null or differently typed action this method changes nothing. Display name,
            // description and startup type are left as they are, and setting bInteractive to false
            // removes the serviceoptions entry rather than storing false.
            pServiceName = "";
            pArguments   = "";
            pInstaller   = "";
            bInteractive = false;
        }

        /// <summary>
        /// Property to determine of this is a valid Service Install
        /// </summary>
        public override bool Valid
        {
            get
            {
                // Valid is true only for a non-null action whose ActionType equals 14. Every
                // property below checks it, so for any other action type all getters return
                // defaults and all setters do nothing.
                if ( (action != null)
                    && (action.ActionType == 14)  )
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Verifies that the install service action can execute on this OS.
        /// </summary>
        /// <param name="os"></param>
        /// <returns></returns>
        public override bool ValidForFinalOS(POSDef os)
        {
            // Any final OS outside the Windows family is rejected.
            if (os.Family == POSFamily.Windows) return true;
            return false;
        }


        /// <summary>
        /// Verifies that the install service action can execute on this Preboot OS.
        /// </summary>
        /// <param name="os"></param>
        /// <returns></returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // This action is never offered in any preboot environment.
            return false;
        }

        /// <summary>
        /// Property to control whether the service is allowed to interact with the desktop or not.
        /// </summary>
        public bool bInteractive
        {
            get
            {
                bool bRetVal = false;

                // Only the presence of the key is tested, not its value, so any stored
                // serviceoptions string, such as one set through pSvcOptions, reads back as
                // interactive.
                if ( ( action != null )
                    && ( Valid )
                    && ( action.HDParameters.Contains( pInteractive_HashtableKey ) )
                    && (action.HDParameters.Contains( pInteractive_HashtableKey )) )
                    return (bRetVal = true);

                return bRetVal;

            }
            set
            {
                // if bInteractive == true, then
                //  - set serviceoptions = interactive 
                // if bInteractive == false, then
                //  - remove serviceoptions
                if ( ( action != null )
                    && ( Valid ) )
                {
                    if ( value )
                    {
                        // INTERACTIVE
                        if ( action.HDParameters.Contains( pInteractive_HashtableKey ) )
                        {
                            // Every setter here follows the same pattern: it overwrites the entry
                            // when the key exists and calls Add only when the key is absent.
                            action.HDParameters[pInteractive_HashtableKey] = "interactive";
                        }
                        else
                        {
                            action.HDParameters.Add( pInteractive_HashtableKey, "interactive" );
                        }

                    }
                    else
                    {
                        // NOT INTERACTIVE
                        if ( action.HDParameters.Contains( pInteractive_HashtableKey ) )
                        {
                            // Removing the entry, instead of writing an empty value, is what makes
                            // the getter return false afterwards.
                            action.HDParameters.Remove( pInteractive_HashtableKey );
                        }
                    }

                    // The action is marked for commit whenever it is valid, even if false was set
                    // and there was no entry to remove.
                    action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// Property to control the command line arguments sent to the Install Service utility.
        /// </summary>
        public string pArguments
        {
            get
            {
                string retVal = String.Empty;

                // A missing key yields String.Empty. A present key is returned through ToString,
                // so a non-string stored value comes back in its string form.
                if ( ( action != null )
                    && ( Valid ) 
                    && ( action.HDParameters.Contains( pArguments_HashtableKey ) ) )
                    return action.HDParameters[pArguments_HashtableKey].ToString();
 

                return retVal;
            }
            set
            {
                // Writes to a null or invalid action are dropped silently, with no error and
                // without setting NeedsToCommit.
                if ( ( action != null )
                    && ( Valid ) )
                {

                    if ( action.HDParameters.Contains( pArguments_HashtableKey ) )
                    {
                        action.HDParameters[pArguments_HashtableKey] = value;
                    }
                    else
                    {
                        action.HDParameters.Add ( pArguments_HashtableKey, value );
                    }

                    // This only flags the action; persisting the change is left to whatever reads
                    // NeedsToCommit.
                    action.NeedsToCommit = true;
                }
            }
        }


        /// <summary>
        /// Property to control the service executable we will run on the target machine.
        /// </summary>
        public string pInstaller
        {
            get
            {
                string retVal = String.Empty;

                // The same lookup as pArguments, against the "path" entry: String.Empty when it is
                // absent or the action is invalid.
                if ( ( action != null )
                    && ( Valid ) 
                    && ( action.HDParameters.Contains( pInstaller_HashtableKey ) ) )
                    return action.HDParameters[pInstaller_HashtableKey].ToString();

                return retVal;
            }
            set
            {
                if ( ( action != null )
                    && ( Valid ) )
                {
                    if ( action.HDParameters.Contains( pInstaller_HashtableKey ) )
                    {
                        action.HDParameters[pInstaller_HashtableKey] = value;
                    }
                    else
                    {
                        action.HDParameters.Add( pInstaller_HashtableKey, value );
                    }

                    action.NeedsToCommit = true;
                }
            }
        }


        /// <summary>
        /// Property to control the name of the service we will create on the target machine.
        /// </summary>
        public string pServiceName
        {
            get
            {
                string retVal = String.Empty;

                if ( ( action != null )
                    && ( Valid ) 
                    && ( action.HDParameters.Contains( pServiceName_HashtableKey ) ) )
                    return action.HDParameters[pServiceName_HashtableKey].ToString();
    
                return retVal;
            }
            set
            {

                if ( ( action != null )
                    && ( Valid ) )
                {
                    if ( action.HDParameters.Contains( pServiceName_HashtableKey ) )
                    {
                        action.HDParameters[pServiceName_HashtableKey] = value;
                    }
                    else
                    {
                        action.HDParameters.Add( pServiceName_HashtableKey, value );
                    }

                    action.NeedsToCommit = true;
                }
            }
        }


        /// <summary>
        /// Property to control the display name of the service we will create on the target machine.
        /// </summary>
        public string pDisplayName
        {
            get
            {
                string retVal = String.Empty;

                if ( ( action != null )
                    && ( Valid ) 
                    && ( action.HDParameters.Contains( pDisplayName_HashtableKey ) ) )
                    return action.HDParameters[pDisplayName_HashtableKey].ToString();
    
                return retVal;
            }
            set
            {

                if ( ( action != null )
                    && ( Valid ) )
                {
                    if ( action.HDParameters.Contains( pDisplayName_HashtableKey ) )
                    {
                        action.HDParameters[pDisplayName_HashtableKey] = value;
                    }
                    else
                    {
                        action.HDParameters.Add( pDisplayName_HashtableKey, value );
                    }

                    action.NeedsToCommit = true;
                }
            }
        }


        /// <summary>
        /// Property to control the description of the service we will create on the target machine.
        /// </summary>
        public string pDescription
        {
            get
            {
                string retVal = String.Empty;

                if ( ( action != null )
                    && ( Valid ) 
                    && ( action.HDParameters.Contains( pDescription_HashtableKey ) ) )
                    return action.HDParameters[pDescription_HashtableKey].ToString();
    
                return retVal;
            }
            set
            {

                if ( ( action != null )
                    && ( Valid ) )
                {
                    if ( action.HDParameters.Contains( pDescription_HashtableKey ) )
                    {
                        action.HDParameters[pDescription_HashtableKey] = value;
                    }
                    else
                    {
                        action.HDParameters.Add( pDescription_HashtableKey, value );
                    }

                    action.NeedsToCommit = true;
                }
            }
        }


        /// <summary>
        /// Property to control the service options.  Used for interactive service mainly.
        /// </summary>
        public string pSvcOptions
        {
            get
            {
                string retVal = String.Empty;

                // This reads the serviceoptions entry that bInteractive also writes, so after
                // bInteractive is set to true it returns "interactive".
                if ( ( action != null )
                    && ( Valid ) 
                    && ( action.HDParameters.Contains( pSvcOptions_HashtableKey ) ) )
                    return action.HDParameters[pSvcOptions_HashtableKey].ToString();
    
                return retVal;
            }
            set
            {

                if ( ( action != null )
                    && ( Valid ) )
                {
                    // Storing any string here, even an empty one, makes bInteractive read true,
                    // because its getter tests only whether the key is present.
                    if ( action.HDParameters.Contains( pSvcOptions_HashtableKey ) )
                    {
                        action.HDParameters[pSvcOptions_HashtableKey] = value;
                    }
                    else
                    {
                        action.HDParameters.Add( pSvcOptions_HashtableKey, value );
                    }

                    action.NeedsToCommit = true;
                }
            }
        }


        public StartType StartupType
        {
            get
            {
                // Auto is returned when the action is invalid or no starttype entry exists.
                StartType           st = StartType.Auto;

                if ( ( action != null )
                        && ( Valid ) 
                        && ( action.HDParameters.Contains( pServiceStartupType_HashtableKey ) ) )
                {
                    // The stored text goes through Enum.Parse, so an entry that names no StartType
                    // member makes this getter throw rather than fall back to Auto.
                    st = StringToStartupType( action.HDParameters[pServiceStartupType_HashtableKey].ToString() );
                }

                return st;
             }
            set
            {

                if ( ( action != null )
                    && ( Valid ) )
                {
                    // The value is converted before it is stored; for example, StartType.Demand is
                    // saved as "demand".
                    string startupTypeString = StartTypeToString(value);
                    if ( action.HDParameters.Contains( pServiceStartupType_HashtableKey ) )
                    {
                        action.HDParameters[pServiceStartupType_HashtableKey] = startupTypeString;
                    }
                    else
                    {
                        action.HDParameters.Add( pServiceStartupType_HashtableKey, startupTypeString );
                    }

                    action.NeedsToCommit = true;
                }
            }

        }

        /// <summary>
        /// Builds one list item per StartType member for display. The err argument is not touched,
        /// and the result is always true.
        /// </summary>
        static public bool GetStartupTypeList( out ArrayList list, ref PError err )
        {
            list = new ArrayList();
            bool bRetVal = true;  // Enum always returns a value list

            StartupTypeListItem         i;
            // Enum.GetValues returns the members in order of their underlying values: Auto,
            // Demand, Disabled.
            foreach( StartType st in (StartType[])Enum.GetValues( StartType.Auto.GetType()))
            {

                // For this int-based enum, GetHashCode yields the underlying value, so Auto,
                // Demand and Disabled get ids 0, 1 and 2, each paired with its localized name.
                i = new StartupTypeListItem( st.GetHashCode(), GetStartupTypeName(st), st );
                list.Add( i );
            }

            return bRetVal;

        }

        public PAction_Install_service( IParameters action )
        {
            // No null check is made here. A null action is tolerated because Valid and each
            // accessor test for it.
            this.action = action;
        }

        static public StartType StringToStartupType( string val )
        {
            StartType           st = StartType.Auto;

            // Parsing ignores case, so "demand", "Demand" and "DEMAND" all give StartType.Demand,
            // while an unknown or null string throws from Enum.Parse. The initial Auto only
            // supplies the enum type.
            st = (StartType)Enum.Parse( st.GetType(), val, true );
            return st;
        }

        static protected string StartTypeToString( StartType st )
        {
            string              val = st.ToString();


            // Lower-casing matches the form that StringToStartupType accepts case-insensitively,
            // so a value written by the StartupType setter reads back as the same member.
            return val.ToLower();
        }

        static public string GetStartupTypeName( StartType st )
        {
            // The lookup key is the fixed prefix plus the member name, for example
            // "InstallService.StartupType.Disabled".
            string      name = "InstallService.StartupType." + st.ToString();
            // The display text comes from L10n.GetString for that key.
            string              val = L10n.GetString( name );
            return val;
        }

        /// <summary>
        /// Helper enum to hold the service start up types supported
        /// </summary>
        public enum StartType
        {
            /// <summary>
            /// Automatic start up
            /// </summary>
            Auto, 

            /// <summary>
            /// Manual Start up
            /// </summary>
            Demand, 

            /// <summary>
            /// Disabled
            /// </summary>
            Disabled
        };


        public class StartupTypeListItem
        {
            /// <summary>
            /// Holds the numeric value of the startup type, as assigned by GetStartupTypeList.
            /// </summary>
            public int      StartupId;
            public string       Name;
            /// <summary>
            /// The enum member itself, kept so that a selected list item maps straight back to a
            /// StartType without parsing its localized name.
            /// </summary>
            public StartType    st;

            public StartupTypeListItem( int startupId, string name, StartType st)
            {
                StartupId = startupId;
                Name = name;
                this.st = st;
            }
        }

    } // End Class
}
