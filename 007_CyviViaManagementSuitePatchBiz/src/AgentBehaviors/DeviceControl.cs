/*
 * Models a device-control policy as public fields covering removable storage, encryption, shadow
 * copy, CD/DVD drives, device types, interfaces and wireless networking, and converts it to and
 * from other forms. DeviceTable and InterfaceTable hold DeviceEntry and InterfaceEntry flags that
 * GetOrAddDeviceEntry and GetOrAddInterfaceEntry look up or append, and that LoadBehaviorDefaults
 * or OnLoadFromDB fill with one entry per enum value. The public WriteConfigurationXML overload
 * creates an XmlFile and the protected one writes each section, turning blocked entries into
 * Exclude elements through the fixed identifier tables in GetDeviceIdentifiers and
 * GetInterfaceIdentifiers. ReadOptionsFromFile rebuilds the fields from an INI file by running
 * five readers in order, each finding sections whose headers end with " - " plus Name. The save
 * and delete hooks and IsInUse walk the endpoint security policies that hold this policy's Guid.
 */
namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    using System;
    using System.IO;
    using System.Text;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Xml.Serialization;
    using System.Xml;
    using CyviVia.ManagementSuite.Database;
    using CyviVia.ManagementSuite.Data;

    /// <summary>Defines device-control settings; a class for abstracting out USB UI settings and UsbUI.ini.</summary>
    public class DeviceControl : SecurityConfiguration
    {
        #region Constants
        #region Enums

        // Generic access types
        public enum GenericAccess
        {
            Full,
            ReadOnly,
            DenyAll
        }

        // Volume access types
        public enum VolumeAccess
        {
            /// <summary>
            /// Member names go verbatim through ToString() into the Removable Access attribute, the
            /// CdDvd Access element and storage exception override values, so renaming a member
            /// changes the written XML.
            /// </summary>
            Full,
            ReadOnly,
            EncryptedOnly,
            DenyAll
        }

        // Logging policies
        public enum LogEnum
        {
            Never,
            OnDeny,
            Always
        }

        // ShadowCopy modes
        public enum ShadowCopyMode
        {
            /// <summary>
            /// Written through ToString() as the Mode attribute of the ShadowCopy element; Off, the
            /// first member, is the default for a new object.
            /// </summary>
            Off,
            On,
            LogOnly
        }

        // Units for ShadowCopy Dir Max Size
        public enum UnitsEnum
        {
            /// <summary>
            /// Selects how ShadowCopyDirMaxSize is written: Gigabytes is multiplied by 1024,
            /// Percentage gets a "%" suffix and Megabytes is written as the bare number. Percentage
            /// is the default as the first member.
            /// </summary>
            Percentage,
            Megabytes,
            Gigabytes
        }

        // Allow Deny
        public enum AllowDenyType
        {
            /// <summary>
            /// ToString() of these members gives the "Allow" and "Deny" strings used as override
            /// attribute values and as the name prefix and Access of exceptions built by
            /// ReadUsbUISettings.
            /// </summary>
            Allow,
            Deny
        }
        #endregion // Enums
        #region Structs

        /// <summary>
        /// Pairs an identifier kind with a match value. The exclusion writer lowercases the kind
        /// for the id attribute and skips pairs whose value is null or empty; a value such as
        /// "usbprint,Dot4Print" is passed on as a single attribute value.
        /// </summary>
        public struct Identifier
        {
            public DeviceIdentifier ID;
            public string Value;

            public Identifier(DeviceIdentifier id, string value)
            {
                this.ID = id;
                this.Value = value;
            }
        }
        #endregion // Structs
        #region Classes

        /// <summary>Hold info about how a device type's access is specified.</summary>
        public class DeviceEntry
        {
            #region Definitions

            /// <summary>
            /// InitializeDeviceTable and OnLoadFromDB create one DeviceEntry per member, in
            /// declaration order, and GetDeviceIdentifiers maps each member to the identifiers
            /// written when it is blocked or allowed.
            /// </summary>
            public enum DeviceType
            {
                USBHub,
                Printer,
                Scanner,
                WinMobile,
                PalmOS,
                BlackBerry,
                Modem,
                Floppy,
                Keyboard,
                Mouse,
                WirelessNIC,
                FPReader,
                /// <summary>
                /// GetDeviceIdentifiers has no case for this member, so it returns null and an
                /// entry of this type adds no Exclude element even when flagged.
                /// </summary>
                Unused1,  // used to be BlockBluetooth, was moved to Interface Table
                Android
            }

            #endregion // Definitions

            public DeviceType Type;
            /// <summary>
            /// Blocked writes a deny Exclude with no override attribute; AlwaysAllow writes an
            /// Exclude with override="Allow". Both are checked independently, so an entry with both
            /// set writes both sets of elements.
            /// </summary>
            public bool Blocked;
            public bool AlwaysAllow;

            /// <summary>
            /// XmlSerializer, used by Deserialize, needs a public parameterless constructor to
            /// rebuild list items; Type keeps its default first member until a serialized value is
            /// assigned.
            /// </summary>
            public DeviceEntry()
            {
                this.Blocked = false;
                this.AlwaysAllow = false;
            }

            public DeviceEntry(DeviceType type, bool blocked)
                : this()
            {
                this.Type = type;
                this.Blocked = blocked;
            }
        }

        /// <summary>Hold info about how an interface type's access is specified.</summary>
        public class InterfaceEntry
        {
            #region Definitions

            /// <summary>
            /// Every member has a case in GetInterfaceIdentifiers, and InitializeInterfaceTable and
            /// OnLoadFromDB create one InterfaceEntry per member.
            /// </summary>
            public enum InterfaceType
            {
                USB,
                Firewire,
                Bluetooth,
                PCMCIA,
                Infrared,
                Serial,
                Parallel,
                PS2
            }

            #endregion // Definitions

            public InterfaceType Type;
            /// <summary>
            /// When true, the interface's identifiers are written as deny Exclude elements under
            /// Devices; there is no allow counterpart for interfaces.
            /// </summary>
            public bool Blocked;

            /// <summary>
            /// Kept public and parameterless so XmlSerializer can create list items; Blocked starts
            /// as false.
            /// </summary>
            public InterfaceEntry()
            {
            }

            public InterfaceEntry(InterfaceType type, bool blocked)
                : this()
            {
                this.Type = type;
                this.Blocked = blocked;
            }
        }

        /// <summary>
        /// Name is a display label and is never written to XML; Parameter becomes the id attribute,
        /// Value the value attribute and Access the override attribute. ReadUsbUISettings reading
        /// "Class=Image" builds Name "Allow Image", Parameter "Class", Value "Image", Access
        /// "Allow".
        /// </summary>
        public struct DeviceException
        {
            public string Name;
            public string Parameter;
            public string Value;
            public string Access;

            public DeviceException(string name, string parameter, string value, string access)
            {
                this.Name = name;
                this.Parameter = parameter;
                this.Value = value;
                this.Access = access;
            }
        }
        #endregion // Classes

        #region Enums

        // Parameters for volume identification
        public enum VolumeIdentifier
        {
            /// <summary>
            /// Bus_Type is the parameter of the USB storage exception added by ReadUsbUISettings.
            /// AddException writes the parameter in its given case, so that exception carries
            /// id="Bus_Type".
            /// </summary>
            Hardware_ID,
            Volume_Serial,
            Bus_Type,
            Instance_Path
        }

        // Parameters for device identification
        public enum DeviceIdentifier
        {
            /// <summary>
            /// Names become lowercase id attributes in Exclude elements, e.g. Hardware_ID gives
            /// "hardware_id". Custom appears in the identifier tables only for WirelessNIC.
            /// </summary>
            Hardware_ID,
            Service,
            Class,
            Enumerator,
            Vendor_ID,
            Device_ID,
            Compatible_IDs,
            Vendor_Device_ID,
            Compatible_Devices,
            Instance_Path,
            Custom
        }

        public enum DevicePickerColumns
        {
            Device, 
            User,
            HardwareID,
            FriendName,   // device's friendly name
            IPAddress     // for network device
        }
        #endregion
        #endregion // Constants
        #region Fields
        /// <summary>
        /// A static, mutable map shared by every instance. Keys are four-character lowercase
        /// strings, and the default comparer is case-sensitive, so a lookup must match that case to
        /// hit.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> VendorDict = 
            new System.Collections.Generic.Dictionary<string, string>()
        {
            { "0781", "SanDisk" },
            { "0871", "SanDisk" },
            { "0951", "Kingston" },
            { "0e56", "Kingston" },
            { "1307", "Transcend" },
            { "03f0", "HP" },
            { "05dc", "Lexar" },
            { "1b1c", "Corsair" },
            { "0718", "Imation" },
            { "125f", "A-DATA" },
            { "059f", "LaCie" },
            { "054c", "Sony" }
        };

        #region Private Fields
        #endregion // Private Fields
        #region Public Fields

        // Master enable
        public bool EnableDeviceControl = true;

        // Storage Devices
        public DeviceControl.VolumeAccess StorageAccess;
        /// <summary>
        /// Written only when StorageAccess is not Full; with Full access the attribute is left out
        /// of the Removable element.
        /// </summary>
        public bool LearnPluggedVolumes = true;
        /// <summary>
        /// Written as Exception elements directly under Volumes, after the Encryption and advanced
        /// options; ReadUsbUISettings and ReadPMCIASettings append to this list without clearing
        /// it.
        /// </summary>
        public List<DeviceException> StorageExceptions = new List<DeviceException>();
        /// <summary>
        /// Written as "True" or "False" with a capital letter, unlike PWHint and
        /// DenyWirelessIfWiredLan, which use lowercase.
        /// </summary>
        public bool ProtectLowLevelDiskAccess = true;
        /// <summary>
        /// Set only by ReadVolumeSettings, and only when both BlockAll and ShowVolumeMessage equal
        /// "1"; when false no NotifyUser element is written for volumes.
        /// </summary>
        public bool VolumeNotify;
        /// <summary>
        /// Starts from a resource string and is replaced only by a VolumeMessage line found through
        /// ReadVolumeSettings.
        /// </summary>
        public string VolumeNotificationMessage = PatchResources.GetString("DeviceControlSettings.DefaultVolumeNotificationMessage");

        /// <summary>
        /// Filled from the encryptionMB key of the Read-Only section, 0 when the key is absent, and
        /// written as the MaxFileSize attribute of Encryption.
        /// </summary>
        public int EncryptionMaxFileSize;
        /// <summary>
        /// Private, so XmlSerializer doesn't persist it, and nothing in this class assigns it, so
        /// every written Type attribute carries this initial value.
        /// </summary>
        private string EncryptionType = "AES256";
        /// <summary>
        /// ReadUsbUISettings overwrites this default: only an encryptionPWHint value of 1 keeps it
        /// true, and a missing key makes it false.
        /// </summary>
        public bool EncryptionPasswordHint = true;

        public ShadowCopyMode ShadowMode;
        /// <summary>
        /// Written verbatim into ShadowDir; the %System% token is not expanded here.
        /// </summary>
        public string ShadowCopyDir = @"%System%\ShadowCopy";
        /// <summary>
        /// With the default Percentage units this is written as "10%".
        /// </summary>
        public int ShadowCopyDirMaxSize = 10;
        public UnitsEnum ShadowCopyDirMaxSizeUnits;
        /// <summary>
        /// Written as a plain number in ShadowDirMaxAge, with no unit conversion.
        /// </summary>
        public int ShadowCopyDirMaxAge = 10;
        /// <summary>
        /// Written as Exception elements inside the ShadowCopy element.
        /// </summary>
        public List<DeviceException> ShadowCopyExceptions = new List<DeviceException>();

        /// <summary>
        /// Defaults to Full. ReadUsbUISettings sets ReadOnly on an rousb service, and
        /// ReadOtherSettings, which runs later, can set DenyAll or ReadOnly, so the last matching
        /// line read wins.
        /// </summary>
        public DeviceControl.VolumeAccess CdDvdAccess;
        /// <summary>
        /// Written as Exception elements inside CdDvd, before any NotifyUser element.
        /// </summary>
        public List<DeviceException> DriveExceptions = new List<DeviceException>();
        public bool MediaDriveNotify;
        /// <summary>
        /// Starts from a resource string; no reader in this class replaces it.
        /// </summary>
        public string MediaDriveNotificationMessage = PatchResources.GetString("DeviceControlSettings.DefaultMediaDriveNotificationMessage");

        // Other Devices
        public bool DeviceNotify;
        /// <summary>
        /// ReadUsbUISettings replaces this with the first line after the msgbox section header.
        /// </summary>
        public string DeviceMessage = PatchResources.GetString("DeviceControlSettings.DefaultDeviceNotificationMessage");
        /// <summary>
        /// Written as Exclude elements with exception="true" under Devices, after the device and
        /// interface tables; ReadUsbUISettings appends one entry per unrecognised service, hardware
        /// ID, Mfg or Class line.
        /// </summary>
        public List<DeviceException> AdvancedExceptions = new List<DeviceException>();

        /// <summary>
        /// Kept at one entry per DeviceType by going through GetOrAddDeviceEntry; starts empty
        /// until LoadBehaviorDefaults or OnLoadFromDB fills it.
        /// </summary>
        public List<DeviceEntry> DeviceTable = new List<DeviceEntry>();
        /// <summary>
        /// Kept at one entry per InterfaceType by going through GetOrAddInterfaceEntry; starts
        /// empty until LoadBehaviorDefaults or OnLoadFromDB fills it.
        /// </summary>
        public List<InterfaceEntry> InterfaceTable = new List<InterfaceEntry>();

        // Network Devices
        public bool BlockWireless
        {
            // Reading has a side effect: a missing WirelessNIC entry is appended to DeviceTable
            // before its Blocked flag is returned.
            get
            {
                DeviceEntry nic = this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.WirelessNIC);
                return nic.Blocked;
            }
            set
            {
                // Stores the flag on the shared WirelessNIC entry, so it is also written by the
                // DeviceTable pass of the XML writer.
                DeviceEntry nic = this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.WirelessNIC);
                nic.Blocked = value;
            }
        }
        /// <summary>
        /// Set together with BlockWireless by ReadNetworkSettings; when true the XML writer emits a
        /// Network element instead of the custom wireless Exclude.
        /// </summary>
        public bool BlockWirelessWhenWired;
        #endregion // Public Fields
        #region Windows API Imports

        /// <summary>
        /// With no CharSet given, strings marshal as ANSI. The empty returnString buffer is passed
        /// as the default, so a missing key yields an empty string, and nSize caps the result at
        /// the buffer size, one character of which is the terminator.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetPrivateProfileString(string lpApplicationName, string lpKeyName,
                                                           StringBuilder lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Returns iDefault when the section or key is missing, which is how the encryption readers
        /// fall back to 0.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileInt(string lpApplicationName, string lpKeyName, int iDefault, string lpFileName);
        #endregion // Windows API Imports
        #endregion // Fields
        #region Constructor

        /// <summary>
        /// BehaviorType is set before Initialize runs; this constructor doesn't fill DeviceTable or
        /// InterfaceTable, so callers rely on LoadBehaviorDefaults or OnLoadFromDB for that.
        /// </summary>
        public DeviceControl()
        {
            this.BehaviorType = AgentBehaviorType.DEVICECONTROL;
            this.Initialize();
        }
        #endregion // Constructor

        // protected methods
        protected void Initialize()
        {
        }

        /// <summary>
        /// Linear search that returns the first entry of the type, so a duplicate later in the list
        /// is never reached. A missing type is appended unblocked. The returned object is the list
        /// element itself, so setting Blocked on it changes the policy.
        /// </summary>
        public DeviceEntry GetOrAddDeviceEntry(DeviceEntry.DeviceType type)
        {
            foreach (DeviceEntry entry in this.DeviceTable)
            {
                if (entry.Type == type)
                {
                    return entry;
                }
            }

            // didn't find it, insert it now.
            DeviceEntry newEntry = new DeviceEntry(type, false);
            this.DeviceTable.Add(newEntry);
            return newEntry;
        }

        /// <summary>
        /// Same look-up-or-append rule as GetOrAddDeviceEntry, applied to InterfaceTable; a newly
        /// appended entry is unblocked.
        /// </summary>
        public InterfaceEntry GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType type)
        {
            foreach (InterfaceEntry entry in this.InterfaceTable)
            {
                if (entry.Type == type)
                {
                    return entry;
                }
            }

            // didn't find it, insert it now.
            InterfaceEntry newEntry = new InterfaceEntry(type, false);
            this.InterfaceTable.Add(newEntry);
            return newEntry;
        }

        /// <summary>
        /// The base defaults are loaded first, then both tables are replaced outright, discarding
        /// any existing entries and flags.
        /// </summary>
        public override void LoadBehaviorDefaults()
        {
            base.LoadBehaviorDefaults();

            // Device and Interface tables
            this.InitializeDeviceTable();
            this.InitializeInterfaceTable();
        }

        /// <summary>
        /// Builds 14 unblocked entries, one per DeviceType member in declaration order, including
        /// the member without identifiers.
        /// </summary>
        private void InitializeDeviceTable()
        {
            this.DeviceTable = new List<DeviceEntry>();
            foreach (DeviceEntry.DeviceType deviceType in Enum.GetValues(typeof(DeviceEntry.DeviceType)))
            {
                this.DeviceTable.Add(new DeviceEntry(deviceType, false));
            }
        }

        /// <summary>
        /// Builds 8 unblocked entries, one per InterfaceType member in declaration order.
        /// </summary>
        private void InitializeInterfaceTable()
        {
            this.InterfaceTable = new List<InterfaceEntry>();
            foreach (InterfaceEntry.InterfaceType interfaceType in Enum.GetValues(typeof(InterfaceEntry.InterfaceType)))
            {
                this.InterfaceTable.Add(new InterfaceEntry(interfaceType, false));
            }
        }

        /// <summary>
        /// After the base load, every enum member is passed to the get-or-add helpers. Types
        /// already present keep their loaded flags, missing types are added unblocked, and
        /// duplicate entries already in the list are left in place.
        /// </summary>
        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            
            // Ensure device/interface data are filled out in case they are null (i.e. serialized in APM 8.x and newly created device control policies).
            foreach (DeviceEntry.DeviceType deviceType in Enum.GetValues(typeof(DeviceEntry.DeviceType)))
            {
                this.GetOrAddDeviceEntry(deviceType);
            }
            foreach (InterfaceEntry.InterfaceType interfaceType in Enum.GetValues(typeof(InterfaceEntry.InterfaceType)))
            {
                this.GetOrAddInterfaceEntry(interfaceType);
            }
        }         

        #region Serialization

        // AGENT BEHAVIOR FUNCTIONS

        /// <summary>Retrieve the behavior of this type with the index that is specified.</summary>
        /// <returns>The desired endpoint security behavior.</returns>
        public static DeviceControl GetNewBehavior()
        {
            // The cast throws InvalidCastException if the factory returns an object of another
            // type for this behavior number.
            return (DeviceControl)AgentBehavior.GetNewBehavior((int)AgentBehaviorType.DEVICECONTROL);
        }

        /// <summary>
        /// Returns the registered default when its ID resolves to a stored policy. Otherwise a new
        /// policy is created with no Owner and OwnerID 1 and saved; it isn't registered as the
        /// default here, which GetBehaviors does.
        /// </summary>
        public static DeviceControl GetDefaultBehavior()
        {
            DeviceControl rv = null;

            string behaviorGuid = EAgentBehavior.GetDefaultBehaviorID((int)AgentBehaviorType.DEVICECONTROL);
            if (!string.IsNullOrEmpty(behaviorGuid))
            {
                rv = (DeviceControl)AgentBehavior.FindWithGuid((int)AgentBehaviorType.DEVICECONTROL, behaviorGuid);
                if (rv != null)
                    return rv;
            }

            rv = DeviceControl.GetNewBehavior();
            rv.Owner = null;
            rv.OwnerID = 1;
            rv.Save(true);
            
            return rv;
        }

        /// <summary>Deserialize an DeviceControl instance from a byte array.</summary>
        /// <remarks>Cannot use autogenerated Deserialize since we don't serialize an entire object hierarchy with namespaces, we serialize parts of objects.</remarks>
        public static DeviceControl Deserialize(byte[] bytes)
        {
            // On any failure, including XML that doesn't match this type, the exception and the
            // input are logged and null is returned, so callers must test for null. A root of
            // another type also gives null through the "as" cast.
            DeviceControl dcm = null;
            try
            {
                MemoryStream ms = new MemoryStream(bytes);
                XmlSerializer xs = new XmlSerializer(typeof(DeviceControl));
                dcm = xs.Deserialize(ms) as DeviceControl;
            }
            catch (Exception ex)
            {
                // Try Log the failed XML for debug purposes
                string failedXML = System.Text.Encoding.ASCII.GetString(bytes);
                // The bytes are logged as ASCII, so every non-ASCII byte shows as '?' in the log.
                RollingLog.Log("DeviceControl.Deserialize: {0}\n{1}\n", ex.ToString(), failedXML);
                dcm = null;
            }
            return dcm;
        }

        /// <summary>
        /// Each exportable is cast to AgentBehavior by the foreach, which throws if one isn't of
        /// that type.
        /// </summary>
        public static ArrayList GetBehaviors()
        {
            ArrayList list = new ArrayList();

            List<Exportable> exportables = Exportable.EnumerateInDB(typeof(DeviceControl));
            foreach (AgentBehavior behavior in exportables)
            {
                list.Add(behavior);
            }

            // If we ever get to the point where the list is empty, this
            // is a sign of something wrong with the database-- the
            // default policies were either accidentally deleted, or
            // the database state is issuing false positive for "default
            // links don't exist" or something.  This will self heal the
            // problem and restore the master copy of the default policies.
            
            // if list > 0 that means we have items, otherwise create a default behavior.
            if (list.Count == 0)
            {
                // When the database holds no policy of this type, the default is fetched or
                // created and its Guid is recorded as the default ID, so the returned list has at
                // least one entry.
                DeviceControl dcm = DeviceControl.GetDefaultBehavior();
                EAgentBehavior.SetDefaultBehaviorID((int)AgentBehaviorType.DEVICECONTROL, dcm.Guid);

                list.Add(dcm);
            }

            return list;
        }

        /// <summary>
        /// The base save runs first so AfterSave sees the saved state and can push revision changes
        /// to endpoint security policies that reference this policy.
        /// </summary>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
            this.AfterSave();
        }

        /// <summary>
        /// Only endpoint policies that hold this Guid but have UseDeviceControl off are repointed
        /// to the default ID and saved; those with it on keep the reference. The base delete runs
        /// after that loop.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            // Clean out reference in endpoint security configuration when this
            // policy is deleted.
            ArrayList epList = EndpointSecurity.GetBehaviors();
            if (epList != null)
            {
                foreach (EndpointSecurity ep in epList)
                {
                    bool modified = false;
                    
                    // Endpoint Security keeps a GUID to this policy but doesn't use it.
                    // Set the device control GUID to the default policy to keep things consistent.
                    if (!ep.DefaultPolicy.UseDeviceControl && !string.IsNullOrEmpty(ep.DefaultPolicy.DeviceControlGuid) && ep.DefaultPolicy.DeviceControlGuid == this.Guid)
                    {
                        ep.DefaultPolicy.DeviceControlGuid = EAgentBehavior.GetDefaultBehaviorID((int)AgentBehaviorType.DEVICECONTROL);
                        modified = true;
                    }

                    if (modified)
                    {
                        ep.Save();
                    }
                }
            }

            base.OnDeleteFromDB();
        }

        /// <summary>
        /// A null _previousExportable marks the first save, and no endpoint policy is revisited
        /// then.
        /// </summary>
        private void AfterSave()
        {
            // scenario: if previousExportable == null, this is the first save.
            if (this._previousExportable == null)
                return;

            // if we've modified a configuration, we must recheck to see
            // if this configurations revision affects the endpoint
            // security policy's revision.
            ArrayList epList = EndpointSecurity.GetBehaviors();
            if (epList != null)
            {
                foreach (EndpointSecurity ep in epList)
                {
                    bool different = false;
                    // Unlike IsInUse and OnDeleteFromDB, this match ignores UseDeviceControl, so
                    // every endpoint policy holding this Guid is re-saved.
                    if (!string.IsNullOrEmpty(ep.DefaultPolicy.DeviceControlGuid) && ep.DefaultPolicy.DeviceControlGuid == this.Guid)
                        different = true;
                    
                    if (different)
                    {
                        // Saveafterpolicymodification rolls back the ExportableSaveState to previous (prior to calling set revision on this object) and then saves via
                        // ExportableSaveState.RollbackSaveState(), which checks if this object should be loaded from target database. This is not what
                        // we want, hence we preemptively push and reset the ExportableSaveState here and pop it afterwards.
                        ExportableSaveState blah = ExportableSaveState.PushAndResetSaveState();

                        // these are all in-memory changes, we must save them.
                        // this will cause a recursion back into AfterSave(), but
                        // in this recursion, ep will no longer match the guid.
                        // this is necessary in case the endpoint security config's
                        // revision changes.
                        try
                        {
                            // The finally block restores the pushed save state even when this save
                            // throws, so the outer save's state is never left reset.
                            ep.SaveAfterPolicyModification(DBCache.db);
                        }
                        finally
                        {
                            ExportableSaveState.PopSaveState(blah);
                        }
                    }
                }
            }
        }
        #endregion // Serialization
        #region Write Configuration Functions
        /// <summary>
        /// The mode becomes On only when both the argument and EnableDeviceControl are true: true
        /// and false gives Off, and a false argument gives Off whatever the field holds. The
        /// remaining sections are written either way.
        /// </summary>
        protected void WriteConfigurationXML(XmlFile dcmXml, bool enableConfiguration)
        {
            // If dcm isn't enabled then all configurations should be disabled and needs to be marked as such
            if (enableConfiguration)
                enableConfiguration = this.EnableDeviceControl;

            // Device-control policies are independent of platform
            XmlElement root = dcmXml.AddRootElement("Configuration");
            dcmXml.AddAttribute(root, "xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            dcmXml.AddAttribute(root, "xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            // Revision, Name and ConfigGUID identify the policy in the written document.
            dcmXml.AddAttribute(root, "Revision", this.Revision.ToString());
            dcmXml.AddElement(root, "Name", this.Name);
            dcmXml.AddElement(root, "ConfigGUID", this.Guid);

            // The DCM element's Mode attribute carries the combined enable flag computed above.
            XmlElement mode = dcmXml.AddElement(root, "DCM");
            dcmXml.AddAttribute(mode, "Mode", enableConfiguration ? "On" : "Off");

            ////////////////////////////////
            // Volume
            XmlElement volumeLevel = dcmXml.AddElement(root, "Volumes");
            // Access is an attribute here, whereas the CdDvd section writes its access as a child
            // element.
            XmlElement removable = dcmXml.AddElement(volumeLevel, "Removable");
            dcmXml.AddAttribute(removable, "Access", this.StorageAccess.ToString());
            // LearnPluggedVolumes is written only for restricted access, as described on its
            // field.
            if (this.StorageAccess != DeviceControl.VolumeAccess.Full)
            {
                dcmXml.AddAttribute(removable, "LearnPluggedVolumes", this.LearnPluggedVolumes.ToString());
            }

            // Unknown volumes
            XmlElement unknownVolumes = dcmXml.AddElement(volumeLevel, "UnknownVolumes");
            // Unknown volumes are always written with the fixed value "removable_policy", which no
            // field controls.
            dcmXml.AddAttribute(unknownVolumes, "Access", "removable_policy");

            // Advanced options
            dcmXml.AddElement(volumeLevel, "ProtectLowLevelDiskAccess", this.ProtectLowLevelDiskAccess ? "True" : "False");
            // The log policy is the fixed text "OnDeny"; LogEnum is not consulted.
            dcmXml.AddElement(volumeLevel, "Log", "OnDeny");

            // Encryption
            XmlElement encryption = dcmXml.AddElement(removable, "Encryption");
            // Encryption is a child of Removable, not of Volumes, and is written for every access
            // mode, not only EncryptedOnly.
            dcmXml.AddAttribute(encryption, "MaxFileSize", this.EncryptionMaxFileSize.ToString());
            dcmXml.AddAttribute(encryption, "Type", this.EncryptionType);
            dcmXml.AddAttribute(encryption, "PWHint", this.EncryptionPasswordHint ? "true" : "false");

            // Volume exceptions
            AddDeviceExceptions(dcmXml, volumeLevel, this.StorageExceptions);

            // Volume notification
            if (this.VolumeNotify)
            {
                // The message becomes the element text and the Type attribute is fixed at "Popup".
                XmlElement notifyVolume = dcmXml.AddElement(volumeLevel, "NotifyUser", this.VolumeNotificationMessage);
                dcmXml.AddAttribute(notifyVolume, "Type", "Popup");
            }

            ////////////////////////////////
            // Shadow Copy
            XmlElement shadowCopy = dcmXml.AddElement(root, "ShadowCopy");
            // Mode takes the ShadowCopyMode member name, such as "LogOnly".
            dcmXml.AddAttribute(shadowCopy, "Mode", this.ShadowMode.ToString());
            // The UnknownVolumes flag inside ShadowCopy is always "true".
            dcmXml.AddElement(shadowCopy, "UnknownVolumes", "true");
            dcmXml.AddElement(shadowCopy, "ShadowDir", this.ShadowCopyDir);
            // Example: size 10 in Gigabytes writes "10240"; the int multiplication wraps, in an
            // unchecked context, for sizes above 2,097,151.
            if (this.ShadowCopyDirMaxSizeUnits == UnitsEnum.Gigabytes)
            {
                dcmXml.AddElement(shadowCopy, "ShadowDirMaxSize", (this.ShadowCopyDirMaxSize * 1024).ToString()); // APM only supports values in megatbytes (and percentage)
            }
            else if (this.ShadowCopyDirMaxSizeUnits == UnitsEnum.Percentage)
            {
                // Example: size 10 in Percentage writes "10%".
                dcmXml.AddElement(shadowCopy, "ShadowDirMaxSize", this.ShadowCopyDirMaxSize.ToString() + "%");
            }
            else
            {
                // Megabytes, the remaining unit, is written as the bare number, e.g. "10".
                dcmXml.AddElement(shadowCopy, "ShadowDirMaxSize", this.ShadowCopyDirMaxSize.ToString());
            }

            dcmXml.AddElement(shadowCopy, "ShadowDirMaxAge", this.ShadowCopyDirMaxAge.ToString());
            AddDeviceExceptions(dcmXml, shadowCopy, this.ShadowCopyExceptions);

            ////////////////////////////////
            // Media Drive (i.e. cd, dvd)
            XmlElement mediaDrive = dcmXml.AddElement(root, "CdDvd");
            // Access is a child element here, not an attribute, e.g. <Access>ReadOnly</Access>.
            dcmXml.AddElement(mediaDrive, "Access", this.CdDvdAccess.ToString());
            // Drive exceptions are written as Exception elements before any notification element.
            AddDeviceExceptions(dcmXml, mediaDrive, this.DriveExceptions);

            // Media drive exceptions
            if (this.MediaDriveNotify)
            {
                // Notification element for media drives, written only when MediaDriveNotify is
                // set.
                XmlElement notifyMediaDrive = dcmXml.AddElement(mediaDrive, "NotifyUser", this.MediaDriveNotificationMessage);
                dcmXml.AddAttribute(notifyMediaDrive, "Type", "Popup");
            }

            ////////////////////////////////
            // Devices
            XmlElement deviceLevel = dcmXml.AddElement(root, "Devices");
            // With a default of allow, only the Exclude elements written below restrict devices.
            dcmXml.AddAttribute(deviceLevel, "default", "allow");

            // Standard device entries
            AddDeviceExclusions(dcmXml, deviceLevel, this.DeviceTable);
            // Elements appear in this order: device table entries, blocked interfaces, then
            // advanced exceptions with exception="true".
            AddInterfaceExclusions(dcmXml, deviceLevel, this.InterfaceTable);
            // The List<DeviceException> overload is picked here, so each advanced exception
            // becomes an Exclude marked exception="true".
            AddDeviceExclusions(dcmXml, deviceLevel, this.AdvancedExceptions);

            // Device exceptions/device message
            if (this.DeviceNotify)
            {
                // Device notification is written after all Exclude elements of the Devices
                // section.
                XmlElement deviceMessage = dcmXml.AddElement(deviceLevel, "NotifyUser", this.DeviceMessage);
                dcmXml.AddAttribute(deviceMessage, "Type", "Popup");
            }

            ////////////////////////////////
            // Network
            // Only add network block wireless key when we don't do wireless blocking through devices.
            // This translates to Wireless -- All and LAN.
            if (this.BlockWirelessWhenWired)
            {
                // All & LAN
                XmlElement network = dcmXml.AddElement(root, "Network");
                // Inside this branch the flag is true, so the element text is "true";
                // BlockWireless is not consulted on this path.
                dcmXml.AddElement(network, "DenyWirelessIfWiredLan", this.BlockWirelessWhenWired ? "true" : "false");
            }
            else if (this.BlockWireless)
            {
                // Overall
                this.AddDeviceExclusions(dcmXml, deviceLevel, this.GetDeviceIdentifiers(DeviceEntry.DeviceType.WirelessNIC), null);
            }
        }

        /// <summary>
        /// Builds the document in memory and saves it to the stream last, so an exception while
        /// building leaves streamMem unwritten; any exception is logged and turned into a false
        /// return.
        /// </summary>
        public override bool WriteConfigurationXML(MemoryStream streamMem, bool enableConfiguration)
        {
            try
            {
                XmlFile dcmXml = new XmlFile();
                dcmXml.AddDeclaration();

                WriteConfigurationXML(dcmXml, enableConfiguration);

                dcmXml.Save(streamMem);

                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("WriteConfigurationXML failed: " + ex.ToString());

                return false;
            }
        }

        #endregion // Write Configuration Functions
        #region XML Utility Functions
        /// <summary>
        /// For each entry, Blocked writes its identifiers with no override and AlwaysAllow writes
        /// them with override="Allow"; a null list writes nothing.
        /// </summary>
        private void AddDeviceExclusions(XmlFile xmlFile, XmlElement xmlElement, List<DeviceEntry> devices)
        {
            if (devices == null)
                return;

            foreach (DeviceEntry entry in devices)
            {
                if (entry.Blocked)
                {
                    this.AddDeviceExclusions(xmlFile, xmlElement, this.GetDeviceIdentifiers(entry.Type), null);
                }

                if (entry.AlwaysAllow)
                {
                    this.AddDeviceExclusions(xmlFile, xmlElement, this.GetDeviceIdentifiers(entry.Type), AllowDenyType.Allow.ToString());
                }
            }
        }

        /// <summary>
        /// Only blocked interfaces are written, each through its identifier table with no override;
        /// a null list writes nothing.
        /// </summary>
        private void AddInterfaceExclusions(XmlFile xmlFile, XmlElement xmlElement, List<InterfaceEntry> interfaces)
        {
            if (interfaces == null)
                return;

            foreach (InterfaceEntry entry in interfaces)
            {
                if (entry.Blocked)
                {
                    this.AddDeviceExclusions(xmlFile, xmlElement, this.GetInterfaceIdentifiers(entry.Type), null);
                }
            }
        }

        /// <summary>
        /// A null array, as returned for a type without identifiers, writes nothing, and pairs with
        /// an empty value are skipped. Example: (Service, "usbscan") gives &lt;Exclude id="service"
        /// value="usbscan"/&gt;.
        /// </summary>
        private void AddDeviceExclusions(XmlFile xmlFile, XmlElement xmlElement, Identifier[] identifiers, string access)
        {
            if (identifiers == null)
                return;

            foreach (Identifier id in identifiers)
            {
                if (!string.IsNullOrEmpty(id.Value))
                    this.AddExclude(xmlFile, xmlElement, id.ID.ToString().ToLower(), id.Value, false, access);
            }
        }

        /// <summary>
        /// The parameter is lowercased inside AddExclude and each element is marked
        /// exception="true", which separates these from table entries.
        /// </summary>
        private void AddDeviceExclusions(XmlFile xmlFile, XmlElement xmlElement, List<DeviceException> exceptions)
        {
            if (exceptions == null)
                return;

            foreach (DeviceException e in exceptions)
            {
                this.AddExclude(xmlFile, xmlElement, e.Parameter, e.Value, true, e.Access);
            }
        }

        /// <summary>
        /// Writes Exception elements rather than Exclude elements; used for storage, shadow-copy
        /// and drive exceptions.
        /// </summary>
        private void AddDeviceExceptions(XmlFile xmlFile, XmlElement xmlElement, List<DeviceException> exceptions)
        {
            if (exceptions == null)
                return;

            foreach (DeviceException e in exceptions)
            {
                this.AddException(xmlFile, xmlElement, e.Parameter, e.Value, e.Access);
            }
        }

        /// <summary>
        /// Passes the member name unchanged, e.g. "Hardware_ID", because AddException doesn't
        /// lowercase.
        /// </summary>
        private void AddException(XmlFile xmlFile, XmlElement xmlElement, DeviceIdentifier idType, string value, string access)
        {
            this.AddException(xmlFile, xmlElement, idType.ToString(), value, access);
        }

        /// <summary>
        /// Lowercases the member name before delegating; AddExclude lowercases the id again.
        /// </summary>
        private void AddExclude(XmlFile xmlFile, XmlElement xmlElement, DeviceIdentifier idType, string value, string access)
        {
            this.AddExclude(xmlFile, xmlElement, idType.ToString().ToLower(), value, false, access);
        }

        private void AddExclude(XmlFile xmlFile, XmlElement xmlElement, VolumeIdentifier idType, string value, string access)
        {
            this.AddExclude(xmlFile, xmlElement, idType.ToString().ToLower(), value, false, access);
        }

        /// <summary>
        /// The element is added even when all three strings are empty; each attribute is written
        /// only when its string is non-empty, and the id keeps its given case.
        /// </summary>
        private void AddException(XmlFile xmlFile, XmlElement xmlElement, string parameter, string value, string access)
        {
            XmlElement exceptionElement = xmlFile.AddElement(xmlElement, "Exception");
            if (!string.IsNullOrEmpty(parameter))
                xmlFile.AddAttribute(exceptionElement, "id", parameter);

            if (!string.IsNullOrEmpty(value))
                xmlFile.AddAttribute(exceptionElement, "value", value);

            if (!string.IsNullOrEmpty(access))
                xmlFile.AddAttribute(exceptionElement, "override", access);
        }

        /// <summary>
        /// Example: parameter "Class", value "Image", isException true, access "Deny" gives
        /// &lt;Exclude id="class" value="Image" exception="true" override="Deny"/&gt;. Empty
        /// strings omit their attributes.
        /// </summary>
        private void AddExclude(XmlFile xmlFile, XmlElement xmlElement, string parameter, string value, bool isException, string access)
        {
            XmlElement excludeElement = xmlFile.AddElement(xmlElement, "Exclude");
            if (!string.IsNullOrEmpty(parameter))
                xmlFile.AddAttribute(excludeElement, "id", parameter.ToLower());

            if (!string.IsNullOrEmpty(value))
                xmlFile.AddAttribute(excludeElement, "value", value);

            if (isException)
                xmlFile.AddAttribute(excludeElement, "exception", "true");

            if (!string.IsNullOrEmpty(access))
                xmlFile.AddAttribute(excludeElement, "override", access);
        }

        /// <summary>
        /// Each identifier in the returned array becomes its own Exclude element; a type with no
        /// case returns null.
        /// </summary>
        private Identifier[] GetDeviceIdentifiers(DeviceEntry.DeviceType device)
        {
            Identifier[] id = null;

            switch (device)
            {
                case DeviceEntry.DeviceType.USBHub:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "usbhub")};
                    break;

                case DeviceEntry.DeviceType.Printer:
                    // A comma-separated list is kept as one value, so it produces one Exclude
                    // element, not two.
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "usbprint,Dot4Print")};
                    break;

                case DeviceEntry.DeviceType.Scanner:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "usbscan")};
                    break;

                case DeviceEntry.DeviceType.WinMobile: // WMDPDrvRefAdaptorInstanceClass
                    // Four identifiers of different kinds, so a flagged WinMobile entry writes
                    // four Exclude elements.
                    id = new Identifier[4]{new Identifier(DeviceIdentifier.Service, "wceusbsh"), new Identifier(DeviceIdentifier.Class, "wceusbs"), new Identifier(DeviceIdentifier.Hardware_ID, @"TCPIP\WINDOWS_MOBILE_DEVICE"), new Identifier(DeviceIdentifier.Compatible_Devices, "Microsoft ActiveSync")};
                    break;

                case DeviceEntry.DeviceType.PalmOS:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "PalmUSBD")};
                    break;

                case DeviceEntry.DeviceType.BlackBerry:
                    id = new Identifier[2]{new Identifier(DeviceIdentifier.Service, "RimUsb"), new Identifier(DeviceIdentifier.Vendor_ID, "0fca")};
                    break;

                case DeviceEntry.DeviceType.Modem: // HostUsbRepeater
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "modem")};
                    break;

                case DeviceEntry.DeviceType.Floppy:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "floppy,sfloppy,flpydisk")};
                    break;

                case DeviceEntry.DeviceType.Keyboard:
                    // Service, Class and Compatible_Devices each get their own element, so a
                    // blocked keyboard writes three.
                    id = new Identifier[3]{new Identifier(DeviceIdentifier.Service, "kbdhid"), new Identifier(DeviceIdentifier.Class, "keyboard"), new Identifier(DeviceIdentifier.Compatible_Devices, "Keyboard")};
                    break;

                case DeviceEntry.DeviceType.Mouse:
                    id = new Identifier[3]{new Identifier(DeviceIdentifier.Service, "mouhid"), new Identifier(DeviceIdentifier.Class, "mouse"), new Identifier(DeviceIdentifier.Compatible_Devices, "Mouse")};
                    break;

                case DeviceEntry.DeviceType.WirelessNIC:
                    // The Custom kind is written as id="custom" with the value "WirelessNIC".
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Custom, "WirelessNIC")};
                    break;

                case DeviceEntry.DeviceType.FPReader:
                    id = new Identifier[2]{new Identifier(DeviceIdentifier.Service, "usbdpfp"), new Identifier(DeviceIdentifier.Class, "Biometric")};
                    break;

                case DeviceEntry.DeviceType.Android:
                    // Two identifiers of different kinds, so a flagged Android entry writes two
                    // Exclude elements.
                    id = new Identifier[2]{new Identifier(DeviceIdentifier.Service, "Android"), new Identifier(DeviceIdentifier.Vendor_ID, "04E8")};
                    break;
            }

            return id;
        }

        /// <summary>
        /// Every defined InterfaceType has a case, so null comes back only for a value outside the
        /// enum.
        /// </summary>
        private Identifier[] GetInterfaceIdentifiers(InterfaceEntry.InterfaceType device)
        {
            Identifier[] id = null;

            switch (device)
            {
                case InterfaceEntry.InterfaceType.USB:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Enumerator, "USB")};
                    break;

                case InterfaceEntry.InterfaceType.Firewire:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Enumerator, "V1394,SBP2")};
                    break;

                case InterfaceEntry.InterfaceType.Bluetooth:
                    // Bluetooth is matched by both enumerator and class, giving two Exclude
                    // elements when blocked.
                    id = new Identifier[2]{new Identifier(DeviceIdentifier.Enumerator, "BLUETOOTH"), new Identifier(DeviceIdentifier.Class, "BLUETOOTH")};
                    break;

                case InterfaceEntry.InterfaceType.PCMCIA:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "pcmcia")};
                    break;

                case InterfaceEntry.InterfaceType.Infrared:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Class, "infrared")};
                    break;

                case InterfaceEntry.InterfaceType.Serial: // could also be Service=Msmouser && ClassGUID="{4d36e973-e325-11ce-bfc1-08002be10318}"
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "serial")};
                    break;

                case InterfaceEntry.InterfaceType.Parallel:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "parallel,parport")};
                    break;

                case InterfaceEntry.InterfaceType.PS2:
                    id = new Identifier[1]{new Identifier(DeviceIdentifier.Service, "I8042PRT")};
                    break;
            }

            return id;
        }

        /// <summary>This function takes a UsbUi.ini file in and propagates a DeviceControl object from it.</summary>
        /// <remarks>This is a best-attempt effort, some data is not available, so we reconstruct from what is available.</remarks>
        public void ReadOptionsFromFile(string path)
        {
            // Order matters: ReadVolumeSettings sets StorageAccess before ReadUsbUISettings
            // compares against it, and ReadOtherSettings runs last, so its CdDvdAccess and
            // fingerprint-reader results win. Name must be set first because every section header
            // is matched against it. Lists are appended to, not cleared.
            this.ReadVolumeSettings(path);
            this.ReadUsbUISettings(path);
            this.ReadNetworkSettings(path);
            this.ReadPMCIASettings(path);
            this.ReadOtherSettings(path);
        }

        /// <summary>
        /// Floppy and WirelessNIC are not touched, so their flags stay as they were; USBHub is
        /// unblocked whatever block is.
        /// </summary>
        protected void BlockUSBDevices(bool block)
        {
            // first, disable the top level usb root hub, since deep down, this is what is controlling whether
            // all others can be blocked.
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.USBHub).Blocked = false;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Printer).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Scanner).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.WinMobile).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.PalmOS).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.BlackBerry).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Modem).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Keyboard).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Mouse).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.FPReader).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.FPReader).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.FPReader).Blocked = block;
            this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Android).Blocked = block;
        }

        /// <summary>
        /// Two passes over the file. The first blocks the USB device types, then scans the Classes
        /// and Read-Only sections and treats listed services as allowed, unblocking matching types
        /// and recording other lines as exceptions. The second pass takes the device message;
        /// profile keys follow. A missing file makes the StreamReader below throw to the caller, as
        /// it is opened outside the try.
        /// </summary>
        private void ReadUsbUISettings(string filePath)
        {
            /*
             * [usbmon Classes - <configName>]
             * -DeviceDesc=Mass Storage Device
             * -ClassGUID={eec5ad98-8080-425f-922a-dabf3de3f69a}
             * -DeviceDesc=Philips EXP542 Mass Storage Device
             */
            DeviceControl.VolumeAccess defaultGroupBehavior = DeviceControl.VolumeAccess.Full;
            // With Name "Sales" this is " - Sales", so the headers matched are e.g. "[usbmon
            // Classes - Sales]".
            string confname = " - " + this.Name;

            // Persistent variables
            StringBuilder returnString = new StringBuilder(100);
            StringBuilder returnString1 = new StringBuilder(100);
            // Passed as nSize, the buffer capacity in characters for profile strings.
            int fileSize = 100;
            bool foundVar = false;

            string temp;
            string tstr = "";
            Encoding defEncode = Encoding.Default;

            StreamReader writer = new System.IO.StreamReader(filePath, defEncode);
            // The key is the whole line after any leading '-' is stripped, so "-Class=X" and
            // "Class=X" count as the same line and the first one read decides allow or deny.
            Hashtable nukeDupes = new Hashtable();    // Behavior: if UsbUI.ini lists item multiple times, we ignore the dupes
            try
            {
                // Classes
                bool hubFound = false;
                // Starts true and turns false once any recognised non-hub device service is
                // listed; together with hubFound and usbStorFound it decides the storage default
                // after the scan.
                bool otherDevFound = true;
                bool usbStorFound = true;
                // Every USB device type starts blocked so that only services listed in the
                // sections are unblocked below.
                this.BlockUSBDevices(true);

                while ((temp = writer.ReadLine()) != null)
                {
                    // Reset for every line, so only a line starting with '-' becomes a deny
                    // exception.
                    string exceptionType = AllowDenyType.Allow.ToString();
                    // foundVar is true only while inside either section; any other section
                    // header ends it.
                    if (temp.StartsWith("["))
                        foundVar = false;
                    // foundVar is true only between a matched header and the next line starting
                    // with "[".
                    if (foundVar)
                    {
                        // do exceptions first
                        if (temp.StartsWith("-"))
                        {
                            exceptionType = AllowDenyType.Deny.ToString();
                            // TrimStart removes every leading '-', so "--Class=X" is read like
                            // "-Class=X".
                            temp = temp.TrimStart(new char[] { '-' });
                        }

                        if (temp.StartsWith("DeviceDesc="))
                        {
                            if (nukeDupes.ContainsKey(temp))
                                continue;
                            nukeDupes.Add(temp, "");

                            // 11 is the length of "DeviceDesc="; the description is kept only in
                            // tstr and creates no exception.
                            tstr = temp.Substring(11);
                        }

                        else if (temp.StartsWith("HardwareID="))
                        {
                            if (nukeDupes.ContainsKey(temp))
                                continue;
                            nukeDupes.Add(temp, "");

                            // 11 is the length of "HardwareID="; the rest becomes a Hardware_ID
                            // exception named by access and value.
                            tstr = temp.Substring(11);
                            this.AdvancedExceptions.Add(new DeviceException(exceptionType + " " + tstr, DeviceIdentifier.Hardware_ID.ToString(), tstr, exceptionType));
                        }
                        else if (temp.StartsWith("Service="))
                        {
                            if (nukeDupes.ContainsKey(temp))
                                continue;
                            nukeDupes.Add(temp, "");

                            // 8 is the length of "Service=". Recognised services below change
                            // flags and don't consult the allow/deny prefix; only the final else
                            // uses it.
                            tstr = temp.Substring(8);
                            if (tstr.StartsWith("usbhub") || tstr.StartsWith("usbccgp") || tstr.StartsWith("usbhub20"))
                            {
                                // Any listed hub service marks hubFound, which decides between the
                                // deny-all and unblock-all outcomes after the scan.
                                hubFound = true;
                            }
                            else if (tstr.StartsWith("rousb"))
                            {
                                // This service makes both the USB storage default and the CD/DVD
                                // access read-only.
                                defaultGroupBehavior = DeviceControl.VolumeAccess.ReadOnly;
                                this.CdDvdAccess = DeviceControl.VolumeAccess.ReadOnly;
                            }
                            else if (tstr.StartsWith("encryptionusb"))
                            {
                                defaultGroupBehavior = DeviceControl.VolumeAccess.EncryptedOnly;
                            }
                            else if (tstr.StartsWith("usbprint"))
                            {
                                // Listing a known device service unblocks its type and clears
                                // otherDevFound, which rules out the deny-all outcome.
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Printer).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("PalmUSBD"))
                            {
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.PalmOS).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("usbstor"))
                            {
                                // Clears usbStorFound, which also rules out the deny-all outcome.
                                usbStorFound = false;
                            }
                            else if (tstr.StartsWith("hidusb"))
                            {
                                // One service unblocks both keyboard and mouse.
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Keyboard).Blocked = false;
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Mouse).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("usbscan"))
                            {
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Scanner).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("wceusbsh"))
                            {
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.WinMobile).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("RimUsb"))
                            {
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.BlackBerry).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("TcUsb"))
                            {
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.FPReader).Blocked = false;
                                otherDevFound = false;
                            }
                            else if (tstr.StartsWith("Android"))
                            {
                                this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Android).Blocked = false;
                                otherDevFound = false;
                            }
                            else
                            {
                                // Example: "-Service=foo" adds a Service exception named "Deny
                                // foo" with Value "foo" and Access "Deny".
                                this.AdvancedExceptions.Add(new DeviceException(exceptionType + " " + tstr, DeviceIdentifier.Service.ToString(), tstr, exceptionType));
                            }
                        }
                        else if (temp.StartsWith("Mfg="))
                        {
                            if (nukeDupes.ContainsKey(temp))
                                continue;
                            nukeDupes.Add(temp, "");

                            // 4 is the length of "Mfg="; the value is stored as a Vendor_ID
                            // exception.
                            tstr = temp.Substring(4);
                            this.AdvancedExceptions.Add(new DeviceException(exceptionType + " " + tstr, DeviceIdentifier.Vendor_ID.ToString(), tstr, exceptionType));
                        }
                        else if (temp.StartsWith("LocationInformation="))
                        {
                            if (nukeDupes.ContainsKey(temp))
                                continue;
                            nukeDupes.Add(temp, "");

                            // 20 is the length of "LocationInformation="; the line still counts
                            // for duplicate detection.
                            tstr = temp.Substring(20);
                            // unused, no corresponding xml element
                        }
                        else if (temp.StartsWith("Class="))
                        {
                            if (nukeDupes.ContainsKey(temp))
                                continue;
                            nukeDupes.Add(temp, "");

                            // 6 is the length of "Class="; the value is stored as a Class
                            // exception.
                            tstr = temp.Substring(6);
                            this.AdvancedExceptions.Add(new DeviceException(exceptionType + " " + tstr, DeviceIdentifier.Class.ToString(), tstr, exceptionType));
                        }
                    }
                    else if (temp == "[usbmon Classes" + confname + "]" ||
                             temp == "[usbmon Read-Only" + confname + "]")
                    {
                        // Headers match exactly and case-sensitively, with no trimming, so extra
                        // spaces around a header leave its section unread.
                        foundVar = true;
                    }
                }

                // Example: only "Service=usbhub" listed gives hubFound true and the other two
                // still true, so storage becomes DenyAll. With no hub service at all, every USB
                // device type is unblocked again.
                if (hubFound && otherDevFound && usbStorFound)
                    defaultGroupBehavior = VolumeAccess.DenyAll;
                else if (!hubFound)
                    this.BlockUSBDevices(false);

                // There are cases where we don't actually see this.StorageAccess = DeviceControl.VolumeAccess.DenyAll but the only exceptions are
                // exceptions to deny all (Rel: 9.6.0)
                if (defaultGroupBehavior != this.StorageAccess)
                {
                    if (defaultGroupBehavior == VolumeAccess.DenyAll)
                        this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.USB).Blocked = true;
                    else
                        this.StorageExceptions.Add(new DeviceException("USB access exception", DeviceControl.VolumeIdentifier.Bus_Type.ToString(), "USB", defaultGroupBehavior.ToString()));
                }

                writer.Close();
            }
            catch
            {
                // ignore errors in reading this file.
            }

            // Second pass: the line right after the msgbox header becomes DeviceMessage verbatim,
            // whether blank or not.
            foundVar = false;
            writer = new System.IO.StreamReader(filePath, defEncode);
            while ((temp = writer.ReadLine()) != null)
            {
                if (foundVar)
                {
                    this.DeviceMessage = temp;
                    break;
                }
                else if (temp == "[usbmon msgbox" + confname + "]")
                {
                    foundVar = true;
                }
            }

            writer.Close();

            GetPrivateProfileString("usbmon params" + confname, "ShowDeviceMessage", returnString, returnString1, fileSize, filePath);
            tstr = returnString1.ToString();
            // Only an exact "1" turns notification on; any other value leaves DeviceNotify as it
            // was rather than clearing it.
            if (tstr.CompareTo("1") == 0)
                this.DeviceNotify = true;

            // Both encryption keys come from the Read-Only section and fall back to 0 when
            // missing.
            int iEncryptionMB = GetPrivateProfileInt("usbmon Read-Only" + confname, "encryptionMB", 0, filePath);
            int iEncryptionPWHint = GetPrivateProfileInt("usbmon Read-Only" + confname, "encryptionPWHint", 0, filePath);

            this.EncryptionMaxFileSize = iEncryptionMB;
            // Only 1 yields true, so a missing key clears the hint even though the field defaults
            // to true.
            this.EncryptionPasswordHint = (iEncryptionPWHint == 1) ? true : false;
        }

        /// <summary>
        /// Only BlockAll equal to "1" changes anything; otherwise StorageAccess keeps its current
        /// value and no message is read.
        /// </summary>
        private void ReadVolumeSettings(string filePath)
        {
            StringBuilder returnString = new StringBuilder(100);
            StringBuilder returnString1 = new StringBuilder(100);
            int fileSize = 100;
            string tstr = "";
            string confname = " - " + this.Name;

            // Are we blocking all device storage? that will be under the "params usbmon - name" section
            GetPrivateProfileString("usbmon params" + confname, "BlockAll", returnString, returnString1, fileSize, filePath);
            tstr = returnString1.ToString();
            if (tstr.CompareTo("1") == 0)
            {
                this.StorageAccess = DeviceControl.VolumeAccess.DenyAll;

                // If volume notification is on, get the message.
                GetPrivateProfileString("usbmon params" + confname, "ShowVolumeMessage", returnString, returnString1, fileSize, filePath);
                tstr = returnString1.ToString();
                if (tstr.CompareTo("1") == 0)
                {
                    this.VolumeNotify = true;

                    string tstr2 = "";
                    bool foundVar = false;
                    Encoding defEncode = Encoding.Default;

                    StreamReader writer = new System.IO.StreamReader(filePath, defEncode);
                    while ((tstr2 = writer.ReadLine()) != null)
                    {
                        // foundVar stays true after the params header, so the first VolumeMessage=
                        // line anywhere after it is taken, even in a later section.
                        if (foundVar && tstr2.StartsWith("VolumeMessage="))
                        {
                            // 14 is the length of "VolumeMessage="; the last six characters of the
                            // value are then dropped, so a 20-character value keeps its first 14,
                            // and a value shorter than six characters makes Remove throw
                            // ArgumentOutOfRangeException.
                            string message = tstr2.Substring(14, tstr2.Length - 14);
                            message = message.Remove(message.Length - 6, 6);
                            this.VolumeNotificationMessage = message;
                            break;
                        }
                        else if (tstr2 == "[usbmon params" + confname + "]")
                        {
                            foundVar = true;
                        }
                    }

                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Once the NIC Blacklist header is seen, every later line in the file is tested, since
        /// foundVar is never reset; lines must match exactly, case included.
        /// </summary>
        private void ReadNetworkSettings(string filePath)
        {
            bool foundVar = false;
            string temp = "";
            string confname = " - " + this.Name;
            Encoding defEncode = Encoding.Default;

            StreamReader writer = new System.IO.StreamReader(filePath, defEncode);
            while ((temp = writer.ReadLine()) != null)
            {
                if (foundVar)
                {
                    if (temp.CompareTo("name=*Bluetooth*") == 0)
                    {
                        this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.Bluetooth).Blocked = true;
                    }
                    else if (temp.CompareTo("type=Wireless LAN") == 0)
                    {
                        // Goes through the BlockWireless property, which appends a WirelessNIC
                        // entry if one is missing.
                        this.BlockWireless = true;
                    }
                    else if (temp.CompareTo("type=Wireless LAN,WiredConnectionExists=true") == 0)
                    {
                        // This line sets both flags, so the XML writer takes its Network branch
                        // for it.
                        this.BlockWireless = true;
                        this.BlockWirelessWhenWired = true;
                    }
                }

                if (temp.Equals("[usbmon NIC Blacklist" + confname + "]"))
                {
                    foundVar = true;
                }
            }
            writer.Close();
        }

        /// <summary>
        /// After the pcmcia header every later line is examined; each of the three listed classes
        /// blocks the PCMCIA interface.
        /// </summary>
        private void ReadPMCIASettings(string filePath)
        {
            bool foundVar = false;
            string temp = "";
            string confname = " - " + this.Name;
            Encoding defEncode = Encoding.Default;

            StreamReader writer = new System.IO.StreamReader(filePath, defEncode);
            while ((temp = writer.ReadLine()) != null)
            {
                if (foundVar)
                {
                    // Fetched on every line after the header, which appends the PCMCIA entry if it
                    // was missing even when the line matches nothing.
                    InterfaceEntry pcmcia = this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.PCMCIA);
                    
                    switch (temp)
                    {
                        case "Class=net":
                            pcmcia.Blocked = true;
                            break;
                        case "Class=hdc":
                            // The disk class also adds a full-access storage exception on the
                            // PCMCIA bus, with the parameter given in lowercase.
                            this.StorageExceptions.Add(new DeviceException("PCMCIA access exception", "bus_type", "PCMCIA", DeviceControl.VolumeAccess.Full.ToString()));
                            pcmcia.Blocked = true;
                            break;
                        case "Class=junk":
                            pcmcia.Blocked = true;
                            break;
                    }
                }
                if (temp == "[usbmon pcmcia" + confname + "]")
                {
                    foundVar = true;
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Scans the other and Read-Only sections and, since foundVar is never reset, every line
        /// after the first such header. A "Service=TcUsb" line in Read-Only is unblocked by
        /// ReadUsbUISettings and then blocked here, so it ends up blocked.
        /// </summary>
        private void ReadOtherSettings(string filePath)
        {
            /* INFRARED (class only)
            Service=Parport
            Service=Serial
            LPT1_NT4Service=Parport
            LPT1_NT4Class=LPT1
            LPT1_NT4Class=LPT1
            Service=bcmd
            Service=powerirda
            Service=dccguard
            Service=trudigr
            Service=sbdrp
            Service=fir
            Service=cir
            Service=nsc_ircc
            class=infrared
            Class=1394
            class=infrared
             *            
             * Note:
             * Infrared Class treat is a radio, and would be less effective.  However, there is
             * no option to block RADIOs. it is possible to block Radios by blocking the following
             * devices:
                Service=MSRADIO
                Service=Kbdclass
                Service=HIDBTH
             *
             * */
            bool foundVar = false;
            string temp = "";
            string confname = " - " + this.Name;
            Encoding defEncode = Encoding.Default;

            StreamReader writer = new System.IO.StreamReader(filePath, defEncode);
            while ((temp = writer.ReadLine()) != null)
            {
                if (foundVar)
                {
                    if (temp == "Service=Modem")
                    {
                        this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Modem).Blocked = true;
                    }
                    else if (temp == "Class=Infrared")
                    {
                        this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.Infrared).Blocked = true;
                    }
                    else if (temp == "Service=Serial")
                    {
                        this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.Serial).Blocked = true;
                    }
                    else if (temp == "Service=Parport")
                    {
                        this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.Parallel).Blocked = true;
                    }
                    else if (temp == "Service=fdc")
                    {
                        this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.Floppy).Blocked = true;
                    }
                    else if (temp == "Service=cdrom")
                    {
                        // A later "Service=rocddvd" line overrides this, and the reverse also
                        // holds; the last matching line sets CdDvdAccess.
                        this.CdDvdAccess = VolumeAccess.DenyAll;
                    }
                    else if (temp == "Service=rocddvd")
                    {
                        this.CdDvdAccess = VolumeAccess.ReadOnly;
                    }
                    else if (temp == "Class=1394")
                    {
                        this.GetOrAddInterfaceEntry(InterfaceEntry.InterfaceType.Firewire).Blocked = true;
                    }
                    else if (temp == "Service=TcUsb")
                    {
                        this.GetOrAddDeviceEntry(DeviceEntry.DeviceType.FPReader).Blocked = true;
                    }
                }
                if (temp.Equals("[usbmon other" + confname + "]") ||
                    temp.Equals("[usbmon Read-Only" + confname + "]"))
                {
                    foundVar = true;
                }
            }
            writer.Close();
        }

        #endregion // XML Utility Functions
        #region Configurations Tab Functions

        /// <summary>
        /// Appends the name of every endpoint policy that uses device control and holds this Guid;
        /// configurationNames must be non-null and is appended to, not cleared.
        /// </summary>
        public override bool IsInUse(ref List<string> configurationNames)
        {
            bool inUse = false;
            ArrayList epList = EndpointSecurity.GetBehaviors();
            if (epList != null)
            {
                foreach (EndpointSecurity ep in epList)
                {
                    if (ep.DefaultPolicy.UseDeviceControl && !string.IsNullOrEmpty(ep.DefaultPolicy.DeviceControlGuid) && ep.DefaultPolicy.DeviceControlGuid == this.Guid)
                    {
                        configurationNames.Add(ep.Name);
                        inUse = true;
                    }
                }
            }
            return inUse;
        }


        #endregion // Configurations Tab Functions
    }
}
