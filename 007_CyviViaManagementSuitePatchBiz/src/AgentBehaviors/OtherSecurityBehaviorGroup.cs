/*
 * Overrides the base group's BehaviorType with the type number OtherSecurityBehavior declares as
 * BEHAVIOR_TYPE.
 */
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public class OtherSecurityBehaviorGroup : EAgentBehaviorBaseGroup
   {
      protected override int BehaviorType
      {
         get { return OtherSecurityBehavior.BEHAVIOR_TYPE; }
      }
   }
}
