using System.ComponentModel;
using System.Windows.Forms;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Information;
using CyviVia.ManagementSuite.KeyValue;
using Newtonsoft.Json;

namespace CyviVia.ManagementSuite.Data
{
    public enum BehaviorTypeEnum
    {
        [Description("Unknown")]
        Unknown = -1,
        [Description("Agent")]
        Agent = 0,
        [Description("AV")]
        AV = 1,
        [Description("CV")]
        CV = 2,
        [Description("Compliance")]
        Compliance = 3,
        [Description("Hips")]
        Hips = 4,
        [Description("Firewall")]
        WindowsFirewall = 5,
        [Description("Lta8021xSupport")]
        Lta8021xSupport = 6,
        [Description("EPS")]
        EndpointSecurity = 7,
        [Description("DCM")]
        DeviceControl = 8,
        [Description("DeliveryMethod_Multicast")]
        DeliveryMethod_Multicast = 9,
        [Description("DeliveryMethod_PushAndPull")]
        DeliveryMethod_PushAndPull = 10,
        [Description("DeliveryMethod_Push")]
        DeliveryMethod_Push = 11,
        [Description("DeliveryMethod_Pull")]
        DeliveryMethod_Pull = 12,
        [Description("LDF")]
        CyviViaFirewall = 13,
        [Description("Replication")]
        Replication = 14,
        [Description("TrustedFileList")]
        TrustedFileList = 15,
        /// <summary>
        /// KL and LastHardcodedType share the value 16, so converting 16 back to a name is
        /// ambiguous. Any new built-in type must move LastHardcodedType along with it.
        /// </summary>
        KL = 16,
        // any new behaviors know about, must be added before this.
        // other modules in the core that are unknown by agent webservices can use types above this one
        LastHardcodedType = 16,
        // types of later behaviors
        [Description("OSS")]
        OSS = 16,
        [Description("Lta8021x")]
        Lta8021x = 6,
        [Description("LocalTask")]
        LocalTask = 18,
        [Description("RebootAgent")]
        RebootAgent = 29,
        // FindWithGuid: look the type up from the behavior's row
        Find_Unknown = -2,
        // Other names the security and patch code uses for the types above
        Endpoint = EndpointSecurity,
        HIPS = Hips,
        eManagementSuiteBehavior = Agent,
        eAVScanBehavior = AV,
        eScanningBehavior = CV,
        eAppExeBlockingBehavior = Hips,
        eFirewallBehavior = WindowsFirewall,
        eSecurityBehavior = EndpointSecurity,
        eDeviceControlBehavior = DeviceControl,
        // Behaviors the security and patch code adds
        eAutofixBehavior = 20,
        eAVPatternUpdateBehavior = 21,
        eAVAuditBehavior = 22,
        eEventThrottlingBehavior = 23,
        SecPolicy = 24,
        HIPSAlter = 25,
    };


    /// <summary>
    /// Agent webservices know only the ids up to LastHardcodedType. Other core modules may use
    /// larger BehaviorType ids.
    /// </summary>
    public interface BehaviorType
    {
        int ID { get; set; }
        string UniqueID { get; set; }
        string Name { get; set; }
        int BehaviorType { get; set; }
        string FormatAgentBehaviorForCommandline();
    }
}
