#if DEBUG
#define TRACE
#endif

using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml.XPath;
using System.Web.UI.HtmlControls;
using System.Xml;
using CBA8Interface;
using CyviVia.WebConsole.Common;

// Title/Help controller namespace
using CyviVia.WebConsole.Controls;

// Datasource code behind namespace
using CyviVia.ServerInfo.Business;
using CyviVia.ServerInfo.UI;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	///	   Displays hard drive info for a managed system.
	/// </summary>
	public class serverStorage : serverWaitingPage
	{
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
		// Apply button on the form
		protected System.Web.UI.HtmlControls.HtmlInputButton m_btnApply;
        public    string ExternalStorageTable = "";

		protected System.Web.UI.HtmlControls.HtmlInputHidden _getadapterinfo;

        private int blocksize = 1024;
        private int precision;
		
		protected System.Web.UI.WebControls.Table  m_logicaltable;
		protected System.Web.UI.WebControls.Table  m_physicaltable;
		protected System.Web.UI.WebControls.Table m_cdtable;
		protected System.Web.UI.WebControls.Table m_floppytable;
		protected System.Web.UI.WebControls.Table m_usbtable;
		protected System.Web.UI.WebControls.Table m_tapetable;
		protected System.Web.UI.WebControls.Table  m_adaptertable;
		protected System.Web.UI.WebControls.Table m_enclosuretable;
		protected System.Web.UI.HtmlControls.HtmlGenericControl m_logicaldiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl m_physicaldiv;
		protected System.Web.UI.HtmlControls.HtmlGenericControl m_removablediv;
        protected System.Web.UI.HtmlControls.HtmlGenericControl m_adapterdiv;
        protected System.Web.UI.HtmlControls.HtmlGenericControl m_ruleSetDiv;
		protected System.Web.UI.WebControls.Literal		 m_statusMsg;
        protected XmlDocument m_providerDataDoc;
        protected XmlNode     m_ndeStorageInfo;
        protected XmlNode     m_ndeDrivesInfo;
        protected XmlNode     m_ndeDrivesPhysical;

        // Useful for the proper displaying of the alert configuration name
        protected System.Web.UI.HtmlControls.HtmlSelect alertConfigSelect;
        private string m_RulesetLabel;

        public string RulesetLabel
        {
            get { return m_RulesetLabel; }
            set { m_RulesetLabel = value; }
        }

        public  string UIType
		{
			get
			{
				if( Request.QueryString["UI"] != null )
				{
					return Request.QueryString["UI"].ToString();
				}
				else
					return String.Empty;
			}
		}

		public bool GetAdapterInfo
		{
			get{
				return _getadapterinfo.Value == "1";
			}
			set
			{
				_getadapterinfo.Value = value?"1":"0";
			}
		}

		public string Operation
		{
			get
			{
				string op = string.Empty;
				if( Request.Form["_operation"] != null )
				{
					return Request.Form["_operation"].ToString();
				}
				return op;
			}
		}

		//	This method should return a string of provider page names.  The order of the name strings should match the order of
		//	Data sources used to collect information back on the server.
		public string GetProviderPageList()
		{
			string nameList = "";

			switch( UIType.ToLower() )
			{
				case "logical":
					nameList = "/drives/usage/monitor";
					break;

				case "physical":
					nameList = "";
					break;
                case "removable":
					nameList = "/drives/physical";
					break;
                case "adapters":
					nameList = "/drives/storageinfo,/drives/info";
					break;
			}

			return nameList;
		}

		protected void setGetAdapterInfoFromForm()
		{
			// default to no...
			GetAdapterInfo = false;

			if( Request.Form != null && Request.Form["reload_vars"] != null )
			{
				string sListVars = Request.Form["reload_vars"].ToString().ToLower();
				if( sListVars.IndexOf("getadapterinfo=1") >= 0 )
				{
					GetAdapterInfo = true;
				}
			}
		}

		public int parseInt( string num )
		{
			int n = -999999;
			try
			{
				n = int.Parse(num);
			}
			catch( Exception )
			{
			}
			return n;
		}
		
		public string getPowerSupplyStatus( string num )
		{
			switch( parseInt(num) )
			{
				case	  0:
				case	 33:
					return "On";
				case	  1:
					return "Off";
				case	 16:
					return "Malfunctioning";
				case	 17:
					return "Malfunctioning";
				case	 32:
					return "NotPresent";
				default:
					break;
			}
			return "Unknown";
		}
		
		public string getFanStatus( string num )
		{
			switch( parseInt(num) )
			{
				case	  0:
					return "OK";
				case	  1:
					return "Malfunctioning";
				case	  2:
					return "NotInstalled";
				default:
					break;
			}
			return "Unknown";
		}
		
		public string getDoorLockStatus( string num )
		{
			switch( parseInt(num) )
			{
				case	  0:
					return "Locked";
				case	  1:
					return "Unlocked";
				default:
					break;
			}
			return "Unknown";
		}
		
		public string getAlarmStatus( string num )
		{
			switch( parseInt(num) )
			{
				case	  0:
					return "Off";
				case	  1:
					return "On";
				default:
					break;
			}
			return "Unknown";
		}
		
		public string getErrorStatus( int num )
		{
			string s = "";
			if( (num&0x2) != 0 )		s += "DevFaulty";
			if( (num&0x4) != 0 )		s += "DevRebuild";
			if( (num&0x8) != 0 )		s += "InFailedArray";
			if( (num&0x10) != 0 )		s += "InCriticalArray";
			if( (num&0x20) != 0 )		s += "ParityCheck";
			if( (num&0x40) != 0 )		s += "PredFault";
			if( (num&0x80) != 0 )		s += "Unconfigured";
			if( s == "" )				s = "OK";
			return s;
		}

		public string getDeviceStatus( int num )
		{
			string s = "";
			if( (num&0x1) != 0 )		s += "HotSpare";
			if( (num&0x2) != 0 )		s += "RebStopped";
			if( s == "" )				s = "DriveReady";
			return s;
		}

		public string getSlotStatus( int num )
		{
			string s = "";
			if( (num&0x1) != 0 )		s += "Inserted";
			if( (num&0x2) != 0 )		s += "ReadyForInsRem";
			if( (num&0x4) != 0 )		s += "PrepOper";
			if( s == "" )				s = "Empty";
			return s;
		}

		// Quotes a value as an XPath string literal
		private static string XPathLiteral( string value )
		{
			if( value.IndexOf('\'') < 0 )	return "'" + value + "'";
			if( value.IndexOf('"') < 0 )	return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		protected override void OnRequest()
		{
			base.OnRequest();

			switch( UIType.ToLower() )
			{
				case "logical":
				case "adapters":
				case "removable":
					Waiting_RefreshInterval = 2000;
					Waiting_StartJob(GetProviderPageList());
					m_btnApply.Visible = false;
					break;
			}
			
			pageInit();
		}
		
		protected void CheckLocalJob()
		{
			XmlDocument providerDoc = CheckJob();
			if( providerDoc != null )
			{
				m_providerDataDoc = providerDoc;
				string			xpath;
				xpath = string.Format("//LDPROV[PAGE='{0}']", "/drives/storageinfo" );
				m_ndeStorageInfo = m_providerDataDoc.SelectSingleNode( xpath );
				xpath = string.Format("//LDPROV[PAGE='{0}']", "/drives/info" );
				m_ndeDrivesInfo = m_providerDataDoc.SelectSingleNode( xpath );
				xpath = string.Format("//LDPROV[PAGE='{0}']", "/drives/physical" );
				m_ndeDrivesPhysical = m_providerDataDoc.SelectSingleNode( xpath );
			}
		}

		protected override void OnPostBack()
		{
			debugMessage( "serverMemory() OnPostBack()");
			base.OnPostBack();
			
			if( Operation == "checkproviderdata" )
			{
				if( Waiting_JobExists )
				{
					CheckLocalJob();
				}
				
				m_btnApply.Visible = !Waiting_JobExists;
			}
			else if( Operation == "apply" || (!Waiting_JobExists && Operation != "updateThresholds" ) )
			{
				foreach (string key in HttpContext.Current.Request.Form)
				{
					debugMessage( "GOT POST: " + key + " = " + HttpContext.Current.Request.Form[key] );
				}

				string[] names     = null;
				string[] warnings  = null;
				string[] criticals = null;
				
				string postParams = "";
				bool thresholds_valid = true;
				
				// Did we even receive all the expected form variables?
				if( HttpContext.Current.Request.Form["target"] != null )
				{
					names = HttpContext.Current.Request.Form["target"].Split(',');
				}
				if( HttpContext.Current.Request.Form["hiwarn"] != null )
				{
					warnings = HttpContext.Current.Request.Form["hiwarn"].Split(',');
				}
				if( HttpContext.Current.Request.Form["hicrit"] != null )
				{
					criticals = HttpContext.Current.Request.Form["hicrit"].Split(',');
				}
				
				// Do a basic validation of all incoming data
				if( validateForm( names, warnings, criticals ) == true )
				{
					debugMessage( "Page_Load() form data validated" );
					
					for( int x = 0; x < names.Length; x++ )
					{
                        // encode the mountname in case we happen to stumble on something that needs it
                        string escapedName  = Server.UrlEncode(names[x]);
                        string escapedWarn  = Server.UrlEncode(warnings[x]);
                        string escapedCrit  = Server.UrlEncode(criticals[x]);
						
                        try
                        {
                            int iWarn = Convert.ToInt32(escapedWarn);
                            int iCrit = Convert.ToInt32(escapedCrit);
                            
                            if ((iWarn >= iCrit) ||
                                (iWarn < 1)   ||
                                (iWarn > 100) ||
                                (iCrit > 100))
                            {
                                thresholds_valid = false;
                            }
                        } 
                        catch (Exception e)
                        {
                            debugMessage( "OnPostBack()  General Exception: " + e.Message );
                        }
                        
						debugMessage( "     THRESHOLDS for " + escapedName + ":  Warn=" + escapedWarn + " Crit:" + escapedCrit );
	                    postParams += "target=" + escapedName + "&hiwarn=" + escapedWarn + "&hicrit=" + escapedCrit + "&";
					}
                        
                    if (thresholds_valid && (postParams.Length > 0))
                    {
                        ProviderInterface.providerPage = "/drives/usage/monitor";
                        debugMessage( "m_providerInterface - Sending [" + postParams + "] to provider" );
                        
						XmlDocument returnDoc;
					    
						returnDoc = postProvider( postParams );
						int status = (returnDoc == null) ? 0 : 1;
						if (status > 0)
						{
							debugMessage("Page_Load() OnPost: " + CBA8InterfaceClient.getRAXferStatusString(status));
						}
						
						debugMessage("Page_Load() OnPost: " + CBA8InterfaceClient.getRAXferStatusString(status));
						
						switch (ProviderInterface.httpstatusCode) 
						{
							case CyviVia.WebConsole.ClientComm.Client.HTTP_STATUS.HTTP_401_UNAUTHORIZED:
							case CyviVia.WebConsole.ClientComm.Client.HTTP_STATUS.HTTP_403_FORBIDDEN:
								debugMessage("Status code is: " + ProviderInterface.httpstatusCode);
								errorMessage(GetString("error.unauthorized"), 4);
							break;
							case CyviVia.WebConsole.ClientComm.Client.HTTP_STATUS.HTTP_200_OK:
								errorMessageReset();
							break;
						}
                    }
				}
				if( Waiting_JobExists )
				{
					CheckLocalJob();
				}
				else
				{
					switch( UIType.ToLower() )
					{
						case "logical":
						case "adapters":
						case "removable":
							Waiting_RefreshInterval = 2000;
							Waiting_StartJob(GetProviderPageList());
							m_btnApply.Visible = false;
							break;
					}
				}
			}
			
			pageInit();
		}

		public void pageInit()
		{
            m_RulesetLabel = GetString("pagetitle.alertconf");

			setPageTitleHelp();

			localizeTables();
			
			m_logicaldiv.Visible = false;
			m_physicaldiv.Visible = false;
			m_removablediv.Visible = false;
			m_adapterdiv.Visible = false;
			m_enclosuretable.Visible = false;
            m_ruleSetDiv.Visible = false;

			switch( UIType.ToLower() )
			{
				case "logical":
					if( Operation == "updateThresholds" )
					{
						if(Session["DRIVEUSAGEDOC"] != null )
						{
							m_providerDataDoc = (XmlDocument)Session["DRIVEUSAGEDOC"];
						}
					}
					
					if( m_providerDataDoc != null )
					{
						Session["DRIVEUSAGEDOC"] = m_providerDataDoc;

                        // and show the table
                        m_ruleSetDiv.Visible = true;
						m_logicaldiv.Visible = true;
						buildLogicalDriveTable();
					}
					else
					{
						return;
					}
					break;

				case "physical":
					m_physicaldiv.Visible = true;
					buildHardDriveTable();
					break;
					
				
				case "removable":
					if( m_providerDataDoc != null )
					{
						m_removablediv.Visible = true;
						buildTapeDriveTable();
						buildCDRomTable();
						buildFloppyDriveTable();
                        buildUsbDrivesTable();
					}
					else
					{
						return;
					}
					break;
					
				case "adapters":
					if( m_providerDataDoc != null )
					{
						ExternalStorageTable = BuildExternalStorageTable();
						m_adapterdiv.Visible = true;
					}
					else
					{
						return;
					}
					break;
			}
			
			m_Info.updateSystemHealthState();
		}
		
		protected bool validateForm( string[] names, string[] warnings, string[] criticals )
		{
			bool valid = true;
			
			if( ( names == null ) || ( warnings == null ) || ( criticals == null ) )
			{
				debugMessage("ERROR: bad parameter in POST");
				return false;
			}
			
			if( ( names.Length != warnings.Length) || ( names.Length != criticals.Length ) )
			{
				debugMessage("ERROR: parameter misnatch in POST");
				return false;
			}

			for( int i = 0; i < names.Length; i++ )
			{
				int warn = 0;
				int crit = 0;

				try
				{
					warn  = Convert.ToInt32(warnings[i]);
					crit  = Convert.ToInt32(criticals[i]);

					if( warn < 0 )
					{
						valid = false;
					}
					else if( warn >= crit )
					{
						valid = false;
					}
					else if( crit > 100 )
					{
						valid = false;
					}
				}
				catch( FormatException e )
				{
					debugMessage("validateForm() :" + e.Message);
					valid = false;
				}
			}
			return valid;
		}

		protected void localizeTables()
		{
			switch( UIType.ToLower() )
			{
				case "logical":
				{
					string[] strHeaderRow = { GetString("storage.cols.volume"), GetString("storage.cols.type"), GetString("storage.cols.size"), GetString("storage.cols.used"), GetString("storage.cols.available"), GetString("storage.cols.warningthreshold"), GetString("storage.cols.criticalthreshold")};
					addTableRow(m_logicaltable, strHeaderRow, true, true);
					break;
				}
				
				case "physical":
				{
					string[] strHeaderRow = {GetString("storage.cols.drive"), GetString("storage.cols.model"), GetString("storage.cols.size"), GetString("storage.cols.interface")};
					addTableRow(m_physicaltable, strHeaderRow, true, true);
					break;
				}
				
				case "removable":
				{
					string[] floppyHeaderRow = {GetString("storage.cols.drive"), GetString("storage.cols.heads"), GetString("storage.cols.cylinders"), GetString("storage.cols.sectors")};
					string[] cdHeaderRow = { GetString("storage.cols.drive"), GetString("storage.cols.hardware"), GetString("storage.cols.media") };
					string[] tapeHeaderRow = { GetString("storage.cols.drive"), GetString("storage.cols.description"), GetString("storage.cols.media") };
					string[] usbHeaderRow = { GetString("storage.cols.model"), GetString("storage.cols.size") };
					
					addTableRow(m_floppytable, floppyHeaderRow, true, true);
					addTableRow(m_cdtable, cdHeaderRow, true, true);
					addTableRow(m_tapetable, tapeHeaderRow, true, true);
					addTableRow(m_usbtable, usbHeaderRow, true, true);
					break;
				}
	
				case "adapters":
				{
					break;
				}
			}
			
			if( m_btnApply != null )
			{
				m_btnApply.Value = GetString( "button.apply" );
				m_btnApply.Visible = !Waiting_JobExists;

				if( !CanModify )
				{
					m_btnApply.Visible = false;
				}
			}
		}

        protected void buildLogicalDriveTable()
        {
            XmlNode nde = null;
            string xpath = string.Format("//LDPROV[PAGE='{0}']", "/drives/usage/monitor");
            nde = m_providerDataDoc.SelectSingleNode(xpath);
            if (nde != null)
            {

                try
                {
                    string xp = "";
                    XmlNode nde_alert_config = null;
                    string sel_config = (Request.Form[alertConfigSelect.Name] == null) ? "" : Request.Form[alertConfigSelect.Name].ToString();
                    XmlNodeList nde_alerts = nde.SelectNodes("//alert_config");
                    if (nde_alerts != null)
                    {
                        if (sel_config == "")
                        {
                            if (nde_alerts.Count > 0)
                            {
                                nde_alert_config = nde_alerts[0];
                            }
                        }
                        else
                        {
                            xp = "//alert_config_collection/alert_config_collection_item/alert_config[@name=";
                            xp += XPathLiteral(sel_config) + "]";
                            nde_alert_config = nde.SelectSingleNode(xp);
                        }

                        // Build the definition select box from the alert_config[] nodes
                        alertConfigSelect.Items.Clear();

                        foreach( XmlNode node in nde_alerts )
                        {
                            string strConfig = node.Attributes["name"].InnerText;
                            // Select the config name that is being displayed
                            alertConfigSelect.Items.Add(strConfig);
                            if (strConfig == sel_config)
                            {
                                alertConfigSelect.SelectedIndex = (alertConfigSelect.Items.Count - 1);
                            }
                        }
                    
						if( nde_alerts.Count == 0 )
                        {
                            RulesetLabel = "";
                            alertConfigSelect.Visible = false;
                            m_ruleSetDiv.Visible = false;
                        }
                    }

                    // do the drive usage now
                    XmlNodeList xnl = nde.SelectNodes("//diskusage/device");
                    foreach (XmlNode nde_item in xnl)
                    {
						string sFileSystem	= (nde_item.SelectSingleNode("fileSystem") == null) ? "" : nde_item.SelectSingleNode("fileSystem").InnerText;
						string sMountName   = (nde_item.SelectSingleNode("mountName") == null)	? "" : nde_item.SelectSingleNode("mountName").InnerText;
						string sOrigMount   = sMountName;
						string sDriveType   = (nde_item.SelectSingleNode("driveType") == null)   ? "" : nde_item.SelectSingleNode("driveType").InnerText;
						string sCapacity    = (nde_item.SelectSingleNode("capacity") == null)    ? "" : nde_item.SelectSingleNode("capacity").InnerText;
						string sBytesUsed   = (nde_item.SelectSingleNode("bytesUsed") == null)    ? "" : nde_item.SelectSingleNode("bytesUsed").InnerText;
						string sBytesAvail  = (nde_item.SelectSingleNode("bytesAvailable") == null)? "" : nde_item.SelectSingleNode("bytesAvailable").InnerText;
						string sPercentAvail= (nde_item.SelectSingleNode("percentAvailable")==null)? "" : nde_item.SelectSingleNode("percentAvailable").InnerText;
						
						long lCap = (sCapacity == "")    ? System.Convert.ToInt64("0") : System.Convert.ToInt64(sCapacity);
						long lUse = (sBytesUsed == "")   ? System.Convert.ToInt64("0") : System.Convert.ToInt64(sBytesUsed);
						long lAvl = (sBytesAvail == "")  ? System.Convert.ToInt64("0") : System.Convert.ToInt64(sBytesAvail);
						int  iAvl = (sPercentAvail == "")? System.Convert.ToInt32("0") : System.Convert.ToInt32(sPercentAvail);
                        
                        if( ServerType == "UNIX" )
                        {
                            sOrigMount = sOrigMount.Replace('\\', '_');
                        }
                        else
                        {
                            sOrigMount = sOrigMount.Replace(':', '_');
                            sOrigMount = sOrigMount.Replace('/', '_');
                        }

                        string sWarningLevel = "";
                        string sCriticalLevel = "";

                        bool bChanged = true;

                        if (nde_alert_config != null)	// this is the config that was selected from the dropdown container
                        {
                            XmlNode nde_instances = nde_alert_config.SelectSingleNode("instances");
                            if (nde_instances != null)
                            {
                                nde_instances = nde_alert_config.SelectSingleNode("instances[instance='*']");
                                // This volume is not in the instances list, thus its
                                // thresholds are not shown
                                if (nde_instances == null)
                                {
									nde_instances = nde_alert_config.SelectSingleNode("instances[instance=" + XPathLiteral(sMountName) + "]");
                                    if (nde_instances == null)
                                        bChanged = false;
                                }
                            }

                            // Use preset thresholds that were included in the XML doc?
                            if (bChanged == true)
                            {
                                sWarningLevel = (nde_alert_config.SelectSingleNode("thresholds/threshold[severity='3']/set") != null) ? nde_alert_config.SelectSingleNode("thresholds/threshold[severity='3']/set").InnerText : sWarningLevel;
                                sCriticalLevel = (nde_alert_config.SelectSingleNode("thresholds/threshold[severity='4']/set") != null) ? nde_alert_config.SelectSingleNode("thresholds/threshold[severity='4']/set").InnerText : sCriticalLevel;
                            }
                        }
                        
						string[] metrics = new string[7];
						for( int i = 0; i < 7; i++ )
						{
							metrics[i] = "&nbsp;";
						}

                        int iUse  = 100 - iAvl;
                        int sever = -1;

						if (lCap > System.Math.Pow(2, (20))*10 ) precision = 0;	else precision = 2;
						metrics[0] = HttpUtility.HtmlEncode( sMountName );
						if( lCap == 0 )
						{
							metrics[1] = GetString("nomedia");
						}
						else
						{
							metrics[1] = HttpUtility.HtmlEncode( sFileSystem );
							metrics[2] = FormatInteger( lCap, "bytes", blocksize, precision );
							metrics[3] = FormatInteger( lUse, "bytes", blocksize, precision ) + "<br>(" + iUse.ToString() + "%)";
							metrics[4] = FormatInteger( lAvl, "bytes", blocksize, precision ) + "<br>(" + iAvl.ToString() + "%)";

                            // Normal hard drives have CDFS, CD-ROMS have iso9660, iso9766
                            // No warnings(crits) unless a threshold value exist
                            // Removable drives and CD-Roms no thresholds either.
                            if (!( (sFileSystem == "CDFS") ||
                                (sFileSystem.IndexOf("iso") != -1) ||
                                (lCap <= 0) ||
                                (sDriveType == "2") ||
                                (sDriveType == "5")  ))
                            {
                                metrics[5] = (sWarningLevel != "") ? HttpUtility.HtmlEncode(sWarningLevel) + "%" : sWarningLevel;
                                metrics[6] = (sCriticalLevel != "") ? HttpUtility.HtmlEncode(sCriticalLevel) + "%" : sCriticalLevel;
                                if ((sWarningLevel != "") && (iUse >= System.Convert.ToInt32(sWarningLevel)))
                                    sever = 3;
                                if ((sCriticalLevel != "") && (iUse >= System.Convert.ToInt32(sCriticalLevel)))
                                    sever = 4;
                            }
						}

                        addTableRow(m_logicaltable, metrics, false, true, m_Info.getStatusIcon(sever));
                    }
                }

                catch (System.Xml.XmlException XmlErr)
                {
                    debugMessage(XmlErr.Message);
                }
            }
        }

		protected void buildHardDriveTable()
        {
			DataRow[] dataRows = m_Info.getHardDrives();
			if( dataRows != null )
			{
				for( int i = 0; i < dataRows.Length; i++ )
				{
					string[] metrics = new string[4];
					long lTotalSize = 0;
					try
					{
						if( DBNull.Value != dataRows[i]["StorageTotal"] )
						{
							lTotalSize = System.Convert.ToInt64( dataRows[i]["StorageTotal"] );
						}
					}
					catch( FormatException e )
					{
						debugMessage(e.Message);
					}
					if( lTotalSize > 0 )
					{
						lTotalSize = lTotalSize / 10;
					}
					debugMessage( "TOTAL drive size: " + lTotalSize.ToString() );
					
					
					metrics[0] = HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["DiskIndex"] ) );
					metrics[1] = HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["Model"] ) );
					
					if( System.Convert.ToString( dataRows[i]["SerialNumber"] ) != "" )
					{
						metrics[1] += "<br>S/N: " + HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["SerialNumber"] ) );
					}
					if( System.Convert.ToString( dataRows[i]["FirmwareRev"] ) != "" )
					{
						metrics[1] += "<br>FW Rev: " + HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["FirmwareRev"] ) );
					}

					if (lTotalSize > System.Math.Pow(2, (20))*10) precision = 0; else precision = 2;
					metrics[2] = FormatInteger( lTotalSize, "mb", blocksize, precision);
					metrics[3] = HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["Interface"] ) );
					addTableRow( m_physicaltable, metrics );
				}
			}
			else
			{
				debugMessage( "OOPS, no storage information retrieved from inventory database");
			}
        }
		protected void buildFloppyDriveTable()
        {
			DataRow[] rows = getTableRows( SqlQueries.FloppyDriveInfo, new object[] {ServerId} );
			if( (rows != null) && (rows.Length > 0))
			{
				debugMessage("Found " + rows.Length.ToString() + " floopy drive entries");
				for( int i = 0; i < rows.Length; i++ )
				{
					string[] metrics = new string[4];
					metrics[0] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["DriveType"] ) );
					metrics[1] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["Heads"] ) );
					metrics[2] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["Cylinders"] ) );
					metrics[3] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["Sectors"] ) );
					addTableRow( m_floppytable, metrics);
				}	
			}
			else
			{
				m_floppytable.Visible = false;
			}
         }
		protected void buildCDRomTable()
        {
			DataRow[] rows = getTableRows( SqlQueries.CDROMDriveInfo, new object[] {ServerId} );
			if( (rows != null) && (rows.Length > 0) )
			{
				for( int i = 0; i < rows.Length; i++ )
				{
					string[] metrics = new string[3];
					metrics[0] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["DriveLetter"] ) );
					metrics[1] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["Name"] ) );
					metrics[2] = HttpUtility.HtmlEncode( System.Convert.ToString( rows[i]["MediaType"] ) );
					addTableRow( m_cdtable, metrics);
				}	
			}
			else
			{
				m_cdtable.Visible = false;
			}
         }
		protected void buildTapeDriveTable()
        {
			DataRow[] dataRows = m_Info.getTapeDrives();
			if( (dataRows != null) && (dataRows.Length > 0) )
			{
				for( int i = 0; i < dataRows.Length; i++ )
				{
					string[] metrics = new string[3];
					metrics[0] = HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["DriveNo"] ) );
					metrics[1] = HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["VendorDesc"] ) );
					metrics[2] = HttpUtility.HtmlEncode( System.Convert.ToString( dataRows[i]["MediaType"] ) );
					addTableRow( m_tapetable, metrics);
				}
			}
			else
			{
				m_tapetable.Visible = false;
			}
        }
        
        protected void buildUsbDrivesTable()
        {
			StringBuilder sb = new StringBuilder();
			sb.Remove(0, sb.Length);
			
			if( m_ndeDrivesPhysical != null )
        	{
				XmlNodeList nodes = m_ndeDrivesPhysical.SelectNodes( "//physicaldrive/device" );
				
				bool bFoundOne = false;
				foreach (XmlNode nde in nodes)
				{
					string [] metrics = new string[2];
					
				    string sIf = (nde.SelectSingleNode("interfaceType")==null) ? "" : nde.SelectSingleNode("interfaceType").InnerText;
				    if( sIf == "USB" )
				    {
						ulong ulSize = 0;
						metrics[0] = (nde.SelectSingleNode("model")    ==null) ? "" : HttpUtility.HtmlEncode( nde.SelectSingleNode("model").InnerText );
						metrics[1] = (nde.SelectSingleNode("size")     ==null) ? "" : nde.SelectSingleNode("size").InnerText;
						if( metrics[1] != "" ) 
						{
							// tally the number of USB drives found
							bFoundOne = true;
							
							ulSize = System.Convert.ToUInt64( metrics[1] );
						
							if (ulSize > System.Math.Pow(2, (20))*10) precision = 0; else precision = 2;
							metrics[1] = FormatInteger( ulSize.ToString(), "bytes", blocksize, precision);
							precision = 1;
							
                            addTableRow( m_usbtable, metrics);
						}
				    }
				}
				if( !bFoundOne )
				{
					m_usbtable.Visible = false;
				}
        	}
        	else
        	{
				m_usbtable.Visible = false;
	        }
        }
        
        //
        //	Given an isolated XmlNode that represents the returned data (like /mdt/healthdata/storage or /drives/info)
        //	This functions will compile the tables from the bottom up and return the compiled HTML in place of the node passed in.
        //	xpath expresses what xml path to iterate over.  Pages of different functionality should reference various levels of the XML hierarchy
        //	in order to collect like data for display in an HTML table.
        //	Use xpath chained forward slashes to skip over loops in the data's architecture
        //
        public void AddRows( ref StringBuilder sbOut, XmlNode nde_p, HtmlPopDownTable pdTable, string xPath, string group, string ordinal, string providerRequest )
        {
            if( nde_p.SelectNodes(xPath) != null )
            {
				// setup a loop to iterate over all of the nodes...
				XPathNavigator xNav1 = nde_p.CreateNavigator();
				XPathExpression xPath1 = xNav1.Compile(xPath );
				
				// SCSI_CHANNEL  INTEGER
				// SCSI_TARGETID  INTEGER
				// ADAPTER_NAME TEXT (255)
				xPath1.AddSort("scsi_channel"    ,XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
				
				//provide sort behavior here...
				XPathNodeIterator xIter = xNav1.Select(xPath1);

				bool bFoundOne = false; // flag to let us know if we've hit an endpoint
				int iDriveCount = 0;
				while (xIter.MoveNext())
				{
					XmlNode iNode = ((IHasXmlNode)(xIter.Current)).GetNode();
					
					if( group == "MediaChanger" )	// this is for loop depth 1
					{
						if( iNode.SelectSingleNode("type").InnerText == "Media Changer" )
						{
							bFoundOne = true;
							string[] metrics = new string[4];
							metrics[0] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("manufacturer").InnerText + " " + iNode.SelectSingleNode("model").InnerText );
							metrics[1] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("adapter_name").InnerText );
							metrics[2] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("scsi_channel").InnerText );
							metrics[3] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("scsi_targetid").InnerText );
							pdTable.AddRow( ref sbOut, metrics );
						}
						else
						{
							if( bFoundOne ) return; // no need to keep iterating
						}
					}					
					else if( group == "SCSIController" )	// this is for virtual drives
					{
						if( iNode.SelectSingleNode("type").InnerText == "Processor" )
						{
							bFoundOne = true;
							string[] metrics = new string[4];
							metrics[0] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("manufacturer").InnerText + " " + iNode.SelectSingleNode("model").InnerText );
							metrics[1] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("adapter_name").InnerText );
							metrics[2] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("scsi_channel").InnerText );
							metrics[3] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("scsi_targetid").InnerText );
							pdTable.AddRow( ref sbOut, metrics );

                            // insert enclosure header here
                            
                            sbOut.Append( "<tr><td colspan='4'><table " + " class=" + "'storage'" + " width='100%' border='0'>" );
                            sbOut.Append( "<tr>" );
							sbOut.Append( "<td width='45%'>");
							// bullet container
							sbOut.Append( "<table " + " class=" + "'storage'" + ">" );
							sbOut.Append( "<tr>" );	
							sbOut.Append( "<td width='100%'>" );
							
							// Sub Enclosure Details
							sbOut.Append( "<table " + " class=" + "'storage'" + " width='100%'>");
							string tdStart = "<tr><td align='left'>", tdMiddle = "</td><td align='left'>", tdEnd = "</td></tr>";
							XmlNode nde_item = iNode.SelectSingleNode("enclosure/doorlock");
							if( (nde_item != null) && (nde_item.InnerText != "") )
							{
								sbOut.Append( tdStart + "Door:" + tdMiddle + HttpUtility.HtmlEncode(nde_item.InnerText) + tdEnd );
							}
							nde_item = iNode.SelectSingleNode("enclosure/alarm");
							if(  (nde_item != null) && (nde_item.InnerText != "") )
							{
								sbOut.Append( tdStart + "Alarm:" + tdMiddle + HttpUtility.HtmlEncode(nde_item.InnerText) + tdEnd );
							}
							XmlNodeList nl;
							nl = iNode.SelectNodes("enclosure/fans/fan");
							if( nl != null )
							{
	                            foreach (XmlNode nde_fan in nl)
	                            {
		                            sbOut.Append( tdStart + "Fan " + HttpUtility.HtmlEncode( nde_fan.Attributes["id"].InnerText ) + ":" );
									sbOut.Append( tdMiddle + getFanStatus( nde_fan.InnerText ) + tdEnd );
								}
                            }
							nl = iNode.SelectNodes("enclosure/psupp/powersupply");
							if( nl != null )
							{
	                            foreach (XmlNode nde_psupp in nl)
	                            {
		                            sbOut.Append( tdStart + "Power Supply " + HttpUtility.HtmlEncode( nde_psupp.Attributes["id"].InnerText ) + ":" );
									sbOut.Append( tdMiddle + getPowerSupplyStatus( nde_psupp.InnerText ) + tdEnd );
								}
                            }
                            nl = iNode.SelectNodes("enclosure/temps/temp");
							if( nl != null )
							{
                                foreach (XmlNode nde_temps in nl)
                                {
		                            sbOut.Append( tdStart + "Temperature " + HttpUtility.HtmlEncode( nde_temps.Attributes["id"].InnerText ) + ":" );
									sbOut.Append( tdMiddle + HttpUtility.HtmlEncode( nde_temps.InnerText ) + " ");
                                    sbOut.Append(GetString("units.Degrees (" + nde_temps.Attributes["type"].InnerText + ")"));
                                    sbOut.Append( tdEnd );
                                }
                            }
                            sbOut.Append( "</table>" );
                            sbOut.Append( "</td></tr></table>" );
							sbOut.Append( "</td><td width='55%'>");
							sbOut.Append( "<table " + " class=" + "'storage'" + " width='100%'>");
							sbOut.Append( "<tr><td width='27%'>" );
							// table of slots
							sbOut.Append( "<table width='100%'>");
							int iTempCount = iDriveCount;
							nl = iNode.SelectNodes("enclosure/slots/slot");
							if( nl != null )
							{
	                            foreach (XmlNode nde_slot in nl)
	                            {
		                            string sSlotId = nde_slot.Attributes["id"].InnerText;
		                            string sSlotNum = parseInt( sSlotId ).ToString();
		                            string sSlotFontColor = "000000";
		                            string sSlotStatus = getSlotStatus( parseInt(nde_slot.Attributes["slotStatus"].InnerText ) );
		                            if( sSlotStatus == "Empty" )
		                            {
			                            sSlotFontColor = "bbbbbb";
		                            }
		                            sbOut.Append( "<tr><td><div class='storage.slotdiv' id=slot_" + iTempCount.ToString() + "_" + sSlotNum );
									sbOut.Append( " onmouseover=\"return slot_mouseover('slot_" + iTempCount.ToString() + "_" + sSlotNum + "',event,'str')\"" );
									sbOut.Append( " onmouseout=\"return slot_mouseout('slot_" + iTempCount.ToString() + "_" + sSlotNum + "')\"" );
									sbOut.Append( " onclick=\"return slot_onclick('slot_" + iTempCount.ToString() + "_" + sSlotNum + "'," + iTempCount.ToString() );
									sbOut.Append( "," + sSlotNum );
		                            sbOut.Append( ",'" + getSlotStatus( parseInt(nde_slot.Attributes["slotStatus"].InnerText ) ) + "'");
		                            string sErrStatus = "";
		                            if( nde_slot.Attributes["errorStatus"] != null )
		                            {
		                            	sErrStatus =  getErrorStatus( parseInt(nde_slot.Attributes["errorStatus"].InnerText ) );
									}
		                            if( sSlotStatus == "Empty" )
		                            {
			                            sbOut.Append( ",''" );
		                            }
		                            else
		                            {
		                            	sbOut.Append( ",'" + sErrStatus + "'");
		                            }
		                            if( sSlotStatus == "Empty" )
		                            {
			                            sbOut.Append( ",''" );
		                            }
		                            else
		                            {
			                            string sDevStatus = "";
			                            if( nde_slot.Attributes["deviceStatus"] != null )
			                            {
				                            sDevStatus = getDeviceStatus( parseInt( nde_slot.Attributes["deviceStatus"].InnerText ) );
				                            if( ( sDevStatus == "DriveReady" ) && ( sErrStatus != "Unconfigured" ) && ( sErrStatus != "OK" ) )
				                            {
					                            sDevStatus = "Failed";
				                            }
			                            }
			                            sbOut.Append( ",'" + sDevStatus + "'" );
		                            }
		                            sbOut.Append( "," + parseInt( nde_slot.Attributes["scsiId"].InnerText ).ToString() );
		                            sbOut.Append( "," + parseInt( nde_slot.Attributes["insertions"].InnerText ).ToString() );
		                            sbOut.Append( ")\"><font color='" + sSlotFontColor + "'>Slot " + HttpUtility.HtmlEncode( sSlotId ) + "</font>" );
		                            if( nde_slot.Attributes["errorStatus"].InnerText != "0" &&
		                                nde_slot.Attributes["errorStatus"].InnerText != "1" )
		                            {
		                            	sbOut.Append( " &nbsp;<img src='img/severity_notice16.gif'>" );
		                            }
		                            sbOut.Append( "</div></td></tr>" );
								}
	                        }
	                        sbOut.Append( "</table>" );
							sbOut.Append( "</td><td  width='72'>" );
							// slot details
							sbOut.Append( "<table " + " class=" + "'storage'" + " width='100%'>");
							XmlNode nde_slotdet = null;
							string slotDetId="", slotDetStatus="", slotDetErrorStatus="", slotDetDeviceStatus="", slotDetSCSIId="", slotDetInsertions="";
							
							nde_slotdet = iNode.SelectSingleNode("enclosure/slots/slot[1]");
							if( nde_slotdet != null )
							{
								slotDetId     = HttpUtility.HtmlEncode( nde_slotdet.Attributes["id"].InnerText );
								slotDetStatus = getSlotStatus( parseInt(nde_slotdet.Attributes["slotStatus"].InnerText) );
								slotDetErrorStatus = getErrorStatus( parseInt(nde_slotdet.Attributes["errorStatus"].InnerText) );
								slotDetDeviceStatus = getDeviceStatus( parseInt( nde_slotdet.Attributes["deviceStatus"].InnerText ) );
							    if( ( slotDetErrorStatus.ToUpper() != "UNCONFIGURED" )
							        && ( slotDetErrorStatus.ToUpper() != "OK" ) 
							        && ( slotDetDeviceStatus == "DriveReady" ) )
							    {
								    slotDetDeviceStatus = "Failed";
							    }
								slotDetSCSIId	   = HttpUtility.HtmlEncode( nde_slotdet.Attributes["scsiId"].InnerText );
								slotDetInsertions  = HttpUtility.HtmlEncode( nde_slotdet.Attributes["insertions"].InnerText );
							}
		                    sbOut.Append( "<tr><td align='left' width='40%' colspan='3'><center><b><span id='sde_"
		                                 + iTempCount.ToString() + "_slot" + "' class='storage.slotdet'>" + "Slot " + slotDetId + "</span></td></tr>" );
		                    sbOut.Append( tdStart + "Slot status:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_slotstatus" + "' class='storage.slotdet'>" + slotDetStatus + "</span>" + tdEnd );
		                   
		                    if( slotDetStatus == "Empty" )
		                    {
			                    sbOut.Append( tdStart + "Error status:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_errorstatus" + "' class='storage.slotdet'>" + "</span>" + tdEnd );
			                    sbOut.Append( tdStart + "Device status:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_devicestatus" + "' class='storage.slotdet'>" + "</span>" + tdEnd );
		                    }
		                    else
		                    {
			                    sbOut.Append( tdStart + "Error status:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_errorstatus" + "' class='storage.slotdet'>" + slotDetErrorStatus + "</span>" + tdEnd );
			                    sbOut.Append( tdStart + "Device status:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_devicestatus" + "' class='storage.slotdet'>" + slotDetDeviceStatus + "</span>" + tdEnd );
		                    }

		                    sbOut.Append( tdStart + "SCSI id:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_scsiid" + "' class='storage.slotdet'>" + slotDetSCSIId + "</span>" + tdEnd );
		                    sbOut.Append( tdStart + "Insertions:" + tdMiddle + "<span id='sde_"
		                                 + iTempCount.ToString() + "_insertions" + "' class='storage.slotdet'>" + slotDetInsertions + "</span>" + tdEnd );
		                                 
		                    sbOut.Append( "</table></div>" );
							sbOut.Append( "</td></tr>" );
							sbOut.Append( "</table>" );
							sbOut.Append( "</td></tr>" );
							sbOut.Append( "</table>" );
							sbOut.Append( "</td></tr>" );
							
							bFoundOne = true;
						}
						else
						{
						    if( bFoundOne ) return; // no need to keep iterating
						}
					}					
					else if( group == "Adapter" )	// this is for the external storage table
					{
						string sType = iNode.SelectSingleNode("type").InnerText;
						string sEnclosureType = iNode.SelectSingleNode("enclosure_type").InnerText;
						string sAdptNumber = iNode.SelectSingleNode("adapter_number").InnerText;
						string xParams;
						string [] metrics = new string[7];
						string [] metricsAttr = new string[7];
						metrics[0] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("scsi_channel").InnerText );
						metrics[1] = HttpUtility.HtmlEncode( iNode.SelectSingleNode("scsi_targetid").InnerText );
						
						xParams    = iNode.SelectSingleNode("manufacturer").InnerText;
						if( xParams != "" )
						{
							metrics[2] = HttpUtility.HtmlEncode( xParams + " " + iNode.SelectSingleNode("model").InnerText );
						}
						
						if( iNode.SelectSingleNode("serial_number").InnerText != "" )
						{
							metrics[2] += "<br>S/N: " +  HttpUtility.HtmlEncode( iNode.SelectSingleNode("serial_number").InnerText );
						}
						if( iNode.SelectSingleNode("firmware_rev").InnerText != "" )
						{
							metrics[2] += "<br>FW Rev: " +  HttpUtility.HtmlEncode( iNode.SelectSingleNode("firmware_rev").InnerText );
						}
						else
						{
							metrics[2] = "---";
							metricsAttr[2] += " align='center'";
						}
						
						xParams    = iNode.SelectSingleNode("type").InnerText;
						if( xParams != "" )
						{
							metrics[3] = HttpUtility.HtmlEncode( xParams ) + ", &nbsp;&nbsp;&nbsp;" + HttpUtility.HtmlEncode( iNode.SelectSingleNode("enclosure_type").InnerText );
						}
						else
						{
							metrics[3] = "---";
							metricsAttr[3] += " align='center'";
						}
						
						xParams = iNode.SelectSingleNode("capacity").InnerText;
						if( xParams != "" )
						{
							long lCapacity = System.Convert.ToInt64( (xParams=="") ?"0":xParams);
							lCapacity /= (long)Math.Pow( 2, 20 );
							metrics[4] = FormatInteger( lCapacity, "mb", blocksize, precision );
						}
						else
						{
							metrics[4] = "---";
							metricsAttr[4] += " align='center'";
						}
						
						xParams = iNode.SelectSingleNode("scsi_raid").InnerText;
						if( xParams != "" )
						{
							metrics[5] = HttpUtility.HtmlEncode( xParams );
						}
						else
						{
							metrics[5] = "---";
							metricsAttr[5] += " align='center'";
						}
						
						xParams = iNode.SelectSingleNode("status_enum").InnerText;
						if( xParams != "" )
						{
							metrics[6] = HttpUtility.HtmlEncode( xParams );
						}
						else
						{
							metrics[6] = "---";
							metricsAttr[6] += " align='center'";
						}
						
						pdTable.AddRow( ref sbOut, metrics, metricsAttr );
						bFoundOne = true;
					}
					
					iDriveCount++; // this is for a hiearchical list item counter...
				}
            }
        }

        protected string BuildExternalStorageTable()
		{
			XmlNodeList nodes = null;
			HtmlPopDownTable pdTable = new HtmlPopDownTable();
			StringBuilder sb = new StringBuilder();
			sb.Remove(0, sb.Length);
			
			sb.Append(GetString("storage.storage.nodevices"));
			
			if( m_ndeStorageInfo != null )
			{
				nodes = m_ndeStorageInfo.SelectNodes( "descendant::storage_devices/storage_device" );
				if( nodes == null )
					nodes = m_ndeStorageInfo.SelectNodes( "descendant::storage_devices/drive_device" );
			}
			else
			{
				return sb.ToString();
			}
			
			if( nodes != null )
			{
				// setup a loop to iterate over all of the nodes...
				XPathNavigator xNav1 = m_ndeStorageInfo.CreateNavigator();
				XPathExpression xPath1 = xNav1.Compile("storage_devices/storage_device");
				xPath1.AddSort("type",XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
				xPath1.AddSort("name",XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
				
				//provide sort behavior here...
				XPathNodeIterator xIter1 = xNav1.Select(xPath1);
				if( xIter1 == null )
				{
					xPath1 = xNav1.Compile("storage_devices/drive_device");
					xPath1.AddSort("type",XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
					xPath1.AddSort("name",XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
					xIter1 = xNav1.Select(xPath1);
				}
				
				bool bFoundOne = false; // flag to let us know if we've hit an endpoint
				if( xIter1 != null )
				{
					string[] headerNames  = { GetString("storage.cols.name"), GetString("storage.cols.adapter"), GetString("storage.cols.channel.id"), GetString("storage.cols.scsi.id") };
					HorizontalAlign[] headerAttr = { HorizontalAlign.Right, HorizontalAlign.Right, HorizontalAlign.Left, HorizontalAlign.Left };

					// For each drive_device record returned, we need to build a row in the Cabinet collapsible table
					int iStorageCounter = 0;
					while (xIter1.MoveNext())
					{
						XmlNode iNode = ((IHasXmlNode)(xIter1.Current)).GetNode();
						if( iNode != null )
						{
							if( sb.ToString() == GetString("storage.storage.nodevices") )
							{
								sb.Remove(0,sb.Length);
							}
							string deviceType = iNode.SelectSingleNode("type").InnerText;
							
							if( deviceType == "Media Changer" )
							{
								iStorageCounter++;
								pdTable.Header(ref sb, GetString("storage.autoloader"), "MediaChanger" + iStorageCounter.ToString(), headerNames, headerAttr );
								AddRows(ref sb, m_ndeDrivesInfo, pdTable, "descendant::device/drive_device", "MediaChanger", "", "/drives/info" );
								pdTable.Footer(ref sb);
							}
							else if( deviceType == "JBOD Device" && !bFoundOne ) // add JBOD Enclosures
							{
								pdTable.Header(ref sb, GetString("storage.enclosures"), "StorageEnclosures", headerNames, headerAttr );
								AddRows(ref sb, m_ndeDrivesInfo, pdTable, "descendant::device/drive_device[type=\"Processor\"]", "SCSIController", "", "/drives/info" );
								pdTable.Footer(ref sb);
								bFoundOne = true;
							}
						}
					}					
				}
			}
			
			if( m_ndeDrivesInfo != null )
			{
				bool bFoundOne = false; // flag to let us know if we've hit an endpoint
				int iStorageCounter = -1;
				
				// setup a loop to iterate over all of the nodes...
				XPathNavigator xNav = m_ndeDrivesInfo.CreateNavigator();
				XPathExpression xPath = xNav.Compile("//drive_device[type=\"SCSI Controller\"]");
				xPath.AddSort("adapter_name",XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
				xPath.AddSort("adapter_number",XmlSortOrder.Ascending,XmlCaseOrder.None,"",XmlDataType.Text);
				
				//provide sort behavior here...
				XPathNodeIterator xIter = xNav.Select(xPath);
				if( xIter != null )
				{
					string[] headerNames  = { GetString("storage.cols.channel.id"), GetString("storage.cols.scsi.id"), GetString("storage.cols.device"), GetString("storage.cols.type"), GetString("storage.cols.size"), GetString("storage.cols.raid"), GetString("storage.cols.status") };
					HorizontalAlign[] headerAttr = { HorizontalAlign.Right, HorizontalAlign.Right, HorizontalAlign.Left, HorizontalAlign.Left, HorizontalAlign.Left, HorizontalAlign.Right, HorizontalAlign.Right };

					// For each scsi_controller record returned, we need to build a row in the scsi_controller/drive_device table
					while (xIter.MoveNext())
					{
						XmlNode iNode = ((IHasXmlNode)(xIter.Current)).GetNode();
						if( iNode != null )
						{
							if( sb.ToString() == GetString("storage.storage.nodevices") )
							{
								sb.Remove(0,sb.Length);
							}
							if( !bFoundOne )
							{
								iStorageCounter = 1;
								bFoundOne = true;
							}
							
							string adapter_name = string.Empty;
							string adapter_number = string.Empty;
							
							if( iNode.SelectSingleNode("adapter_name") != null )
							{
								adapter_name = iNode.SelectSingleNode("adapter_name").InnerText;
							}

							if( iNode.SelectSingleNode("adapter_number") != null )
							{
								adapter_number = iNode.SelectSingleNode("adapter_number").InnerText;
							}
								
							pdTable.Header(ref sb, HttpUtility.HtmlEncode( adapter_name ), HttpUtility.HtmlEncode( adapter_name ) + "_" + iStorageCounter.ToString(), headerNames, headerAttr );
							AddRows(ref sb, m_ndeDrivesInfo, pdTable, "descendant::drive_device[adapter_name=" + XPathLiteral(adapter_name) + "][adapter_number=" + XPathLiteral(adapter_number) + "][type!=\"SCSI Controller\"]", "Adapter", iStorageCounter.ToString(), "/drives/info" );
							pdTable.Footer(ref sb);

							if( iStorageCounter >= 0 )
							{
								iStorageCounter++;
							}
						}
					}					
				}
			}
			return sb.ToString();
		}
		
		public void setPageTitleHelp()
		{
			string xSuffix = "";
			if( UIType.ToLower() == "logical" )			{ xSuffix = "logical"; }
			if( UIType.ToLower() == "physical" )		{ xSuffix = "physical"; }
			if( UIType.ToLower() == "removable" )		{ xSuffix = "removable"; }
			if( UIType.ToLower() == "adapters" )		{ xSuffix = "adapters"; }
			pagetitle.title   = GetString( "pagetitle." + xSuffix );
			pagetitle.helpTip = GetString( "pagetitle." + xSuffix + ".tip");
		}
	}
}
