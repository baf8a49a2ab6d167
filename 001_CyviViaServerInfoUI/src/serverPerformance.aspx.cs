/*
 * Renders a server's performance-counter page. It reads the active counters from the
 * "/pfcounters/active" provider, writes them as an HTML table, fills a drop-down with them and
 * embeds a Flash line chart for the chosen counter. CntrNodeList fetches the provider's counter
 * nodes, retrying on 503 errors, and caches them once a fetch returns data. PopulateCntrList and
 * PopulateActiveCntrTabel both read from that cache. PopulateCntrList sets bNoAvailableCntr, which
 * pageInit and the shared delete/acknowledge handler use to enable both buttons. realHisSwitch is
 * set by the postback hook and the radio and drop-down handlers, and picks live or history mode
 * for the chart that DramGraph and MakeGraphData write.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using CyviVia.WebConsole.ClientComm;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.Controls;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;

using CBA8Interface;


namespace CyviVia.ServerInfo.UI
{
	public class serverPerformance : MonitorPage
	{
		protected System.Web.UI.WebControls.RadioButtonList m_rbList;
		protected System.Web.UI.WebControls.DropDownList m_ddList;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_inputData;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_lang;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_usr;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_pwd;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_flag;
		protected System.Web.UI.HtmlControls.HtmlInputHidden _JobID;
		protected System.Web.UI.HtmlControls.HtmlInputHidden _refreshCount;
		protected System.Web.UI.WebControls.Button m_btnDelete;
		protected System.Web.UI.WebControls.Button m_btnAcknowledge;

		protected HttpWebRequest m_httpRequest;
		/// <summary>
		/// Guards CntrNodeList. It is set only after a provider read returns data, so a read that
		/// returns no data is tried again on the next access.
		/// </summary>
		protected bool bProviderQueried;					//used to limit multiple call to provider when mulitple call to xmlNodeList
		protected bool bNoCounterActive;
		protected bool m_bShowErrMsg;
		/// <summary>
		/// True when PopulateCntrList found at least one counter with a non-empty description. In
		/// that case the Delete and Acknowledge buttons are enabled, and when it is false they are
		/// disabled.
		/// </summary>
		private bool bNoAvailableCntr;
		protected string m_strErr = string.Empty;			//to contain error message
		/// <summary>
		/// Cached result of CntrNodeList. It stays null when every attempt fails or the last
		/// attempt still reports a 503.
		/// </summary>
		protected XmlNodeList m_cntrNodeList;
		/// <summary>
		/// When true, the retry and delete/acknowledge paths write progress markers straight into
		/// the response.
		/// </summary>
		private bool debugT = false;

		public string ErrorMessage
		{
			get { return m_strErr; }
		}
		/// <summary>
		/// Makes up to three provider reads. There is a 5-second sleep before each retry, so a
		/// single access can block the request for about 10 seconds.
		/// </summary>
		public System.Xml.XmlNodeList CntrNodeList
		{
			get
			{
				// Populates provider data only once
				if ( !(bProviderQueried) ) 
				{
					if (debugT)
					{
						Response.Write("== 1st try ==");
					}
					// Each ChangeProvider call reloads pShell.ProviderData, which the following
					// lines inspect for LDPROV error tags.
					pShell.ChangeProvider("/pfcounters/active");
					if (pShell.ProviderData != null)
					{
						String cntrErr = SecurePage.GetString("perfcounter.errorGatheringRealTimeData");
						String errTags = CollectErrorTags(pShell.ProviderData);

						// Error tags without "503" on the first read set m_strErr to the 503
						// gathering-error message and leave the list null. Tags that contain "503"
						// start the retry chain.
						if ( !(errTags.Equals(string.Empty)) )
						{
							if (-1 != errTags.IndexOf("503"))
							{
								if (debugT)
								{
									Response.Write("== 2nd try ==");
								}
								//delay 5 seconds for 1st try
								//clear out none 200ok status
								m_StatusMsg.Text = string.Empty;
								System.Threading.Thread.Sleep(5000);
								pShell.ChangeProvider("/pfcounters/active");
	                    
								if (pShell.ProviderData != null)
								{
									errTags = CollectErrorTags(pShell.ProviderData);

									// On the second read, error tags without "503" still take the
									// counter nodes from the returned document.
									if ( !(errTags.Equals(string.Empty)) )
									{
										if (-1 != errTags.IndexOf("503"))
										{
											if (debugT)
											{
												Response.Write("== 3rd try ==");
											}
											//delay 5 seconds for 2nd try
											//clear out none 200ok status
											m_StatusMsg.Text = string.Empty;
											System.Threading.Thread.Sleep(5000);
											pShell.ChangeProvider("/pfcounters/active");

											if (pShell.ProviderData != null) 
											{
												errTags = CollectErrorTags(pShell.ProviderData);
	                              
												if ( !(errTags.Equals(string.Empty)) )
												{
													// After the third read, a remaining 503 becomes the
													// user-visible error and the list stays null. Any
													// other error text still yields the counter nodes.
													if (-1 == errTags.IndexOf("503"))
						                                m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
													else
		                                                m_strErr = m_Info.formatErrorMessage("503: "+cntrErr, 4); 
												//error:PerfCGI return 503 , show error message

												}
												else
												{
													m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
												}
											}
										} 
										else
										{
											m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
										}
									}
									else
									{
										m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
									}

								} 
							} 
							else
							{
								m_strErr = m_Info.formatErrorMessage("503: "+cntrErr, 4);
							}
                                                
						} 
						else
						{
							m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
						}
	                    
						// Set whenever the first read returned data, even if the retries ended in
						// an error, so later accesses reuse the same outcome rather than fetching
						// again.
						bProviderQueried = true;
					} 
					else
					{
						//delay 5 seconds for 1st try
						System.Threading.Thread.Sleep(5000);
						pShell.ChangeProvider("/pfcounters/active");
	                    
						if (pShell.ProviderData != null) 
						{
							m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
	                       
						} 
					}

				}
            
				return m_cntrNodeList;

			}
		}

		public string JobID
		{
			get { return _JobID.Value; }
			set { _JobID.Value = value; }
		}

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		/// <summary>
		/// Prepares the page on every request and postback. On a first request it also labels the
		/// radio items, loads the counter drop-down and sets up both buttons.
		/// </summary>
		public void pageInit()
		{
			// m_bShowErrMsg is set by the delete/acknowledge handler. While it is true, the status
			// message from that action is kept rather than cleared.
			if (!m_bShowErrMsg)
			{
				StatusMessage = "";
				m_bShowErrMsg = false;
			}
			pagediv.Visible  = true;

			if ( !IsPostBack ) 
			{
				if(m_rbList.Items[0] != null) 
				{
					// The labels are padded with spaces, which is why the change handlers trim the
					// selected text before comparing it.
					m_rbList.Items[0].Text = " " + SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData") + "      ";
				}
				if(m_rbList.Items[1] != null) 
				{
					m_rbList.Items[1].Text = " " + SecurePage.GetString("perfcountermonitored.tbl2.viewHisData") + "      ";
				}

				// Must run before the button setup below, because it sets bNoAvailableCntr, which
				// decides whether the buttons are enabled.
				PopulateCntrList();
				if (m_btnDelete != null) 
				{
					m_btnDelete.Text = SecurePage.GetString("perfcountermonitored.button.delete");
					// The client-side doDelete script runs before the postback that reaches
					// m_btnDeleteAck_OnClick.
					m_btnDelete.Attributes.Add("OnClick", "doDelete();");
				}
				if (m_btnDelete != null) {
					if (!bNoAvailableCntr) 
					{
						m_btnDelete.Enabled = false;
					} 
					else 
					{
						m_btnDelete.Enabled = true;
					}
				}
				if (m_btnAcknowledge != null) 
				{
					m_btnAcknowledge.Text = SecurePage.GetString("perfcountermonitored.button.acknowledge");
					m_btnAcknowledge.Attributes.Add("OnClick", "doAcknowledge();");
				}
				if (m_btnAcknowledge != null) 
				{
					if (!bNoAvailableCntr) 
					{
						m_btnAcknowledge.Enabled = false;
					} 
					else 
					{
						m_btnAcknowledge.Enabled = true;
					}
				}
			}
		}
		protected override void OnRequest()
 		{
			debugMessage("serverPerformance() OnRequest()");
			base.OnRequest();    
            
            //return if the monitoring agent is not installed
			if (!MonitoringInstalled)
			{
				m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
				pagediv.Visible  = false;
				return;
			}  
			
			pageInit();
		}

		protected override void OnPostBack()
		{
			debugMessage("serverPerformance() OnPostBack()");
			base.OnPostBack();
            pageInit(); 
			// Index 0 is the real-time item, so any higher index selects history mode for the
			// chart.
			if (m_rbList.SelectedIndex > 0)
			{
				this.realHisSwitch = "interval=0";
			}
		}

		/// <summary>
		/// Fills one display row from a counter node. The hash is cleared first because the caller
		/// reuses one Hashtable for every row. Text values are HTML-encoded here, so the table
		/// writer inserts them as they are.
		/// </summary>
		public void LoadRowFromNode(XmlNode counter, ref Hashtable hash)
		{
			hash.Clear();
			hash["magicWord"] = counter.SelectSingleNode("keyword") == null ? "" : HttpUtility.HtmlEncode(counter.SelectSingleNode("keyword").InnerText);
			hash["description"] = counter.SelectSingleNode("description") == null ? "" : HttpUtility.HtmlEncode(counter.SelectSingleNode("description").InnerText);
            
			if (counter.SelectSingleNode("intervalSeconds") != null)
			{
				// An empty intervalSeconds is read as 0. Non-numeric text makes Convert.ToInt32
				// throw a FormatException.
				string strIntervalSeconds = counter.SelectSingleNode("intervalSeconds").InnerText == "" ? "0" : counter.SelectSingleNode("intervalSeconds").InnerText;
				// Integer division picks the largest whole unit. For example, 7200 gives "2" with
				// the hour unit, 90 gives "1" with the minute unit, and 45 stays "45" with the
				// second unit.
				if (Convert.ToInt32(strIntervalSeconds) >= 3600)
				{
					hash["checkEvery"] = Convert.ToString(Convert.ToInt32(strIntervalSeconds) / 3600)+" "+SecurePage.GetString("perfcounter.tbl2.checkEvery.unit3");  //Hour
				}
				else if (Convert.ToInt32(strIntervalSeconds) >= 60)
				{
					hash["checkEvery"] = Convert.ToString(Convert.ToInt32(strIntervalSeconds) / 60)+" "+SecurePage.GetString("perfcounter.tbl2.checkEvery.unit2"); //min
				}
				else
				{
					hash["checkEvery"] = HttpUtility.HtmlEncode(strIntervalSeconds)+" "+SecurePage.GetString("perfcounter.tbl2.checkEvery.unit1");  //sec
				}
			}
			else
			{
				hash["checkEvery"] = "&nbsp;";
			}

			if (counter.SelectSingleNode("historyDays") != null)
			{
				// Despite its name, this value is compared in seconds. For example, 1209600 is at
				// least 604800 and gives "2" weeks, 172800 gives "2" days, and anything under
				// 86400 gives "0" days.
				string strHistoryDays = counter.SelectSingleNode("historyDays").InnerText == "" ? "0" : counter.SelectSingleNode("historyDays").InnerText;
				if (Convert.ToInt32(strHistoryDays) >= (7*24*60*60))//week = 7*24*60*60
				{
					hash["historylength"] = Convert.ToString(Convert.ToInt32(strHistoryDays) / (7*24*60*60))+" "+SecurePage.GetString("perfcounter.tbl2.keepHistory.unit2");
				}
				else
				{
					hash["historylength"] = Convert.ToString(Convert.ToInt32(strHistoryDays) / (24*60*60))+" "+SecurePage.GetString("perfcounter.tbl2.keepHistory.unit1");
				}
			}
			else
			{
				hash["historylength"] = "&nbsp;";
			}

			// A missing alertCount still produces the unit text, preceded by a space.
			string strAlertCount = counter.SelectSingleNode("alertCount") == null ? "" : HttpUtility.HtmlEncode(counter.SelectSingleNode("alertCount").InnerText);
			hash["alertCount"] = strAlertCount+" "+SecurePage.GetString("perfcounter.tbl2.alertOutOfRangeUnit");
            
			hash["loThreshold"] = counter.SelectSingleNode("loThreshold") == null ? "&nbsp;" : HttpUtility.HtmlEncode(counter.SelectSingleNode("loThreshold").InnerText);
			// A threshold node with empty text is turned into "&nbsp;" as well, so the table cell
			// never collapses.
			if (hash["loThreshold"].ToString() == string.Empty)
			{
				hash["loThreshold"] = "&nbsp;";
			}
			hash["hiThreshold"] = counter.SelectSingleNode("hiThreshold") == null ? "&nbsp;" : HttpUtility.HtmlEncode(counter.SelectSingleNode("hiThreshold").InnerText);
			if (hash["hiThreshold"].ToString() == string.Empty)
			{
				hash["hiThreshold"] = "&nbsp;";
			}
            
			hash["healthState"] = counter.SelectSingleNode("health") == null ? "&nbsp;" : HttpUtility.HtmlEncode(counter.SelectSingleNode("health").InnerText);
			// Only a health of "2" or an empty string gets the blank icon. A missing health node
			// yields "&nbsp;", which is not empty, so it gets the warning icon.
			if ( ((string)hash["healthState"] != string.Empty) && ((string)hash["healthState"] != "2") )
			{
				hash["healthStateIcon"] = "img/warning.gif";
			}
			else
			{
				hash["healthStateIcon"] = "img/blank.gif";
			}
		}

		/// <summary>
		/// Writes the counter table rows straight into the response at the point where the page
		/// calls it. Only XmlException is caught, and it is logged rather than shown.
		/// </summary>
		public void PopulateActiveCntrTabel() 
		{
			try 
			{
				XmlNodeList cntrNodeList = CntrNodeList;

				System.Text.StringBuilder sb = new System.Text.StringBuilder();
                          
				if (cntrNodeList == null || cntrNodeList.Count == 0) 
				{
					// With no counters, a single row spanning all six columns links to the
					// add-counter page for this server. The server name is URL-encoded for the
					// query string.
					sb.AppendFormat("<tr><td class=listitem colspan=\"6\">{0}  <a href=\"serverPerformanceCounter.aspx?cidn={1}&amp;m={2}\">{3}</a></td></tr>", SecurePage.GetString("perfcountermonitored.tbl1.noCntr"), ServerId, HttpUtility.UrlEncode(ServerName), SecurePage.GetString("perfcountermonitored.tbl1.addCounter"));
				} 
				else
				{
					// incCtr gives each checkbox a unique id, so its label's "for" attribute
					// points at the right box.
					int incCtr = 0;
					Hashtable hash = new Hashtable();
					foreach (XmlNode counter in cntrNodeList)
					{
						LoadRowFromNode( counter, ref hash);
						// Display them all
						sb.Append("<tr>");
						sb.Append("<td class=itemnot nowrap>");
						// The checkbox value is the encoded keyword, and the health attribute
						// carries the raw health state. The client scripts read these through
						// enableDelAckBtn and the delete and acknowledge calls.
						sb.AppendFormat("<input name=\"inputSelected\" id=\"inputSelected{0}\" Value=\"{1}\" type=\"checkbox\" health=\"{2}\" onclick=\"enableDelAckBtn();\" />",incCtr, hash["magicWord"], hash["healthState"]);
						sb.AppendFormat("<img align=\"absmiddle\" border=\"0\" src=\"{0}\" width=\"16\">",hash["healthStateIcon"]);
						sb.Append("&nbsp;");
						sb.AppendFormat("<label hidefocus=\"true\" for=\"inputSelected{0}\">{1}</label></td>",incCtr, hash["description"]);
						sb.AppendFormat("<td class=listitem>{0}</td>",hash["checkEvery"]);
						sb.AppendFormat("<td class=listitem>{0}</td>",hash["historylength"]);
						sb.AppendFormat("<td class=listitem>{0}</td>",hash["alertCount"]);
						sb.AppendFormat("<td class=listitem align=\"Right\">{0}</td>",hash["loThreshold"]);
						sb.AppendFormat("<td class=listitem align=\"Right\">{0}</td>",hash["hiThreshold"]);
						sb.Append("</tr>\n");
						incCtr++;
                    
					}
				}

				Response.Write(sb.ToString());
			} 
			catch (XmlException ex)
			{
				debugMessage(ex.Message);
			}
        
        
		}
		/// <summary>
		/// cntrHT maps each counter keyword to its description and feeds the drop-down items.
		/// </summary>
		protected ArrayList cntrAL = new ArrayList();
		protected Hashtable descMagicTbl = new Hashtable();
		/// <summary>
		/// "interval=2000" selects the live chart, and "interval=0" selects the history chart. The
		/// live chart is the default until a postback with history selected, or a radio or
		/// drop-down change event, sets the value.
		/// </summary>
		protected string realHisSwitch = "interval=2000";
		protected Hashtable cntrHT = new Hashtable();
          
		/// <summary>
		/// Rebuilds the drop-down from the cached counter nodes and sets bNoAvailableCntr.
		/// </summary>
		public void PopulateCntrList()
		{
			cntrHT.Clear();
			m_ddList.Items.Clear();
			try 
			{
				XmlNodeList cntrNodeList = CntrNodeList;
				if ( cntrNodeList != null ) 
				{
					foreach (XmlNode counter in cntrNodeList)
					{
						string strDescription = counter.SelectSingleNode("description") == null ? "" : counter.SelectSingleNode("description").InnerText;
						string strMagiWord = counter.SelectSingleNode("keyword") == null ? "" : counter.SelectSingleNode("keyword").InnerText;
						
						// Counters without a description are left out of both the drop-down and
						// the count that enables the buttons.
						if (strDescription != "")
						{
							// A duplicate keyword makes Hashtable.Add throw. The bare catch then
							// leaves the drop-down empty and bNoAvailableCntr unchanged.
							cntrHT.Add(strMagiWord, strDescription);
						}
					}
                          
				}

				if (cntrHT.Count == 0) 
				{
					bNoAvailableCntr = false;
				} 
				else 
				{
					bNoAvailableCntr = true;
					// A Hashtable has no defined order, so the drop-down items may not follow the
					// provider's order.
					IDictionaryEnumerator de = cntrHT.GetEnumerator();
					while (de.MoveNext())
					{
						m_ddList.Items.Add(new ListItem(de.Value.ToString(), de.Key.ToString()));
					}
				}
			} 
			catch (XmlException ex) 
			{
				debugMessage(ex.Message);
			} 
			catch 
			{
			}
		}

		protected int _refreshInterval = 1000;
		public int RefreshInterval
		{
			set { _refreshInterval = value; }
			get { return _refreshInterval; }
		}
		/// <summary>
		/// Stored in a hidden input so it survives postbacks. Non-numeric text in that field makes
		/// the getter throw a FormatException.
		/// </summary>
		public int RefreshCount
		{
			set { _refreshCount.Value = Convert.ToString(value); }
			get { return Convert.ToInt32(_refreshCount.Value); }
		}
		/// <summary>
		/// Turns the selected drop-down value into a counter name for the chart URL, then writes
		/// the chart markup.
		/// </summary>
		public void DramGraph()
		{
			
			if(m_ddList != null && m_ddList.Items.Count > 0 && m_ddList.SelectedItem != null)
			{
				string url = "";
				String s = m_ddList.SelectedItem.Value.ToString();
				char[] charArray = new char[256];
				if (CyviVia.WebConsole.ClientComm.Info.IsEBAAgent(IPAddr))
				{
					url = "http%3A%2F%2F"+ServerName+":"+ServerPort.ToString()+"/CommonMonitor/";
				}
				else
				{
					url = "http%3A%2F%2F"+ServerName+":"+ServerPort.ToString()+"/LDClient/";
				}

				int rs_idx = 0;
				// Each character is copied into a 256-slot buffer, with some characters rewritten.
				// For example, "Processor(_Total)\% Processor Time" becomes
				// "Processor%28_Total%29_%25%20Processor%20Time".
				for (int str_idx = 0; str_idx < s.Length && rs_idx < charArray.Length; str_idx++) 
				{
					// Path and wildcard characters, as well as the backslash, each become one
					// underscore.
					if (s[str_idx] == ':' || s[str_idx] == '/' || s[str_idx] == '<' || s[str_idx] == '>' || s[str_idx] == '|' || s[str_idx] == '*' || s[str_idx] == '?' || s[str_idx] == '"')
					{
						charArray[rs_idx++] = '_';
					}
					else if (s[str_idx] == '\\')
					{
						charArray[rs_idx++] = '_';
					} 
					else if (s[str_idx] == '(') 
					{
						// Multi-character replacements write three slots and leave rs_idx on the
						// next free slot.
						charArray[rs_idx] = '%';
						charArray[++rs_idx] = '2';
						charArray[++rs_idx] = '8';
						rs_idx++;
					}
					else if (s[str_idx] == ')') 
					{
						charArray[rs_idx] = '%';
						charArray[++rs_idx] = '2';
						charArray[++rs_idx] = '9';
						rs_idx++;
					}
					else if (s[str_idx] == '%') 
					{
						charArray[rs_idx] = '%';
						charArray[++rs_idx] = '2';
						charArray[++rs_idx] = '5';
						rs_idx++;
					}
					else if (s[str_idx] == ' ') 
					{
						charArray[rs_idx] = '%';
						charArray[++rs_idx] = '2';
						charArray[++rs_idx] = '0';
						rs_idx++;
					}
					else if (s[str_idx] == '#') 
					{
						// "#" is written as three pipe characters.
						charArray[rs_idx] = '|';
						charArray[++rs_idx] = '|';
						charArray[++rs_idx] = '|';
						rs_idx++;
					}
					else 
					{
						charArray[rs_idx++] = s[str_idx];
					}
				}

				// Only the filled slots are copied, so the resulting string has no trailing null
				// characters.
				char[] realArray = new char[rs_idx];
				for (int i = 0 ; i < rs_idx ; ++i)
					realArray[i] = charArray[i];

				String cName1 = new string(realArray);
				debugMessage("cName1:"+cName1);
				// An empty selection value produces an empty name and no chart.
				if (!cName1.Equals(""))
				{
					MakeGraphData(url,cName1,realHisSwitch);
				}
			}
		}

		/// <summary>
		/// Writes an object element with an embed element inside it to the response. Both carry the
		/// same FlashVars: the cross-domain file and the data URL under the agent path, the counter
		/// name, the interval switch and fixed chart styling.
		/// </summary>
		public void MakeGraphData(string url,string regName,string rhSwitch)
		{    
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append ("<object classid=\"clsid:d27cdb6e-ae6d-11cf-96b8-444553540000\"");
			sb.Append ("\t codebase=\"http://fpdownload.macromedia.com/pub/shockwave/cabs/flash/swflash.cab#version=7,0,0,0\"");
			sb.Append ("\t id=\"Linechart1\"");
			sb.Append ("\t width=\"570\"");
			sb.Append ("\t height=\"250\"");
			sb.Append ("\t align=\"middle\"");
			sb.Append ("\t VIEWASTEXT>");
			sb.Append ("<param name=\"allowScriptAccess\"");
			sb.Append ("\t value=\"sameDomain\" />");
			sb.Append ("<param name=\"FlashVars\"");
			sb.Append ("\t value=\"show_status=0&crossdomain_url=");
			sb.Append (url);
			sb.Append ("crossdomain.xml&default_url=");
			sb.Append (url);
			// Every server type other than "UNIX" reads its data from PERFCGI.exe, while UNIX
			// servers use PerfCounterData.cgi. The embed markup below repeats this choice.
			if (ServerType != "UNIX")
			{
				sb.Append ("PERFCGI.exe&counter=");
			}
			else
			{
				sb.Append ("PerfCounterData.cgi&counter=");
			}

			sb.Append (regName);
			sb.Append ("&");
			// rhSwitch is either "interval=2000" for live data or "interval=0" for history.
			sb.Append (rhSwitch);
			sb.Append ("&back_color=0x222222&border_color=0x777777&border_width=1&grid_color=0x505050&grid_width=1&interval_per_mc=30&label_text_color=0x505050&line_color=0xa8b50a&line_width=2&maxthreshcolor=0xCCCC00&maxthreshold=%2D1&maxuptonow=100&refresh=1&maxwarnthreshcolor=0xCCCC00&maxwarnthreshold=%2D1&min_value=0&minthreshcolor=0xCCCC00&minthreshold=%2D1&minwarnthreshcolor=0xCCCC00&minwarnthreshold=%2D1&scroll_rate=250&shadow_color=0xa5c000&shadow_len=8&shadow_type=0&show_digits=1&show_time=1&time_text_color=0xc0c0c0&unit_label=&\" />");
			sb.Append ("<param name=\"movie\" value=\"Linechart.swf\" />");
			sb.Append ("<param name=\"quality\" value=\"high\" />");
			sb.Append ("<PARAM name=\"wmode\" value=\"transparent\">");
			sb.Append ("<param name=\"bgcolor\" value=\"#ffffff\" />");
			sb.Append ("<embed src=\"Linechart.swf\"");
			sb.Append ("\tFlashVars=\"show_status=0&crossdomain_url=");
			sb.Append (url);
			sb.Append ("crossdomain.xml&default_url=");
			sb.Append (url);
			if (ServerType != "UNIX")
			{
				sb.Append ("PERFCGI.exe&counter=");
			}
			else
			{
				sb.Append ("PerfCounterData.cgi&counter=");
			}
			sb.Append (regName);
			sb.Append ("&");
			sb.Append (rhSwitch);
			sb.Append ("&back_color=0x222222&border_color=0x777777&border_width=1&grid_color=0x505050&grid_width=1&interval_per_mc=30&label_text_color=0x505050&line_color=0xa8b50a&line_width=2&maxthreshcolor=0xCCCC00&maxthreshold=%2D1&maxuptonow=100&refresh=1&maxwarnthreshcolor=0xCCCC00&maxwarnthreshold=%2D1&min_value=0&minthreshcolor=0xCCCC00&minthreshold=%2D1&minwarnthreshcolor=0xCCCC00&minwarnthreshold=%2D1&scroll_rate=250&shadow_color=0xa5c000&shadow_len=8&shadow_type=0&show_digits=1&show_time=1&time_text_color=0xc0c0c0&unit_label=&\"");
			sb.Append ("\t width=\"570\"");
			sb.Append ("\t height=\"250\"");
			sb.Append ("\t id=\"Linechart\"");
			sb.Append ("\t align=\"middle\"");
			sb.Append ("\t wmode=\"transparent\"");
			sb.Append ("\t swLiveConnect=\"true\"");
			sb.Append ("\t allowScriptAccess=\"sameDomain\"");
			sb.Append ("\t type=\"application/x-shockwave-flash\"");
			sb.Append ("\t pluginspace=\"http://www.macromedia.com/go/getflashplayer\" />"); 
			sb.Append ("</object>");
			Response.Write (sb.ToString());
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs before the base OnInit, so the control event handlers are
			// attached before any postback events are raised.
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_rbList.SelectedIndexChanged += new System.EventHandler(this.m_rbList_SelectedIndexChanged);
			this.m_ddList.SelectedIndexChanged += new System.EventHandler(this.m_ddList_SelectedIndexChanged);
			this.m_btnDelete.Click += new System.EventHandler(this.m_btnDeleteAck_OnClick);
			this.m_btnAcknowledge.Click += new System.EventHandler(this.m_btnDeleteAck_OnClick);

		}
		#endregion

		/// <summary>
		/// Chooses the chart mode from the radio list, because changing the counter keeps whichever
		/// mode is currently selected.
		/// </summary>
		private void m_ddList_SelectedIndexChanged(object sender, System.EventArgs e)
		{ 
			// ListItem.ToString returns the item text. It is trimmed because pageInit padded the
			// labels with spaces.
			String selRadio = m_rbList.SelectedItem.ToString().Trim();
			String radioART = SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData");
			if (selRadio.Equals(radioART)) 
			{
				base.Trace.Write(m_ddList.SelectedItem.ToString());
				base.Trace.Write(m_rbList.SelectedItem.ToString());
				this.realHisSwitch = "interval=2000";
			} 
			else 
			{
				base.Trace.Write(m_ddList.SelectedItem.ToString());
				base.Trace.Write(m_rbList.SelectedItem.ToString());
				this.realHisSwitch = "interval=0";
			}
		}

		/// <summary>
		/// Switches between live and history mode by comparing the trimmed radio text with the
		/// localized real-time label.
		/// </summary>
		private void m_rbList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			String selRadio = m_rbList.SelectedItem.ToString().Trim();
			String radioART = SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData");
			if (selRadio.Equals(radioART)) 
			{
				base.Trace.Write(m_rbList.SelectedItem.ToString());
				this.realHisSwitch = "interval=2000";
			} 
			else 
			{
				base.Trace.Write(m_rbList.SelectedItem.ToString());
				this.realHisSwitch = "interval=0";
			}
		}

		/// <summary>
		/// Shared by the Delete and Acknowledge buttons. The client script fills m_inputData with
		/// the request body and sets m_flag to "1" to ask for a post to the provider.
		/// </summary>
		private void m_btnDeleteAck_OnClick(object sender, System.EventArgs e)
		{
			String data = (m_inputData.Value).ToString();
			String providerProvidor = "/pfcounters/active";
			String providerData = data;
            
			if ( (m_flag.Value.ToString()).Equals("1"))
			{
				this.ProviderInterface.providerPage = providerProvidor;
				debugMessage("m_providerInterface - Sending [" + providerData + "] to provider");
               
				// A null response from postProvider gives a status of 0, which skips all status
				// handling and the error flag.
				int raXferStatus = (postProvider(providerData) == null) ? 0 : 1;

				if ( raXferStatus>0 )
				{
					if (debugT)
					{
						Response.Write("==1st try to delete/ack==");
					}
					debugMessage("m_btnDelete_OnClick: " + CBA8InterfaceClient.getRAXferStatusString(raXferStatus));

					Client.HTTP_STATUS theHttpStatusCode = this.ProviderInterface.httpstatusCode;

					// Success ends the handling, 401 and 403 show the unauthorized message, and
					// 503 re-posts the same data at once, with no delay. The post is made at most
					// three times in total.
					switch (theHttpStatusCode)
					{
						case Client.HTTP_STATUS.WEBDAV_STATUS_SUCCESS:
							break;
						case Client.HTTP_STATUS.WEBDAV_STATUS_FORBIDDEN:
						case Client.HTTP_STATUS.WEBDAV_STATUS_UNAUTHORIZED:
							debugMessage("Status code is: " + this.ProviderInterface.httpstatusCode.ToString() );
							m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("error.unauthorized"), 4);
							break;

						case Client.HTTP_STATUS.WEBDAV_STATUS_SERVICE_UNAVAILABLE:
							raXferStatus = (postProvider(providerData) == null) ? 0 : 1;
							if ( raXferStatus>0 ) 
							{
								if (debugT)
								{
									Response.Write("==2nd try to delete/ack==");
								}
								theHttpStatusCode = this.ProviderInterface.httpstatusCode;
					
								switch (theHttpStatusCode)
								{
									case Client.HTTP_STATUS.WEBDAV_STATUS_SUCCESS:
										break;
									case Client.HTTP_STATUS.WEBDAV_STATUS_FORBIDDEN:
									case Client.HTTP_STATUS.WEBDAV_STATUS_UNAUTHORIZED:
										debugMessage("Status code is: " + this.ProviderInterface.httpstatusCode.ToString() );
										m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("error.unauthorized"), 4);
										break;

									case Client.HTTP_STATUS.WEBDAV_STATUS_SERVICE_UNAVAILABLE:
										raXferStatus = (postProvider(providerData) == null) ? 0 : 1;
										if ( raXferStatus>0 ) 
										{
											if (debugT)
											{
												Response.Write("==3rd try to delete/ack==");
											}
											theHttpStatusCode = this.ProviderInterface.httpstatusCode;
                            
											switch (theHttpStatusCode)
											{
												case Client.HTTP_STATUS.WEBDAV_STATUS_SUCCESS:
													break;
												case Client.HTTP_STATUS.WEBDAV_STATUS_FORBIDDEN:
												case Client.HTTP_STATUS.WEBDAV_STATUS_UNAUTHORIZED:
													debugMessage("Status code is: " + this.ProviderInterface.httpstatusCode.ToString() );
													m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("error.unauthorized"), 4);
													break;

												// A third 503 in a row becomes the visible
												// gathering-error message.
												case Client.HTTP_STATUS.WEBDAV_STATUS_SERVICE_UNAVAILABLE:
													//error:PerfCGI return 503 , show error message
													m_strErr = m_Info.formatErrorMessage("503: "+SecurePage.GetString("perfcounter.errorGatheringRealTimeData"), 4);
													break;
											}
										}
										break;
								}
							}
							break;
					}
					// Set after any post that returned a response, so the next pageInit keeps the
					// status message instead of clearing it.
					m_bShowErrMsg = true;
				}
			}
			// Reset on every click, so a later postback does not post again unless the client
			// script sets the flag once more.
			m_flag.Value = "0";
                                      
			// Reloads the drop-down and bNoAvailableCntr from the cached node list, then enables
			// or disables both buttons to match.
			PopulateCntrList();
            
			if (!bNoAvailableCntr)
			{
				m_btnAcknowledge.Enabled = false;
				m_btnDelete.Enabled = false;
			} 
			else 
			{
				m_btnAcknowledge.Enabled = true;
				m_btnDelete.Enabled = true;
			}
		}

			
		public string createPageTitleHelp()
		{
			// Passes the localized tip together with the page key to the base helper that builds
			// the title help markup.
			string strPerfTip = SecurePage.GetString("pagetitle.perfCounterMonitored.tip");
			return pageTitleHelp("perfCounterMonitored", strPerfTip);
		}

		/// <summary>
		/// Joins the inner text of every ERROR element under LDPROV with ", ". For example, two
		/// errors "503" and "timeout" give "503, timeout". A null document or one without errors
		/// gives an empty string, which callers treat as success.
		/// </summary>
		protected string CollectErrorTags(XmlDocument xdoc)
		{
			string strErr = string.Empty;
			if (xdoc != null)
			{
				XmlNodeList errorNodes = xdoc.SelectNodes("//LDPROV/ERROR");
				if (errorNodes != null && errorNodes.Count > 0)
				{
					for (int i = 0; i < errorNodes.Count; i++)
					{
						if (i != 0)
						{
							strErr += ", ";
						}
						strErr += errorNodes[i].InnerText;
					}
				}
			}
			return strErr;
		}
		/// <summary>
		/// Shown or hidden by OnRequest and pageInit, depending on whether the monitoring agent is
		/// installed.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlGenericControl pagediv = new HtmlGenericControl();
	}
}
