using System;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// The 802.1x network-access settings agents take from the core: one behaviour of its type,
    /// the default one, which the core asks for through GetInstance.
    /// </summary>
    public class Lta8021xBehavior : AgentBehavior
    {
        public Lta8021xBehavior()
        {
            BehaviorType = (int)BehaviorTypeEnum.Lta8021x;
        }

        public override void LoadBehaviorDefaults()
        {
            values.Clear();
            AddPair("8021x_Enable", false);
            AddPair("8021x_UseDHCP", false);
            AddPair("8021x_QuarantineTimeoutInHours", 48);
        }

        /// <summary>The default 802.1x behaviour; made with the default settings and saved when there is none.</summary>
        public static AgentBehavior GetInstance()
        {
            int type = (int)BehaviorTypeEnum.Lta8021x;
            string guid = EAgentBehavior.GetDefaultBehaviorID(type);
            if (!string.IsNullOrEmpty(guid))
            {
                AgentBehavior found = FindWithGuid(type, guid);
                if (found != null)
                    return found;
            }
            Lta8021xBehavior behavior = new Lta8021xBehavior();
            behavior.Name = String.Format(PatchResources.GetString("Lta8021x.DefaultName"), EAgentBehavior.GetNextID());
            behavior.LoadBehaviorDefaults();
            behavior.Owner = null;
            behavior.OwnerID = 1;
            behavior.Save(true);
            return behavior;
        }
    }
}
