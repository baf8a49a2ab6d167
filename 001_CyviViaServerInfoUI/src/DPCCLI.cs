/*
 * Finds the core server for this page. On both the first request and every postback it reads the
 * CoreServer value from the ServerManager key under HKEY_LOCAL_MACHINE, resolves that host name
 * through DNS, and keeps the host name and the first resolved address as text.
 */
using System.Web;

using System.Net;
using System.Xml.XPath;

namespace CyviVia.ServerInfo.UI
{
    //***************************************************************************
    public class DPCCLI : MonitorPage
    {
        protected string sCoreHostname;
        protected string sCoreIPAddress;


        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        protected override void OnRequest()
        {
            base.OnRequest();
            InitializePage();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            InitializePage();
        }

        private void InitializePage()
        {
            GetCore();
        }

        protected void GetCore()
        {
            Microsoft.Win32.RegistryKey key;
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ServerManager");

            //Save host
            this.sCoreHostname = key.GetValue("CoreServer").ToString();

            // fInd the IP from the host/core name
            IPHostEntry oHost = Dns.GetHostEntry(sCoreHostname);
            // Only the first entry of the DNS address list is kept, so a host with several
            // addresses shows whichever one the resolver lists first.
            this.sCoreIPAddress = oHost.AddressList[0].ToString();
        }
    }
}
