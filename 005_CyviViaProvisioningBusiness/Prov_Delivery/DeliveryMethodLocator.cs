using System.Collections;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;

namespace Prov_Delivery
{
    /// <summary>
    /// The core's software-delivery methods: the delivery-method behaviours in AgentBehavior, as
    /// DeliveryMethodInfo (id and name) in name order.
    /// </summary>
    public class DeliveryMethodLocator : IDeliveryMethodLookup
    {
        /// <summary>
        /// Push: the methods that push to devices (push, push and pull, multicast); Policy: those a
        /// device takes by policy (pull, push and pull); All: every one.
        /// </summary>
        public ArrayList GetDeliveryMethods(DeliveryMethodInfoTypes types)
        {
            BehaviorTypeEnum[] kinds;
            switch (types)
            {
                case DeliveryMethodInfoTypes.Push:
                    kinds = new[] { BehaviorTypeEnum.DeliveryMethod_Push, BehaviorTypeEnum.DeliveryMethod_PushAndPull, BehaviorTypeEnum.DeliveryMethod_Multicast };
                    break;
                case DeliveryMethodInfoTypes.Policy:
                    kinds = new[] { BehaviorTypeEnum.DeliveryMethod_Pull, BehaviorTypeEnum.DeliveryMethod_PushAndPull };
                    break;
                default:
                    kinds = new[] { BehaviorTypeEnum.DeliveryMethod_Push, BehaviorTypeEnum.DeliveryMethod_PushAndPull, BehaviorTypeEnum.DeliveryMethod_Multicast, BehaviorTypeEnum.DeliveryMethod_Pull };
                    break;
            }
            DataTable dt = DBCache.db.ExecuteDataTableP("SELECT AgentBehavior_Idn, Name FROM AgentBehavior WHERE BehaviorType IN (" +
                string.Join(", ", kinds.Select(k => "?")) + ") ORDER BY Name", kinds.Select(k => (object)(int)k).ToArray());
            ArrayList methods = new ArrayList();
            foreach (DataRow row in dt.Rows)
            {
                RowHelper rh = new RowHelper(row);
                methods.Add(DeliveryMethodInfo.GetInstance(rh.GetInt("AgentBehavior_Idn"), rh.GetString("Name")));
            }
            return methods;
        }
    }
}
