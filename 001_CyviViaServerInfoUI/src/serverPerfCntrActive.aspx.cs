/*
 * Renders a page that lists a device's actively monitored performance counters, and serves graph
 * samples for one of them. On each request the page localizes its headers and may forward a posted
 * delete or acknowledge action to the provider. It then queries the /pfcounters/active provider,
 * retrying on 503 errors, and keeps the returned counter nodes in m_cntrNodeList. Those nodes feed
 * both the HTML table rows built up in sbElements and the keyword-to-description drop-down. Public
 * getters return the selected counter, the agent address, the port and the polling interval, and a
 * static web method fetches counter samples from the agent and returns them as JSON.
 */
using System;
using System.Xml;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using System.Data;
using System.Resources;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ServiceProcess;
using CyviVia.WebConsole.ClientComm;
using CyviVia.WebConsole.Common;
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Controls;
using System.Web.Services;


namespace CyviVia.ServerInfo.UI
{
	public class  serverPerfCntrActive : MonitorPage
	{
		protected CyviVia.WebConsole.Controls.PageTitle pt1;
		protected LDListHeader _ListHdr;
	
		/// <summary>
		/// Holds the table-row HTML built up by renderCounterData; WriteListRows sends it to the
		/// response, so rows appear only if rendering ran before the write.
		/// </summary>
		private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
		protected System.Web.UI.HtmlControls.HtmlGenericControl _body = new System.Web.UI.HtmlControls.HtmlGenericControl();
		protected DataTable dtLogList = new DataTable();
		protected string m_strErr = string.Empty;
    /// <summary>
    /// Query-string fragment for the agent: "interval=2000" when the real-time radio option is
    /// chosen, "interval=0" otherwise, as set by the radio-list handlers.
    /// </summary>
    protected string realHisSwitch = "interval=2000";
    
    protected XmlDocument m_translatedDoc;
    /// <summary>
    /// Counter nodes from the last provider query; GetActiveCounterData fills it, and
    /// renderCounterData, populateCntrList and GetRequestFrequency all read it, so those must run
    /// after the query.
    /// </summary>
    protected XmlNodeList  m_cntrNodeList;

    /// <summary>
    /// Maps counter keyword to description; populateCntrList rebuilds it on each call and then
    /// copies it into the drop-down.
    /// </summary>
    protected Hashtable cntrHT = new Hashtable();



    //Add a menu to handle events
    protected CyviVia.WebConsole.Controls.Menu Menu1;



    protected RadioButtonList m_rbList;
    protected DropDownList m_ddList;
   
    protected System.Web.UI.HtmlControls.HtmlGenericControl pagediv = new System.Web.UI.HtmlControls.HtmlGenericControl();

    /// <summary>
    /// Set once GetActiveCounterData has finished a provider exchange that returned data, so later
    /// calls in the same page instance reuse m_cntrNodeList instead of querying again.
    /// </summary>
    protected bool bProviderQueried;

	
		/// <summary>
		/// When true, the retry paths write plain progress markers straight into the response.
		/// </summary>
		private bool debugT = false;

		//Page properties
		public string ErrorMessage
		{
			get
			{
				return m_strErr;
			}
			set
			{
				m_strErr = value;
			}
		}

    
    /// <summary>
    /// Built lazily on first access: an empty document holding only an EventLog root element, which
    /// later reads of the property reuse.
    /// </summary>
    public XmlDocument TranslatedDoc{
      get
      {
        if (m_translatedDoc == null) 
        {
          m_translatedDoc = new XmlDocument();
          //create the root element for the document
          XmlElement root = null;
          root = m_translatedDoc.CreateElement("EventLog");
          m_translatedDoc.AppendChild(root);         
        }
        return m_translatedDoc;
      }
    }

        

		

		
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 3;
		}




    protected override void SetPageProperties()
    {
        base.SetPageProperties();
        // The counter table is built as raw HTML in a fixed order, so the header is set to be
        // unsortable.
        this._ListHdr.Sortable = false;
    }
	
    /// <summary>
    /// Runs for a fresh request: localize, handle any posted action, query and render counters,
    /// then fill the drop-down from the same cached nodes.
    /// </summary>
    protected override void OnRequest()
    {
        base.OnRequest();

        Localization();

        // we need to hide this page when we encounter an error
        this.pagediv.Visible = false;

        // Without the ldpfcntrs provider nothing can be queried, so the page stops with pagediv
        // still hidden and only the error message set.
        if (!this.ProviderIsInstalled("ldpfcntrs"))
        {
            this.m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("perfcounter.providernotinstalled"), 0);
            return;
        }

        // A posted "action" field routes to DoAction before the listing is fetched, so the table
        // shows the state after the delete or acknowledge.
        if( (null!=Request.Form) && (Request.Form["action"] != null) )
        {
          DoAction(Request.Form["action"].ToString());
        }
		

        // GetListItems makes pagediv visible again only after the monitoring check passes, which
        // is why it is hidden just above.
        GetListItems();

        populateCntrList();
        
    }
    
    /// <summary>
    /// On postback the table is rendered again but populateCntrList is not called, so the drop-down
    /// keeps whatever items it already holds.
    /// </summary>
    protected override void OnPostBack()
    {
        base.OnPostBack();

        this.pagediv.Visible = false;

        NameValueCollection PostData = Request.Form;

        Localization();
      

        GetListItems();
        

    }

    /// <summary>
    /// Sends the posted inputData text to the /pfcounters/active provider and retries on 503
    /// Service Unavailable, up to three attempts in total. An unauthorized or forbidden status sets
    /// the unauthorized error, and a third 503 sets the real-time-data error. An empty inputData
    /// sends nothing.
    /// </summary>
    private void DeleteAck()
    {
        string page = "/pfcounters/active";
        string szData = string.Empty;
        if (null != Request.Form["inputData"])
            szData = Request.Form["inputData"].ToString();

        // Construct postData string
        string postData = szData;

        // provider call
        if (postData.Length > 0) 
        {
        
          ProviderInterface.providerPage = page;
        
          debugMessage("m_providerInterface - Sending [" + postData + "] to provider");
        
          // postProvider's result is turned into a flag: 1 when it returned an object, 0 when it
          // returned null; a 0 skips all status handling.
          int nStatus = postProvider(postData) != null ? 1 : 0;
          
          if (0 < nStatus)
          {
            if (debugT)
              Response.Write("==1st try to delete/ack==");


            debugMessage("m_btnDelete_OnClick: " + CBA8Interface.CBA8InterfaceClient.getRAXferStatusString(nStatus));
        
            Client.HTTP_STATUS httpstatusCode = ProviderInterface.httpstatusCode;
            // Only a non-OK status needs handling; each level retries only on SERVICE_UNAVAILABLE
            // and ignores other statuses without setting an error.
            if (Client.HTTP_STATUS.OK != httpstatusCode) {

              switch (httpstatusCode) {
                case Client.HTTP_STATUS.UNAUTHORIZED:
                case Client.HTTP_STATUS.FORBIDDEN:
                    debugMessage("Status code is: " + ProviderInterface.httpstatusCode.ToString());
                    m_strErr = m_Info.formatErrorMessage(CyviVia.WebConsole.Common.SecurePage.GetString("error.unauthorized"), 4);
                    break;

                case Client.HTTP_STATUS.SERVICE_UNAVAILABLE:
                    // try again
                    nStatus = postProvider(postData) != null ? 1 : 0;
          
                    if (0 < nStatus)
                    {
                      if (debugT)
                        Response.Write("==2nd try to delete/ack==");

                      httpstatusCode = ProviderInterface.httpstatusCode;
                      if (Client.HTTP_STATUS.OK != httpstatusCode) {
                        switch (httpstatusCode) {
                          case Client.HTTP_STATUS.UNAUTHORIZED:
                          case Client.HTTP_STATUS.FORBIDDEN:

                              debugMessage("Status code is: " + ProviderInterface.httpstatusCode.ToString());
                              m_strErr = m_Info.formatErrorMessage(CyviVia.WebConsole.Common.SecurePage.GetString("error.unauthorized"), 4);
                              break;

                          case Client.HTTP_STATUS.SERVICE_UNAVAILABLE:
                              // Third and last attempt; a 503 here becomes a visible error instead
                              // of another retry.
                              nStatus = postProvider(postData) != null ? 1 : 0;
          
                              if (0 < nStatus)
                              {
                                if (debugT)
                                  Response.Write("==3rd try to delete/ack==");

                                httpstatusCode = ProviderInterface.httpstatusCode;
                                if (Client.HTTP_STATUS.OK != httpstatusCode)
                                {
                                  switch (httpstatusCode) 
                                  {
                                    case Client.HTTP_STATUS.UNAUTHORIZED:
                                    case Client.HTTP_STATUS.FORBIDDEN:
                                      debugMessage("Status code is: " + ProviderInterface.httpstatusCode.ToString());
                                      m_strErr = m_Info.formatErrorMessage(CyviVia.WebConsole.Common.SecurePage.GetString("error.unauthorized"), 4);
                                      break;

                                    case Client.HTTP_STATUS.SERVICE_UNAVAILABLE:
                                      m_strErr = m_Info.formatErrorMessage("503: " + CyviVia.WebConsole.Common.SecurePage.GetString("perfcounter.errorGatheringRealTimeData"), 4);
                                      break;
                                    }

                                }
                              }
                              break;
                        }
                      }
                    }
                    break;
              }
            }
          }
        } 
        
    }

		//To Process the menu action
		protected void DoAction(string strAction) 
		{
			// Delete 
			if (strAction == "delete") 
			{
				// Delete and acknowledge take the same path: DeleteAck posts whatever inputData
				// the form carries, so the action itself travels in that data.
				DeleteAck();
			} //end action


			// Acknowledge
			else if (strAction == "acknowledge")
			{
				DeleteAck();
			} //end action

		}

    /// <summary>
    /// Joins the text of every ERROR element under an LDPROV element with ", ". For example, two
    /// errors "503" and "12" give "503, 12". A null document or no errors gives an empty string,
    /// which callers treat as success.
    /// </summary>
    protected string CollectErrorTags(XmlDocument xdoc)
    {
      string ErrorCode = string.Empty;
      if (xdoc != null)
      {
        XmlNodeList errorList = xdoc.SelectNodes("//LDPROV/ERROR");
        if (errorList != null && errorList.Count > 0)
        {
          for (int i = 0; i < errorList.Count; i++)
          {
            if (i != 0)
            {
              ErrorCode += ", ";
            }
            ErrorCode += errorList[i].InnerText;
          }
        }
      }

      return ErrorCode;
    }

    /// <summary>
    /// Queries the active-counter provider at most once per page instance. If the error text
    /// contains "503", it waits 5 seconds and tries again, for up to three attempts. On success it
    /// stores every counter element in m_cntrNodeList. It returns that list, which stays null when
    /// no attempt produced data.
    /// </summary>
    public XmlNodeList GetActiveCounterData() 
    {
        if (!bProviderQueried)
        {
          if (debugT)
            Response.Write("== 1st try ==");

          pShell.ChangeProvider("/pfcounters/active");
          if (null != pShell.ProviderData) 
          {
            string waitMessage = SecurePage.GetString("perfcounter.errorGatheringRealTimeData");
            string errorCode = CollectErrorTags(pShell.ProviderData);
            if (!errorCode.Equals(string.Empty))
            {
              // Only a "503" error leads to a retry; any other error text takes the else branch
              // below and sets the same "503:" wait message without loading counters.
              if (-1 != errorCode.IndexOf("503"))
              {

                if (debugT)
                  Response.Write("== 2nd try ==");

                //Clear message
                m_StatusMsg.Text = string.Empty; 

                //wait 5 seconds for Agent to be ready with data, and try again
                Thread.Sleep(5000);
                pShell.ChangeProvider("/pfcounters/active");
                if (null != pShell.ProviderData)
                {
                  // if we ask it too fast, it will respond error...
                  errorCode = CollectErrorTags(pShell.ProviderData);
                  if (!errorCode.Equals(string.Empty))
                  {
                    if (-1 != errorCode.IndexOf("503"))
                    {

                      if (debugT)
                        Response.Write("== 3rd try ==");

                      //Clear message
                      m_StatusMsg.Text = string.Empty; 

                      //wait 5 seconds for Agent to be ready with data, and try again
                      Thread.Sleep(5000);
                      pShell.ChangeProvider("/pfcounters/active");
                      if (null != pShell.ProviderData)
                      {
                        // if we ask it too fast, it will respond error...
                        errorCode = CollectErrorTags(pShell.ProviderData);
                        if (!errorCode.Equals(string.Empty))
                        {
                          // On the third attempt, error text without "503" still loads the
                          // counters, the same as the second-attempt branches do.
                          if (-1 == errorCode.IndexOf("503"))
                          {
                            m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
                          }
                          else
                          {
                            // waited for all tries and still not able to get data
                            this.m_strErr = m_Info.formatErrorMessage("503: " + waitMessage, 4);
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
                      // got data from 2nd try.
                      m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
                    }

                  }
                  else
                  {
                    // got data from 2nd try.
                    m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
                  }

                }

              }
              else
              {
                // An error that is not a 503 ends the query here; m_cntrNodeList stays unset, so
                // GetListItems returns false.
                this.m_strErr = m_Info.formatErrorMessage("503: " + waitMessage, 4);
              }

            }
            else
            {
              // got data from 1st try, no errors
              m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
            }

            // either we waited for all attempts and still not able to get data,
            // or got data at one of the attempts.  regardless, this ends our
            // provider call

            bProviderQueried = true;

          } 
          else
          {
            // The first query returned no document at all: wait and try once more, with no error
            // check on this result.
            Thread.Sleep(5000);
            // try one more time
            pShell.ChangeProvider("/pfcounters/active");
            if (null != pShell.ProviderData) 
            {
              m_cntrNodeList = pShell.ProviderData.SelectNodes("//counter");
            }
          }

        }

        return m_cntrNodeList;
    }


	
		/// <summary>
		/// Returns false and sets an error when monitoring is not installed, or when no counter
		/// list could be obtained. Otherwise it shows pagediv and appends the table rows to
		/// sbElements.
		/// </summary>
		private bool GetListItems() 
		{
      
      // this is suppossed to done in PageLoad according to MS white paper
      if (!MonitoringInstalled) 
      {
				this.m_strErr = m_Info.formatErrorMessage(CyviVia.WebConsole.Common.SecurePage.GetString("product.agents.notinstalled"), 3);
				return false;
      }
      
      pagediv.Visible = true;
      
      
      // GetActiveCounterData reuses m_cntrNodeList once bProviderQueried is set, so calling it
      // here adds no provider traffic.
      if (null != GetActiveCounterData())
      {
				renderCounterData();
		  }
      else
      {
        return false;
      }
        
    

        return true;
			
		}


    /// <summary>
    /// Fills the given table with display strings for one counter element, clearing it first so the
    /// caller can reuse one table across rows. Missing elements become "&amp;nbsp;" placeholders;
    /// the alert count instead becomes just its unit text.
    /// </summary>
    public void LoadRowFromNode(XmlNode counter, ref Hashtable hash)
    {

        hash.Clear();
        
        //magic word (this is the hashtable key)
        hash["magicWord"] = counter.SelectSingleNode("keyword") == null ? "" : counter.SelectSingleNode("keyword").InnerText;
        
        //Description 
        hash["description"] = counter.SelectSingleNode("description") == null ? "" : counter.SelectSingleNode("description").InnerText;
        

        //What's displayed for check every and keephistory depends on magnitude of values 
        string intervalValue;
        string historyValue;

        //Long Tech for Check every
        if (counter.SelectSingleNode("intervalSeconds") != null)
        {
          // An empty intervalSeconds counts as 0 seconds; text that is not a number makes
          // Convert.ToInt32 throw a FormatException, which the XmlException handlers in the
          // callers do not catch.
          intervalValue = counter.SelectSingleNode("intervalSeconds").InnerText == "" ? "0" : counter.SelectSingleNode("intervalSeconds").InnerText;


          // Picks the largest whole unit with integer division: 7200 gives "2" hours (unit3), 90
          // gives "1" minute (unit2), and 45 stays "45" seconds (unit1). GetRequestFrequency
          // parses this rounded text back into milliseconds.
          if (Convert.ToInt32(intervalValue) >= 3600)
          {
            //greater than hour
            hash["checkEvery"] = Convert.ToString(Convert.ToInt32(intervalValue) / 3600) + " " + SecurePage.GetString("perfcounter.tbl2.checkEvery.unit3");
          }
          else if (Convert.ToInt32(intervalValue) >= 60)
          {
            hash["checkEvery"] = Convert.ToString(Convert.ToInt32(intervalValue) / 60) + " " + SecurePage.GetString("perfcounter.tbl2.checkEvery.unit2");
          }
          else
          {
            hash["checkEvery"] = intervalValue + " " + SecurePage.GetString("perfcounter.tbl2.checkEvery.unit1");
          }

        }
        else
        {
          hash["checkEvery"] = "&nbsp;";
        }



        //Long Tech for keep history
        if (counter.SelectSingleNode("historyDays") != null)
        {
          // Empty historyDays text counts as 0, which gives "0" with unit1.
          historyValue = counter.SelectSingleNode("historyDays").InnerText == "" ? "0" : counter.SelectSingleNode("historyDays").InnerText;

          // The value is divided by 604800 or by 86400. For example, 1209600 gives "2" with unit2,
          // and 172800 gives "2" with unit1. Values under 86400 show "0".
          if (Convert.ToInt32(historyValue) >= 604800)
          {
            //greater than week
            hash["historylength"] = Convert.ToString(Convert.ToInt32(historyValue) / 604800) + " " + SecurePage.GetString("perfcounter.tbl2.keepHistory.unit2");

          }
          else
          {
            hash["historylength"] = Convert.ToString(Convert.ToInt32(historyValue) / 86400) + " " + SecurePage.GetString("perfcounter.tbl2.keepHistory.unit1");
          }

        }
        else
        {
          hash["historylength"] = "&nbsp;";
        }

        //Alert Count
        string alertCount = counter.SelectSingleNode("alertCount") == null ? "" : counter.SelectSingleNode("alertCount").InnerText;

        hash["alertCount"] = alertCount + " " + SecurePage.GetString("perfcounter.tbl2.alertOutOfRangeUnit");

        // LOW threshold
        hash["loThreshold"] = counter.SelectSingleNode("loThreshold") == null ? "&nbsp;" : counter.SelectSingleNode("loThreshold").InnerText;
        // An element that is present but empty also becomes "&nbsp;", so the right-aligned cell
        // still renders.
        if (hash["loThreshold"].ToString() == string.Empty)
          hash["loThreshold"] = "&nbsp;";
        
        // HIGH threshold
        hash["hiThreshold"] = counter.SelectSingleNode("hiThreshold") == null ? "&nbsp;" : counter.SelectSingleNode("hiThreshold").InnerText;
        if (hash["hiThreshold"].ToString() == string.Empty)
            hash["hiThreshold"] = "&nbsp;";

        // HEALTH state *new 07/21*
        hash["healthState"] = counter.SelectSingleNode("health") == null ? "&nbsp;" : counter.SelectSingleNode("health").InnerText;

        // Health "4" maps to the critical icon and "3" to the warning icon; any other value,
        // including the "&nbsp;" placeholder, gets the blank image.
        if(hash["healthState"].ToString() != string.Empty && hash["healthState"].ToString() == "4")
          hash["healthStateIcon"] = "img/db_icon_critical.gif";
        else if (hash["healthState"].ToString() != string.Empty && hash["healthState"].ToString() == "3")
          hash["healthStateIcon"] = "img/warning.gif";
        else
          hash["healthStateIcon"] = "img/blank.gif";
      

    }


    
    /// <summary>
    /// Appends one table row per counter to sbElements, or a single "no counters" row spanning all
    /// six columns when the list is null or empty. The keyword and health value go into attributes
    /// of the first cell for the page script to read.
    /// </summary>
    protected void renderCounterData()
    {
      try
      {
            XmlNodeList counterNodes = m_cntrNodeList;

            if ((counterNodes==null) || (counterNodes.Count == 0) ) 
            {
                // colspan 6 matches the six columns that localizeTables adds to the header.
                sbElements.AppendFormat("<tr><td class=listitem colspan=\"6\">{0}</td></tr>",CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.noCntr"));

            } 
            else
            {
                int i=0;
                // One table is reused for every row; LoadRowFromNode clears it each time, so no
                // values carry over from the previous counter.
                Hashtable cntrData = new Hashtable();

                foreach (XmlNode counter1 in counterNodes) 
                {
                    LoadRowFromNode(counter1, ref cntrData);

                    sbElements.Append("<tr>");                                                                                                                
                    //Keyword is hidden but within healthState column so we can obtain it later through javascript
                    sbElements.AppendFormat("<td class=itemNot nowrap Value=\"{0}\" health=\"{1}\">",HttpUtility.HtmlAttributeEncode(cntrData["magicWord"].ToString()),HttpUtility.HtmlAttributeEncode(cntrData["healthState"].ToString()));
                    // Only the description and the attribute values are encoded; the other cells
                    // are written as LoadRowFromNode built them, which lets the "&nbsp;"
                    // placeholders render as empty cells.
                    sbElements.AppendFormat("<img align=\"absmiddle\" border=\"0\" src=\"{0}\" width=\"16\">{1}</td>",cntrData["healthStateIcon"],HttpUtility.HtmlEncode(cntrData["description"].ToString()));                                                                       //Counter Description
                    sbElements.AppendFormat("<td class=listitem nowrap>{0}</td>",cntrData["checkEvery"]);                                                     //Check Every
                    sbElements.AppendFormat("<td class=listitem nowrap>{0}</td>",cntrData["historylength"]);                                                //Keep History
                    sbElements.AppendFormat("<td class=listitem nowrap>{0}</td>",cntrData["alertCount"]);                                                   //Alert Count
                    sbElements.AppendFormat("<td class=listitem align=\"Right\">{0}</td>",cntrData["loThreshold"]);                                                   //Low threshold
                    sbElements.AppendFormat("<td class=listitem align=\"Right\">{0}</td>",cntrData["hiThreshold"]);                                                                  //High threshold
                    sbElements.Append("</tr>\n");   
                    i++;
                }

            }
      }
      catch (XmlException ex)
      {
          // A malformed node stops the loop, but rows already appended stay in sbElements and are
          // still written.
          debugMessage(ex.Message);  
      }
    }
    
     /// <summary>
     /// Rebuilds cntrHT and the drop-down from m_cntrNodeList. Counters with an empty description
     /// are skipped. Items get the description as text and the keyword as value, which
     /// GetSelectedCounterName and GetRequestFrequency later read back.
     /// </summary>
     public void populateCntrList() 
    {

        cntrHT.Clear();
        m_ddList.Items.Clear();
        try
        {
            XmlNodeList counterNodes = m_cntrNodeList;
              
            if ( (counterNodes != null) )
            {
                XmlNode counter;
          
                foreach (XmlNode counter1 in counterNodes) 
                {
                    counter = counter1;
            
              string description = counter.SelectSingleNode("description") == null ? "" : counter.SelectSingleNode("description").InnerText;
              string keyword = counter.SelectSingleNode("keyword") == null ? "" : counter.SelectSingleNode("keyword").InnerText;
              
              if (description != "") {
                // Hashtable.Add throws on a duplicate keyword; the bare catch below swallows it,
                // and because the drop-down is filled only after this loop, it then stays empty.
                cntrHT.Add(keyword,description);
              }
            }
          }
            if (cntrHT.Count != 0)
         {
          
          // Hashtable enumeration order is not the insertion order, so drop-down items do not
          // follow the provider's counter order.
          IDictionaryEnumerator enumerator = cntrHT.GetEnumerator();
          while (enumerator.MoveNext())
           {
               m_ddList.Items.Add(new ListItem(enumerator.Value.ToString(), enumerator.Key.ToString()));
            }
         }

        }
          catch (XmlException ex)
        {
          debugMessage(ex.Message);
        }
        catch 
        {
            //ignore
        }
    }
	
	/// <summary>
	/// Adds the six header columns in the same order that renderCounterData writes its cells.
	/// </summary>
	protected void localizeTables()
    {
        _ListHdr.AddColumn("counters", CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.hdrs.counters"));

        _ListHdr.AddColumn("checkevery", CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.hdrs.checkEvery"));

        _ListHdr.AddColumn("keephistory", CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.hdrs.keepHistory"));

        _ListHdr.AddColumn("alertoutofrange", CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.hdrs.alertOutOfRange"));

        _ListHdr.AddColumn("lowerthreshold", CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.hdrs.lowerThreshold"));

        _ListHdr.AddColumn("upperthreshold", CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl1.hdrs.upperThreshold"));
    }
	
    /// <summary>
    /// Sets the table headers, the page title and help, and the two radio-option labels. The labels
    /// are padded with spaces, which is why the readers trim the selected text before comparing.
    /// </summary>
    protected void Localization()
    {
	    localizeTables();
    

        pt1.title = CyviVia.WebConsole.Common.SecurePage.GetString("pagetitle.perfCounterMonitored");
        pt1.helpTip = CyviVia.WebConsole.Common.SecurePage.GetString("pagetitle.perfCounterMonitored.tip");
        // The help-center base URL string is a format string, and the topic name is filled into
        // its {0} slot.
        pt1.helpTopic = string.Format(GetL10nString("HelpCenter.BaseURL"), "hlp_alert_monitor_viewdata");

        // Item 0 is the real-time option and item 1 the history option; IsRealTime and the
        // interval setters tell them apart by comparing text with the real-time label.
        if(m_rbList.Items[0] != null)
          m_rbList.Items[0].Text = " " + CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData") + "      ";
          
        if(m_rbList.Items[1] != null)
          m_rbList.Items[1].Text = " " + CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl2.viewHisData") + "      ";

      
    }

    public string createPageTitleHelp() 
    {
      string strHelpContent = SecurePage.GetString("perfCounterMonitored.tip");
      return pageTitleHelp("perfCounterMonitored", strHelpContent);
    }
    
    public void WriteListRows()
    {
        Response.Write(sbElements.ToString());
    }

    /// <summary>
    /// Sets realHisSwitch from the radio list whenever the drop-down selection changes; the trace
    /// calls only log both current selections.
    /// </summary>
    private void m_ddList_SelectedIndexChanged(object sender, System.EventArgs e)
    {

        string selected =m_rbList.SelectedItem.ToString().Trim();
        string viewReal = CyviVia.WebConsole.Common.SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData");

        if (selected.Equals(viewReal))
        {
            Trace.Write(m_ddList.SelectedItem.ToString());
            Trace.Write(m_rbList.SelectedItem.ToString());
            realHisSwitch = "interval=2000";
        }
        else
        {
            Trace.Write(m_ddList.SelectedItem.ToString());
            Trace.Write(m_rbList.SelectedItem.ToString());
            realHisSwitch = "interval=0";
        }
    }

    private void m_rbList_SelectedIndexChanged(object sender, System.EventArgs e)
    {
    }
    /// <summary>
    /// Same choice as the drop-down handler: matching the real-time label gives a 2000 interval,
    /// any other selection gives 0.
    /// </summary>
    private void SetIntervalMemberVariable()
    {
        string selected = m_rbList.SelectedItem.ToString().Trim();
        string viewReal = SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData");

        if (selected.Equals(viewReal))
            realHisSwitch = "interval=2000";
        else
            realHisSwitch = "interval=0";

    }

    /// <summary>
    /// Used by the static web method, which has no page instance; it maps the caller's isRealTime
    /// flag to the agent's interval switch.
    /// </summary>
    private static string SetIntervalMemberVariable(bool isRealTime)
    {
        if (!isRealTime)
            return "interval=0";
        else
            return "interval=2";
    }

    /****Following functions GET pagedata server side***/
    public string GetSelectedCounterName()
    {
        // Returns the selected keyword, or "" when the drop-down is missing, empty or has no
        // selection.
        if (m_ddList != null && m_ddList.Items.Count > 0 && m_ddList.SelectedItem != null)
        {
            return m_ddList.SelectedItem.Value.ToString();
        }
        else
        {
            return "";
        }
    }

    public string GetAgentIPAddress()
    {
        return IPAddr;
    }

    public string GetServerPort()
    {
        return ServerPort.ToString();
    }

    /// <summary>
    /// Returns, as milliseconds, the check interval of the selected counter, or "0" when nothing is
    /// selected or no node matches the keyword. It finds the node whose keyword equals the
    /// drop-down value and rebuilds the display string with LoadRowFromNode. It then converts that
    /// text by its unit: 45 s becomes "45000", but 90 s displays as "1" minute and so gives 60000.
    /// </summary>
    public string GetRequestFrequency()
    {
        if(m_ddList == null || m_ddList.Items.Count == 0 || m_ddList.SelectedValue == null)
        {
            return "0";
        }
         Hashtable cntrData = new Hashtable();
         XmlNode selectedNode = null;
         foreach (XmlNode node in m_cntrNodeList)
         {
             XmlNode kw = node.SelectSingleNode("keyword");
             if ((kw == null ? "" : kw.InnerText) == m_ddList.SelectedValue)
             {
                 selectedNode = node;
                 break;
             }
         }
         if (selectedNode == null)
         {
             return "0";
         }
         LoadRowFromNode(selectedNode, ref cntrData);
         // The display string has the form "<number> <unit>", so index 0 is the count and index 1
         // the localized unit name.
         string[] frequency = cntrData["checkEvery"].ToString().Split(' ');
      
      if(frequency[1] == SecurePage.GetString("perfcounter.tbl2.checkEvery.unit1")) //seconds
      {
            //ms -- seconds
           return  frequency[0] + "000";
      } else if(frequency[1] == SecurePage.GetString("perfcounter.tbl2.checkEvery.unit2")) //minutes
      {
            //ms-- seconds -- minutes
           return ((int.Parse(frequency[0]) * 60) * 1000).ToString();
      } else //hours
      {
           //ms -- seconds -- minutes -- hours
           return ((int.Parse(frequency[0]) * 3600) * 1000).ToString();
      }

    }

    /// <summary>
    /// True only when the trimmed radio text equals the localized real-time label; any other
    /// selection counts as history.
    /// </summary>
    public bool IsRealTime()
    {
        string selected = m_rbList.SelectedItem.ToString().Trim();
        string viewReal = SecurePage.GetString("perfcountermonitored.tbl2.viewRealTimeData");
        if (selected.Equals(viewReal))
            return true;
        else
            return false;
    }

    /**Following method is an asp.net web WebMethod that will be callable with 
    ***HTTP POST messages through the .aspx. It is called by AJAX javascript
    ***in the addAgentGraph function*/
    [WebMethod(EnableSession = true)]
    public static string GetPerformanceGraphData(string cntrName, string IPAddr, string ServerPort, bool isRealTime, string timer)
    {
        // The agent asked is the one of the device the session shows (the address and port of
        // its record, which the page hands its script), not a host the caller names.
        Info info = new Info(HttpContext.Current.Session, null);
        // The address and port parameters are overwritten from the session's Info before use, so
        // the values passed in never reach the URL.
        IPAddr = info.ipAddr;
        ServerPort = info.ServerPort.ToString();
        string baseUrl;
        // EBA agents serve the counter endpoint under CommonMonitor; all others under LDClient.
        if (Info.IsEBAAgent(IPAddr))
        {
            baseUrl = "http://" + IPAddr + ":" + ServerPort + "/CommonMonitor/";
        }
        else
        {
            baseUrl = "http://" + IPAddr + ":" + ServerPort + "/LDClient/";
        }
        
        // Rewrites the counter name into a URL-safe form for the agent. Characters not allowed in
        // file names become "_", '(' ')' '%' and space become their percent escapes, and '#'
        // becomes "|||". For example, "CPU (0)" becomes "CPU%20%280%29". The loop stops reading
        // input once the output count reaches the buffer's 256 slots.
        char[] cntr_char = new char[256];
        int cntr_len = 0;
        for (int i = 0; i < cntrName.Length && cntr_len < cntr_char.Length; i++)
        {
            //if these characters are encountered in the counter name,
            //replace with underscore for fetching from agent

                if (cntrName[i].Equals(':') || cntrName[i].Equals('/') || cntrName[i].Equals('<')
                    || cntrName[i].Equals('>') || cntrName[i].Equals('|') || cntrName[i].Equals('*')
                    || cntrName[i].Equals('?') || cntrName[i].Equals('\"') || cntrName[i].Equals('\\'))
                    cntr_char[cntr_len++] = '_';

                //special cases
                else if (cntrName[i].Equals('(')) {
                    cntr_char[cntr_len++] = '%';
                    cntr_char[cntr_len++] = '2';
                    cntr_char[cntr_len++] = '8';
                }
                else if (cntrName[i].Equals(')')) 
                {
                    cntr_char[cntr_len++] = '%';
                    cntr_char[cntr_len++] = '2';
                    cntr_char[cntr_len++] = '9';
                }
                else if (cntrName[i].Equals('%'))
                {
                    cntr_char[cntr_len++] = '%';
                    cntr_char[cntr_len++] = '2';
                    cntr_char[cntr_len++] = '5';
                }
                else if (cntrName[i].Equals(' '))
                {
                    cntr_char[cntr_len++] = '%';
                    cntr_char[cntr_len++] = '2';
                    cntr_char[cntr_len++] = '0';
                }
                else if (cntrName[i].Equals('#'))
                {
                    cntr_char[cntr_len++] = '|';
                    cntr_char[cntr_len++] = '|';
                    cntr_char[cntr_len++] = '|';
                }
                else
                {
                    cntr_char[cntr_len++] = cntrName[i];
                }
        }
        // Copies only the filled part of the buffer, so the string has no trailing null
        // characters.
        char[] fixed_cntr_char = new char[cntr_len];
        for (int i = 0; i < cntr_len; i++)
        {
            fixed_cntr_char[i] = cntr_char[i];
        }
        string fixed_cntr_name = new string(fixed_cntr_char);

        string historySwitch = SetIntervalMemberVariable(isRealTime);
        

        // An empty counter name, or one where nothing was written to the buffer, skips the request
        // and returns "".
        if(!fixed_cntr_name.Equals(""))
        {
            String url = baseUrl + "PERFCGI.exe?counter=" + fixed_cntr_name + "&" + historySwitch + "&timer=" + HttpUtility.UrlEncode(timer);
            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(url));
            // Turns off the 100-continue handshake and connection reuse, so each call opens a
            // fresh connection for one simple GET.
            request.ServicePoint.Expect100Continue = false;
            request.KeepAlive = false;

            using ( Stream stream = request.GetResponse().GetResponseStream() )
            {
                //Read entire response
                String onePerfTimerTagValuePair = new StreamReader(stream).ReadToEnd().ToString().Trim();

                try
                {
                    // The agent replies with pairs separated by '&', each in the form
                    // "tag=value,timer". For example, "a=5,100&b=7,200" yields {"values":[5,7],
                    // "timestamps":[100,200]}. The values are inserted into the JSON without
                    // quotes, so they are expected to be numbers.
                    String[] valuePerfTimerPair = onePerfTimerTagValuePair.Split('&');
                    List <String> perfTimerList = new List<String>();
                    List<String> perfValueList = new List<String>();
                    foreach (String valuePerfTimerTag in valuePerfTimerPair)
                    {
                        if(!valuePerfTimerTag.Equals(""))
                        {
                            // A pair without '=' or ',' throws when indexed; the catch below then
                            // drops the whole reply, and the method returns "".
                            String[] values = valuePerfTimerTag.Split('=')[1].Split(',');
                            perfValueList.Add(values[0]);
                            perfTimerList.Add(values[1]);
                        }
                    }
                    return "{ \"values\": [" + String.Join(",", perfValueList) + "], \"timestamps\" :[" + String.Join(",",perfTimerList) + "] }";
                }catch(System.Exception)
                {
                    //Ignore, if exception occurs return nothing
                }
                
            }
        }

        return "";

    }
#region Web Form Designer generated code
    /// <summary>
    /// InitializeComponent wires the two list handlers before the base OnInit runs.
    /// </summary>
    override protected void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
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

    }
#endregion
	}
}
