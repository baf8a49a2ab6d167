/*
 * Base page for screens that start a provider job and poll until it finishes. Waiting_StartJob
 * launches the job, keeps its ID in a hidden input and sets the body onload to reloadPage(). On
 * later requests, CheckJob calls Waiting_CheckJobStatus, which either keeps that onload or clears
 * it along with the job ID and records success. On success, CheckJob fetches the job's XML
 * document. Errors gather in m_waiting_errorMsg, and the job ID and refresh count persist across
 * requests only through the hidden inputs.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Xml;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.ClientComm;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverWaitingPage.
	/// </summary>
	public class serverWaitingPage : MonitorPage{
		#region Web Form Designer generated code
		#pragma warning disable 1591 // comment warn

        protected HtmlGenericControl	_waiting_body;
		protected HtmlInputHidden       _waiting_JobID;
		protected HtmlInputHidden       _waiting_refreshCount;
		protected int					m_waiting_refreshInterval = 2000;
        protected string				m_waiting_errorMsg  = "";
		protected bool					m_waiting_bJobComplete = false;
		protected bool					m_waiting_bJobSuccess = false;
		#endregion
	

		/// <summary>
		/// Each access marks the shell as spawning jobs and re-applies the stored job ID, so calls
		/// made after a postback address the job already running.
		/// </summary>
		public CyviVia.WebConsole.ClientComm.ProviderShell Waiting_PShell
		{
			get
			{
				m_waiting_pShell.IsSpawningJobs = true;
				if(Waiting_JobID != String.Empty)
					m_waiting_pShell.JobId = Waiting_JobID;
				return m_waiting_pShell;
			}
		}

		public bool Waiting_JobComplete
		{
			get
			{
				return this.m_waiting_bJobComplete;
			}
			set
			{
				m_waiting_bJobComplete = value;
			}
		}

		public bool Waiting_JobSuccess
		{
			get
			{
				return this.m_waiting_bJobSuccess;
			}
			set
			{
				m_waiting_bJobSuccess = value;
			}
		}

        /// <summary>
        /// True while the hidden input holds a job ID. Waiting_CheckJobStatus clears that ID once
        /// the job completes.
        /// </summary>
        public bool Waiting_JobExists
        {
            get
            {
                return (Waiting_JobID != String.Empty) ? true : false;
            }
        }

        public string Waiting_JobID
        {
            get
            {
                return _waiting_JobID.Value;
            }
            set
            {
                _waiting_JobID.Value = value;
            }
        }

		public int	Waiting_RefreshInterval
		{
			get
			{
				return m_waiting_refreshInterval;
			}
			set
			{
				m_waiting_refreshInterval = value;
			}
		}

		/// <summary>
		/// An empty hidden field reads as 0. Non-numeric text makes Convert.ToInt32 throw.
		/// </summary>
		public int Waiting_RefreshCount
		{
			get
			{
				int iCount = 0;
				if(_waiting_refreshCount.Value != String.Empty)
					iCount = Convert.ToInt32(_waiting_refreshCount.Value);
				return iCount;
			}
			set
			{
				_waiting_refreshCount.Value = Convert.ToString(value);
			}
		}

		public string Waiting_ErrorMessage
		{
			get
			{
				string errBuf = String.Empty;
				if(m_waiting_errorMsg != String.Empty)
					errBuf = m_waiting_errorMsg;
				return errBuf;
			}
			set
			{
				m_waiting_errorMsg = value;
			}
		}

		/// <summary>
		/// Produces the progress images and text only while a job ID is stored and the job is not
		/// yet complete. Otherwise it returns an empty string.
		/// </summary>
		public string Waiting_GatheringRealtimeDataMessage
		{
			get
			{
				string msg = string.Empty;
				if(!Waiting_JobComplete && Waiting_JobID != String.Empty)
				{
					msg = "<img src=\"img/fw_ProgressMeter.gif\" border=0>";
					msg += "<img src=\"img/blank.gif\" width=\"10\" border=0>";
					msg += SecurePage.GetString("perfcounter.GatheringRealtimeDataText");
				}
				return msg;
			}
		}

		/// <summary>
		/// A StartJob result of 0 counts as failure. In that case the error is chosen by whether
		/// the shell reports NotInstalled, and the job is marked complete so no polling starts. On
		/// success, a NotInstalled shell error is held in the session, where Waiting_CheckJobStatus
		/// picks it up after the job ends.
		/// </summary>
		public bool Waiting_StartJob(string strRequestedPage)
		{
			bool b_JobExec = Waiting_PShell.StartJob(strRequestedPage) == 0 ? false : true;
			if(b_JobExec == false)
			{
				if(Waiting_PShell.ShellError == ProviderShell.shell_Error_enum.NotInstalled)
					Waiting_ErrorMessage = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
				else
					Waiting_ErrorMessage = m_Info.formatErrorMessage(SecurePage.GetString("product.agentportal.returningerrors"), 3);
				this.m_waiting_bJobComplete = true;
				return b_JobExec;
			}

			if(Waiting_PShell.ShellError == ProviderShell.shell_Error_enum.NotInstalled)
				this.Session["ShellError"] = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);

			Waiting_JobID = Waiting_PShell.JobId;
			_waiting_body.Attributes["onload"] = "reloadPage();";
            Waiting_RefreshCount = 0;
			return b_JobExec;
		}

		/// <summary>
		/// Changes Waiting_ErrorMessage only when the postreturndoc reports an error. A null
		/// provDoc is never passed to SetDoc.
		/// </summary>
		public void Waiting_DisplayProviderMessage(XmlDocument provDoc, string op)
		{
			postreturndoc PostDoc = new postreturndoc();
			if(provDoc != null)
				PostDoc.SetDoc(provDoc);
			// Check for General Error Message from collector/db service
			if(PostDoc.HasError)
			{
				string str_gene = "";
				string str_spec = "";
				string str_othe = "";
				string strBuf 	= "";
				// Apply post error string
				if(PostDoc.ErrorString != null && PostDoc.ErrorString.Length > 0)
				{
					// This will take care of 'not a valid provider request' errors, since it is
					// rather a configuration problem than missing database tables errors.
					if(PostDoc.CollectorError.IsSet)
						strBuf = String.Format(SecurePage.GetString(str_gene), PostDoc.ErrorString);
					else
						strBuf = String.Format(SecurePage.GetString(str_spec), PostDoc.ErrorString);
				}
				else
					strBuf = SecurePage.GetString(str_othe);
				this.Waiting_ErrorMessage = m_Info.formatErrorMessage(strBuf, 3);
			}
		}
	
		/// <summary>
		/// With no job ID the job counts as complete, which leaves the success flag false.
		/// </summary>
		public void Waiting_CheckJobStatus()
		{
			m_waiting_bJobComplete = true;
			if(Waiting_JobID != String.Empty)
			{
				m_waiting_bJobComplete = Waiting_PShell.IsJobComplete();
				if(m_waiting_bJobComplete == false)
				{
					_waiting_body.Attributes["onload"] = "reloadPage();";
				}
				else
				{
					_waiting_body.Attributes.Remove("onload");
					m_waiting_bJobSuccess = Waiting_PShell.DidJobSucceed();
					if(m_waiting_bJobSuccess == false)
					{
						// The not-installed message takes priority. The generic gathering error is
						// used only when no message is set yet.
						if (!MonitoringInstalled)
							m_waiting_errorMsg = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
						if(m_waiting_errorMsg == "")
							m_waiting_errorMsg = SecurePage.GetString("perfcounter.errorGatheringRealTimeData");
					}
					else
					{
						// Moves the held shell error into the page message and clears it from the
						// session, so it is shown only once.
						if(this.Session["ShellError"] != null && (string)this.Session["ShellError"] != "")
						{
							m_waiting_errorMsg = (string)this.Session["ShellError"];
							this.Session["ShellError"] = null;
						}
					}
					// Clearing the ID stops further polling, because Waiting_JobExists becomes
					// false.
					Waiting_JobID = "";
				}
			}
		}

		/// <summary>
		/// Joins the text of every LDPROV/ERROR node with ", ". For example, errors "A" and "B"
		/// give "A, B". A null document or no matching nodes gives an empty string.
		/// </summary>
		protected string CollectErrorTags(XmlDocument xdoc)
		{
			string strErrorMsg = string.Empty;
			if(xdoc != null)
			{
				XmlNodeList nlErrors = xdoc.SelectNodes("//LDPROV/ERROR");
				if(nlErrors!= null && nlErrors.Count > 0)
				{
					for(int i=0; i<nlErrors.Count; i++)
					{
						if(i != 0)
							strErrorMsg += ", ";
						strErrorMsg += nlErrors[i].InnerText;
					}
				}
			}
			return strErrorMsg;
		}

		protected bool DisplayErrorTags(XmlDocument xdoc)
		{
			string strErrorMsg = CollectErrorTags(xdoc);
			if(strErrorMsg != string.Empty)
				m_waiting_errorMsg = m_Info.formatErrorMessage(strErrorMsg, 4);
			return strErrorMsg != null ? true : false;
		}

		/// <summary>
		/// Returns the job's document only when the job has completed and succeeded. Otherwise it
		/// returns null. When the job succeeds but returns no document, the page redirects to its
		/// own URL.
		/// </summary>
		protected XmlDocument CheckJob()
		{
			XmlDocument provDoc = null;
            Waiting_CheckJobStatus();
			if(Waiting_JobComplete == false)
			{
                //increment the count so we are not constantly checking if a job is complete
                Waiting_RefreshCount++;
				// The first unfinished poll sets the count to 1 and keeps the 2000 ms interval.
				// The second sets it to 2 and switches to 5000 ms for that and every later poll.
				if(Waiting_RefreshCount >= 2)
					Waiting_RefreshInterval = 5000;
			}
			else
			{
				if(Waiting_JobSuccess == true)
				{
					//Get The Data From The Job, there is a Serious Error if the returned document is null
					provDoc = Waiting_PShell.GetJobData();
					if(provDoc == null)
					    Response.Redirect(Request.Url.AbsoluteUri);
					//Collect Error Messages & Display
					else
					{
						string strErrorMsg = CollectErrorTags(provDoc);
						// Reported ERROR text that does not contain "503" is replaced by a generic
						// agent-error message, unless an earlier message is already set.
						if(strErrorMsg != string.Empty && strErrorMsg.IndexOf("503") == -1 && m_waiting_errorMsg == "")
							m_waiting_errorMsg = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.returningerrors"), 3);
					}
				}
			}
			return provDoc;
		}

		
	}

}
