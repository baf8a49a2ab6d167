using System;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// The application-control settings a security policy can name besides the suite's own
    /// components; a behaviour of its own type, kept like the others.
    /// </summary>
    public class AppSenseBehavior : AgentBehavior
    {
        public const int BEHAVIOR_TYPE = 32;

        public AppSenseBehavior()
        {
            BehaviorType = BEHAVIOR_TYPE;
        }

        public override void LoadBehaviorDefaults()
        {
            values.Clear();
        }

        /// <summary>The default behaviour of this type; made and saved as the default when there is none.</summary>
        public static AppSenseBehavior GetDefaultBehavior()
        {
            string guid = EAgentBehavior.GetDefaultBehaviorID(BEHAVIOR_TYPE);
            if (!string.IsNullOrEmpty(guid))
            {
                AppSenseBehavior found = FindWithGuid(BEHAVIOR_TYPE, guid) as AppSenseBehavior;
                if (found != null)
                    return found;
            }
            AppSenseBehavior behavior = new AppSenseBehavior();
            behavior.Name = String.Format(PatchResources.GetString("AppSense.DefaultName"), EAgentBehavior.GetNextID());
            behavior.LoadBehaviorDefaults();
            behavior.Owner = null;
            behavior.OwnerID = 1;
            behavior.Save(true);
            return behavior;
        }
    }
}
