/*
 * The XML root element that holds every DefinitionHash written to or read from a single file.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	[XmlRoot("HashList")]
	public class HashList
	{
		public List<DefinitionHash> Hashes = new List<DefinitionHash>();

		public HashList()
		{}
	}
}
