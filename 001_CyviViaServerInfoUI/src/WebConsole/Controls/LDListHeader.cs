/*
 * Renders a list's heading row and works out the column and direction the current request sorts
 * by. SortColumn and SortDirection read "sort" and "dir" from the posted form first, then the
 * query string, and fall back to the defaults. Render links each heading through PagingUrl to the
 * same URL with those two values replaced, so other query values stay. Both read
 * HttpContext.Current, so they work only inside a request.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyviVia.WebConsole.Controls
{
	/// <summary>A list column: the key it sorts by and its heading.</summary>
	public class Column
	{
		public Column(string key, string text)
		{
			Key = key;
			Text = text;
		}

		public string Key { get; private set; }
		public string Text { get; private set; }
	}

	/// <summary>
	/// The heading row of a list. A sortable heading links each column to the page with
	/// sort=&lt;column&gt;&amp;dir=ASC|DESC; SortColumn is only ever one of the columns' keys.
	/// </summary>
	public class LDListHeader : WebControl
	{
		private readonly List<Column> m_columns = new List<Column>();
		private bool m_sortable = true;

		public LDListHeader()
		{
			DefaultSortCol = string.Empty;
			DefaultSortDir = "ASC";
		}

		public List<Column> Columns
		{
			get { return m_columns; }
		}

		public bool Sortable
		{
			get { return m_sortable; }
			set { m_sortable = value; }
		}

		public string DefaultSortCol { get; set; }
		public string DefaultSortDir { get; set; }

		public void AddColumn(string key, string text)
		{
			m_columns.Add(new Column(key, text));
		}

		string Asked(string name)
		{
			HttpRequest r = HttpContext.Current.Request;
			return r.Form[name] ?? r.QueryString[name];
		}

		public string SortColumn
		{
			get
			{
				string s = Asked("sort");
				// The match ignores case but returns the column's own Key, so sort=NAME gives
				// "Name".
				foreach (Column c in m_columns)
					if (string.Equals(c.Key, s, StringComparison.OrdinalIgnoreCase))
						return c.Key;
				// With no match, DefaultSortCol is used when set or when there are no columns;
				// otherwise the first column's key.
				if (DefaultSortCol != string.Empty || m_columns.Count == 0)
					return DefaultSortCol;
				return m_columns[0].Key;
			}
		}

		public string SortDirection
		{
			get
			{
				string d = Asked("dir");
				if (d == "ASC" || d == "DESC")
					return d;
				// Anything else, such as lowercase "desc", falls back to DESC only when
				// DefaultSortDir is exactly "DESC".
				return DefaultSortDir == "DESC" ? "DESC" : "ASC";
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			string sort = SortColumn, dir = SortDirection;
			writer.Write("<tr>");
			foreach (Column c in m_columns)
			{
				writer.Write("<td class=tblHdr nowrap>");
				if (m_sortable)
				{
					// Only the column sorted ascending links to DESC; every other link asks for
					// ASC.
					string next = c.Key == sort && dir == "ASC" ? "DESC" : "ASC";
					writer.Write("<a class=tblHdr href=\"" + HttpUtility.HtmlAttributeEncode(PagingUrl.With("sort", c.Key, "dir", next)) + "\">" + c.Text + "</a>");
					if (c.Key == sort)
						writer.Write(dir == "ASC" ? " &#9650;" : " &#9660;");
				}
				else
					writer.Write(c.Text);
				writer.Write("</td>");
			}
			writer.Write("</tr>\n");
		}
	}

	/// <summary>The current request's URL with some query values replaced.</summary>
	internal static class PagingUrl
	{
		public static string With(params string[] nameValues)
		{
			HttpRequest r = HttpContext.Current.Request;
			var qs = HttpUtility.ParseQueryString(r.Url.Query);
			// Values come in name, value pairs; an unpaired last name is ignored.
			for (int i = 0; i + 1 < nameValues.Length; i += 2)
				qs[nameValues[i]] = nameValues[i + 1];
			return r.Path + "?" + qs.ToString();
		}
	}
}
