/*
 * Health summary page that sets one button state for each area: cpu, network, memory, storage,
 * cooling, power, chassis and pos. The states come from assert nodes in the /health provider
 * document. A first request switches pShell to /health and uses its current data, while postbacks
 * can check a running waiting job or start one. pageInit always reloads m_ProviderDoc from
 * pShell.ProviderData and, when it is present, runs configureButtons, which hands each assert to
 * setButtonState. Every state string starts at "0" and only rises, to the highest positive state
 * seen for its button.
 */
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

namespace CyviVia.ServerInfo.UI 
{
	public class serverHome : serverWaitingPage
	{
		protected string cpuState
		{
			get
			{
				return m_cpuState;
			}
		}

		protected string networkState
		{
			get
			{
				return m_networkState;
			}
		}

		protected string memoryState
		{
			get
			{
				return m_memoryState;
			}
		}

		protected string storageState
		{
			get
			{
				return m_storageState;
			}
		}

		protected string coolingState
		{
			get
			{
				return m_coolingState;
			}
		}

		protected string powerState
		{
			get
			{
				return m_powerState;
			}
		}

		protected string chassisState
		{
			get
			{
				return m_chassisState;
			}
		}

		protected string posState
		{
			get
			{
				return m_posState;
			}
		}

        protected string cpuTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.cpu");
            }
        }

        protected string networkTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.network");
            }
        }

        protected string memoryTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.memory");
            }
        }

        protected string storageTitle
        {
            get
            {
                return SecurePage.GetString(@"tree.storage");
            }
        }

        protected string coolingTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.cooling");
            }
        }

        protected string powerTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.power");
            }
        }

        protected string chassisTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.chassis");
            }
        }

        protected string posTitle
        {
            get
            {
                return SecurePage.GetString(@"pagetitle.pos");
            }
        }
        
        /// <summary>
        /// Empty when the _operation field is absent, in which case neither postback branch runs.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                    return Request.Form["_operation"].ToString();
                else
                    return String.Empty;
            }
        }

        public string FontString
        {
            get
            {
                return m_sFontString;
            }
        }

        /// <summary>
        /// Button states kept as numeric strings and read through the properties above; "0" means
        /// no assert has raised them.
        /// </summary>
        protected string m_cpuState = "0";
		protected string m_networkState = "0";
		protected string m_memoryState = "0";
		protected string m_storageState = "0";
		protected string m_coolingState = "0";
		protected string m_powerState = "0";
		protected string m_chassisState = "0";
		protected string m_posState = "0";
        /// <summary>
        /// Query fragment for the button font; it stays empty unless the localized font string is
        /// usable.
        /// </summary>
        private string m_sFontString = string.Empty;
        private XmlDocument m_ProviderDoc;

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

		protected override void OnRequest()
		{
			// The first request in a session finds no HomeQD and sets QueryDevice to 0; later
			// requests read the stored "1".
			QueryDevice = this.Session["HomeQD"] == null ? 0 : System.Convert.ToInt32(this.Session["HomeQD"].ToString());
			Session["HomeQD"] = "1";	// subsequent requests are not query device

			base.OnRequest();
            // Points the shell at the /health provider before pageInit reads pShell.ProviderData.
            this.pShell.ChangeProvider("/health");

			pageInit();
		}

		protected override void OnPostBack()
		{
			// Postbacks always reset QueryDevice to 0 before the base class runs.
			QueryDevice = 0;

			base.OnPostBack();

			// checkproviderdata only checks an existing job, refresh also starts a new /health job
			// when none exists, and any other operation touches no job.
			if(this.Operation == "checkproviderdata")
			{
				if(Waiting_JobExists)
				{
					// update data
					CheckLocalJob();
				}
			}
			else if (this.Operation == "refresh")
			{
				// sinon, quand on actualise
				if (Waiting_JobExists)
				{
					this.CheckLocalJob();
				}
				else
				{
					this.startJob();
				}
			}
		
			pageInit();
		}

		public void pageInit()
		{
            pt1.title = SecurePage.GetString(@"pagetitle.healthsummary");
            pt1.helpTip = SecurePage.GetString(@"server.healthsummary.tip");
			// This replaces m_ProviderDoc with the shell's data, so configureButtons reads
			// pShell.ProviderData and not what CheckLocalJob stored earlier in the postback.
			this.m_ProviderDoc = this.pShell.ProviderData;

            string sFontString = SecurePage.GetString(@"serverHome.cokeButtonFont");
            // A lookup result that still contains the key name is ignored; any other non-empty
            // value, for example Arial, becomes &cFont=Arial.
            if (sFontString != "" && sFontString.IndexOf(@"cokeButtonFont") < 0)
                m_sFontString = string.Format(@"&cFont={0}", sFontString);

            if (this.m_ProviderDoc != null)
			{
				this.configureButtons();
            }
        }

        protected HtmlGenericControl pagediv = new HtmlGenericControl();
        protected CyviVia.WebConsole.Controls.PageTitle pt1;

        /// <summary>
        /// update the button state
        /// <assert providerdef="px3interface.xml#PowerStatus" pattern="//Computer_Power_Supply..LED_State.." op="WebConsole.UI.serverHome.setButtonState" state="1" button="internal.monitoring.button.power"/>
        /// </summary>
        /// <returns></returns>
        public bool configureButtons()
		{
			// Returns true only when an LDPROV element whose PAGE child is /health exists and
			// reading the asserts raises no XmlException; with no match, every state stays at "0".
			bool bRet = false;

            if (m_ProviderDoc != null)
            {
                string sXPath = string.Format(@"//LDPROV[PAGE='{0}']", "/health");
                XmlNode node = m_ProviderDoc.SelectSingleNode(sXPath);
                if (node != null)
                {
                    bRet = true;
                    try
                    {
                        // Because this path starts with //, it searches the whole document from
                        // the root, so asserts outside the matched LDPROV node are applied as
                        // well.
                        XmlNodeList asserts = node.SelectNodes("//assert");
                        foreach (XmlNode n in asserts)
                        {
                            this.setButtonState(n);
                        }
                    }
                    catch (System.Xml.XmlException exc)
                    {
                        debugMessage(exc.Message);
                        bRet = false;
                    }
                }
            }

			return bRet;
		}

        /// <summary>
        /// setup the state of the button based on the return xml
        /// </summary>
        /// <param name="node">xml node</param>
        /// <returns></returns>
        public bool setButtonState(XmlNode node)
        {
            try
            {
                // A missing, zero or negative state leaves every button unchanged and returns
                // false; a non-numeric state throws FormatException, which also returns false.
                int iState = node.Attributes["state"] == null ? 0 : Convert.ToInt32(node.Attributes["state"].InnerText);
                if (iState <= 0)
                    return false;

                string sID = node.Attributes["id"] != null ? node.Attributes["id"].InnerText : "";

                string sBtn = node.Attributes["button"] == null ? "" : node.Attributes["button"].InnerText;
                // Buttons are matched by substring, so one assert whose button text contains
                // several keys raises each of them. Example: with cpu at "2", a state 4 assert
                // sets "4", and a later state 3 assert keeps "4".
                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.cpu"))
                {
                    this.m_cpuState = Convert.ToInt16(this.m_cpuState) < iState ? iState.ToString() : this.m_cpuState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.network"))
                {
                    this.m_networkState = Convert.ToInt16(this.m_networkState) < iState ? iState.ToString() : this.m_networkState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.memory"))
                {
                    this.m_memoryState = Convert.ToInt16(this.m_memoryState) < iState ? iState.ToString() : this.m_memoryState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.storage"))
                {
                    this.m_storageState = Convert.ToInt16(this.m_storageState) < iState ? iState.ToString() : this.m_storageState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.cooling"))
                {
                    this.m_coolingState = Convert.ToInt16(this.m_coolingState) < iState ? iState.ToString() : this.m_coolingState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.power"))
                {
                    this.m_powerState = Convert.ToInt16(this.m_powerState) < iState ? iState.ToString() : this.m_powerState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.chassis"))
                {
                    this.m_chassisState = Convert.ToInt16(this.m_chassisState) < iState ? iState.ToString() : this.m_chassisState;
                }

                if (-1 != sBtn.IndexOf(@"internal.monitoring.button.pos"))
                {
                    this.m_posState = Convert.ToInt16(this.m_posState) < iState ? iState.ToString() : this.m_posState;
                }
            }
            catch (FormatException exc)
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// The poll interval of 1000 is set before the /health job starts.
		/// </summary>
		protected void startJob()
		{
			Waiting_RefreshInterval = 1000;
			Waiting_StartJob("/health");
		}

		protected void CheckLocalJob()
		{
			m_ProviderDoc = CheckJob();
		}

		public string createPageTitleHelp()
		{
            string sToolTip = SecurePage.GetString(@"server.healthsummary.tip");
            return pageTitleHelp("healthsummary", sToolTip);
		}

        #region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		// <summary>
		// Required method for Designer support - do not modify
		// the contents of this method with the code editor.
		// </summary>
		private void InitializeComponent()
		{

		}
		#endregion
	}
}
