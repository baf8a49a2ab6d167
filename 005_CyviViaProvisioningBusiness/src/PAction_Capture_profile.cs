/*
 * Wraps a capture-profile action's parameter store and exposes its settings as typed properties,
 * which are read and written through the inherited key helpers. Valid accepts only an action of
 * the capture-profile type. The action can be mapped only to a Windows final OS and never to a
 * preboot environment. Each property maps to one key, except profileStoreShare, whose setter
 * writes two keys.
 */
using System.Collections;
using System.Security.Cryptography;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Capture_profile : PAction_Base
    {
        // Hashtable entries
        protected const string umaCommandFilenameHashtableKey = "UmaCommandFile";
        protected const string profileStoreShareHashtableKey = "ProfileUNCPath";
        /// <summary>
        /// Written by the profileStoreShare setter with the same value as the share key; no
        /// property here reads it back.
        /// </summary>
        protected const string profileStorePathHashtableKey = "ProfilePath";
        protected const string useComputerNameHashtableKey = "ComputerNameOption";
        protected const string useMacAddressHashtableKey = "MacAddressOption";
        protected const string useSerialNumberHashtableKey = "SerialNumberOption";
        protected const string SMAFileSpecifiedHashtableKey = "SMAFileSpecified";
        
        /// <summary>
        /// Sets nothing, so every setting keeps whatever value the action already holds.
        /// </summary>
        public void InitializeDefaults()
        {
        }

        #region Validation
        
        public override bool Valid
        {
            get
            {
                // A null action makes this false, and the constructor accepts null without
                // checking.
                if (null != _action && _action.ActionType == (int)ActionType.ACTION_TYPE_EXECUTE_CAPTURE_PROFILE)
                {
                    return true;
                }
                return false;
            }
        }

        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows) {
                return true;
            }
            return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // No preboot environment is supported, whatever pe is.
            return false;            
        }
        #endregion Validation
   
        #region Execute Parameters

        public string umaCommandFilename
        {
            get { return GetStringValueByKey(umaCommandFilenameHashtableKey); }
            set { SetStringValueByKey(umaCommandFilenameHashtableKey, value); }
        }

        public string profileStoreShare
        {
            get { return GetStringValueByKey(profileStoreShareHashtableKey); }
            set
            {
                // Setting the share also overwrites the path key, so after a set both entries hold
                // the same string.
                SetStringValueByKey(profileStoreShareHashtableKey, value);
                SetStringValueByKey(profileStorePathHashtableKey, value);
            }
        }

        public bool useComputerName
        {
            // A null result from GetBoolValueByKey reads as false, as it does for the other flags
            // below.
            get { return GetBoolValueByKey(useComputerNameHashtableKey).GetValueOrDefault(); }
            set { SetBoolValueByKey(useComputerNameHashtableKey, value); }
        }

        public bool useMacAddress
        {
            get { return GetBoolValueByKey(useMacAddressHashtableKey).GetValueOrDefault(); }
            set { SetBoolValueByKey(useMacAddressHashtableKey, value); }
        }

        public bool useSerialNumber
        {
            get { return GetBoolValueByKey(useSerialNumberHashtableKey).GetValueOrDefault(); }
            set { SetBoolValueByKey(useSerialNumberHashtableKey, value); }
        }

        public bool SMAFileSpecified
        {
            get { return GetBoolValueByKey(SMAFileSpecifiedHashtableKey).GetValueOrDefault(); }
            set { SetBoolValueByKey(SMAFileSpecifiedHashtableKey, value); }
        }
        
        #endregion Execute Parameters

        #region Constructor
        /// <summary>
        /// Constructor for this PAction class - puts a reference to action into _action
        /// </summary>
        /// <param name="action"></param>
        public PAction_Capture_profile(IParameters action)
        {
            // Stores the reference in the inherited _action field that Valid checks.
            _action = action;
        }

        #endregion
    }
}
