/*
 * Lists a server's hardware sensors in two PopdownTables, one discrete and one numeric. Each
 * request and postback first sets localized column headings, then queries the provider's
 * "/sensors" page. The first table of the returned XML fills the discrete list and the second
 * fills the numeric list. Sensor text is HTML-encoded before it is added, except computed
 * voltages.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Xml;

namespace CyviVia.ServerInfo.UI
{
	public class serverTwoSensors : MonitorPage
	{
		protected PopdownTable m_tableSensorDiscrete;
		protected PopdownTable m_tableSensorNumeric;

		public serverTwoSensors()
		{
		}

		public void pageInit()
		{
			localizeTables();
			buildTableSensors();
		}

		protected override void OnRequest()
		{
			debugMessage("serverMemory() OnRequest()");
			base.OnRequest();
			pageInit();
		}

		protected override void OnPostBack()
		{
			debugMessage("serverMemory() OnPostBack()");
			base.OnPostBack();
			pageInit();
		}

		protected void localizeTables()
		{
			// The heading order here must match the order in which buildTableSensors fills each
			// row array.
			string[] sensorColumnsDiscrete = { SecurePage.GetString("twoSensors.type"), 
												 SecurePage.GetString("twoSensors.discription"), 
												 SecurePage.GetString("twoSensors.status")
											   };
			m_tableSensorDiscrete.setDataColumns(sensorColumnsDiscrete);

			string[] sensorColumnsNumeric = { SecurePage.GetString("twoSensors.type"), 
												 SecurePage.GetString("twoSensors.discription"), 
												 SecurePage.GetString("twoSensors.status"),
												 SecurePage.GetString("twoSensors.value")
											   };
			m_tableSensorNumeric.setDataColumns(sensorColumnsNumeric);
		}

		protected void buildTableSensors()
		{
			string empty = string.Empty;

			XmlDocument xmlDoc = null;
			// The page is queried once after the path is set. The document is kept only from a
			// second query made when CanConnect is true; otherwise nothing is listed.
			setProviderPage( "/sensors" );
			queryProvider();
			if( CanConnect )
            {
				xmlDoc = queryProvider();
            }

			if( xmlDoc == null )
				return;

			try 
			{
				// Each source row has the description in cell 0, the type in cell 1 and the status
				// in cell 2, and is shown as type, description, status. Rows with an empty type
				// cell are skipped, and an empty status shows "OK".
				XmlNodeList discreteNodes = xmlDoc.SelectNodes("descendant::table[position()=1]/tr");
				for( int i=0; i < discreteNodes.Count; i++ )
				{
					string [] wkArray = new string[3];
					XmlNodeList childNodes = discreteNodes[i].ChildNodes;
					if( !childNodes[1].InnerXml.Equals( string.Empty ) )
					{
						wkArray[0] = cellText(childNodes[1]);
						wkArray[1] = cellText(childNodes[0]);
						if( childNodes[2].InnerXml.Equals( string.Empty ) )
						{
							wkArray[2] = "OK";
						}
						else
						{
							wkArray[2] = cellText(childNodes[2]);
						}
						m_tableSensorDiscrete.addDataRow(empty,wkArray);
					}
				}
		
				XmlNodeList numericNodes = xmlDoc.SelectNodes("descendant::table[position()=2]/tr");
				for( int i=0; i < numericNodes.Count; i++ )
				{
					string [] wkArray = new string[4];
					XmlNodeList childNodes = numericNodes[i].ChildNodes;
					if( !childNodes[1].InnerXml.Equals( string.Empty ) )
					{
						wkArray[0] = cellText(childNodes[1]);
						wkArray[1] = cellText(childNodes[0]);
						if( childNodes[2].InnerXml.Equals( string.Empty ) )
						{
							wkArray[2] = "OK";
						}
						else
						{
							wkArray[2] = cellText(childNodes[2]);
						}
						// Cell 4 holds a unit code: "1" appends degrees Celsius and "2" appends
						// RPM. "3" divides the raw value by 1000 for volts, so 3300 shows as "3.3
						// V". Any other code shows the raw value.
						if(childNodes[4].InnerXml.Equals("1"))
						{
							wkArray[3] = cellText(childNodes[3]) + " Degrees (C)";
						}
						else if(childNodes[4].InnerXml.Equals("2"))
						{
							wkArray[3] = cellText(childNodes[3]) + " RPM";
						}
						else if(childNodes[4].InnerXml.Equals("3"))
						{
							wkArray[3] = (Convert.ToDecimal(childNodes[3].InnerXml)/1000m).ToString() + " V";
						}
						else
						{
							wkArray[3] = cellText(childNodes[3]);
						}
						m_tableSensorNumeric.addDataRow(empty,wkArray);
					}
				}
			}
			catch( XmlException e )
			{
				// An XmlException is logged and ends the listing; rows added before it stay in the
				// tables.
				debugMessage( e.Message );
			}
		}

		private static string cellText(XmlNode node)
		{
			return HttpUtility.HtmlEncode(node.InnerText);
		}

		public string createPageTitleHelp()
		{
			string tipStr = SecurePage.GetString("pagetitle.twoSensors.tip");
			return pageTitleHelp("twoSensors",tipStr);
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		private void InitializeComponent()
		{    

		}
		#endregion
	
	}
}
