/*
 * Four agent-behavior groups, each fixing only the behavior type that EAgentBehaviorBaseGroup uses
 * to create sample members, filter AgentBehavior rows and derive GroupType as 1000 plus that type.
 */
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class EPushPullDeliveryMethodGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.PUSH_PULL_DELIVERY_METHOD_OPTIONS; }
        }
    }
    public class EPushDeliveryMethodGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.PUSH_DELIVERY_METHOD_OPTIONS; }
        }
    }
    public class EPullDeliveryMethodGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.PULL_DELIVERY_METHOD_OPTIONS; }
        }
    }
    public class EMulticastDeliveryMethodGroup : EAgentBehaviorBaseGroup
    {
        protected override int BehaviorType
        {
            get { return (int)EAgentBehavior.BehaviorTypes.MULTICAST_DELIVERY_METHOD_OPTIONS; }
        }

    }

}
