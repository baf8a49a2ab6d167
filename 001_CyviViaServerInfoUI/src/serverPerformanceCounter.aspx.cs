/*
 * Lets the user pick a performance object, one of its instances and one of its counters from XML
 * supplied by a background provider job, then posts the choice and threshold data back to the
 * provider. The first request starts the /pfcounters job, and a checkproviderdata postback
 * collects the result. pageInit saves that result in the m_xmlDoc hidden field, so every later
 * postback rebuilds the lists from that field through XDPFCounters without querying the provider
 * again. The Display methods turn the XML into HTML table rows held in three StringBuilders, which
 * the Render methods return, and SubmitValues posts the selection, retrying on 503.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.ClientComm;
using System.Text;
using CyviVia.ManagementSuite.Database;
using System.Data.OleDb;
using System.Security.Cryptography;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	public class serverPerformanceCounter : serverWaitingPage
	{
		/// <summary>
		/// Instance names of the selected object, filled by GetInstanceList without empty or
		/// repeated names and sorted before rendering; cleared at the start of each lookup and on
		/// refresh.
		/// </summary>
		protected ArrayList         instAL              = new ArrayList();
		/// <summary>
		/// Rows of token (the object's name/string text) and display name (its name/localstring
		/// text); pageInit adds the two columns.
		/// </summary>
		private DataTable           dtObjects           = new DataTable();
		private DataTable           dtCounters          = new DataTable();
		/// <summary>
		/// Accumulate the table-row HTML for the three lists during one request; the Render methods
		/// return them unchanged.
		/// </summary>
		private StringBuilder       sbObjects           = new StringBuilder();
		private StringBuilder       sbInstance          = new StringBuilder();
		private StringBuilder       sbCounter           = new StringBuilder();
		/// <summary>
		/// Selections posted back in currObject, currInstance and currCounter; pageInit clears the
		/// lower levels when a higher one changes.
		/// </summary>
		private string              sCurrentObject      = string.Empty;
		private string              sCurrentInstance    = string.Empty;
		private string              sCurrentCounter     = string.Empty;
		#region public methods
		/// <summary>
		/// Parses the XML from the m_xmlDoc hidden field on every access, so each caller gets a
		/// fresh document. Returns null while the field is empty, for example before the job has
		/// finished or right after refreshPage cleared it. The null resolver keeps loading from
		/// fetching external resources.
		/// </summary>
		public XmlDocument XDPFCounters
		{
			get
			{
				XmlDocument XD = null;
				if(m_xmlDoc.Value != string.Empty)
				{
					XD = new XmlDocument();
					XD.XmlResolver = null;
					XD.LoadXml(m_xmlDoc.Value);
				}
				return XD;
			}
		}

		public string CurrentObject
		{
			get {return sCurrentObject;}
		}
		public string CurrentInstance
		{
			get {return sCurrentInstance;}
		}
		public string CurrentCounter
		{
			get {return sCurrentCounter;}
		}
		/// <summary>
		/// Reads the _operation form field that selects the branches in OnPostBack and pageInit;
		/// empty when the field is absent.
		/// </summary>
		public string Operation
		{
			get
			{
				if(Request.Form["_operation"] != null) {return Request.Form["_operation"].ToString();}
				return string.Empty;
			}
		}
		public void populateList()
		{
		}

		protected override int NumberOfCSRFTokensNeeded()
		{
			// For explicitly posting the input data, set this one extra counter
			return 1;
		}
		#endregion

		#region Event Handline Methods
		/// <summary>
		/// On the first load the page body is hidden, the /pfcounters job starts with a refresh
		/// interval of 2000, and pageInit fills only the dropdowns. The lists stay empty until a
		/// checkproviderdata postback brings the XML.
		/// </summary>
		protected override void OnRequest()
		{
			base.OnRequest();
			pagediv.Visible = false;
			Localize();
			Waiting_RefreshInterval = 2000;
			Waiting_StartJob("/pfcounters");
			pageInit();
		}
		/// <summary>
		/// Dispatches on Operation, then always runs pageInit. checkproviderdata stores the
		/// finished job's XML in xdCounters for pageInit to save, refresh restarts the job, and
		/// submit posts the selection. newObj and newInstance are handled only inside pageInit.
		/// </summary>
		protected override void OnPostBack()
		{
			base.OnPostBack();
			Localize();
			if(Operation == "checkproviderdata")
			{
				if (Waiting_JobExists)
				{
					xdCounters = CheckJob();
				}
			}
			else if(Operation == "refresh")
			{
				pagediv.Visible = false;
				refreshPage();
			}
			else if(Operation == "submit")
			{
				SubmitValues();
			}

			pageInit();
		}
		#endregion

		#region private ViewModel
		private void Localize()
		{
			pt1.title = SecurePage.GetString("pagetitle.perfcounter");
			pt1.helpTip = SecurePage.GetString("perfcounter.selectPerfCntrToMonitorLongStr");
			pt1.helpTopic = string.Format(GetL10nString("HelpCenter.BaseURL"), "hlp_alert_monitor_create");
		}

		public void pageInit()
		{
			sCurrentObject = (Request.Form["currObject"] != null)
				? Request.Form["currObject"] : string.Empty;
			sCurrentInstance = (Request.Form["currInstance"] != null)
				? Request.Form["currInstance"] : string.Empty;
			sCurrentCounter = (Request.Form["currCounter"] != null)
				? Request.Form["currCounter"] : string.Empty;

			dtObjects.Columns.Add("token", typeof(string));
			dtObjects.Columns.Add("name", typeof(string));

			dtCounters.Columns.Add("token", typeof(string));
			dtCounters.Columns.Add("name", typeof(string));

			// Unless SubmitValues or refreshPage set m_bShowErrMsg earlier in this request, any
			// old status text is cleared.
			if(!m_bShowErrMsg)
			{
				StatusMessage = "";
				m_bShowErrMsg = false;
			}

			// xdCounters is set only on a checkproviderdata postback. If the job failed, the
			// method returns here, before the lists and the polling unit dropdowns are filled. On
			// success the XML is kept in the hidden field for later postbacks.
			if(xdCounters != null)
			{
				if (Waiting_JobSuccess)
				{
					pagediv.Visible = true;
				}
				else
				{
					return;
				}

				m_xmlDoc.Value = xdCounters.OuterXml;

				DisplayObjecList("");
			}

			// A new object invalidates the instance and counter chosen for the previous one, and a
			// new instance invalidates the counter. For example, newObj with currObject=Processor
			// renders the Processor instances and counters with none selected.
			if( Operation == "newObj" || Operation == "newInstance" || Operation == "submit")
			{
				if(Operation == "newObj")
				{
					sCurrentInstance = "";
					sCurrentCounter = "";
				}
				else if(Operation == "newInstance")
				{
					sCurrentCounter = "";
				}
					
				DisplayObjecList(sCurrentObject);
				DisplayInstanceList(sCurrentObject, sCurrentInstance);
				DisplayCounterList(sCurrentObject, sCurrentInstance, sCurrentCounter);

			}
			DisplayPollingIntervalUnit();
			DisplayPollingHistoryUnit();
		}

		/// <summary>
		/// Reads all objects from the stored XML, sorts them by display name and appends one row
		/// per object to sbObjects. The row whose token equals objName gets id selObj, and both the
		/// name and the token are HTML-encoded.
		/// </summary>
		public void DisplayObjecList(string objName)
		{
			GetObjectList();
			
			// Sort by name and populate the ObjectTable
			DataView dvObj		= new DataView(dtObjects);
			dvObj.Sort = "name";

			for(int i =0 ; i < dvObj.Count; ++i)
			{
				string token	= dvObj[i]["token"].ToString();
				string itemName	= dvObj[i]["name"].ToString();
				string res		= "itemNot";
				string att		= string.Empty;
				if(objName == token)
				{
					att		= "id=\"selObj\"";
				}
				sbObjects.AppendFormat("<tr><td class={0} type=\"object\" value=\"{3}\" title=\"{1}\" nowrap {2}>{1}</td></tr>\n", res, HttpUtility.HtmlEncode(itemName), att, HttpUtility.HtmlEncode(token));
			}

		}
		/// <summary>
		/// Returns the number of instance rows appended to sbInstance, or 0 when objName is empty
		/// or the object has no instances. Sorting uses the ArrayList default comparer.
		/// </summary>
		public int DisplayInstanceList(string objName, string sInstanceName)
		{
			int count = 0;
			if(objName != string.Empty)
			{
				GetInstanceList(objName);

				if(instAL.Count > 0)
				{
					instAL.Sort();
					for(int i = 0; i < instAL.Count; ++i)
					{
						string itemName = instAL[i].ToString();
						string res		= "itemNot";
						string att		= string.Empty;
						if(sInstanceName == itemName)
						{
							att			= "id=\"selInst\"";
						}
						// The instance name serves as value, title and text; the row matching
						// sInstanceName gets id selInst.
						sbInstance.AppendFormat("<tr><td class={0} type=\"instance\" value=\"{1}\" title=\"{1}\" nowrap {2}>{1}</td></tr>\n", res,  HttpUtility.HtmlEncode(itemName), att);
					}
					count = instAL.Count;
				}
			}
			return count;
		}
		/// <summary>
		/// Works like DisplayObjecList but for the counters of objName, marking the row whose token
		/// equals sCounter with id selCounter; nothing is appended when no named counter is found.
		/// </summary>
		public void DisplayCounterList(string objName, string instName, string sCounter)
		{

			GetCounterList(objName, instName);
			if(dtCounters.Rows.Count > 0)
			{
				DataView dvCnts		= new DataView(dtCounters);
				dvCnts.Sort = "name";

				for(int i =0 ; i < dvCnts.Count; ++i)
				{
					string token	= dvCnts[i]["token"].ToString();
					string itemName	= dvCnts[i]["name"].ToString();
					string res		= "itemNot";
					string att		= string.Empty;
					if(sCounter == token)
					{
						att		= "id=\"selCounter\"";
					}
					sbCounter.AppendFormat("<tr><td class={0} type=\"counter\" value=\"{3}\" title=\"{1}\" nowrap {2}>{1}</td></tr>\n", res, HttpUtility.HtmlEncode(itemName), att, HttpUtility.HtmlEncode(token));
				}
			}
		}

		/// <summary>
		/// Rebinds the interval unit dropdown from three localized strings on each pass through
		/// pageInit that gets this far.
		/// </summary>
		public void DisplayPollingIntervalUnit()
		{
			ArrayList list = new ArrayList();
			list.Add(SecurePage.GetString("perfcounter.tbl2.checkEvery.unit1"));
			list.Add(SecurePage.GetString("perfcounter.tbl2.checkEvery.unit2"));
			list.Add(SecurePage.GetString("perfcounter.tbl2.checkEvery.unit3"));
			selectPollingIntervalUnit.DataSource = list;
			selectPollingIntervalUnit.DataBind();
		}
		/// <summary>
		/// Rebinds the history unit dropdown from two localized strings.
		/// </summary>
		public void DisplayPollingHistoryUnit()
		{
			ArrayList list = new ArrayList();
			list.Add(SecurePage.GetString("perfcounter.tbl2.keepHistory.unit1"));
			list.Add(SecurePage.GetString("perfcounter.tbl2.keepHistory.unit2"));
			selectPollingHistoryUnit.DataSource = list;
			selectPollingHistoryUnit.DataBind();
		}
		/// <summary>
		/// Adds a row for each object/name element with a non-empty localstring, using its string
		/// child as the token. An XmlException from parsing the hidden field is only logged, so the
		/// table keeps whatever was added before it.
		/// </summary>
		public void GetObjectList()
		{
			try
			{
				if(XDPFCounters != null)
				{
					XmlNodeList Items = XDPFCounters.SelectNodes("//performance-counters/service/object/name");

					foreach (XmlNode node in Items)
					{
						string value = node.SelectSingleNode("string").InnerText;
						string name = node.SelectSingleNode("localstring").InnerText;
						if(name != string.Empty)
						{
							DataRow dr = dtObjects.NewRow();
							dr[0] = value;
							dr[1] = name;
							dtObjects.Rows.Add(dr);
						}
					}
				}
				else
				{
					debugMessage("XmlResults = null");
				}
			}
			catch (XmlException xex)
			{
				debugMessage(xex.Message);
			}
		}
		/// <summary>
		/// Finds the object whose name/string equals objName and collects the text of its
		/// instances/name elements, skipping empty and repeated names.
		/// </summary>
		public void GetInstanceList(string objName)
		{
			try
			{
				instAL.Clear();
				if(XDPFCounters != null)
				{
					// XPathLiteral quotes objName so that names containing quote characters still
					// form a valid expression.
					string strExp = "//performance-counters/service/object[name/string=" + XPathLiteral(objName) + "]";
					XmlNode objNode = XDPFCounters.SelectSingleNode(strExp);
					if(objNode != null)
					{
						XmlNodeList Items = objNode.SelectNodes("instances/name");
					
						if(Items.Count > 0 )
						{
							foreach (XmlNode node in Items)
							{
								string itemName = node.InnerText;
								if(itemName != "" && !instAL.Contains(itemName))
								{
									instAL.Add(itemName);
								}
							}
						}
					}
				}
				else
				{
					debugMessage("XmlNodeList is null");
				}
			}
			catch (XmlException xex)
			{
				debugMessage(xex.Message);
			}
		}

		/// <summary>
		/// Adds a token/name row to dtCounters for each counter/name element of the matching object
		/// whose localstring is not empty.
		/// </summary>
		public void GetCounterList(string objName, string instName)
		{
			try
			{
				if(XDPFCounters != null)
				{
					string strExp = "//performance-counters/service/object[name/string=" + XPathLiteral(objName) + "]";
					XmlNode objNode = XDPFCounters.SelectSingleNode(strExp);
					if(objNode != null )
					{
						XmlNodeList Items = objNode.SelectNodes("counter/name");
						if(Items.Count > 0)
						{
							foreach (XmlNode node in Items)
							{
								string value = node.SelectSingleNode("string").InnerText;
								string name = node.SelectSingleNode("localstring").InnerText;
								if(name != "")
								{
									DataRow dr = dtCounters.NewRow();
									dr[0] = value;
									dr[1] = name;
									dtCounters.Rows.Add(dr);
								}
							}
						}
					}
				}
				else
				{
					debugMessage("XmlNodeList is null");
				}
			}
			catch (XmlException xex)
			{
				debugMessage(xex.Message);
			}
		}

		/// <summary>
		/// Builds an XPath 1.0 string literal for any value: double quotes if the value has none,
		/// otherwise single quotes if it has none, otherwise a concat of pieces. For example, a"b'c
		/// becomes concat("a", '"', "b'c").
		/// </summary>
		private static string XPathLiteral(string value)
		{
			if(!value.Contains("\""))
			{
				return "\"" + value + "\"";
			}
			if(!value.Contains("'"))
			{
				return "'" + value + "'";
			}
			return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
		}

		/// <summary>
		/// Wires up designer components before the base page initializes.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();			
			base.OnInit(e);
		}
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Returns the HTML that the Display methods built during this request, or an empty string
		/// if they did not run.
		/// </summary>
		public string RenderObjects()
		{
			return sbObjects.ToString();
		}
		public string RenderInstances()
		{
			return sbInstance.ToString();
		}

		public string RenderCounters()
		{
			return sbCounter.ToString();
		}

		/// <summary>
		/// Posts the selection to the provider page /pfcounters/active. The body is target=
		/// followed by object, instance and counter joined by '(', then the m_inputData value, e.g.
		/// target=Processor(_Total(% Processor Time followed by that data. Nothing is sent unless
		/// m_validateInput is yes.
		/// </summary>
		private void SubmitValues()
		{
			string data = m_inputData.Value.ToString();
			string param = "/pfcounters/active";
			
			string strObj = (Request.Form["currObject"] != null) ? Request.Form["currObject"] : string.Empty;
			string strInst = (Request.Form["currInstance"] != null) ? Request.Form["currInstance"] : string.Empty;
			string strCnt = (Request.Form["currCounter"] != null) ? Request.Form["currCounter"] : string.Empty;
			string bodyData = string.Format("target={0}({1}({2}", strObj, strInst, strCnt);
			bodyData = bodyData + data;
			if(m_validateInput.Value.ToString().Equals("yes"))
			{
				if(bodyData.Length > 0)
				{
					ProviderInterface.providerPage = param;
					debugMessage("m_providerInterface - Sending [" + bodyData + "] to provider");
					// A null result means the post failed and no message is set; otherwise the
					// HTTP status of the last call chooses the message.
					XmlDocument xdResults = postProvider(bodyData);

					int cbaxstatus = (xdResults == null) ? 0 : 1;

					if(cbaxstatus > 0)
					{
						if(debugT)
						{
							Response.Write("== 1st apply try ==");
						}

						debugMessage("m_btnApply_onClick(): " + CBA8Interface.CBA8InterfaceClient.getRAXferStatusString(cbaxstatus));
						Client.HTTP_STATUS status = ProviderInterface.httpstatusCode;

						switch(status)
						{
							case Client.HTTP_STATUS.STATUS_200_OK:
								debugMessage(SecurePage.GetString("perfcounter.success"));
								errorMessage(SecurePage.GetString("perfcounter.success"), 100);
								break;
							case Client.HTTP_STATUS.STATUS_401_UNAUTHORIZED:
							case Client.HTTP_STATUS.STATUS_402_PAYMENT_REQUIRED:
								debugMessage("Status code is: " + ProviderInterface.httpstatusCode.ToString());
								errorMessage(SecurePage.GetString("error.unauthorized"), 4);
								break;
							// A 503 is retried, for up to three posts in all, and a third 503
							// reports that real-time data could not be gathered. Any other status
							// code leaves the status message unchanged.
							case Client.HTTP_STATUS.STATUS_503_SERVICE_UNAVAILABLE:
								xdResults = postProvider(bodyData);
								cbaxstatus = (xdResults == null) ? 0 : 1;
								if(cbaxstatus > 0)
								{
									if(debugT)
									{
										Response.Write("== 2rd apply try ==");
									}

									status = ProviderInterface.httpstatusCode;

									switch(status)
									{
										case Client.HTTP_STATUS.STATUS_200_OK:
											debugMessage(SecurePage.GetString("perfcounter.success"));
											errorMessage(SecurePage.GetString("perfcounter.success"), 100);
											break;
										case Client.HTTP_STATUS.STATUS_401_UNAUTHORIZED:
										case Client.HTTP_STATUS.STATUS_402_PAYMENT_REQUIRED:
											debugMessage("Status code is: " + ProviderInterface.httpstatusCode.ToString());
											errorMessage(SecurePage.GetString("error.unauthorized"), 4);
											break;
										case Client.HTTP_STATUS.STATUS_503_SERVICE_UNAVAILABLE:
											xdResults = postProvider(bodyData);
											cbaxstatus = (xdResults == null) ? 0 : 1;
											if(cbaxstatus > 0)
											{
												if(debugT)
												{
													Response.Write("== 3rd apply try ==");
												}
												status = ProviderInterface.httpstatusCode;
												switch(status)
												{
													case Client.HTTP_STATUS.STATUS_200_OK:
														debugMessage(SecurePage.GetString("perfcounter.success"));
														errorMessage(SecurePage.GetString("perfcounter.success"), 100);
														break;
													case Client.HTTP_STATUS.STATUS_401_UNAUTHORIZED:
													case Client.HTTP_STATUS.STATUS_402_PAYMENT_REQUIRED:
														debugMessage("Status code is: " + ProviderInterface.httpstatusCode.ToString());
														errorMessage(SecurePage.GetString("error.unauthorized"), 4);
														break;
													case Client.HTTP_STATUS.STATUS_503_SERVICE_UNAVAILABLE:
														errorMessage("503: " + SecurePage.GetString("perfcounter.errorGatheringRealTimeData"), 4);
														break;
												}
											}
											break;
									}
								}
								break;
						}
					}
				}
			}
			else
			{
				debugMessage("Input for lower / upper threshold is invalid!");
			}
			
			// Now clear the edit control
			textBoxLowThreshold.Enabled = false;
			textBoxLowThreshold.Text = string.Empty;
			textBoxHiThreshold.Enabled = false;
			textBoxHiThreshold.Text = string.Empty;

			m_bShowErrMsg = true;
		}

		/// <summary>
		/// Does nothing while a job is still pending. Otherwise it drops the cached instances and
		/// XML, so XDPFCounters returns null, and starts a new /pfcounters job. The lists fill
		/// again once a checkproviderdata postback brings the new result.
		/// </summary>
		private void refreshPage()
		{
			if (Waiting_JobExists)
			{
				return;
			}

			instAL.Clear();

			m_xmlDoc.Value = "";
			
			Waiting_StartJob("/pfcounters");

			DisplayObjecList("");

			// Now clear the edit control
			textBoxLowThreshold.Enabled = false;
			textBoxLowThreshold.Text = string.Empty;
			textBoxHiThreshold.Enabled = false;
			textBoxHiThreshold.Text = string.Empty;

			m_bShowErrMsg = true;
		}
		#endregion
		#region Controls
		protected System.Web.UI.HtmlControls.HtmlGenericControl _body;
		protected DropDownList selectPollingIntervalUnit;
		protected DropDownList selectPollingHistoryUnit;
		protected TextBox textBoxLowThreshold;
		protected TextBox textBoxHiThreshold;
		protected System.Web.UI.HtmlControls.HtmlInputHidden	m_inputData;
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_lang;
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_usr;
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_pwd;
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_flag;
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_validateInput;

		/// <summary>
		/// Holds the provider XML between postbacks; XDPFCounters reads only this value.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_xmlDoc;
		protected System.Web.UI.HtmlControls.HtmlInputHidden	m_HitCount;
		protected System.Web.UI.HtmlControls.HtmlInputHidden	m_HitCountEmpty;
		protected System.Web.UI.HtmlControls.HtmlGenericControl pagediv = new System.Web.UI.HtmlControls.HtmlGenericControl();

		/// <summary>
		/// Set during a request to keep the status message that pageInit would otherwise clear.
		/// </summary>
		protected bool m_bShowErrMsg;
		protected PageTitle pt1;
		#endregion
		#region field problem

		private bool debugT;
		/// <summary>
		/// Result of the provider job, set only on a checkproviderdata postback.
		/// </summary>
		XmlDocument xdCounters;
		#endregion
	}
}
