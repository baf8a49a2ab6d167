using System;
using System.Collections;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.ClientComm;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for thresholdBasePage.
	/// </summary>
	public class thresholdBasePage : serverWaitingPage{

        //trendable variables
        protected bool m_bShowLowerCritical = false;
        /// <summary>
        /// These flags are set by the row loaders and read when the header columns are built.
        /// </summary>
        protected bool m_bShowLowerNonCritical = false;
        protected bool m_bShowUpperNonCritical = false;
        protected bool m_bShowUpperCritical = false;

		#region Web Form Designer generated code
        #pragma warning disable 1591 // comment warn


        /// <summary>
        /// Rows accumulate here for the whole request; RenderList returns the result.
        /// </summary>
        protected StringBuilder sbElements = new StringBuilder();

		//Readonly properties
        public string CurrentProvider
        {
            get
            {
                return m_sProvider;
            }
        }

		public string XPath
		{
            get
            {
                return m_sXPath;
            }
		}


		//context file variable
		protected string m_sProvider = string.Empty;
		/// <summary>
		/// Both are set in the subclass pageInit after the table loads.
		/// </summary>
		protected string m_sXPath = string.Empty;

		/// <summary>
		/// Gets a status icon image tag based on the status string
		/// </summary>
		/// <param name="status">A string representation of the status</param>
		/// <returns></returns>
		protected string GetStatusIcon(string status)
		{
			// "Warning" maps to 3, "Critical" and "Fatal" to 4. Any other value, including null,
			// passes -1.
			int iStatus = -1;
			switch(status)
			{
				case "Warning":
					iStatus = 3;
					break;
				case "Critical":
				case "Fatal":
					iStatus = 4;
					break;
			}
			return m_Info.getStatusIcon(iStatus);
		}

		/// <summary>
		/// Retrieves the string for the provided node.  Handles the rendering of the offset.
		/// </summary>
		/// <param name="node">Threshold XmlNode to retrieve string from</param>
		/// <returns>Rendered threshold string</returns>
		protected string GetThresholdString(System.Xml.XmlNode node)
		{
			string result = "&nbsp;";
			if(node != null)
			{
				// The delta is compared as text, so only exactly "0.00" counts as no offset; "0"
				// would still get the caption style.
				if(node.Attributes["ThresholdDelta"] != null && node.Attributes["ThresholdDelta"].Value != "0.00")
					result = string.Format("<span class=caption>{0}</span>", node.InnerText);
				else
					result = node.InnerText;
			}
			return result;
		}
		
		/// <summary>
		/// Helper function to add a row to the table buffer
		/// </summary>
		/// <param name="sName">The human readable name of the sensor</param>
		/// <param name="sID">The unique (per machine) id of the sensor</param>
		/// <param name="alValues">An array list containing all of the values to be displayed</param>
		/// <param name="sState">The status string used to pick the row icon</param>
		/// <param name="bSettable">Whether the row is rendered with the settable style</param>
		protected void AddRow(string sName, string sID, ArrayList alValues, string sState, bool bSettable)
		{
			// Settable rows use "itemNot" for the name cell; the value cells always use listItem.
			string strStyle = (bSettable == true ? "itemNot" : "listItem");
			// The id is URL-encoded into the value attribute. An empty id emits no attribute.
			string strValue = sID != string.Empty ? string.Format(" value=\"{0}\"", Server.UrlEncode(sID)) : string.Empty;
			string strIcon = GetStatusIcon(sState);
            //start row
            sbElements.Append("<tr>");
            //add first col
			sbElements.AppendFormat("<td class={0}{1} nowrap>{2}{3}</td>",
				strStyle, strValue, strIcon, sName);
			//add rest of cols
			for (int i = 0; i < alValues.Count; i++)
				sbElements.AppendFormat("<td class=listItem nowrap>{0}</td>", alValues[i].ToString() != string.Empty ? alValues[i].ToString() : "&nbsp;");
            //end row
            sbElements.Append("</tr>\n");
		}

        /// <summary>
        /// Renders the list that creates this table
        /// </summary>
        /// <returns>HTML string for displaying the list</returns>
        protected string RenderList()
        {
            return sbElements.ToString();
        }

		/// <summary>
		/// Helper function to determine whether to render the modified tags
		/// </summary>
		/// <returns>String</returns>
		protected string GetValueString(Threshold t)
		{
			string result = "&nbsp;";
			// Modified thresholds are wrapped in the "modified" class.
			if(t.Modified == true)
				result = string.Format("<span class=modified>{0}</span>", t.Value.ToString());
			else
				result = t.Value.ToString();
			return result;
		}


		#endregion

	}

}
