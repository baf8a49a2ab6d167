/*
 * Writes the HTML for collapsible "popdown" sections into a caller's StringBuilder. A caller calls
 * Header, appends its content, then calls Footer on the same builder, because Header leaves a div
 * and two tables open that only Footer closes. HtmlPopDownTable adds a column table inside that
 * area: its Header writes the column headings and keeps the per-column alignment that each later
 * AddRow reads. All text and attributes are appended as given, with no encoding.
 */
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;

namespace CyviVia.ServerInfo.UI
{
public class HtmlPopDown  {

	public void Header(ref StringBuilder sbOut, string name, string id)
	{
		Header(ref sbOut,name,id,"","","","","","");
	}	

	/// <summary>
	/// Each empty argument is replaced by a default, so this overload can't set an attribute to
	/// nothing. The id seeds four element ids: for id "x" the outer table is "x", the toggle image
	/// "ix", the div "dx" and the inner table "tix". The header link passes "dx" and "ix" to the
	/// page's toggleGroup script.
	/// </summary>
	public void Header(ref StringBuilder sbOut,  string name, string id, 
		string TblClass, string TblAttr, 
		string HdrClass, string HdrAttr, 
		string AreaAttr, string InnerTableClass)
	{
		if (TblClass == "")
			TblClass = "dropPopdown";
		if (TblAttr == "")
			TblAttr = " border='0'";
		if (HdrClass == "")
			HdrClass = "rptHdrFont";
		if (HdrAttr == "")
			HdrAttr = " align='left'";
		if (AreaAttr == "")
			AreaAttr = " style='DISPLAY: block; VISIBILITY: hidden; DISPLAY:none'";
		if (InnerTableClass == "")
			InnerTableClass = "dropMenuInnnertable2";

		sbOut.Append("\n<table class='"+TblClass+"' id='"+id+"' "+TblAttr+">");
		sbOut.Append("\n\t<tr><th align='left'>");

		sbOut.Append("\n\t\t<A href=\"javascript:toggleGroup('d"+id+"', 'i"+id+"');\">");
		sbOut.Append("\n\t\t\t<IMG id='i"+id+"' style='BORDER-TOP-WIDTH: 0px; BORDER-LEFT-WIDTH: 0px; BORDER-BOTTOM-WIDTH: 0px; WIDTH: 16px; HEIGHT: 16px; BORDER-RIGHT-WIDTH: 0px'");
		sbOut.Append(" src='Report/img/rpt_up.gif' align='absMiddle'>&nbsp;"+name);
		sbOut.Append("\n\t\t</A></th></tr>");

		sbOut.Append("\n\t<tr><td align='left'><div class='groupDiv' id='d"+id+"' "+AreaAttr+">");
		sbOut.Append("\n\t\t<table  id='ti"+id+"'><tr><td>"); 
	}

	public virtual void Footer(ref StringBuilder sbOut)
	{
		sbOut.Append("\n\t\t</td></tr></table><br><br></div></td></tr>\n</table>");
	}	

}//End class


public class HtmlPopDownTable : HtmlPopDown
{
	/// <summary>
	/// Header sets this and every AddRow reads it, so Header must run first and the array needs an
	/// entry for each cell of a row.
	/// </summary>
	HorizontalAlign[] justify = null;

	/// <summary>
	/// An empty attrs becomes " class='popdown'" and the header class becomes "itemList". attrs is
	/// written straight after "nowrap" in each heading cell, so it needs a leading space.
	/// </summary>
	public void Header(ref StringBuilder sbOut, string name, string id, string [] hdrs, HorizontalAlign[] justify_, string attrs = "")
	{			if (attrs == "")
			attrs = " class='popdown'";
		Header( ref sbOut, name,id,"","","itemList","","","", hdrs, justify_, attrs );
	}		public void Header(ref StringBuilder sbOut, string name, string id, 
			string TblClass, string TblAttr, 
			string HdrClass, string HdrAttr, 
			string AreaAttr, string InnerTableClass,
			string [] hdrs, HorizontalAlign[] justify_, string attrs)
	{
					// Opens the base popdown, then a further table that this class's Footer closes
					// before the base markup.
					Header( ref sbOut, name,id,TblClass,TblAttr,HdrClass,HdrAttr,AreaAttr,InnerTableClass);
		sbOut.Append("<table width='500' class='dropMenuInnnertable' cellpadding='5'>");
		AddColumnHdrs(ref sbOut, hdrs, attrs);
		justify = justify_;
	}

	public void AddRow(ref StringBuilder sbOut, string [] row)
	{
		AddRow(ref sbOut, row, "");
	}

	public void AddRow(ref StringBuilder sbOut, string [] row, string cellAttrs)
	{
		AddRow(ref sbOut, row, ArrSet(row.Length, cellAttrs));
	}

	/// <summary>
	/// Cell i takes cellAttrs[i] and justify[i], so both arrays need at least as many entries as
	/// row. The alignment is the enum name, so HorizontalAlign.Right gives align='Right'.
	/// </summary>
	public void AddRow(ref StringBuilder sbOut, string [] row, string [] cellAttrs)
	{		int i = 0;
		sbOut.Append("\n\t\t\t<tr>\n\t\t\t\t");
		foreach (string str in row)
		{
			sbOut.Append("<td " + cellAttrs[i]);
			sbOut.Append(" align='" + justify[i].ToString());
			sbOut.Append("'>" + str + "</td>");
			i++;
		}
		sbOut.Append("\n\t\t\t</tr>");
	}

	public void AddColumnHdrs(ref StringBuilder sbOut, string [] hdrs, string cellAttrs)
	{
		AddColumnHdrs(ref sbOut, hdrs, ArrSet(hdrs.Length, cellAttrs));
	}

	public void AddColumnHdrs(ref StringBuilder sbOut, string [] hdrs, string [] cellAttrs)
	{
		sbOut.Append("\n\t\t\t<tr>\n\t\t\t\t");		
		int i = 0;
		foreach (string str in hdrs)
		{
			sbOut.Append("<td class='tblHdr' nowrap" + cellAttrs[i] + ">" + str + "</td>");
			i++;
		}
		sbOut.Append("\n\t\t\t</tr>");
	}

	/// <summary>
	/// Closes the table opened by the column-table Header before the base class closes the popdown
	/// area.
	/// </summary>
	public override void Footer(ref StringBuilder sbOut)
	{
		sbOut.Append("</table>");
		//adds the rest...
		base.Footer (ref sbOut);
	}

	/// <summary>
	/// Builds an array of count copies of val, which gives every cell the same attributes; a count
	/// of zero gives an empty array.
	/// </summary>
	public string [] ArrSet(int count, string val)
	{
		string [] arr = new string[count];
		for (int i = 0; i < count; i++)
		{
			arr[i] = val;
		}

		return arr;
	}

}//End class


}
