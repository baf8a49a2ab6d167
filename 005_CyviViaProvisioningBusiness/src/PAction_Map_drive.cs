////////////////////////////////////////////////////////////////
///  PAction_Map_drive.cs
///  This script implements the MapDrive action in the jobengine.
////////////////////////////////////////////////////////////////
using System;

using CyviVia.Provisioning;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class encapsulates parameters for the Map Drive action.
    /// This class is designed to be a wrapper around the actions's OHD (and associated operations)
    /// and provide a cleaner, more stable interface for manipulating these items in the OHD.
    /// 
    /// This class exposes properties (set/get methods) that map to values in the OHD.
    /// </summary>
    public class PAction_Map_drive : PAction_Base
    {
        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pMapDriveAction_HashtableKey = "action";
        
        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pUserName_HashtableKey = "username";
        
        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pPassword_HashtableKey = "password";
        
        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pPasswordIsEncrypted_HashtableKey = "PasswordIsEncrypted";
        
        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pUNCPath_HashtableKey = "uncpath";

        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pLocalPath_HashtableKey = "localpath";

        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pPasswordIsVariable_HashtableKey = "PasswordIsVariable";

        /// <summary>
        /// Constructs a PAction_Map_drive class instance
        /// </summary>
        /// <param name="action">source of DHD data to wrap</param>
        public PAction_Map_drive(IParameters action) 
        {
            // A null action is accepted. Valid then returns false, and the guarded members do
            // nothing.
            _action = action;
        }

        public override bool Valid
        {
            get
            {
                // Action type 20 marks a map drive action.
                if ( ( _action != null )
                    && ( _action.ActionType == 20 )  )
                    return true;
                else
                    return false;

            }
        }


        public override bool ValidForFinalOS(POSDef os)
        {
            // Only Windows and Mac final OSes accept this action.
            if (os.Family == POSFamily.Windows || os.Family == POSFamily.Mac ) return true;
            return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // Only the WindowsPE and Netboot preboot environments accept this action.
            if (pe == PreBoot_Environments.WindowsPE || pe == PreBoot_Environments.Netboot) return true;
            return false;
        }

       

        /// <summary>
        /// CurrentAction to track the current action MapDrive is performing
        /// </summary>
        public MapDriveType CurrentAction
        {
            get
            {
                // Enum.Parse is case-insensitive but throws if the stored text is not a
                // MapDriveType name. It is not caught.
                if ( ( _action != null )
                    && ( Valid ) 
                    && ( _action.HDParameters.Contains( pMapDriveAction_HashtableKey ) ) )
                    return (MapDriveType)Enum.Parse( typeof(MapDriveType), _action.HDParameters[pMapDriveAction_HashtableKey].ToString(), true);
    
                // Also returned when the action is missing or not Valid.
                return MapDriveType.unknown;
            }
            set
            {

                // Writing unknown is ignored, so unknown can never be stored, and an existing
                // value stays.
                if (    ( _action != null )
                    && ( Valid )
                    && ( value != MapDriveType.unknown )   )
                {
                    if ( _action.HDParameters.Contains( pMapDriveAction_HashtableKey ) )
                    {
                        // Stored as the member name. The getter parses it back by name.
                        _action.HDParameters[pMapDriveAction_HashtableKey] = value.ToString();
                    }
                    else
                    {
                        _action.HDParameters.Add( pMapDriveAction_HashtableKey, value.ToString() );
                    }

                    _action.NeedsToCommit = true;
                }
            }
        }

        /// <summary>
        /// UserName property to track the user name given to MapDrive
        /// </summary>
        public string pUserName
        {
            get
            {
                // Valid is checked first, and it already covers a null action.
                if ( ( Valid ) && ( _action.HDParameters.Contains( pUserName_HashtableKey ) ) )
                    return _action.HDParameters[pUserName_HashtableKey].ToString();

                return String.Empty;
            }
            set
            {

                if ( ( Valid ) )
                {
                    if ( _action.HDParameters.Contains( pUserName_HashtableKey ) )
                    {
                        _action.HDParameters[pUserName_HashtableKey] = value;
                    }
                    else
                    {
                        _action.HDParameters.Add( pUserName_HashtableKey, value );
                    }

                    _action.NeedsToCommit = true;
                }
            }

        }


        /// <summary>
        /// Password property to track the password given to MapDrive
        /// </summary>
        public string pPassword
        {
            get
            {
                // The stored text is used raw when pPasswordIsVariable is true and decrypted
                // otherwise. Changing pPasswordIsVariable after storing a password changes how
                // that same stored text is read.
                string p = GetStringValueByKey(pPassword_HashtableKey);
                if(!pPasswordIsVariable)
                    return PPassword.Decrypt(p);
                return p;
            }
            set
            {

                if ( ( Valid ) )
                {
                    // The choice between encrypting and storing raw uses the flag as it stands at
                    // this moment. Set pPasswordIsVariable before the password, or the wrong form
                    // is stored.
                    SetStringValueByKey(pPassword_HashtableKey, (pPasswordIsVariable ? value : PPassword.Encrypt(value)));
                    // Keeps the PasswordIsEncrypted entry in step with the form just written.
                    if(pPasswordIsVariable)
                        pPasswordIsEncrypted = false;
                    else
                        pPasswordIsEncrypted = true;
                    _action.NeedsToCommit = true;
                }
            }

        }

        public bool pPasswordIsEncrypted
        {
            get
            {
                System.Nullable<bool> b = GetBoolValueByKey(pPasswordIsEncrypted_HashtableKey);
                // A missing entry reads as false.
                return (b.HasValue && (b.Value));
            }
            set
            {
                if ( ( Valid ) )
                {
                    SetBoolValueByKey(pPasswordIsEncrypted_HashtableKey, value);
                    _action.NeedsToCommit = true;
                }
            }
        }
        
        /// <summary>
        /// UNCPath property to track the UNC path given to MapDrive
        /// </summary>
        public string pUNCPath
        {
            get
            {
                if ( ( Valid ) && ( _action.HDParameters.Contains( pUNCPath_HashtableKey ) ) )
                    return _action.HDParameters[pUNCPath_HashtableKey].ToString();

                return String.Empty;
            }
            set
            {

                if ( ( Valid ) )
                {
                    if ( _action.HDParameters.Contains( pUNCPath_HashtableKey ) )
                    {
                        _action.HDParameters[pUNCPath_HashtableKey] = value;
                    }
                    else
                    {
                        _action.HDParameters.Add( pUNCPath_HashtableKey, value );
                    }

                    _action.NeedsToCommit = true;
                }
            }

        }

        /// <summary>
        /// LocalPath property to track the Local Path given to MapDrive
        /// </summary>
        public string pLocalPath
        {
            get
            {
                if ( ( Valid ) && ( _action.HDParameters.Contains( pLocalPath_HashtableKey ) ) )
                    return _action.HDParameters[pLocalPath_HashtableKey].ToString();

                return String.Empty;
            }
            set
            {

                if ( ( Valid ) )
                {
                    if ( _action.HDParameters.Contains( pLocalPath_HashtableKey ) )
                    {
                        _action.HDParameters[pLocalPath_HashtableKey] = value;
                    }
                    else
                    {
                        _action.HDParameters.Add( pLocalPath_HashtableKey, value );
                    }

                    _action.NeedsToCommit = true;
                }
            }

        }

        /// <summary>
        /// A missing entry reads as false, which means "encrypt the password".
        /// </summary>
        public bool pPasswordIsVariable
        {
            get
            {
                System.Nullable<bool> b = GetBoolValueByKey(pPasswordIsVariable_HashtableKey);
                return (b.HasValue && (b.Value));
            }
            set
            {
                // Writes without checking Valid and without setting NeedsToCommit. It does not
                // re-encode a password that is already stored.
                SetBoolValueByKey(pPasswordIsVariable_HashtableKey, value);
            }
        }



        /// <summary>
        /// Initializes this MapDrive action to defaults
        /// </summary>
        public void InitializeDefaults()
        {
            // Every setter here, except pPasswordIsVariable, does nothing unless Valid is true.
            pUserName   = String.Empty;
            // Runs while pPasswordIsVariable still holds its earlier value, so the empty password
            // is encrypted or stored raw according to that earlier value.
            pPassword   = String.Empty;
            pUNCPath    = String.Empty;
            pLocalPath  = String.Empty;
            // Set last. It does not re-encode the empty password written above.
            pPasswordIsVariable = false;
        }


    } // End Class

}
