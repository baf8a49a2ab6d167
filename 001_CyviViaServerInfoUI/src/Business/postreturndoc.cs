using System.Xml;

namespace CyviVia.ServerInfo.Business
{
	/// <summary>
	/// The agent's answer to a post: an error when it holds LDPROV/ERROR. An error the collector
	/// itself reports (the ERROR's source attribute is "collector") is a general one.
	/// </summary>
	public class postreturndoc
	{
		public class Flag
		{
			public bool IsSet;
		}

		private XmlNode m_error;
		private readonly Flag m_collector = new Flag();

		public void SetDoc(XmlDocument doc)
		{
			m_error = doc == null ? null : doc.SelectSingleNode("//LDPROV/ERROR");
			m_collector.IsSet = m_error != null && XmlUtil.GetAttribute(m_error, "source") == "collector";
		}

		public bool HasError
		{
			get { return m_error != null; }
		}

		public string ErrorString
		{
			get { return m_error == null ? null : m_error.InnerText; }
		}

		public Flag CollectorError
		{
			get { return m_collector; }
		}
	}
}
