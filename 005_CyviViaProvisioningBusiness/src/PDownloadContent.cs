using System;
using System.Collections;
using System.Text;
using System.Xml;

namespace CyviVia.Provisioning.Business
{
	public class PDownloadContent
		{
			/// <summary>
			/// DisplayClass represent each template internal name and the display name
			/// </summary>
			public class DisplayClass
			{
				/// <summary>
				/// internalName is a name that used to create the prov.conf in the ldmain/cache/wti/ directory
				/// </summary>				
				public string internalName = String.Empty;
				/// <summary>
				/// displayName is a name that shows up in the download provisioning content dialog
				/// </summary>
				public string displayName = String.Empty;

				/// <summary>
				/// DisplayClass constructor
				/// </summary>
				/// <param name="displayString">string show up in the dialog</param>
				/// <param name="internalString">attach to internalName in prov.conf file</param>
				public DisplayClass(string displayString, string internalString)
				{
					internalName = internalString;
					displayName = displayString;
				}

				public string Name
				{ get { return displayName; } }
			}

			public static void SetupProxy(
				CyviVia.ManagementSuite.PatchBiz.PatchSources sources, 
				string			LDMain,
				bool			proxyChecked,
				string			IPAddress,
				string			Port,
				bool			httpProxyChecked,
				bool requireLogin,
				string userName,
				string password,
				ref PError		err)
			{
				// Set Proxy server values in ldpmgr.xml.
				
				sources.UseProxyServer = proxyChecked;
				// When the proxy is disabled, every proxy field is blanked as well, so stale host
				// and login details are not kept in the serialized sources.
				if(proxyChecked)
				{
                    //Sets ProxyServerAddress to the value of IPAddress
                    sources.ProxyServerAddress = IPAddress;

                    //If the port is blank, sets ProxyServerPort to 8080
                    if (Port == String.Empty)
                    {
                        sources.ProxyServerPort = "8080";
                    }

                    //Otherwise sets ProxyServerPort to the value of port
                    else
                    {
                        sources.ProxyServerPort = Port;
                    }
                    //sets HttpSquidProxy to the value of httpProxyChecked
                    sources.HttpSquidProxy = httpProxyChecked;

                    //set RequiresLogin to the value of requireLogin
                    sources.RequiresLogin = requireLogin;

                    //set ProxyServerUsername to the value of userName
                    sources.ProxyServerUserName = userName;

                    //set ProxyServerPassword to the value of password
                    sources.ProxyServerPassword = password;
				}
				else
				{
					//set AddressOfIPField to empty string
                    sources.ProxyServerAddress = String.Empty;

					//set PortField to empty string
                    sources.ProxyServerPort = String.Empty;

					//set httpProxy to false
                    sources.HttpSquidProxy = false;

					//set requireLogin to false
                    sources.RequiresLogin = false;

					//set userName to empty string
                    sources.ProxyServerUserName = String.Empty;

					//set password to empty string
                    sources.ProxyServerPassword = String.Empty;
				}
				sources.Serialize();

				// Set Proxy server values in ldpclient.conf if it exists.
				if(System.IO.File.Exists(LDMain + "ldpclient.conf"))
				{
					using(System.IO.StreamReader streamReader = System.IO.File.OpenText(LDMain+"ldpclient.conf"))
					{
						string line = string.Empty;
						StringBuilder converted = new StringBuilder();
						if(proxyChecked)
						{
							//read lines until EOF.
							while( (line = streamReader.ReadLine() ) != null )
							{
								// Both the commented and uncommented forms are matched, so
								// switching the proxy on and off toggles the same lines in place
								// instead of appending duplicates.
								if(line.StartsWith("#PROXY_HOST=") || line.StartsWith("PROXY_HOST="))
								{
                                    converted.Append("PROXY_HOST=" + IPAddress);

									if(Port == String.Empty)
									{
                                        converted.Append(":8080");
									}
									else
									{
                                        converted.Append(":" + Port);
									}
                                    converted.Append("\n");
								}
								else if(line.StartsWith("#PROXY_USER=") || line.StartsWith("PROXY_USER="))
								{
									if(requireLogin)
									{
                                        converted.Append("PROXY_USER=" + userName + "\n");
									}
									else
									{
                                        // With login off, the user and password lines are written
                                        // back commented out with placeholder values, so the real
                                        // credentials are not left in the file.
                                        converted.Append("#PROXY_USER=proxyuser\n");
									}
								}
								else if(line.StartsWith("#PROXY_PASSWD=") || line.StartsWith("PROXY_PASSWD="))
								{
									if(requireLogin)
									{
                                        converted.Append("PROXY_PASSWD=" + password + "\n");
									}
									else
									{
                                        converted.Append("#PROXY_PASSWD=proxypassword\n");
									}
								}
								else
								{
                                    converted.Append(line + "\n");
								}
							
                            }
                        }
						else
						{
							//read lines until EOF.
							while( (line = streamReader.ReadLine()) != null )
                            {
								if(line.StartsWith("#PROXY_HOST=") || line.StartsWith("PROXY_HOST="))
								{
                                    converted.Append("#PROXY_HOST=proxyhost.mydomain.com\n");
								}
								else if(line.StartsWith("#PROXY_USER=") || line.StartsWith("PROXY_USER="))
								{
                                    converted.Append("#PROXY_USER=proxyuser\n");
								}
								else if(line.StartsWith("#PROXY_PASSWD=") || line.StartsWith("PROXY_PASSWD="))
								{
                                    converted.Append("#PROXY_PASSWD=proxypassword\n");
								}
								else
								{
                                    converted.Append(line + "\n");
								}
							
                            }
                        }

						// The new content is written to a side file first and then moved over the
						// original, so ldpclient.conf is replaced only after the whole file has
						// been produced.
						string confFile = System.IO.Path.Combine(LDMain, "ldpclientNew.conf");

						// Write location data to the conf file
						System.IO.StreamWriter outfile = new System.IO.StreamWriter(confFile, false);
						// WriteLine adds a line ending after the final "\n" already in the text,
						// so each rewrite leaves an extra empty line at the end of the file.
						outfile.WriteLine(converted.ToString());
						outfile.Flush();
						outfile.Close();
						streamReader.Close();
                    }
					// Delete the existing ldpclient.conf
                    if (System.IO.File.Exists(LDMain + "ldpclient.conf"))
                    {
                        System.IO.File.Delete(LDMain + "ldpclient.conf");
                    }

					//Name the new file ldpclient.conf
                    System.IO.File.Move(LDMain + "ldpclientNew.conf", LDMain + "ldpclient.conf");
				}
				else
				{
                    // Setting Message expands an "L10n." prefix; this text starts with a space, so
                    // it is stored as written.
                    err.Message = String.Format(" {0} Setting proxy server failed: no ldpclient.conf file", PRollingLog.logLevel.ERROR);
				}
			}

		/// <summary>
		/// The createprovconf file method will create the prov.conf file usng the templates provided
		/// the languages provided and the site provided. This file will be written to the LDMAIN\cache\wti folder (contentServerAndCacheDirectory)
		/// </summary>
		/// <param name="templates">an array of Display classes</param>
		/// <param name="languages">Array of DisplayClasses</param>
		/// <param name="item1">a Display object</param>
		/// <param name="ldmainpath">LD Main path</param>
		public static void createProvConfFile(PDownloadContent.DisplayClass[] templates, PDownloadContent.DisplayClass[] languages, PDownloadContent.DisplayClass item1, string ldmainpath)
		{
			//create xmldocument
			XmlDocument xDoc = new XmlDocument();

			// The document built is <provisioning> holding, in order, <platforms>, <languages> and
			// <sites>, each child carrying an internalName as its text. Empty template or language
			// arrays still produce empty container elements.
			XmlElement provisioning = xDoc.CreateElement("provisioning");
			XmlElement platforms = xDoc.CreateElement("platforms");
			xDoc.AppendChild(provisioning);

			//loop over all the templates and just go and create the xml nodes for them
			foreach(PDownloadContent.DisplayClass template1 in templates)
			{
				//now create the element for each
				XmlElement platform = xDoc.CreateElement("platform");
				platform.InnerText = template1.internalName;
				platforms.AppendChild(platform);
			}
			//now we have added all the templates
			//add the platform subelements to the item
			provisioning.AppendChild(platforms);

			//add subelements for the languages
			XmlElement newLanguage = xDoc.CreateElement("languages");
			//loop over i18n
			foreach(DisplayClass language1 in languages)
			{
				//add a subelement here
				XmlElement language = xDoc.CreateElement("language");
				language.InnerText = language1.internalName;
				newLanguage.AppendChild(language);
			}
			provisioning.AppendChild(newLanguage);


			//add subelements for the site
			XmlElement sites = xDoc.CreateElement("sites");
			//create stites subelement
			XmlElement site = xDoc.CreateElement("site");
			site.InnerText = item1.internalName;
			sites.AppendChild(site);
			provisioning.AppendChild(sites);

            // ldmainpath is joined by concatenation and must end with a backslash for the path to
            // land under its cache folder.
            string strProvConfFullPath = ldmainpath + @"cache\" + InstallInfo.ProvisioningContentServerAndCoreDownloadDirectory + @"\prov.conf";

			xDoc.Save(strProvConfFullPath);
        }
    }
}
