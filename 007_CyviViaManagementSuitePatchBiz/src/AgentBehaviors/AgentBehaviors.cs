using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.KeyValue;
using System.Net;
using CyviVia.ManagementSuite.Data;
using System;
using System.Net.NetworkInformation;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public interface ReferencedBehavior
    {
        bool IsInUse(ref string referencedCause);
    }

    // Note these are stored in the database as strings.
    public enum ProductType
    {
        Application,
        Plugin
    }

    // DO NOT change the order of these enums -- the GUI displays the combo box
    // in the order the enums are defined.
    [Flags]
    public enum FileRights : long
    {
        /// <summary>
        /// Testing for zero is enough to tell that no right is granted.
        /// </summary>
        None = 0, // A simpler test than the following one
        /// <summary>
        /// Each value is a separate bit, so rights combine with OR and are tested with AND;
        /// AllowExecution with AllowNetConnect gives 0x410.
        /// </summary>
        AuthorizedInstaller = 0x01,
        AllowExecution = 0x10,
        BypassBufferOverflow = 0x20,
        ModifyProtRegKeys = 0x40,
        ProtAppInMem = 0x80,
        ModifyExeFiles = 0x200,         // Allow creation of new exes in the directory
        ModifyProtFiles = 0x1000,
        BypassAllProtection = 0x2000,
        AddToSysStartup = 0x4000,
        InheritToChildProc = 0x8000,
        AllowSmtpOut = 0x40000,         // Legacy -- nothing uses this.
        /// <summary>
        /// These bits lie out of numeric order, so the declaration order, which the GUI shows, is
        /// the only order that matters here.
        /// </summary>
        AllowNetConnect = 0x400,        // TCP and UDP
        AllowNetListen = 0x800,         // TCP Only
        AllowTrustedNetConnect = 0x10000,   // Legacy - no uses
        AllowTrustedNetListen = 0x20000,    // Legacy - no uses
        CertifiedContent = 0x100,
    }

    public enum RebootActionType
    {
        /// <summary>
        /// The BehaviorStringEnum text is the string stored for each value, so changing it changes
        /// what is written and read.
        /// </summary>
        [BehaviorStringEnum(StringVal = "always")]
        RebootAlways = 0,
        [BehaviorStringEnum(StringVal = "ifneeded")]
        RebootIfNeeded = 1,
        [BehaviorStringEnum(StringVal = "never")]
        NeverReboot = 2
    }

    public enum ReplaceMethodEnum
    {
        Replace=0,
        Merge,
        Skip,
    }

    public enum AdaptiveSetting_TriggerTypes
    {
        Location = 0,
        IPAddressRange,
        GPSLocation
    }

    public enum TrustValueEnum
    {
        /// <summary>
        /// Untrusted is -1, so the default value 0 means Undecided.
        /// </summary>
        Untrusted = -1,
        Undecided = 0,
        Trusted = 1
    }

    public enum ScriptTypeEnum
    {
        Batch = 0,
        Powershell
    }

    public enum ConditionType
    {
        IPAddress,
        IPRange,
        Subnet,
        Hostname,
        Unknown
    }

    public enum LTA_802_1x_Status
    {
        NONE = 0,
        FUNCTION_ALLOWED, // FUNCTION_ALLOWED = (ADAPTER FILTER PROPERTIES_&& REGISTRY) (ADAPTER FILTER PROPERTIES_&&!REGISTRY) (!ADAPTER FILTER PROPERTIES_&& REGISTRY)   ( no filter_registry supplied)
        CORE_802_1X_ENABLED // CORE_802_1X_ENABLED = !ADAPTER FILTER PROPERTIES_&&!REGISTRY  (no filter and no registry supplied so we' ve used the default)
    }

    public enum LTA_802_1x_Type
    {
        /// <summary>
        /// These numbers are explicit and are not positions in the list.
        /// </summary>
        MD5 = 4,
        PEAP = 25
    }

    public enum PasswordHashMethod
    {
        /// <summary>
        /// Values 0 to 2 are explicit, so the order of the lines does not change their numbers.
        /// </summary>
        MD5 = 0,// Preserving MD5 for PasswordProtection here, but not strictly NESSARY since this is a behavior in the Config Manager GUI.  MD5 ish not valid hash method for register agents for AM
                  SHA2 = 1,
        PBKDF2Salt = 2
    }

}
