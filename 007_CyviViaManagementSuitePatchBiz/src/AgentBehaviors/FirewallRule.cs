using System.Xml;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// One rule of the suite's firewall: what traffic (direction, protocol, ports, remote
    /// addresses) it allows or blocks. WriteToXml writes it as a Rule element of the agent's
    /// firewall configuration.
    /// </summary>
    public class FirewallRule
    {
        public string Name = "";
        public bool Enabled = true;
        public string Action = "Allow";
        public string Direction = "In";
        public string Protocol = "TCP";
        public string LocalPorts = "";
        public string RemotePorts = "";
        public string RemoteAddresses = "";

        public void WriteToXml(XmlFile xml, XmlElement parent)
        {
            XmlElement rule = xml.AddElement(parent, "Rule");
            xml.AddAttribute(rule, "Name", Name);
            xml.AddAttribute(rule, "Enabled", Enabled ? "True" : "False");
            xml.AddAttribute(rule, "Action", Action);
            xml.AddAttribute(rule, "Direction", Direction);
            xml.AddAttribute(rule, "Protocol", Protocol);
            xml.AddAttribute(rule, "LocalPorts", LocalPorts);
            xml.AddAttribute(rule, "RemotePorts", RemotePorts);
            xml.AddAttribute(rule, "RemoteAddresses", RemoteAddresses);
        }
    }
}
