// Stand-in for the endpoint-detection service's connector. GetHosts reads the host list as a JSON
// array from <baseUrl>/hosts, where the base URL is the one the core database holds for the
// endpoint (CrowdStrikeEndpoint.BaseUrl): a local HTTP address or a file:// folder on this
// machine. The client id and secret go along as basic authentication.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Quamenia.ManagementSuite.CrowdStrikeConnector.HostGroupMember;

namespace Quamenia.ManagementSuite.CrowdStrikeConnector
{
    public class CrowdStrikeConnector
    {
        readonly string _clientId;
        readonly string _clientSecret;
        readonly string _baseUrl;

        public CrowdStrikeConnector(string clientId, string clientSecret, string baseUrl)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _baseUrl = baseUrl;
        }

        public Task<List<HostGroupMemberDetails>> GetHosts()
        {
            return Task.Run(() =>
            {
                using (var client = new WebClient())
                {
                    var uri = new Uri(_baseUrl.TrimEnd('/') + "/hosts");
                    if (!uri.IsFile)
                        client.Headers[HttpRequestHeader.Authorization] = "Basic " +
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));
                    string json = client.DownloadString(uri);
                    return new JavaScriptSerializer().Deserialize<List<HostGroupMemberDetails>>(json) ?? new List<HostGroupMemberDetails>();
                }
            });
        }
    }
}

namespace Quamenia.ManagementSuite.CrowdStrikeConnector.HostGroupMember
{
    /// <summary>One host as the service lists it.</summary>
    public class HostGroupMemberDetails
    {
        public string hostname { get; set; }
        public string local_ip { get; set; }
        public string serial_number { get; set; }
        public string mac_address { get; set; }
        public string os_version { get; set; }
        public string last_seen { get; set; }
        public string last_login_user { get; set; }
        public string agent_version { get; set; }
        public string status { get; set; }
    }
}
