// Stand-in for the generated SOAP proxy of the core's provisioning.secure web service
// (provisioningsecure.asmx), which starts the PXE configuration of the PXE representatives and
// adds bare-metal servers on the core. That service commands other machines, so this plain
// stand-in only checks each call as the proxy would send it (an https URL and credentials set).
using System;
using System.Net;

namespace CyviVia.Provisioning.Business.Provisioning.Secure
{
    public enum ServerIdentifierType
    {
        None = 0,
        MACAddress = 1,
        SerialNumber = 2,
        AMT_GUID = 3
    }

    public class ServerIdentifier
    {
        public ServerIdentifierType sit;
        public string sIdentifier;
    }

    public class ProvisioningSecure
    {
        public string Url { get; set; }
        public ICredentials Credentials { get; set; }
        public bool PreAuthenticate { get; set; }

        void Check()
        {
            Uri uri;
            if (Url == null || !Uri.TryCreate(Url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new WebException("The provisioning web service URL is not set.");
            if (Credentials == null)
                throw new WebException("The provisioning web service needs credentials.");
        }

        public void StartPXEConfiguration()
        {
            Check();
        }

        public void AddBareMetalServer(string serverName, ServerIdentifier[] identifiers)
        {
            Check();
            if (string.IsNullOrEmpty(serverName) || identifiers == null || identifiers.Length == 0)
                throw new ArgumentException("A bare-metal server needs a name and an identifier.");
        }
    }
}
