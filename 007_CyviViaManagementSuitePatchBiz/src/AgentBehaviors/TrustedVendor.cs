using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// A digital signer whose signed programs the agent trusts; a trusted installer's programs may
    /// also install other programs.
    /// </summary>
    public class TrustedVendor
    {
        [XmlAttribute]
        public string Name = "";
        [XmlAttribute]
        public bool TrustedInstaller;

        public TrustedVendor()
        {
        }

        public TrustedVendor(string name, bool trustedInstaller)
        {
            Name = name;
            TrustedInstaller = trustedInstaller;
        }
    }
}
