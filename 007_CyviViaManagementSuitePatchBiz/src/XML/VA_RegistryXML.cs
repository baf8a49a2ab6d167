/*
 * Wraps a VA_Registry record so XmlSerializer can read and write it, with each property forwarding
 * to the wrapped object. The value text crosses the XML boundary only through an escaped element
 * named Value. Compare treats two records as equal only when all four fields match exactly, and
 * Clone wraps a copy of the record.
 */
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	public class VA_RegistryXML
	{
		[XmlIgnore]
		public VA_Registry _r;
		
		public string Key 
		{
			get { return _r.Key; }
			set { _r.Key = value;}
		}
		
		public string Name 
		{
			get { return _r.Name; }
			set { _r.Name = value;}
		}

		/// <summary>
		/// Text is escaped on write and unescaped on read; Value itself is XmlIgnore, so it is
		/// never written raw.
		/// </summary>
		[XmlElement("Value")]
		public string __ValueEncoded
		{
			get { return XmlHelper.EscapeText( Value ); }
			set { Value = XmlHelper.UnescapeText( value ); }
		}
		
		[XmlIgnore]
		public string Value 
		{
			get { return _r.Value; }
			set { _r.Value = value;}
		}

		public string CommandID 
		{
			get { return _r.CommandID; }
			set { _r.CommandID = value;}
		}

		/// <summary>
		/// Returns 0 if these two are the same.
		/// </summary>
		/// <returns>0 if they're same, -1 or 1 otherwise</returns>
		public int Compare( VA_RegistryXML r)
		{
			if (null == r) return -1;
			if (this.Key != r.Key) return -1;
			if (this.Name != r.Name) return -1;
			if (this.Value != r.Value) return -1;
			if (this.CommandID != r.CommandID) return -1;
			
			return 0;
		}
		
		public VA_RegistryXML()
		{
			_r = new VA_Registry();
		}

		public VA_RegistryXML(VA_Registry r)
		{
			_r = r;
		}

		public VA_RegistryXML Clone()
		{
			VA_Registry r = (VA_Registry)_r.Clone();
			VA_RegistryXML clone = new VA_RegistryXML( r );
			return clone;
		}
	}
}
