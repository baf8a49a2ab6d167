/*
 * Wraps a provisioning action as the Mac image capture step. Through the base class helpers it
 * stores the image path, arguments, image OS type and boot-volume flag under fixed keys. It is
 * offered only under the Netboot preboot environment and for no final OS. BuildCommandLine passes
 * its arguments straight to ImageTools.BuildMacImageCaptureCmdLine and does not read the stored
 * properties.
 */
using System.Security.AccessControl;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Capture_Image_Mac : PAction_Base
    {
        protected IParameters action;

        protected const string pImagePath_HashtableKey = "imagepath";
        protected const string pArguments_HashtableKey = "arguments";
        protected const string pImageOSType_HashtableKey = "ImageOSType";
        protected const string pCaptureBootVolume_HashtableKey = "CaptureBootVolume";

        public PAction_Capture_Image_Mac(IParameters action)
        {
            this.action = action;
            this._action = action;
        }

        public void InitializeDefaults()
        {
            // Writes through the pArguments setter, storing an empty string under "arguments".
            this.pArguments = "";
        }

        #region Public Properties

        public override bool Valid
        {
            get
            {
                if ((action != null) && (action.ActionType == (int)ProvisioningActionType.CaptureImageMac))
                    return true;
                return false;
            }
        }

        public override bool ValidForFinalOS(POSDef os)
        {
            // None.
            return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            if (pe == PreBoot_Environments.Netboot)
                return true;
            return false;
        }

        public string pImagePath
        {
            get
            {
                return GetStringValueByKey(pImagePath_HashtableKey);
            }

            set
            {
                // A null value throws at value.ToString() and stores nothing.
                SetStringValueByKey(pImagePath_HashtableKey, value.ToString());
            }
        }

        public string pArguments
        {
            get
            {
                return GetStringValueByKey(pArguments_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pArguments_HashtableKey, value.ToString());
            }
        }

        public POSFamily ImageOSType
        {
            get
            {
                string type = GetStringValueByKey(pImageOSType_HashtableKey);
                // Compares the stored text with the enum names. A missing or unrecognised value,
                // Linux included, falls back to Mac.
                if (((POSFamily)(POSFamily.Mac)).ToString() == type)
                    return POSFamily.Mac;
                else if (((POSFamily)(POSFamily.Windows)).ToString() == type)
                    return POSFamily.Windows;
                return POSFamily.Mac;
            }
            set
            {
                SetStringValueByKey(pImageOSType_HashtableKey, value.ToString());
            }
        }

        public bool ShouldCaptureBootVolume
        {
            get
            {
                // The == true comparison makes the getter false unless the stored value is true.
                return GetBoolValueByKey(pCaptureBootVolume_HashtableKey) == true;
            }
            set
            {
                SetBoolValueByKey(pCaptureBootVolume_HashtableKey, value);
            }
        }

        #endregion

        /// <summary>
        /// Example: "/img", Windows and false give "ldpimagecapture -t windows -s /dev/disk0s3 -d
        /// /img".
        /// </summary>
        public string BuildCommandLine(string image, POSFamily osType, bool captureBootVolume)
        {
            return ImageTools.BuildMacImageCaptureCmdLine(image, osType, captureBootVolume);
        }
    }
}
