using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace CyviVia.WebConsole.Controls
{
	/// <summary>
	/// A tree of Groups/Group elements (attributes Id, Name, Type = index into ImageList, doc and
	/// queryString). A group with a doc (or, without one, the page TypeDocs gives for its Type) links
	/// to it in the Target frame, carrying the page's cidn and m and the group's ids.
	/// </summary>
	public class Tree : WebControl
	{
		public XmlDocument TreeDocument;
		public ArrayList ImageList = new ArrayList();

		/// <summary>Pages by Type, comma-separated (set in the markup).</summary>
		public string TypeDocs { get; set; }

		public string Target { get; set; } = "servercore";

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div class=\"tree\">\n");
			if (TreeDocument != null && TreeDocument.DocumentElement != null)
				RenderGroups(writer, TreeDocument.DocumentElement);
			writer.Write("</div>\n");
		}

		void RenderGroups(HtmlTextWriter writer, XmlNode parent)
		{
			XmlNodeList groups = parent.SelectNodes("Group");
			if (groups.Count == 0)
				return;
			writer.Write("<ul>\n");
			foreach (XmlElement g in groups)
			{
				writer.Write("<li id=\"" + HttpUtility.HtmlAttributeEncode(g.GetAttribute("Id")) + "\">");
				int type;
				if (int.TryParse(g.GetAttribute("Type"), out type) && type >= 0 && type < ImageList.Count)
					writer.Write("<img src=\"" + HttpUtility.HtmlAttributeEncode(ImageList[type].ToString()) + "\" border=0 width=16 height=16 align=absmiddle> ");
				string name = HttpUtility.HtmlEncode(g.GetAttribute("Name"));
				string doc = g.GetAttribute("doc");
				string[] byType = (TypeDocs ?? string.Empty).Split(',');
				if (doc == string.Empty && type >= 0 && type < byType.Length)
					doc = byType[type].Trim();
				if (doc != string.Empty)
					writer.Write("<a class=tree target=\"" + HttpUtility.HtmlAttributeEncode(Target) + "\" href=\"" + HttpUtility.HtmlAttributeEncode(Link(g, doc)) + "\">" + name + "</a>");
				else
					writer.Write(name);
				RenderGroups(writer, g);
				writer.Write("</li>\n");
			}
			writer.Write("</ul>\n");
		}

		string Link(XmlElement g, string doc)
		{
			HttpRequest r = HttpContext.Current.Request;
			string url = doc + (doc.IndexOf('?') < 0 ? "?" : "&") + "cidn=" + HttpUtility.UrlEncode(r.QueryString["cidn"] ?? "")
				+ "&m=" + HttpUtility.UrlEncode(r.QueryString["m"] ?? "");
			foreach (string a in new[] { "unitId", "controllerId", "channelId", "enclosureId" })
				if (g.HasAttribute(a))
					url += "&" + (a == "unitId" ? "id" : a) + "=" + HttpUtility.UrlEncode(g.GetAttribute(a));
			string qs = g.GetAttribute("queryString");
			return qs == string.Empty ? url : url + "&" + qs;
		}
	}
}
