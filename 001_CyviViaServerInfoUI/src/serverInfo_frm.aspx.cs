/*
 * Supplies a frame border value to its page: "0" when the user agent contains MSIE, otherwise "1".
 */
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CyviVia.ServerInfo.UI 
{
	public class serverInfo_frm : MonitorPage 
	{
		public string FrameBorder
		{
			get
			{
				string sBorder="1";
				if(Request.ServerVariables["HTTP_USER_AGENT"].ToString().IndexOf("MSIE") >=0)
				{
					sBorder="0";
				}
				return sBorder;
			}
		}
	}
}
