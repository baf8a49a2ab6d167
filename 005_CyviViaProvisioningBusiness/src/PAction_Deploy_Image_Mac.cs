using System;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class defines the provisioning action for DeployImageMac. 
    /// </summary>
    public class PAction_Deploy_Image_Mac : PAction_Base
    {
        #region Keys used to access items in the _dataHashtable
        /// <summary>
        /// The key strings are persisted names. Note the case: "ImageOSType" differs in style from
        /// the others.
        /// </summary>
        protected const string pImagePath_HashtableKey = "imagepath";
        protected const string pArguments_HashtableKey = "arguments";
        protected const string pTargetBootVolume_HashtableKey = "targetBootVolume";
        protected const string pRecoveryImage_HashtableKey = "recoveryImage";
        protected const string pImageOSType_HashtableKey = "ImageOSType";

        #endregion

        #region Public interface

        // CTOR
        public PAction_Deploy_Image_Mac(IParameters action)
        {
            // Only the base field is set. Valid and every accessor read _action.
            _action = action;
        }



        /// <summary>
        /// Sets the default parameters.
        /// </summary>
        public void InitializeDefaults()
        {
            // Only the arguments get a default. The image path and the flags stay unset.
            pArguments = "";
        }

        #endregion

        #region Properties

        /// <summary>
        /// Implement base class's PAction_Valid function
        /// </summary>
        /// <value>True if this is a valid action</value>
        public override bool Valid
        {
            get
            {
                if (_action != null)
                {
                    // Valid only when the stored action type is DeployImageMac.
                    if (_action.ActionType == (int)ActionTypes.DeployImageMac)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #region Properties for accessing image action parameters

        /// <summary>
        /// The name of the image file to be deployed to the system.
        /// </summary>
        public string pImagePath
        {
            get { return GetStringValueByKey(pImagePath_HashtableKey); }
            // Calls ToString on the value, so assigning null throws NullReferenceException.
            set { SetStringValueByKey(pImagePath_HashtableKey, value.ToString()); }
        }

        /// <summary>
        /// The command line to be used when invoking the command line deployment tool.
        /// </summary>
        public string pArguments
        {
            get { return GetStringValueByKey(pArguments_HashtableKey); }
            set { SetStringValueByKey(pArguments_HashtableKey, value.ToString()); }
        }

        /// <summary>
        /// True if target is boot volume, false if not.
        /// </summary>
        public bool pTargetBootVolume
        {
            // Stored as the text "true" or "false". Only the exact lowercase "true" reads as true,
            // so a missing key, "True" or any other text reads false.
            get { return (GetStringValueByKey(pTargetBootVolume_HashtableKey) == "true") ? true : false; }
            set { SetStringValueByKey(pTargetBootVolume_HashtableKey, value ? "true" : "false"); }
        }

        /// <summary>
        /// True if Recovery Deployment, false if not.
        /// </summary>
        public bool pRecoveryImage
        {
            get { return (GetStringValueByKey(pRecoveryImage_HashtableKey) == "true") ? true : false; }
            set { SetStringValueByKey(pRecoveryImage_HashtableKey, value ? "true" : "false"); }
        }

        /// <summary>
        /// Stored as the enum name, for example "Windows". Renaming an enum member breaks values
        /// that are already stored.
        /// </summary>
        public POSFamily ImageOSType
        {
            get 
            { 
                string t = GetStringValueByKey(pImageOSType_HashtableKey);
                if (POSFamily.Mac.ToString() == t)
                    return POSFamily.Mac;
                else if (POSFamily.Windows.ToString() == t)
                    return POSFamily.Windows;

                // A missing or unrecognised value falls back to Mac.
                return POSFamily.Mac;
            }

            set { SetStringValueByKey(pImageOSType_HashtableKey, value.ToString()); }
        }

        #endregion
        #endregion

        /// <summary>
        /// Builds a command line from the passed in string.
        /// </summary>
        /// <param name="image"> Name of the image file. </param>
        /// <param name="recovery">True if the deploy is for recovery.</param>
        /// <param name="targetBootVolume">True if the target is the boot volume, false otherwise.</param>
        /// <param name="osType">The type of OS being deployed.</param>
        /// <returns></returns>
        public string BuildCommandLine(string image, bool recovery, bool targetBootVolume, POSFamily osType)
        {
            // Both overloads delegate to ImageTools. The class contributes only its own stored
            // values when callers pass them.
            return ImageTools.BuildMacImageDeployCmdLine(image, recovery, targetBootVolume, osType);
        }

        /// <summary>
        /// This overload also passes a partition id through to the command line builder.
        /// </summary>
        public string BuildCommandLine( string image, int partitionId, bool recovery, bool targetBootVolume, POSFamily osType )
        {
            return ImageTools.BuildMacImageDeployCmdLine(image, partitionId, recovery, targetBootVolume, osType);
        }




        /// <summary>
        /// Validates that the OS is a valid OS to deploy an image to.
        /// </summary>
        /// <param name="os">The OS to verify.</param>
        /// <returns></returns>
        public override bool ValidForFinalOS(POSDef os)
        {
                // This action is never offered for any final operating system.
                return false;
        }

        /// <summary>
        /// Validates the PreBoot Environment is a valid PreBoot Environment to use the deploy action.
        /// </summary>
        /// <param name="pe">The PreBoot Environment being validated</param>
        /// <returns></returns>
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // Only Netboot is accepted as a preboot environment.
            if (pe == PreBoot_Environments.Netboot)
            {
                return true;
            }
            return false;
        }
    }
}
