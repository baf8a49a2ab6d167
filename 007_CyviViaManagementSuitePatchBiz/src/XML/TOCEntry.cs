/*
 * Holds one table-of-contents entry, read from XML attributes, and gives callers its SHA256 value
 * with null returned as an empty string.
 */
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	public class TOCEntry
	{
		[XmlAttribute]
		public string Name;
		[XmlAttribute]
		public int Revision;
		[XmlAttribute]
		public string Status;
		[XmlAttribute]
		public string Lang;
		[XmlAttribute]
		public string SHA256;
		public string SHA256_dontReturnNull
		{
			get { return (SHA256!=null) ? SHA256 : ""; }
		}
	}
}
