using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// A network condition that places an agent at a location: one address, a range of addresses
    /// or a subnet. Value is the condition as the agent's configuration writes it.
    /// </summary>
    [XmlInclude(typeof(IPAddress)), XmlInclude(typeof(IPRange)), XmlInclude(typeof(Subnet))]
    public abstract class LocationCondition
    {
        [XmlIgnore]
        public abstract ConditionType Type { get; }

        [XmlIgnore]
        public abstract string Value { get; }
    }

    /// <summary>One IP address.</summary>
    public class IPAddress : LocationCondition
    {
        public string Address = "";
        public override ConditionType Type { get { return ConditionType.IPAddress; } }
        public override string Value { get { return Address; } }
    }

    /// <summary>The addresses from StartAddress to EndAddress, written "start-end".</summary>
    public class IPRange : LocationCondition
    {
        public string StartAddress = "";
        public string EndAddress = "";
        public override ConditionType Type { get { return ConditionType.IPRange; } }
        public override string Value { get { return StartAddress + "-" + EndAddress; } }
    }

    /// <summary>A subnet, written "address/mask".</summary>
    public class Subnet : LocationCondition
    {
        public string Address = "";
        public string Mask = "";
        public override ConditionType Type { get { return ConditionType.Subnet; } }
        public override string Value { get { return Address + "/" + Mask; } }
    }
}
