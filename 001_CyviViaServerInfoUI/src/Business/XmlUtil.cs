using System.Xml;

namespace CyviVia.ServerInfo.Business
{
	public static class XmlUtil
	{
		/// <summary>The attribute's value, or an empty string when the node or the attribute is missing.</summary>
		public static string GetAttribute(XmlNode node, string name)
		{
			if (node == null || node.Attributes == null)
				return string.Empty;
			XmlAttribute a = node.Attributes[name];
			return a == null ? string.Empty : a.Value;
		}
	}
}
