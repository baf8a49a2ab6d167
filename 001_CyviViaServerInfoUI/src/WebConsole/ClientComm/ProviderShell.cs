using System;
using System.IO;
using System.Web;
using System.Xml;

namespace CyviVia.WebConsole.ClientComm
{
	/// <summary>
	/// The data of one provider page of the device's agent, and jobs that gather several pages at
	/// once. A path given to getNode/getNodeList/getNodeValue that does not start with / is looked
	/// for anywhere in the data (so "CPUInfo/CPU" finds the CPUs of a single reply as well as of a
	/// job's PROVJOBDOC).
	/// </summary>
	public class ProviderShell
	{
		public enum shell_Error_enum
		{
			None = 0,
			NotInstalled,
			shell_NotInstalled = NotInstalled,
			NoResponse,
			Provider_Not_Found,
			Provider_Error,
		}

		private readonly Info m_info;
		private XmlDocument m_data;
		private string m_page = string.Empty;
		private shell_Error_enum m_error = shell_Error_enum.None;
		private string m_jobId = string.Empty;
		private XmlDocument m_jobDoc;
		private string m_log = string.Empty;
		private string m_logPath = string.Empty;

		public ProviderShell(Info info)
		{
			m_info = info;
		}

		public bool IsSpawningJobs { get; set; }

		public string JobId
		{
			get { return m_jobId; }
			set
			{
				if (value != m_jobId)
					m_jobDoc = null;
				m_jobId = value ?? string.Empty;
			}
		}

		/// <summary>What went wrong with the last request.</summary>
		public shell_Error_enum ShellError
		{
			get { return m_error; }
		}

		/// <summary>"1" or "true" logs each reply to LogPath.</summary>
		public string Log
		{
			get { return m_log; }
			set { m_log = value ?? string.Empty; }
		}

		public string LogPath
		{
			get { return m_logPath; }
			set { m_logPath = value ?? string.Empty; }
		}

		/// <summary>The data last read: the current page's, or the finished job's (GetJobData).</summary>
		public XmlDocument ProviderData
		{
			get { return m_data; }
			set { m_data = value; }
		}

		Client Agent
		{
			get { return m_info.ProviderInterface; }
		}

		bool Ready()
		{
			if (!m_info.MonitoringInstalled)
			{
				m_error = shell_Error_enum.NotInstalled;
				return false;
			}
			return true;
		}

		void Took(XmlDocument doc)
		{
			Client.HTTP_STATUS status = Agent.httpstatusCode;
			if (status == Client.HTTP_STATUS.NO_RESPONSE)
			{
				m_error = shell_Error_enum.NoResponse;
				m_info.CanConnect = false;
			}
			else if (status == Client.HTTP_STATUS.NOT_FOUND)
				m_error = shell_Error_enum.Provider_Not_Found;
			else if (status != Client.HTTP_STATUS.OK || doc == null || doc.SelectSingleNode("//LDPROV/ERROR") != null)
				m_error = shell_Error_enum.Provider_Error;
			else
				m_error = shell_Error_enum.None;
			if (doc != null && (m_log == "1" || string.Equals(m_log, "true", StringComparison.OrdinalIgnoreCase)) && m_logPath != string.Empty)
			{
				try { File.AppendAllText(m_logPath, DateTime.Now + " " + m_page + "\n" + doc.OuterXml + "\n"); }
				catch (Exception) { }
			}
		}

		public void ChangeProvider(string page)
		{
			ChangeProvider(page, true);
		}

		/// <summary>Makes page the current provider page and, when query is true, reads it into ProviderData.</summary>
		public void ChangeProvider(string page, bool query)
		{
			m_page = page ?? string.Empty;
			if (!query)
				return;
			m_data = null;
			if (!Ready())
				return;
			Agent.providerPage = m_page;
			m_data = Agent.queryProvider(false);
			Took(m_data);
			if (m_error == shell_Error_enum.NoResponse || m_error == shell_Error_enum.Provider_Not_Found)
				m_data = null;
		}

		public bool setProviderValues(string values)
		{
			return setProviderValues(values, false);
		}

		/// <summary>
		/// Posts the form values to the current provider page; true when the agent took them. With
		/// refresh the page is read again into ProviderData.
		/// </summary>
		public bool setProviderValues(string values, bool refresh)
		{
			if (!Ready())
				return false;
			Agent.providerPage = m_page;
			XmlDocument reply = Agent.postProvider(values);
			Took(reply);
			bool ok = m_error == shell_Error_enum.None;
			if (refresh)
				ChangeProvider(m_page, true);
			return ok;
		}

		static string Path(string xpath)
		{
			return xpath.StartsWith("/") ? xpath : "//" + xpath;
		}

		public XmlNode getNode(string xpath)
		{
			return m_data == null ? null : m_data.SelectSingleNode(Path(xpath));
		}

		public XmlNodeList getNodeList(string xpath)
		{
			return m_data == null ? new XmlDocument().SelectNodes("/none") : m_data.SelectNodes(Path(xpath));
		}

		/// <summary>The node's text, or an empty string when there is no such node.</summary>
		public string getNodeValue(string xpath)
		{
			XmlNode n = getNode(xpath);
			return n == null ? string.Empty : n.InnerText;
		}

		/// <summary>Starts a job that reads the comma-separated pages; returns its id, 0 when none was started.</summary>
		public int StartJob(string pages)
		{
			m_jobDoc = null;
			if (!Ready())
				return 0;
			Agent.providerPage = "/jobs";
			XmlDocument reply = Agent.postProvider("pages=" + HttpUtility.UrlEncode(pages ?? string.Empty));
			Took(reply);
			XmlNode id = reply == null ? null : reply.SelectSingleNode("//LDPROV/JOBID");
			int n;
			if (m_error != shell_Error_enum.None || id == null || !int.TryParse(id.InnerText, out n) || n == 0)
				return 0;
			m_jobId = n.ToString();
			return n;
		}

		/// <summary>The job's status: running, complete or failed (empty when it can't be read).</summary>
		string JobStatus()
		{
			if (m_jobDoc == null && m_jobId != string.Empty && Ready())
			{
				Agent.providerPage = "/jobs";
				Agent.queryString = "id=" + HttpUtility.UrlEncode(m_jobId);
				XmlDocument doc = Agent.queryProvider(false);
				Agent.queryString = string.Empty;
				Took(doc);
				if (doc != null && doc.DocumentElement != null && doc.DocumentElement.Name == "PROVJOBDOC"
					&& doc.DocumentElement.GetAttribute("status") != "running")
					m_jobDoc = doc;
				else if (doc == null || doc.DocumentElement == null || doc.DocumentElement.Name != "PROVJOBDOC")
					return "failed";
				else
					return "running";
			}
			return m_jobDoc == null ? string.Empty : m_jobDoc.DocumentElement.GetAttribute("status");
		}

		public bool IsJobComplete()
		{
			return JobStatus() != "running";
		}

		public bool DidJobSucceed()
		{
			return JobStatus() == "complete";
		}

		/// <summary>
		/// The finished job's PROVJOBDOC, one LDPROV per page; null while it runs or when it failed.
		/// The job's data becomes the shell's ProviderData, as a read of one page does.
		/// </summary>
		public XmlDocument GetJobData()
		{
			if (JobStatus() != "complete")
				return null;
			m_data = m_jobDoc;
			return m_jobDoc;
		}
	}
}
