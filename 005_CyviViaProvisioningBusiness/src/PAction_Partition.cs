////////////////////////////////////////////////////////////////
///  PAction_Partition.cs
///  This script implements the Partition action in the jobengine.
////////////////////////////////////////////////////////////////
using System;
using System.Collections.Specialized;

using CyviVia.Provisioning;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class encapsulates parameters for the Partition action.
    /// This class is designed to be a wrapper around the actions's OHD (and associated operations)
    /// and provide a cleaner, more stable interface for manipulating these items in the OHD.
    /// 
    /// This class exposes properties (set/get methods) that map to values in the OHD.
    /// </summary>
    public class PAction_Partition : PAction_Base
    {
        /// <summary>
        /// What type of Disk layout are we looking for.
        /// </summary>
        public enum DiskLayoutType
        {
            MBR, 
            GPT
        }
        
        /// <summary>
        /// Preboot OS this action is used on
        /// </summary>
        protected PreBoot_Environments   m_prebootOS;

        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pSubAction_HashtableKey = "action";
        
        /// <summary>
        /// hashtable storage key
        /// </summary>
        protected const string pCreate_Mount_HashtableKey = "create_mount";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pCreate_Format_HashtableKey = "create_format";
        
        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pCreate_Make_Bootable_HashtableKey = "create_make_bootable";
        
        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pDiskID_HashtableKey = "diskID";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pDiskName_HashtableKey = "diskName";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pPartitionID_HashtableKey = "partitionID";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pOSPartitionID_HashtableKey = "OSpartitionID";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pPartitionName_HashtableKey = "partitionName";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pPartitionType_HashtableKey = "partitionType";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pSize_HashtableKey = "size";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pOffset_HashtableKey = "offset";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pStart_HashtableKey = "start";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pEnd_HashtableKey = "end";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pMountPoint_HashtableKey = "mountPoint";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pCoreStorageTarget_HashtableKey = "coreStorageTarget";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pCoreStorageAction_HashtableKey = "coreStorageAction";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pDefuseDriveDeviceID_HashtableKey = "DefuseDriveDeviceID";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pTargetBootVolume_HashtableKey = "TargetBootVolume";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pFuseDrivesPartition1_HashtableKey = "FuseDrivesPartition1";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pFuseDrivesPartition2_HashtableKey = "FuseDrivesPartition2";

        /// <summary>
        /// hashtable storage key 
        /// </summary>
        protected const string pFuseDrivesVolumeName_HashtableKey = "FuseDrivesVolumeName";

        /// <summary>
        /// Filesystem in String form to pass to remail process
        /// </summary>
        protected const string pFsType_HashtableKey = "fsType";
        
        /// <summary>
        /// Bootable to pass to remail process
        /// </summary>
        protected const string pBoot_HashtableKey = "boot";
        
        /// <summary>
        /// GPT to pass to remail process
        /// </summary>
        protected const string pGPT_HashtableKey = "gpt";

        /// <summary>
        /// Windows7 boolean to pass to remail process
        /// </summary>
        protected const string pWindows7_HashtableKey = "Windows7";
        
        /// <summary>
        /// quickFormat to pass to remail process
        /// </summary>
        protected const string pQuickFormat_HashtableKey = "quickFormat";

        /// <summary>
        /// Partitions to pass to remail process
        /// </summary>
        protected const string pPartitions_HashtableKey = "partitions";

        /// <summary>
        /// Values are stored by member name through pFilesystemType. Renaming a member breaks
        /// existing stored values.
        /// </summary>
        public enum FilesystemType
        {
            /// <summary>
            /// Unknown is used as an NOP operation for ApplyAction.
            /// </summary>
            Unknown,
            /// <summary>
            /// FreeSpace is a member of this enum, so pFilesystemType can hold it like any other.
            /// </summary>
            FAT, FAT32, NTFS, ext2, ext3, reiserfs, linux_swap, EXFAT, FreeSpace,
            MSDOS,
            MSDOS12,
            MSDOS16,
            MSDOS32,

            /// <summary>
            /// Maps to AutoPwn value = Journaled HFS+, anything else=HFS+
            /// </summary>
            HFS,  
            HFS_CaseSensitive,
            HFS_CaseSensitive_Journaled,
            HFS_Journaled,
            APFS,
            APFS_CaseSensitive
        };

        /// <summary>
        /// Stored by member name through pPartitionType. The getter falls back to unknown.
        /// </summary>
        public enum PartitionDeviceType
        {
            unknown,
            /// <summary>
            /// Maps to: primary
            /// </summary>
            primary,

            /// <summary>
            /// Maps to: extended
            /// </summary>
            extended,

            /// <summary>
            /// Maps to: logical
            /// </summary>
            logical,

            /// <summary>
            /// Maps to: efi (because this is what Autopwn expects)
            /// </summary>
            efi,

            /// <summary>
            /// Maps to: msr (because this is what Autopwn expects)
            /// MSR == Microsoft Reserved (Microsoft created MSR for a variety of reasons).
            /// </summary>
            msr
        }
        

        /// <summary>
        /// Constructs a PAction_Partition class instance
        /// </summary>
        /// <param name="action">source of DHD data to wrap</param>
        public PAction_Partition(IParameters action) 
        {
            // The parameter name passed is the value of pSubAction_HashtableKey, which is
            // "action".
            if ( action == null )
                throw new ArgumentNullException( PAction_Partition.pSubAction_HashtableKey );

            _action = action;
            // This sets the field only. The PreBoot_OS property has its own backing value, which
            // starts as the enum's default.
            m_prebootOS = PreBoot_Environments.NotSpecified;

        }

        /// <summary>
        /// Nothing is set, so every property reads its missing-key default: empty or whatever
        /// GetStringValueByKey returns, false, or Unknown/unknown.
        /// </summary>
        public void InitializeDefaults()
        {
        }

        public override bool Valid
        {
            get
            {
                // Action type 21 marks a partition action.
                if ( ( _action != null )
                    && ( _action.ActionType == 21 )  )
                    return true;
                else
                    return false;
                    
            }
        }


        public override bool ValidForFinalOS(POSDef os)
        {
            // This action never runs on a final OS. It runs only in the preboot environments
            // accepted below.
            return false;
        }

        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            // Only WindowsPE and Netboot are accepted.
            if (pe == PreBoot_Environments.WindowsPE || pe == PreBoot_Environments.Netboot) return true;
            return false;
        }


        /// <summary>
        /// PreBoot_OS  Property to specify the Preboot OS we are using this Partition action on
        /// </summary>
        public PreBoot_Environments PreBoot_OS
        {
            // Independent of m_prebootOS. Writing one does not change the other.
            set;
            get;
        }

        /// <summary>
        /// SubAction property to track the current sub action Partition is perform
        /// </summary>
        public string pSubAction
        {
            get
            {
                return GetStringValueByKey(pSubAction_HashtableKey);
            }
            set
            {
                // Unlike the install service and map drive wrappers, the setters in this class do
                // not check Valid or set NeedsToCommit here.
                SetStringValueByKey(pSubAction_HashtableKey, value);
            }
        }



        /// <summary>
        /// Create_Mount from Create/Format/Mount partition flow
        /// </summary>
        public bool pCreate_Mount
        {
            get
            {
                // A missing entry reads as false.
                return GetBoolValueByKey(pCreate_Mount_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pCreate_Mount_HashtableKey, value);
            }

        }

        /// <summary>
        /// Create_Format from Create/Format/Mount partition flow
        /// </summary>
        public bool pCreate_Format
        {
            get
            {
                return GetBoolValueByKey(pCreate_Format_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pCreate_Format_HashtableKey, value);
            }

        }

        /// <summary>
        /// Create_make_bootable from Create/Format/Mount partition flow
        /// Should only be available/shown/etc If PartitionType == primary
        /// </summary>
        public bool pCreate_Make_Bootable
        {
            get
            {
                return GetBoolValueByKey(pCreate_Make_Bootable_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pCreate_Make_Bootable_HashtableKey, value);
            }

        }

        /// <summary>
        /// diskID from Create/Format/Mount partition flow
        /// </summary>
        public string pDiskID
        {
            get
            {
                return GetStringValueByKey(pDiskID_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pDiskID_HashtableKey, value);
            }
        }

        /// <summary>
        /// My disk name from remail process
        /// </summary>
        public string pDiskName
        {
            get
            {
                return GetStringValueByKey(pDiskName_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pDiskName_HashtableKey, value);
            }
        }

        /// <summary>
        /// partitionID from Create/Format/Mount partition flow
        /// </summary> 
        public string pPartitionID
        {
            get
            {
                return GetStringValueByKey(pPartitionID_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pPartitionID_HashtableKey, value);
            }
        }


        /// <summary>
        /// osPartitionID from Create/Format/Mount partition flow
        /// </summary>
        public string pOSPartitionID
        {
            get
            {
                return GetStringValueByKey(pOSPartitionID_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pOSPartitionID_HashtableKey, value);
            }
        }
        /// <summary>
        /// partitionName from remail process
        /// </summary>
        public string pPartitionName
        {
            get
            {
                return GetStringValueByKey(pPartitionName_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pPartitionName_HashtableKey, value);
            }
        }
        
        /// <summary>
        /// Partition Type in the form of the PartitionType enum
        /// </summary>
        public PartitionDeviceType pPartitionType
        {
            get
            {
                try
                {
                    // A missing or unparsable entry, including a null from GetStringValueByKey,
                    // throws and is caught below.
                    return (PartitionDeviceType)Enum.Parse(typeof(PartitionDeviceType), GetStringValueByKey(pPartitionType_HashtableKey), true);
                }
                catch
                {
                    // Any parse failure maps to unknown, so bad stored text never reaches callers
                    // as an exception.
                    return PartitionDeviceType.unknown;
                }
            }
            set
            {
                // Stored as the member name, for example "efi".
                SetStringValueByKey(pPartitionType_HashtableKey, value.ToString());                
            }
        }

        /// <summary>
        /// Size of the part in Kilo-Bytes
        /// </summary>
        public string pSize
        {
            get
            {
                // Kept as free text and never parsed or range-checked here. The units are whatever
                // the caller writes.
                return GetStringValueByKey(pSize_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pSize_HashtableKey, value);
            }
        }

        /// <summary>
        /// Offset of the part in Mega-Bytes
        /// </summary>
        public string pOffset
        {
            get
            {
                return GetStringValueByKey(pOffset_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pOffset_HashtableKey, value);
            }
        }

        /// <summary>
        /// Starting Cylinder of the part in Kilo-Byte
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.start
        /// </summary>
        public string pStart
        {
            get
            {
                return GetStringValueByKey(pStart_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pStart_HashtableKey, value);
            }
        }

        /// <summary>
        /// Ending Cylinder of the part in Kilo-Byte
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.end
        /// </summary>
        public string pEnd
        {
            get
            {
                return GetStringValueByKey(pEnd_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pEnd_HashtableKey, value);
            }
        }

        /// <summary>
        /// Mount Point of a partition.
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.mountPoint
        /// </summary>
        public string pMountPoint
        {
            get
            {
                return GetStringValueByKey(pMountPoint_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pMountPoint_HashtableKey, value);
            }
        }

        /// <summary>
        /// coreStorageTarget
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.coreStorageTarget
        /// </summary>
        public string pCoreStorageTarget
        {
            get
            {
                return GetStringValueByKey(pCoreStorageTarget_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pCoreStorageTarget_HashtableKey, value);
            }
        }

        /// <summary>
        /// coreStorageAction
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.coreStorageAction
        /// </summary>
        public string pCoreStorageAction
        {
            get
            {
                return GetStringValueByKey(pCoreStorageAction_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pCoreStorageAction_HashtableKey, value);
            }
        }

        /// <summary>
        /// DefuseDriveDeviceID
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.DefuseDriveDeviceID
        /// </summary>
        public string pDefuseDriveDeviceID
        {
            get
            {
                return GetStringValueByKey(pDefuseDriveDeviceID_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pDefuseDriveDeviceID_HashtableKey, value);
            }
        }

        /// <summary>
        /// TargetBootVolume
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.TargetBootVolume
        /// </summary>
        public bool pTargetBootVolume
        {
            get
            {
                return GetBoolValueByKey(PAction_Partition.pTargetBootVolume_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pTargetBootVolume_HashtableKey, value);
            }

        }

        /// <summary>
        /// FuseDrivesPartition1
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.FuseDrivesPartition1
        /// </summary>
        public string pFuseDrivesPartition1
        {
            get
            {
                return GetStringValueByKey(pFuseDrivesPartition1_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pFuseDrivesPartition1_HashtableKey, value);
            }
        }

        /// <summary>
        /// FuseDrivesPartition2
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.FuseDrivesPartition2
        /// </summary>
        public string pFuseDrivesPartition2
        {
            get
            {
                return GetStringValueByKey(pFuseDrivesPartition2_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pFuseDrivesPartition2_HashtableKey, value);
            }
        }

        /// <summary>
        /// FuseDrivesVolumeName
        /// From: CyviVia.ManagementSuite.Diagnostics.PartitionLayout.Partition.FuseDrivesVolumeName
        /// </summary>
        public string pFuseDrivesVolumeName
        {
            get
            {
                return GetStringValueByKey(PAction_Partition.pFuseDrivesVolumeName_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pFuseDrivesVolumeName_HashtableKey, value);
            }
        }


        /// <summary>
        /// Type of Filesystem to be used during Format and Partition processes
        /// </summary>
        public FilesystemType pFilesystemType
        {
            get
            {
                try
                {
                    // Case-insensitive. A stored "ntfs" reads as NTFS.
                    return (FilesystemType)Enum.Parse(typeof(FilesystemType), GetStringValueByKey(pFsType_HashtableKey), true);
                }
                catch (Exception)
                {
                    // Missing or unrecognised text reads as Unknown.
                    return FilesystemType.Unknown;
                }
            }
            set
            {
                // Stored as the member name, for example "HFS_Journaled".
                SetStringValueByKey(pFsType_HashtableKey, value.ToString());
            }
        }

        /// <summary>
        /// Value is used to mark a partition as bootable/active
        /// </summary>
        public bool pBootable
        {
            get
            {
                return GetBoolValueByKey(pBoot_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pBoot_HashtableKey, value);
            }

        }

        /// <summary>
        /// GPT boolean to pass to remail process
        /// </summary>
        public bool pGPT
        {
            get
            {
                return GetBoolValueByKey(pGPT_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pGPT_HashtableKey, value);
            }

        }

        public bool pWindows7
        {
            get
            {
                return GetBoolValueByKey(pWindows7_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pWindows7_HashtableKey, value);
            }

        }


        /// <summary>
        /// quickFormat boolean used by the remail process
        /// </summary>
        public bool pQuickFormat
        {
            get
            {
                return GetBoolValueByKey(pQuickFormat_HashtableKey).GetValueOrDefault();
            }
            set
            {
                SetBoolValueByKey(pQuickFormat_HashtableKey, value);
            }
        }

        /// <summary>
        /// A pointer to a HybridDictionary stored in the IParameters hashtable.
        /// This will be a dictionary of HybridDictionaries where the key "Partition0" is used for
        /// the first partition, "Partition1" is used for the second partition, etc.  Each
        /// Partition# HybridDictionary contains an action for that given partition such as
        /// resize, add, delete, format, mount, and set boot.
        /// This is an obnoxious pass through to our action (which really holds our data)
        /// because the partition layout is a complex, dynamic set of data which doesn't fit
        /// into our table scheme (yet).
        /// </summary>
        public HybridDictionary pPartitions
        {
            get
            {
                // Returns the nested dictionary held in the action's parameters, keyed
                // "Partition0", "Partition1", and so on.
                return GetSubHDByKey(pPartitions_HashtableKey);
            }
            set
            {
                SetSubHDByKey(pPartitions_HashtableKey, value);
            }
        }

        /// <summary>
        /// returns a partition layout list that can be used by the Partiion Wizard
        /// </summary>
        static public HybridDictionary GetMacDefaultPartitionLayout()
        {
            // A single entry, "Partition0". Its Size is an empty string, unlike the 50% used in
            // the two-partition layout.
            HybridDictionary retVal = new HybridDictionary();
            
            HybridDictionary item = new HybridDictionary();
            item.Add("Name", "Macintosh HD");
            // Written as the enum member name, so it parses back through FilesystemType.
            item.Add("Format", FilesystemType.HFS_Journaled.ToString() );
            item.Add("Size", "");

            retVal.Add( "Partition0", item );
            return retVal;
        }

        /// <summary>
        /// returns a partition layout list that can be used by the remail Partiion Wizard
        /// </summary>
        static public HybridDictionary GetMacandWindowDefaultPartitionLayout()
        {
            // Two entries in order, "Partition0" and "Partition1". Each new call builds fresh
            // dictionaries, so callers may edit the result.
            HybridDictionary retVal = new HybridDictionary();
            
            HybridDictionary item = new HybridDictionary();
            item.Add("Name", "Macintosh HD");
            item.Add("Format", FilesystemType.HFS_Journaled.ToString() );
            // A percentage string, here half of the disk.
            item.Add("Size", "50%");

            retVal.Add( "Partition0", item );

            HybridDictionary item1 = new HybridDictionary();
            item1.Add("Name", "BOOTCAMP");
            item1.Add("Format", FilesystemType.MSDOS.ToString() );
            // An empty Size on the second entry, while the first entry carries "50%".
            item1.Add("Size", "");

            retVal.Add( "Partition1", item1 );
            return retVal;
        }


    } // End Class

}
