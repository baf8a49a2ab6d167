using System.Resources;
using System.Windows.Forms;
using System.Security.Cryptography;
using CyviVia.ManagementSuite.Database;
using Newtonsoft.Json;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// None and All are negative, which keeps them outside the member-type table's ids.
    /// </summary>
    public enum GroupMemberType
    {
        None = -2,
        All = -1,
        Computer = 0,
        Query = 1,
        Report = 2,
        Script = 3,
        Patch = 4,
        ColumnSet = 5,
        Product = 6,
        StaticGroup = 7,
        DynamicGroup = 8,
        ChassisGroup = 9,
        PackageGroup = 10,
        TaskUserGroup = 11,
        TaskCommonGroup = 12,
        OSDGroup = 13,
        ProvisioningTemplateGroup = 14,
        BootEnvironmentGroup = 15,
        SLMProductGrouping = 16,
        VOSHostGroup = 17,
        ClientConfig = 18,
        Role = 19,
        ConsoleUser = 20,
        WorkflowInstance = 21,
        WorkflowDefinition = 22,
        LinkGroup = 23,
        Workflow = 24,
        Dashboard = 25,
        /// <summary>
        /// A behavior's group type is 1000 plus its behavior id, which must stay at or below 1099.
        /// For example, Replication (14) maps to 1014.
        /// </summary>
        Vulnerability = 4, // the member type of the patch groups
        VulnerabilityGroup = 4,
        AgentBehaviorDetectorTriggerAdd = 1000, // behavior type + this: the group of that behavior type
        BehaviorTypeToGroupOffset = 1000, // behavior types can add this to their id to make a valid groupMemberType
        BehaviorTypeToGroupMaxOffset = 1099, // behavior types can add this to their id to make a valid groupMemberType
        RootTasksGroup = 1100, // not a directory service group - maps to a type not in groupMemberType table - group immune to dynamic view series
        PowerManagementGroup = 1101, // not a directory service group - maps to a type not in groupMemberType table - group immune to dynamic view series
        MacPowerManagementGroup = 1102, // not a directory service group - maps to a type not in groupMemberType table - group immune to dynamic view series
        RootTaskTemplateGroup = 1103, // not a directory service group - maps to a type not in groupMemberType table - group immune to dynamic view series
        /// <summary>
        /// A flag bit OR'd onto any type above. Mask it off, as type &amp; ~0x40000000, before
        /// comparing types.
        /// </summary>
        DependencyCalculatedOnDemand = 0x20000000, // or'd in: the dummy group whose members are worked out when asked for
        GroupIsReadOnly = 0x40000000 // if or'd in, means read only group along with any type listed above
    }
}
