using System;
using System.Collections.Generic;

namespace CyviVia.Provisioning.Business.HII
{
    /// <summary>
    /// One entry per Windows version and architecture, each pointing at an older entry it falls
    /// back to when it has no device IDs of its own. A chain ends at an entry whose dependent name
    /// equals its own name.
    /// </summary>
    public class HiiOperatingSystem
    {
        private int majorVersion;
        private int minorVersion;
        private string friendlyName;
        private HiiOsName hiiName;
        private HiiOsName dependentOsName;
        private HiiArchitecture architecture;
        private bool isServer;
        private bool isSupportedOs;
        private bool isValid;
        private bool validSet;

        public enum HiiArchitecture
        {
            Both,
            x86,
            AMD64,
            MAX
        } // End enum HiiArchitecture

        // Note: This enum MUST stay in its current order.  The order of this enum must
        // match the indexes at which HiiOperatingSystem objects are stored in HiiOperatingSystem.CreateOsArray.
        public enum HiiOsName
        {
            XPx86,
            XPx64,
            Server2k3x86,
            Server2k3x64,
            Win7x86,
            Win7x64,
            Server2k8R2x64,
            Win8x86,
            Win8x64,
            Server2k12x64,
            Win2000,
            Win2000Server,
            Vistax86,
            Vistax64,
            Server2k8x86,
            Server2k8x64,
            Win8_1x86,
            Win8_1x64,
            Server2k12R2x64,
            Win10x86,
            Win10x64,
            Server2k16x64,
            Server2k19x64,
            Server2k22x64,
            Win11x64,
            MAX
        } // End enum HiiOsName


        public struct DeviceId
        {
            public string id;
            public string featureScore;
            public List<string> compatId;
            public string idScore;
            public List<string> compatIdScore;
            public string manufacturer;
        } // End struct DeviceId

        public List<DeviceId> deviceIds;


        HiiOperatingSystem()
        {

        }

        HiiOperatingSystem(int _majorVersion, int _minorVersion, string _friendlyName, HiiOsName _hiiName, HiiOsName _dependentOsName,
            HiiArchitecture _architecture, bool _isServer, bool _isSupportedOs)
        {
            majorVersion = _majorVersion;
            minorVersion = _minorVersion;
            friendlyName = _friendlyName;
            hiiName = _hiiName;
            dependentOsName = _dependentOsName;
            architecture = _architecture;
            isServer = _isServer;
            isSupportedOs = _isSupportedOs;

            isValid = false;
            validSet = false;

            deviceIds = new List<DeviceId>();

        } // End constructor HiiOperatingSystem

        
        public static HiiOperatingSystem[] CreateOsArray()
        {
            // The array is indexed by HiiOsName, so every enum value below MAX needs an assignment
            // here, or lookups through dependentOsName hit a null slot.
            HiiOperatingSystem[] osAndArchs = new HiiOperatingSystem[(int)HiiOsName.MAX];

            // XP x86 falls back to Windows 2000, whose entry depends on itself, so the chain for
            // XP x86 stops there.
            osAndArchs[(int)HiiOsName.XPx86] = new HiiOperatingSystem(5, 1, "Windows XP", HiiOsName.XPx86, HiiOsName.Win2000, HiiArchitecture.x86, false, true);
            // XP x64 depends on itself, which makes it the end of its own chain.
            osAndArchs[(int)HiiOsName.XPx64] = new HiiOperatingSystem(5, 2, "Windows XP", HiiOsName.XPx64, HiiOsName.XPx64, HiiArchitecture.AMD64, false, true);
            osAndArchs[(int)HiiOsName.Server2k3x86] = new HiiOperatingSystem(5, 2, "Server 2003", HiiOsName.Server2k3x86, HiiOsName.Win2000Server, HiiArchitecture.x86, true, true);
            osAndArchs[(int)HiiOsName.Server2k3x64] = new HiiOperatingSystem(5, 2, "Server 2003", HiiOsName.Server2k3x64, HiiOsName.Server2k3x64, HiiArchitecture.AMD64, true, true);
            // Windows 7 falls back to Vista, and Vista falls back to XP. A Windows 7 entry can
            // therefore still inherit XP device IDs when nothing in between has been marked valid.
            osAndArchs[(int)HiiOsName.Win7x86] = new HiiOperatingSystem(6, 1, "Windows 7", HiiOsName.Win7x86, HiiOsName.Vistax86, HiiArchitecture.x86, false, true);
            osAndArchs[(int)HiiOsName.Win7x64] = new HiiOperatingSystem(6, 1, "Windows 7", HiiOsName.Win7x64, HiiOsName.Vistax64, HiiArchitecture.AMD64, false, true);
            osAndArchs[(int)HiiOsName.Server2k8R2x64] = new HiiOperatingSystem(6, 1, "Server 2008 R2", HiiOsName.Server2k8R2x64, HiiOsName.Server2k8x64, HiiArchitecture.AMD64, true, true);
            osAndArchs[(int)HiiOsName.Win8x86] = new HiiOperatingSystem(6, 2, "Windows 8", HiiOsName.Win8x86, HiiOsName.Win7x86, HiiArchitecture.x86, false, true);
            osAndArchs[(int)HiiOsName.Win8x64] = new HiiOperatingSystem(6, 2, "Windows 8", HiiOsName.Win8x64, HiiOsName.Win7x64, HiiArchitecture.AMD64, false, true);
            osAndArchs[(int)HiiOsName.Server2k12x64] = new HiiOperatingSystem(6, 2, "Server 2012", HiiOsName.Server2k12x64, HiiOsName.Server2k8R2x64, HiiArchitecture.AMD64, true, true);
            // The below six do not matter for device ID matching, as Win2k, Vista and Server 2008 are marked unsupported to make the logic simpler going forward
            osAndArchs[(int)HiiOsName.Win2000] = new HiiOperatingSystem(5, 0, "Windows 2000", HiiOsName.Win2000, HiiOsName.Win2000, HiiArchitecture.x86, false, false);
            // The entries that depend on themselves (Win2000, Win2000Server, XPx64, Server2k3x64)
            // end their chains, and getIsValid returns false for them unless setIsValid was called
            // first.
            osAndArchs[(int)HiiOsName.Win2000Server] = new HiiOperatingSystem(5, 0, "Windows 2000 Server", HiiOsName.Win2000Server, HiiOsName.Win2000Server, HiiArchitecture.x86, true, false);
            osAndArchs[(int)HiiOsName.Vistax86] = new HiiOperatingSystem(6, 0, "Windows Vista x86", HiiOsName.Vistax86, HiiOsName.XPx86, HiiArchitecture.x86, false, false);
            osAndArchs[(int)HiiOsName.Vistax64] = new HiiOperatingSystem(6, 0, "Windows Vista x64", HiiOsName.Vistax64, HiiOsName.XPx64, HiiArchitecture.AMD64, false, false);
            osAndArchs[(int)HiiOsName.Server2k8x86] = new HiiOperatingSystem(6, 0, "Server 2008 x86", HiiOsName.Server2k8x86, HiiOsName.Server2k3x86, HiiArchitecture.x86, true, false);
            osAndArchs[(int)HiiOsName.Server2k8x64] = new HiiOperatingSystem(6, 0, "Server 2008 x64", HiiOsName.Server2k8x64, HiiOsName.Server2k3x64, HiiArchitecture.AMD64, true, false);

            // Windows 8.1
            osAndArchs[(int)HiiOsName.Win8_1x86] = new HiiOperatingSystem(6, 3, "Windows 8.1", HiiOsName.Win8_1x86, HiiOsName.Win8x86, HiiArchitecture.x86, false, true);
            osAndArchs[(int)HiiOsName.Win8_1x64] = new HiiOperatingSystem(6, 3, "Windows 8.1", HiiOsName.Win8_1x64, HiiOsName.Win8x64, HiiArchitecture.AMD64, false, true);
            // Server 2012 R2
            osAndArchs[(int)HiiOsName.Server2k12R2x64] = new HiiOperatingSystem(6, 3, "Server 2012 R2", HiiOsName.Server2k12R2x64, HiiOsName.Server2k12x64, HiiArchitecture.AMD64, true, true);

            // Windows 10/Server 2016
            osAndArchs[(int)HiiOsName.Win10x86] = new HiiOperatingSystem(10, 0, "Windows 10", HiiOsName.Win10x86, HiiOsName.Win8_1x86, HiiArchitecture.x86, false, true);
            osAndArchs[(int)HiiOsName.Win10x64] = new HiiOperatingSystem(10, 0, "Windows 10", HiiOsName.Win10x64, HiiOsName.Win8_1x64, HiiArchitecture.AMD64, false, true);
            // Server 2016 falls back to Server2k12R2x64.
            osAndArchs[(int)HiiOsName.Server2k16x64] = new HiiOperatingSystem(10, 0, "Server 2016", HiiOsName.Server2k16x64, HiiOsName.Server2k12R2x64, HiiArchitecture.AMD64, true, true);

            // Server 2019
            osAndArchs[(int)HiiOsName.Server2k19x64] = new HiiOperatingSystem(10, 0, "Server 2019", HiiOsName.Server2k19x64, HiiOsName.Server2k16x64, HiiArchitecture.AMD64, true, true);

            // Server 2022
            osAndArchs[(int)HiiOsName.Server2k22x64] = new HiiOperatingSystem(10, 0, "Server 2022", HiiOsName.Server2k22x64, HiiOsName.Server2k19x64, HiiArchitecture.AMD64, true, true);

            // Windows 11
            osAndArchs[(int)HiiOsName.Win11x64] = new HiiOperatingSystem(10, 0, "Windows 11", HiiOsName.Win11x64, HiiOsName.Win10x64, HiiArchitecture.AMD64, false, true);

            return osAndArchs;
            
        } // End method CreateOsArray

        // Read-only major version number
        public int MajorVersion
        {
            get { return majorVersion; }
            private set { majorVersion = value; }
        } // End property MajorVersion

        // Read-only minor version number
        public int MinorVersion
        {
            get { return minorVersion; }
            private set { minorVersion = value; }
        } // End property MinorVersion

        // Read-only OS friendly name
        public string FriendlyName
        {
            get { return friendlyName; }
            private set { friendlyName = value; }
        }// End property FriendlyName

        // Read-only OS architecture (x86, x64, or both)
        public HiiArchitecture Architecture
        {
            get { return architecture; }
            private set { architecture = value; }
        }


        // Read-only HII OS name
        public string HiiName
        {
            // This returns the enum member name, such as "Win8_1x64", not the friendly name.
            get { return Enum.GetName(typeof(HiiOsName), hiiName); }
        } // End property HiiName

        // Read-only HII Dependent OS Name
        public string DependentOsName
        {
            get { return Enum.GetName(typeof(HiiOsName), dependentOsName); }
        } // End property DependentOsName

        // Read-only is this a server OS?
        public bool IsServer
        {
            get { return isServer; }
            private set { isServer = value; }
        }// End property isServer

        // Read-only is this a supported Operating System?
        public bool IsSupportedOs
        {
            get { return isSupportedOs; }
        } // End property IsSupportedOs

        /// <summary>
        /// Marks the result as final, so getIsValid returns it without walking the dependency
        /// chain. Call this on every entry that has its own device IDs before any getIsValid call,
        /// or a cached false can hide IDs added later.
        /// </summary>
        public void setIsValid(bool _isValid)
        {
            isValid = _isValid;
            validSet = true;
            
        } // End method setIsValid
        

        // Is this OS one of the ones that is valid for the current doctor file?
        public bool getIsValid(ref HiiOperatingSystem[] _osAndArchs)
        {
            // If we have already set this object's isValid attribute, just return its value
            if(validSet)
            {
                return isValid;
            }
            
            // If hiiName == dependentOsName, that means we have reached the end of the dependency chain.
            // No device ID found
            if(hiiName == dependentOsName)
            {
                // An entry whose dependent is itself and was never set explicitly is invalid.
                isValid = false;
            }
            else
            {
                isValid = _osAndArchs[(int)dependentOsName].getIsValid(ref _osAndArchs);
            }

            // If we inherited a device ID and are returning true, copy the device ID list over
            if (isValid)
            {
                // The list is shared by reference with the dependent entry, so any change made
                // through either entry shows up in both.
                deviceIds = _osAndArchs[(int)dependentOsName].deviceIds;

            } // End if this OS has a device ID

            // This caches the result for every entry on the walked path, so each chain is resolved
            // only once per array.
            validSet = true;

            return isValid;
        } // End method getIsValid

        // Read-only HII OS Name enum
        public HiiOsName HiiNameEnum
        {
            get { return hiiName; }

        } // End getter HiiNameEnum

        // Read-only HII Dependent OS Name enum
        public HiiOsName HiiDependentEnum
        {
            get { return dependentOsName; }
        } // End getter HiiDependentEnum


        
    } // End class HiiOperatingSystem

} // End namespace HII
