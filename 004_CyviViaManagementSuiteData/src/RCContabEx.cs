/*
 * Queries a management server for remote-control sessions that are waiting to be joined, and
 * resolves the host path for one of them. Request stores the server info and starts a thread that
 * runs ContabMatchRequest.Post. Post posts a match request to the contab service and parses each
 * returned Connection element into a list. GetConnectionList joins that thread before it reads the
 * list, so the caller never sees the list while it is being filled. GetRtaHostPath runs an
 * RTARequest on the caller's thread and reads the server info stored by Request, so Request must
 * be called first. Both request classes swap the process-wide certificate validation callback
 * while their call runs.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.Xml;
using System.IO;
using System.Text;
using System.Threading;
using CyviVia.ManagementSuite.Database;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Holds one pending match request at a time. Calling Request again replaces the thread and the
    /// request, so a later GetConnectionList waits on and reads only the newest one.
    /// </summary>
    class RCContabEx
    {
        /// <summary>
        /// Null until Request runs. GetConnectionList uses it to tell whether any request was
        /// started.
        /// </summary>
        Thread contabRequestThread;
        ContabMatchRequest contabRequest;
        CSAInfoIntf csaInfo;

        public void Request(CSAInfoIntf csaInfo)
        {
            this.csaInfo = csaInfo;
            contabRequest = new ContabMatchRequest(csaInfo);
            // Post runs on a new thread, so Request returns at once. The results can only be
            // reached after the Join in GetConnectionList.
            contabRequestThread = new Thread(contabRequest.Post);
            contabRequestThread.Start();
        }

        public List<Connection> GetConnectionList()
        {
            // Without a prior Request there is nothing to wait on, so a fresh empty list is
            // returned instead of null.
            if (contabRequestThread != null)
            {
                // Blocks until Post has finished, including its failure paths, which log the error
                // and leave the list empty or partly filled.
                contabRequestThread.Join();
                return contabRequest.GetConnectionList();
            }
            return new List<Connection>();
        }

        public string GetRtaHostPath(Connection rtaConnection)
        {
            // Only connections whose _RTAPT was 1 get a lookup. Any other connection, or an empty
            // rta value, yields an empty string rather than null.
            if (rtaConnection.hasRtaPassthru)
            {
                RTARequest rtaReq = new RTARequest(csaInfo);
                rtaReq.Post(rtaConnection);
                string rta = rtaReq.GetRta();
                if (!String.IsNullOrEmpty(rta))
                {
                    // Example: an rta value of abc gives the server's Fqdn() followed by /rta/abc.
                    return csaInfo.Fqdn() + "/rta/" + rta;
                }
            }
            return "";
        }

        /// <summary>
        /// Plain data for one waiting session as parsed from the contab reply. csaFqdn is copied
        /// from the server info, not read from the XML.
        /// </summary>
        public class Connection
        {
            public string csaFqdn { get; set; }
            public string machine { get; set; }
            public string resid { get; set; }
            public bool isHtmlrc { get; set; }
            public bool hasRtaPassthru { get; set; }
        };

        /// <summary>
        /// Does the POST and the parsing. It owns connectionList: Post clears it at the start of
        /// each run and ParseXMLRCConnection appends to it.
        /// </summary>
        class ContabMatchRequest
        {
            List<Connection> connectionList;
            const string XML_TAG_CONNECTION = "Connection";
            const string XML_TAG_RESIDENT = "_ResId";
            /// <summary>
            /// Used as a plain substring test on the raw inner XML before any parsing, so a
            /// Connection without this exact start tag is skipped without building a document.
            /// </summary>
            const string XML_STAG_RESIDENT = "<_ResId>";
            const string XML_TAG_PEER = "_Peer";
            const string XML_TAG_HTMLRC = "HTMLRC";
            const string XML_TAG_STATE = "_State";
            const string XML_TAG_MACHINE = "machine";
            const string XML_TAG_RTAPT = "_RTAPT";

            public ContabMatchRequest(CSAInfoIntf csaConfig)
            {
                connectionList = new List<Connection>();
                this.csaConfig = csaConfig;
            }

            CSAInfoIntf csaConfig;
            public void Post()
            {
                connectionList.Clear();

                // The body is the literal <match/>, sent as ASCII bytes with a ContentLength that
                // matches.
                string postUri = String.Format("https://{0}/services/contab", csaConfig.Fqdn());
                string s = "<match/>";
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] encodedPostData = encoding.GetBytes(s);

                RemoteCertificateValidationCallback removedCallback = null;
                try
                {
                    HttpWebRequest requestObject = (HttpWebRequest)WebRequest.Create(postUri);

                    // ServicePointManager's callback is static and shared by every request in the
                    // process, so it is saved here and put back in the finally block.
                    removedCallback = System.Net.ServicePointManager.ServerCertificateValidationCallback;
                    System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        new RemoteCertificateValidationCallback(ValidateServerCert);

                    CredentialCache credentialCache = new CredentialCache();
                    // The Basic credentials are registered for this exact URI, so the credential
                    // cache offers them only for the contab endpoint.
                    credentialCache.Add(new Uri(postUri), "Basic", new NetworkCredential(csaConfig.Username(), csaConfig.Password()));
                    requestObject.Credentials = credentialCache;

                    requestObject.ContentType = "application/octet-stream";
                    requestObject.ContentLength = encodedPostData.Length;
                    requestObject.KeepAlive = false;
                    requestObject.Method = "POST";
                    requestObject.UserAgent = "LDMS Console";

                    AddProxy(ref requestObject, csaConfig.ProxyHost(), csaConfig.ProxyPort(), csaConfig.ProxyUsername(), csaConfig.ProxyPassword());

                    Stream newStream = requestObject.GetRequestStream();
                    newStream.Write(encodedPostData, 0, encodedPostData.Length);
                    newStream.Close();

                    // Any failure is logged below and ends the request.
                    // The list then stays empty or partly filled.
                    HttpWebResponse serverResponse = (HttpWebResponse)requestObject.GetResponse();

                    ParseXMLResponse(serverResponse.GetResponseStream());
                }
                catch (WebException we)
                {
                    RollingLog.Log("ContabMatchRequest web exception: {0}", we.Message);
                }
                catch (Exception e)
                {
                    RollingLog.Log("ContabMatchRequest exception: {0}", e.Message);
                }
                finally
                {
                    // put the ServerCertificateValidationCallback back to what it was
                    if (removedCallback != null)
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = removedCallback;
                }
            }

            public List<Connection> GetConnectionList()
            {
                return connectionList;
            }

            void AddProxy(ref HttpWebRequest wr, string proxyHost, string proxyPort, string proxyUsername, string proxyPassword)
            {
                // Starts from the system default proxy. It is replaced by an explicit proxy only
                // when both host and port are non-empty, and credentials are added only if both
                // user name and password are given.
                wr.Proxy = System.Net.WebRequest.DefaultWebProxy;
                WebProxy myproxy = new WebProxy();

                if (!String.IsNullOrEmpty(proxyHost) && !String.IsNullOrEmpty(proxyPort))
                {
                    // The proxy is always addressed over plain http, with host and port joined by
                    // a colon.
                    myproxy.Address = new Uri("http://" + proxyHost + ":" + proxyPort);
                    if (!String.IsNullOrEmpty(proxyUsername) && !String.IsNullOrEmpty(proxyPassword))
                    {
                        myproxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }
                    wr.Proxy = myproxy;
                }
            }

            bool ValidateServerCert(object sender, X509Certificate certificate,
                X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                // Accepts the server certificate only when the TLS handshake reports no policy
                // errors at all.
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            void ParseXMLResponse(Stream responseStream)
            {
                using (XmlTextReader xmlReader = new XmlTextReader(responseStream))
                {
                    // With a null resolver the reader does not fetch external resources named in
                    // the response.
                    xmlReader.XmlResolver = null;
                    try
                    {
                        // ReadInnerXml in ParseXMLRCConnection already moves the reader past the
                        // Connection element, so Read is called only in the other branch. Calling
                        // it after both branches would skip the node that follows each Connection.
                        while (!xmlReader.EOF)
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element &&
                                String.Compare(xmlReader.Name, XML_TAG_CONNECTION) == 0)
                            {
                                ParseXMLRCConnection(xmlReader);
                            }
                            else
                            {
                                xmlReader.Read();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A parse error ends the loop, and any connections already added are kept.
                        RollingLog.Log("ContabMatchRequest parse exception: {0}", e.Message);
                    }
                }
            }

            void ParseXMLRCConnection(XmlTextReader xmlReader)
            {
                // The inner XML of one Connection is a run of sibling elements with no single
                // root.
                string s = xmlReader.ReadInnerXml();
                if (s != null && s.IndexOf(XML_STAG_RESIDENT) != -1)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // Wrapping the fragment in a root element makes it a well-formed document, so
                    // the child tags can be looked up by name.
                    xmlDoc.LoadXml("<root>" + s + "</root>");
                    XmlElement connection = xmlDoc.DocumentElement;

                    bool isHtmlrc = false;
                    bool hasRtaPassthru = false;

                    // The indexer returns the first child element with that name, or null when
                    // there is none.
                    XmlElement stateTag = connection[XML_TAG_STATE];
                    if (stateTag == null)
                        return;

                    // Only sessions whose _State text is exactly Wait are kept, and the comparison
                    // is case-sensitive.
                    if (String.Compare(stateTag.InnerText, "Wait") != 0)
                        return;

                    XmlElement machineTag = connection[XML_TAG_MACHINE];
                    if (machineTag == null)
                        return;

                    // _Peer must be present even though its value is not copied into the
                    // Connection.
                    XmlElement peerTag = connection[XML_TAG_PEER];
                    if (peerTag == null)
                        return;

                    XmlElement residentTag = connection[XML_TAG_RESIDENT];
                    if (residentTag == null)
                        return;

                    XmlElement htmlrcTag = connection[XML_TAG_HTMLRC];
                    if (htmlrcTag != null)
                    {
                        // Only the exact text 1 sets the flag. A 0, true or an empty element all
                        // leave it false.
                        isHtmlrc = String.Compare(htmlrcTag.InnerText, "1") == 0;
                    }

                    XmlElement rtaptTag = connection[XML_TAG_RTAPT];
                    if (rtaptTag != null)
                    {
                        hasRtaPassthru = String.Compare(rtaptTag.InnerText, "1") == 0;
                    }

                    Connection conn = new Connection();
                    conn.csaFqdn = csaConfig.Fqdn();
                    conn.machine = machineTag.InnerText;
                    conn.resid = residentTag.InnerText;
                    conn.isHtmlrc = isHtmlrc;
                    conn.hasRtaPassthru = hasRtaPassthru;
                    connectionList.Add(conn);
                }

            }
        }

        /// <summary>
        /// Fetches the rta value for one connection with a GET. The result is kept in the rta
        /// field, which stays an empty string if the request or the parse fails.
        /// </summary>
        class RTARequest
        {
            string rta = "";
            CSAInfoIntf csaInfo;
            const string XML_TAG_RTA = "_RTA";

            public RTARequest(CSAInfoIntf csaInfo)
            {
                this.csaInfo = csaInfo;
            }

            public void Post(Connection rtaConnection)
            {
                // The connection's resid is inserted into the query string as it is, next to the
                // fixed _PT parameter.
                string getUri = String.Format("https://{0}/rta?id={1}&_PT=T9_", csaInfo.Fqdn(), rtaConnection.resid);

                RemoteCertificateValidationCallback removedCallback = null;
                try
                {
                    HttpWebRequest requestObject = (HttpWebRequest)WebRequest.Create(getUri);

                    removedCallback = System.Net.ServicePointManager.ServerCertificateValidationCallback;
                    System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        new RemoteCertificateValidationCallback(ValidateServerCert);

                    requestObject.KeepAlive = false;
                    requestObject.Method = "GET";
                    requestObject.UserAgent = "RTAConnect";

                    AddProxy(ref requestObject, csaInfo.ProxyHost(), csaInfo.ProxyPort(), csaInfo.ProxyUsername(), csaInfo.ProxyPassword());

                    HttpWebResponse serverResponse = (HttpWebResponse)requestObject.GetResponse();

                    ParseXMLResponse(serverResponse.GetResponseStream());
                }
                catch (WebException we)
                {
                    // Only WebException is caught here. Other exceptions pass to the caller of
                    // GetRtaHostPath once the finally block has run.
                    RollingLog.Log("RTARequest web exception: {0}", we.Message);
                }
                finally
                {
                    // put the ServerCertificateValidationCallback back to what it was
                    if (removedCallback != null)
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = removedCallback;
                }
            }

            public string GetRta()
            {
                return rta;
            }

            void AddProxy(ref HttpWebRequest wr, string proxyHost, string proxyPort, string proxyUsername, string proxyPassword)
            {
                wr.Proxy = System.Net.WebRequest.DefaultWebProxy;
                WebProxy myproxy = new WebProxy();

                // Unlike the contab request, only the host must be non-empty here. An empty port
                // leaves nothing after the colon in the proxy address.
                if (!String.IsNullOrEmpty(proxyHost))
                {
                    myproxy.Address = new Uri("http://" + proxyHost + ":" + proxyPort);
                    if (!String.IsNullOrEmpty(proxyUsername) && !String.IsNullOrEmpty(proxyPassword))
                    {
                        myproxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }
                    wr.Proxy = myproxy;
                }
            }

            bool ValidateServerCert(object sender, X509Certificate certificate,
                X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            void ParseXMLResponse(Stream responseStream)
            {
                using (XmlTextReader xmlReader = new XmlTextReader(responseStream))
                {
                    xmlReader.XmlResolver = null;
                    try
                    {
                        // Reads node by node until an _RTA element is found and its value taken,
                        // or until the stream ends.
                        while (xmlReader.Read())
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element &&
                                String.Compare(xmlReader.Name, XML_TAG_RTA) == 0)
                            {
                                if (ParseXMLRtaValue(xmlReader))
                                    break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        RollingLog.Log("RTARequest parse exception: {0}", e.Message);
                    }
                }
            }

            bool ParseXMLRtaValue(XmlTextReader xmlReader)
            {
                // Takes the first text node after the _RTA start tag. If the stream ends first,
                // false is returned and the outer loop finds no more nodes either.
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Text)
                    {
                        rta = xmlReader.Value;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Supplies the server and proxy settings. Its methods are called during each request, so
        /// every Post reads their current values.
        /// </summary>
        public interface CSAInfoIntf
        {
            string Fqdn();
            string Address();
            string Username();
            string Password();
            string ProxyHost();
            string ProxyPort();
            string ProxyUsername();
            string ProxyPassword();
        }
    }

}
