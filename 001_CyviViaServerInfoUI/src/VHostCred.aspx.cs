/*
 * Collects a username and password posted from a form and saves them as credentials for one
 * device, or for many devices at once. The single device comes from the cidn query value;
 * otherwise the devices come from a posted comma list or from the session's target cart, as chosen
 * by applyto. For each device, OnPostBack loads a computer-info row into clientDataTable, reads
 * the host name from it through Corename, and calls SaveConfiguration. The combined status is
 * written into the body's onload as actionComplete(status). ServerIP and Corename cache their
 * first lookup, so they must be cleared before each device in a loop.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Data;
using System.Globalization;
using CyviVia.ManagementSuite.Database;
using System.Collections.Specialized;
using System.Web.UI.HtmlControls;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.ClientComm;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for VHostCred.
	/// </summary>
	public class VHostCred : serverWaitingPage {
		#region Web Form Designer generated code		
		
		#pragma warning disable 1591 // comment warn
		protected HtmlGenericControl m_applytodiv;		
		#pragma warning restore  

		#endregion Web Form Designer generated code	
		
		#pragma warning disable 1591 // comment warn
		protected PageTitle					pagetitle = new PageTitle();
		#pragma warning restore 1591

		protected DataTable     clientDataTable;
		protected string IPAddress = "";
		protected string HostName	= "";
		protected string m_UserName = "";
		protected string m_Password = "";

		/// <summary>
		/// Tells the base page that this form needs a single CSRF token.
		/// </summary>
		override protected int NumberOfCSRFTokensNeeded() {
            return 1;
        }

		public string newusername
		{
			get
			{
				if(Request.Form["newusername"] != null)
				{
					return Request.Form["newusername"].ToString();
				}
				else
					return "";
			}
		}
		
		public string newpassword
		{
			get
			{
				if(Request.Form["newpassword"] != null)
				{
					return Request.Form["newpassword"].ToString();
				}
				else
					return "";
			}
		}
		
		public string applyto
		{
			get
			{
				if(Request.Form["applyto"] != null)
				{
					return Request.Form["applyto"].ToString();
				}
				else
					return "";
			}
		}

		public string cidn
		{
			get
			{
				// A cidn of "0" is treated like a missing one, so both cases take the multi-device
				// branch of OnPostBack and the ServerManager context.
				if(Request.QueryString["cidn"] != null)
				{
					// 0 was getting passed in - we don't want that in our world
					if(Request.QueryString["cidn"].ToString() == "0")
						return "";
					return Request.QueryString["cidn"].ToString();
				}
				else
					return String.Empty;
			}
		}

		//used to determine how the cancel button will behave
		public string context
		{
			// An explicit context query value wins. Otherwise the context is ServerInfo when a
			// device id is present and ServerManager when none is. OnRequest also uses this value
			// to choose between redirecting and hiding the apply-to section.
			get
			{
				if(Request.QueryString["context"] != null)
					return Request.QueryString["context"].ToString();
				else if (cidn != "")
					return "ServerInfo";
				else
					return "ServerManager";														
			}
		}

		public string ipAddress
		{
			get
			{
				if(Request.QueryString["ip"] != null)
				{
					return Request.QueryString["ip"].ToString();
				}
				else
					return String.Empty;
			}
		}


		public int tcCount
		{
			get
			{
				// Counts the entries in the session's "tc_collection" cart, and gives 0 when the
				// session holds no cart.
				NameValueCollection targetCart = (NameValueCollection)this.Session["tc_collection"];
				if(targetCart != null)
					return targetCart.Count;
				else
					return 0;
			}	
		}
		
		public NameValueCollection targetCart
		{
			get
			{
				return (NameValueCollection) this.Session["tc_collection"];
			}
		}

		public string selectedDevices
		{
			get
			{
				if(Request.Form["selectedDevices"] != null)
				{
					return Request.Form["selectedDevices"].ToString();
				}
				else
					return String.Empty;
			}		
		}
	
		public void pageUpdate()
		{				
		}

		public void pageInit()
		{	
		}

		override protected void SetPageProperties()
		{
			base.SetPageProperties();
		}
		
		override protected void OnRequest()
		{
			base.OnRequest();
			setPageTitleHelp();
			_waiting_body.Attributes.Remove("onload");
			if(context == "ServerManager")
			{
				// Response.Redirect ends the current response, so a ServerManager request never
				// renders this page itself. It is reopened inside the split-frame console instead.
				string url = "frm_splitfrm.aspx?context=split&top=serverlist&groupid=-2&grouptype=10&ttb=serverlist.tb&splittf=i_top&bottom=frm_taskfrm&bbd=VHostCred&bf=d_bottom&bd=frm_coremainfrm&ftr=frm_tasktabsfrm&tabf=VHostCred_tabs&pct=30&tt=" + Server.UrlEncode(pagetitle.title) + " &tref=VHostCred.aspx";
				Response.Redirect( url );
			}
			else if(context ==  "ServerInfo")
			{
				m_applytodiv.Visible = false;
				m_applytodiv.Style.Add("display", "none");
			}		
		}


		override protected void OnPostBack()
		{
			base.OnPostBack();
			setPageTitleHelp();
			_waiting_body.Attributes.Remove("onload");
			// Ends as 0 only if every save succeeded. In the loops, any nonzero save result (1 or
			// -1) makes it -1. For example, three devices returning 0, 1 and 0 give -1. The
			// single-device path keeps the raw 0, 1 or -1.
			long retStat = 0;
			if(cidn != "")
			{
				// ToIdnLiteral reduces cidn to plain integer text before it is formatted into the
				// query.
				clientDataTable = m_Info.getTable(string.Format(SqlQueries.ComputerInfo(m_Info.IsOracle), ToIdnLiteral(cidn)));
				IPAddress = ServerIP;
				IPAddress = LDWC_IPAddress.Unpad(IPAddress);
				HostName = Corename;
				retStat = SaveConfiguration(cidn);
			}
			else
			{
				if(applyto == "selectedlist")
				{
					if(selectedDevices != "")
					{							
						foreach(string deviceCIDN in selectedDevices.Split(','))
						{
							// Clears the cached address and host name so that the getters re-read
							// them from this device's row instead of reusing the previous device's
							// values.
							ServerIP = "";
							Corename = "";
							clientDataTable = m_Info.getTable(string.Format(SqlQueries.ComputerInfo(m_Info.IsOracle), ToIdnLiteral(deviceCIDN)));
							IPAddress = ServerIP;
							IPAddress = LDWC_IPAddress.Unpad(IPAddress);
							HostName = Corename;
							retStat = SaveConfiguration(deviceCIDN) == 0 ? retStat : -1;
						}							
					}
				}
				else if (applyto == "targetcart")
				{
					if(targetCart != null)
					{
						for(int i=0; i<targetCart.Count; i++)
						{
							// The cart's keys are used as the device ids.
							string deviceCIDN= targetCart.GetKey(i);
							ServerIP = "";
							Corename = "";
							clientDataTable = m_Info.getTable(string.Format(SqlQueries.ComputerInfo(m_Info.IsOracle), ToIdnLiteral(deviceCIDN)));
							IPAddress = ServerIP;
							IPAddress = LDWC_IPAddress.Unpad(IPAddress);
							HostName = Corename;
							retStat = SaveConfiguration(deviceCIDN) == 0 ? retStat : -1;
						}
					}
				}
			}
			// Hands the final status to the client script once the page loads.
			_waiting_body.Attributes["onload"] = "actionComplete(" + retStat.ToString() + ");";
		}	

		/// <summary>
		/// Returns the parsed integer in invariant form, or "0" when parsing fails. For example, "
		/// 42 " gives "42", while "abc" or "99999999999" (too large for int) give "0".
		/// </summary>
		private static string ToIdnLiteral(string idn)
		{
			int value;
			if(int.TryParse(idn, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				return value.ToString(CultureInfo.InvariantCulture);
			return "0";
		}
	
		/// <summary>
		/// Reads Address from the first row of clientDataTable on first use and caches it until it
		/// is reset. It needs a loaded table with at least one row.
		/// </summary>
		private string ServerIP
		{
			get
			{
				if(this._serverIP.Length == 0) 
				{
					_serverIP = m_Info.GetValue(clientDataTable.Rows[0], "Address");
				}
				return _serverIP;
			}
			set{_serverIP = value;}
		}

		private string _serverIP = "";

		private string Corename
		{
			get
			{
				if(this._corename.Length==0) 
					_corename = m_Info.GetValue(clientDataTable.Rows[0], "HostName");
				return _corename;
			}
			set{_corename = value;}
		}

		private string _corename = "";
		
		/// <summary>
		/// Returns 0 when Save reports true, 1 when it reports false, and -1 when setting the
		/// fields or saving throws. For example, a non-numeric id makes Convert.ToInt32 throw.
		/// Corename is read before the try block, so it is not covered.
		/// </summary>
		private long SaveConfiguration(string cidn)
		{
			long retInt = 0;
			VHostCredentials vhostCreds = VHostCredentials.getInstance( Corename );
			try
			{
				vhostCreds.ComputerIdn = Convert.ToInt32(cidn);
				vhostCreds.Username = newusername ;
				vhostCreds.Password= newpassword;
				
				if (vhostCreds.Save(Corename) == true)
					retInt = 0;
				else
					retInt = 1;
				}
			catch (Exception)
			{
				retInt = -1;
			}

			return retInt;
		}

		/// <summary>
		/// A cart with 3 entries gives "3 " followed by the localized network.devices text.
		/// </summary>
		public string targeteddevices()	{ return tcCount.ToString() + " " + SecurePage.GetString("network.devices"); }

		/// <summary>
		/// Called on both the first request and postback, because the title is needed for the
		/// redirect URL and for the rendered page.
		/// </summary>
		public void setPageTitleHelp()		
		{
						pagetitle.title = SecurePage.GetString("pagetitle.VHostCred");
			pagetitle.helpTip = SecurePage.GetString("pagetitle.VHostCred.tip");
		}
	}
}
