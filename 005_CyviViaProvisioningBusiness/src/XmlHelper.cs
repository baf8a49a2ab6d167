using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// The XML forms of the business objects: an action's parameters become a dictionary of
	/// element name to text, to a nested dictionary (an element with child elements) or to a
	/// CDataWrapper (an element holding a CDATA section), and back.
	/// </summary>
	public static class XmlHelper
	{
		/// <summary>Text kept in a CDATA section.</summary>
		public class CDataWrapper
		{
			public string cdata;

			public CDataWrapper(string cdata)
			{
				this.cdata = cdata;
			}

			public override string ToString()
			{
				return cdata;
			}
		}

		public static void AddXmlAttribute(XmlElement element, string name, string value)
		{
			XmlAttribute attr = element.OwnerDocument.CreateAttribute(name);
			attr.Value = value ?? string.Empty;
			element.Attributes.Append(attr);
		}

		public static string GetAttributeValue(XmlElement element, string name)
		{
			XmlAttribute attr = element.Attributes[name];
			return attr == null ? null : attr.Value;
		}

		public static XmlElement CreateXmlElement(XmlDocument doc, string name, string text)
		{
			XmlElement e = doc.CreateElement(name);
			if (text != null)
				e.InnerText = text;
			return e;
		}

		public static XmlElement CreateXmlElement(XmlDocument doc, string name, Hashtable values)
		{
			return CreateXmlElement(doc, name, (IDictionary)values);
		}

		public static XmlElement CreateXmlElement(XmlDocument doc, string name, HybridDictionary values)
		{
			return CreateXmlElement(doc, name, (IDictionary)values);
		}

		static XmlElement CreateXmlElement(XmlDocument doc, string name, IDictionary values)
		{
			XmlElement e = doc.CreateElement(name);
			if (values != null)
				foreach (DictionaryEntry item in values)
					e.AppendChild(CreateXmlElement(doc, item.Key.ToString(), item.Value));
			return e;
		}

		/// <summary>An element for a value: a dictionary gives child elements, a CDataWrapper a CDATA section.</summary>
		public static XmlElement CreateXmlElement(XmlDocument doc, string name, object value)
		{
			if (value is IDictionary)
				return CreateXmlElement(doc, name, (IDictionary)value);
			if (value is CDataWrapper)
			{
				XmlElement e = doc.CreateElement(name);
				e.AppendChild(doc.CreateCDataSection(((CDataWrapper)value).cdata ?? string.Empty));
				return e;
			}
			return CreateXmlElement(doc, name, value == null ? null : Convert.ToString(value));
		}

		/// <summary>A node's value: a dictionary of its child elements, a CDataWrapper for a CDATA section, else its text.</summary>
		public static object ParseXml(XmlNode node)
		{
			bool hasElements = false;
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
					hasElements = true;
				else if (child.NodeType == XmlNodeType.CDATA)
					return new CDataWrapper(child.Value);
			}
			if (hasElements)
				return RecursiveSendToHybridDictionary(node);
			return node.InnerText;
		}

		/// <summary>The node's child elements by name, each with its value (ParseXml).</summary>
		public static HybridDictionary RecursiveSendToHybridDictionary(XmlNode node)
		{
			var dictionary = new HybridDictionary();
			foreach (XmlNode child in node.ChildNodes)
				if (child.NodeType == XmlNodeType.Element)
					dictionary[child.Name] = ParseXml(child);
			return dictionary;
		}

		/// <summary>Text made safe to keep inside a CDATA section.</summary>
		public static string TextToInnerXml(string text)
		{
			if (text == null)
				return null;
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		public static string InnerXmlToText(string innerXml)
		{
			if (innerXml == null)
				return null;
			return innerXml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
		}

		static readonly Regex CData = new Regex(@"<!\[CDATA\[(.*?)\]\]>", RegexOptions.Singleline);

		/// <summary>Each CDATA section of the XML as escaped text.</summary>
		public static string ReplaceCDataXmlToText(string xml)
		{
			if (xml == null)
				return null;
			return CData.Replace(xml, m => System.Security.SecurityElement.Escape(m.Groups[1].Value));
		}

		/// <summary>The XML indented, one element a line; the text as it is when it is no XML.</summary>
		public static string FormatXMLForHumans(string xml)
		{
			try
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(xml);
				var sb = new StringBuilder();
				var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
				using (XmlWriter w = XmlWriter.Create(sb, settings))
					doc.Save(w);
				return sb.ToString();
			}
			catch (XmlException)
			{
				return xml;
			}
		}
	}
}
