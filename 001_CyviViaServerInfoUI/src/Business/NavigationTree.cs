using System;
using System.Collections;
using System.Xml;
using CyviVia.WebConsole.ClientComm;

namespace CyviVia.ServerInfo.Business
{
	/// <summary>
	/// The console's navigation tree for a device, from the tree file (TreeDefFilePath) and the
	/// files that add to it (TreeModFileList: each a Groups element whose parent attribute names
	/// the group its groups go under). A group is left out when it has a condition the device does
	/// not meet: HWMonitoringType (one of |-separated values contained in the device's type),
	/// OSType, HWServerType or RTInvMon (one of |-separated values); with HWShowType set only the
	/// groups that name it in their HWShowType stay. Group names are string keys.
	/// </summary>
	public class NavigationTree
	{
		private readonly Info m_info;
		private XmlDocument m_def;

		public NavigationTree(Info info)
		{
			m_info = info;
			HWMonitoringType = HWServerType = HWShowType = KeepBranchId = OSType = RTInvMon = ServerId = ServerName = string.Empty;
			TreeModFileList = new string[0];
		}

		public string HWMonitoringType { get; set; }
		public string HWServerType { get; set; }
		public string HWShowType { get; set; }
		public string KeepBranchId { get; set; }
		public string OSType { get; set; }
		public string RTInvMon { get; set; }
		public string ServerId { get; set; }
		public string ServerName { get; set; }
		public string TreeDefFilePath { get; set; }
		public string[] TreeModFileList { get; set; }

		/// <summary>The tree file as loaded, with the additions.</summary>
		public XmlDocument TreeDefDoc
		{
			get
			{
				if (m_def == null)
				{
					XmlDocument d = new XmlDocument();
					d.XmlResolver = null;
					d.Load(TreeDefFilePath);
					foreach (string file in TreeModFileList ?? new string[0])
					{
						XmlDocument mod = new XmlDocument();
						mod.XmlResolver = null;
						mod.Load(file);
						string parent = XmlUtil.GetAttribute(mod.DocumentElement, "parent");
						XmlNode under = d.SelectSingleNode("//Group[@Id='" + parent.Replace("'", "") + "']") ?? d.SelectSingleNode("//Groups");
						foreach (XmlNode g in mod.DocumentElement.SelectNodes("Group"))
							under.AppendChild(d.ImportNode(g, true));
					}
					m_def = d;
				}
				return m_def;
			}
		}

		/// <summary>The images the groups' Type attributes point into.</summary>
		public ArrayList GetImageList()
		{
			ArrayList list = new ArrayList();
			foreach (XmlNode i in TreeDefDoc.SelectNodes("//images/image"))
				list.Add(i.InnerText.Trim());
			return list;
		}

		static bool OneOf(string conditions, string value, bool contains)
		{
			foreach (string c in conditions.Split('|'))
			{
				string t = c.Trim();
				if (t == string.Empty)
					continue;
				if (contains ? value.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 : string.Equals(t, value, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		bool Shows(XmlElement g)
		{
			if (g.HasAttribute("HWMonitoringType") && !OneOf(g.GetAttribute("HWMonitoringType"), HWMonitoringType, true))
				return false;
			if (g.HasAttribute("OSType") && !OneOf(g.GetAttribute("OSType"), OSType, false))
				return false;
			if (g.HasAttribute("HWServerType") && !OneOf(g.GetAttribute("HWServerType"), HWServerType, false))
				return false;
			if (g.HasAttribute("RTInvMon") && !OneOf(g.GetAttribute("RTInvMon"), RTInvMon, false))
				return false;
			if (HWShowType != string.Empty && !OneOf(g.GetAttribute("HWShowType"), HWShowType, false))
				return false;
			return true;
		}

		XmlElement Copy(XmlDocument to, XmlElement g)
		{
			XmlElement c = to.CreateElement("Group");
			foreach (XmlAttribute a in g.Attributes)
				c.SetAttribute(a.Name, a.Value);
			string name = L10n.GetString(g.GetAttribute("Name"));
			c.SetAttribute("Name", name == "String not found" ? g.GetAttribute("Name") : name);
			if (g.GetAttribute("Id") == KeepBranchId)
				c.SetAttribute("Open", "1");
			return c;
		}

		void AddShown(XmlDocument to, XmlElement under, XmlNode from)
		{
			foreach (XmlElement g in from.SelectNodes("Group"))
			{
				if (!Shows(g))
					continue;
				XmlElement c = Copy(to, g);
				under.AppendChild(c);
				AddShown(to, c, g);
			}
		}

		/// <summary>The groups the device shows, as a Groups document.</summary>
		public XmlDocument GetDocument()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("Groups");
			doc.AppendChild(root);
			XmlNode groups = TreeDefDoc.SelectSingleNode("//Groups");
			if (groups != null)
				AddShown(doc, root, groups);
			return doc;
		}

		/// <summary>The groups by category: each category a group holding the shown groups it names (item ref=Id).</summary>
		public XmlDocument GetCategories()
		{
			XmlDocument tree = GetDocument();
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("Groups");
			doc.AppendChild(root);
			foreach (XmlElement cat in TreeDefDoc.SelectNodes("//categories/category"))
			{
				XmlElement c = Copy(doc, cat);
				foreach (XmlElement item in cat.SelectNodes("item"))
				{
					XmlNode g = tree.SelectSingleNode("//Group[@Id='" + item.GetAttribute("ref").Replace("'", "") + "']");
					if (g != null)
						c.AppendChild(doc.ImportNode(g, true));
				}
				if (c.HasChildNodes)
					root.AppendChild(c);
			}
			return doc;
		}
	}
}
