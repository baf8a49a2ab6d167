using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;

namespace CyviVia.WebConsole.ClientComm
{
	/// <summary>
	/// HTTP to the monitoring agent of one device (http://address:port/): GET of a provider page
	/// (providerPage plus queryString), POST of form values to it, and remote commands. Every reply
	/// is an XML document (root LDPROV); httpstatusCode holds the status of the last request, 0 when
	/// the agent did not answer.
	/// </summary>
	public class Client
	{
		public enum HTTP_STATUS
		{
			NO_RESPONSE = 0,
			OK = 200,
			HTTP_200_OK = 200,
			STATUS_200_OK = 200,
			WEBDAV_STATUS_SUCCESS = 200,
			UNAUTHORIZED = 401,
			Unauthorized = 401,
			HTTP_401_UNAUTHORIZED = 401,
			STATUS_401_UNAUTHORIZED = 401,
			WEBDAV_STATUS_UNAUTHORIZED = 401,
			MANAGEMENT_SV_TRUST_AGENT_CONFIG_UNAUTHORIZED = 401,
			PaymentRequired = 402,
			STATUS_402_PAYMENT_REQUIRED = 402,
			FORBIDDEN = 403,
			HTTP_403_FORBIDDEN = 403,
			WEBDAV_STATUS_FORBIDDEN = 403,
			MANAGEMENT_SV_TRUST_AGENT_CONFIG_DENIED = 403,
			NOT_FOUND = 404,
			SERVICE_UNAVAILABLE = 503,
			STATUS_503_SERVICE_UNAVAILABLE = 503,
			WEBDAV_STATUS_SERVICE_UNAVAILABLE = 503,
		}

		/// <summary>Seconds to wait for the agent.</summary>
		public const int TimeoutSeconds = 20;

		private readonly string m_address;
		private readonly int m_port;
		private string m_page = string.Empty;
		private string m_query = string.Empty;
		private HTTP_STATUS m_status = HTTP_STATUS.NO_RESPONSE;
		private string m_lastText;

		public Client(string address, int port)
		{
			m_address = address ?? string.Empty;
			m_port = port;
		}

		/// <summary>The device's network name (the address the agent is reached at).</summary>
		public string networkName
		{
			get { return m_address; }
		}

		public int port
		{
			get { return m_port; }
		}

		/// <summary>The provider page, e.g. /health or /drives/usage/monitor?x=1.</summary>
		public string providerPage
		{
			get { return m_page; }
			set { m_page = value ?? string.Empty; }
		}

		/// <summary>Values added to the page's query string on a GET.</summary>
		public string queryString
		{
			get { return m_query; }
			set { m_query = value ?? string.Empty; }
		}

		public HTTP_STATUS httpstatusCode
		{
			get { return m_status; }
		}

		public bool CanReach
		{
			get { return m_address != string.Empty && m_port > 0; }
		}

		public string Url(string page, string query)
		{
			if (!page.StartsWith("/"))
				page = "/" + page;
			string url = "http://" + m_address + ":" + m_port + page;
			if (!string.IsNullOrEmpty(query))
				url += (page.IndexOf('?') < 0 ? "?" : "&") + query.TrimStart('?', '&');
			return url;
		}

		/// <summary>Forgets the last reply.</summary>
		public void dataReset()
		{
			m_lastText = null;
			m_status = HTTP_STATUS.NO_RESPONSE;
		}

		/// <summary>Drops what is kept of the connection (the page, its values and the last reply); a null page leaves no page set.</summary>
		public void connectionReset(string page)
		{
			dataReset();
			m_query = string.Empty;
			m_page = page ?? string.Empty;
		}

		/// <summary>The reply to a GET of the provider page as text, or null when the agent did not answer.</summary>
		public string queryProviderEx(bool log)
		{
			m_lastText = Send("GET", Url(m_page, m_query), null, log);
			return m_lastText;
		}

		/// <summary>The reply to a GET of the provider page, or null when there is none or it is no XML.</summary>
		public XmlDocument queryProvider(bool log)
		{
			return Parse(queryProviderEx(log));
		}

		/// <summary>Posts form values (name=value&amp;...) to the provider page; the reply, or null when there is none.</summary>
		public XmlDocument postProvider(string body)
		{
			m_lastText = Send("POST", Url(m_page, null), body ?? string.Empty, false);
			return Parse(m_lastText);
		}

		/// <summary>
		/// Runs a command on the device (POST /remote/&lt;command&gt; with args, wait and timeout).
		/// Returns 0 when it ran, else the agent's error number or the HTTP status; response is the
		/// reply's text.
		/// </summary>
		public int remoteExecute(string command, string args, bool wait, int timeoutSeconds, out string response)
		{
			string body = "args=" + HttpUtility.UrlEncode(args ?? string.Empty) + "&wait=" + (wait ? "1" : "0") + "&timeout=" + timeoutSeconds;
			response = Send("POST", Url("/remote/" + HttpUtility.UrlPathEncode(command), null), body, false) ?? string.Empty;
			XmlDocument doc = Parse(response);
			if (m_status != HTTP_STATUS.OK)
				return m_status == HTTP_STATUS.NO_RESPONSE ? -1 : (int)m_status;
			XmlNode err = doc == null ? null : doc.SelectSingleNode("//LDPROV/ERROR");
			int n;
			if (err != null)
				return int.TryParse(err.InnerText, out n) && n != 0 ? n : 1;
			XmlNode res = doc == null ? null : doc.SelectSingleNode("//LDPROV/RESULT");
			return res != null && int.TryParse(res.InnerText, out n) ? n : 0;
		}

		public static XmlDocument Parse(string text)
		{
			if (string.IsNullOrEmpty(text))
				return null;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(text);
				return doc;
			}
			catch (XmlException)
			{
				return null;
			}
		}

		string Send(string method, string url, string body, bool log)
		{
			m_status = HTTP_STATUS.NO_RESPONSE;
			if (!CanReach)
				return null;
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = method;
				req.Timeout = req.ReadWriteTimeout = TimeoutSeconds * 1000;
				req.KeepAlive = false;
				if (body != null)
				{
					byte[] data = Encoding.UTF8.GetBytes(body);
					req.ContentType = "application/x-www-form-urlencoded";
					req.ContentLength = data.Length;
					using (Stream s = req.GetRequestStream())
						s.Write(data, 0, data.Length);
				}
				HttpWebResponse resp;
				try
				{
					resp = (HttpWebResponse)req.GetResponse();
				}
				catch (WebException we)
				{
					resp = we.Response as HttpWebResponse;
					if (resp == null)
						throw;
				}
				using (resp)
				using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				{
					m_status = (HTTP_STATUS)(int)resp.StatusCode;
					string text = r.ReadToEnd();
					if (log)
						Info.debugMessage(method + " " + url + " -> " + (int)m_status);
					return text;
				}
			}
			catch (Exception e)
			{
				Info.debugMessage(method + " " + url + " failed: " + e.Message);
				return null;
			}
		}
	}
}
