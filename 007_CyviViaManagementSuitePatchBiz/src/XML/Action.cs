/*
 * Action record for XML serialization: all fields but status are written as attributes, date
 * defaults to 0 and type to -1.
 */
using System;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	[XmlRoot("Action")]
	public class Action
	{
		[XmlAttribute]
		public string name;
		[XmlAttribute]
		public int code;
		public string status;
		[XmlAttribute]
		public int date = 0;
		[XmlAttribute]
		public int type = -1;
		[XmlAttribute]
		public string user;
		[XmlAttribute]
		public string configguid;
		[XmlAttribute]
		public string location;

	    public Action() { }
	}
}
