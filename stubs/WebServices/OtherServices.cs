// Stand-ins for the core's other web services and their generated SOAP proxies: ServiceDesk
// (core.anonymous/servicedesk.asmx), CoreSettings (core.anonymous/coresettings.asmx) and
// AgentConfig (core.secure/AgentConfig.asmx). The services run on the core's web server, which
// can't be had here; the settings they serve are read from this machine's registry, and what
// only the service can do throws WebException, as a proxy does when its service can't be reached.
using System;
using System.Net;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Data.Core_Anonymous
{
    public class ServiceDesk : IDisposable
    {
        public string Url { get; set; }
        public int Timeout { get; set; } = 100000;

        static RegistryKey Key()
        {
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\ServiceDesk");
        }

        /// <summary>The service desk's URL of that kind (e.g. IncidentManagementUrlFilterByMachineName); "" when not set up.</summary>
        public string GetServiceDeskUrl(string specificUrl)
        {
            using (RegistryKey k = Key())
                return k == null ? "" : (k.GetValue(specificUrl) as string ?? "");
        }

        /// <summary>Whether a service desk is set up.</summary>
        public bool IsEnabled()
        {
            using (RegistryKey k = Key())
                return k != null && Convert.ToInt32(k.GetValue("Enabled") ?? 0) == 1;
        }

        public void Dispose()
        {
        }
    }
}

namespace CyviVia.ManagementSuite.Data.CoreSettings
{
    public class CoreSettings : IDisposable
    {
        public string Url { get; set; }
        public int Timeout { get; set; } = 100000;

        /// <summary>The core's single sign-on setting (0: off).</summary>
        public int GetSingleSignOnSetting()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Core"))
                return k == null ? 0 : Convert.ToInt32(k.GetValue("SingleSignOn") ?? 0);
        }

        public void Dispose()
        {
        }
    }
}

namespace CyviVia.ManagementSuite.Data.AgentConfig
{
    public class AgentConfig : IDisposable
    {
        public string Url { get; set; }
        public int Timeout { get; set; } = 100000;
        public ICredentials Credentials { get; set; }

        /// <summary>Makes a preferred-server agent configuration on the core.</summary>
        public bool CreateAdvanceAgent(string name, string uncOrHttpPath, bool peerDownloadOnly, int allowedBandwidthLAN, int allowedBandwidthWAN)
        {
            throw new WebException("AgentConfig.CreateAdvanceAgent: the core's web service can't be reached from here", WebExceptionStatus.ConnectFailure);
        }

        public void Dispose()
        {
        }
    }
}
