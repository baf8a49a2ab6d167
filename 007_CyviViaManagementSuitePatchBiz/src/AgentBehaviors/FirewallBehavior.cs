/*
 * Firewall agent behavior kept as key/value pairs on the base AgentBehavior. LoadBehaviorDefaults
 * picks a configuration XML by OSType and stores it with Enable and BlockAll. SaveToFile reads
 * those pairs back through GetValue, adds the behavior's name, revision and OS type, and writes
 * one indented XML file, so the defaults or stored values must be present before saving.
 */
using System;
using System.Text;
using System.IO;
using CyviVia.ManagementSuite.SoftwareDistribution.Apm;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using System.Xml;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;


namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	public class FirewallBehavior : AgentBehavior
	{
		public FirewallBehavior()
			: base()
		{
			BehaviorType = (int)BehaviorTypes.Firewall;
		}

		/// <summary>
		/// Creates the target folder if it is missing, then writes the stored XML with Revision and
		/// OSType added to the root, Name as the first child and General second. Errors are logged
		/// and rethrown to the caller.
		/// </summary>
		override public void SaveToFile(String path)
		{
			try
			{
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
				}

				XmlDocument doc = new XmlDocument();
				String config = GetValue("FirewallConfigurationXML");
                // Renaming the Vista root gives both OS defaults the same root name in the saved
                // file; the replace affects every occurrence in the text.
                doc.LoadXml(config.Replace("FirewallVistaConfigurationXML", "FirewallConfigurationXML"));
				XmlNode root = doc.DocumentElement;

				XmlAttribute nodeRevision = doc.CreateAttribute("Revision");
				nodeRevision.Value = Revision.ToString();
				root.Attributes.Append(nodeRevision);

				XmlAttribute nodeType = doc.CreateAttribute("OSType");
				nodeType.Value = this.OSType;
				root.Attributes.Append(nodeType);

				XmlElement nameElement = doc.CreateElement("Name");
				nameElement.InnerText = Name;
				root.InsertBefore(nameElement, root.FirstChild);

				XmlElement generalElement = doc.CreateElement("General");
				XmlAttribute enableAttribute = doc.CreateAttribute("Enable");
				enableAttribute.Value = GetValue("Enable");
				XmlAttribute blockAllAttribute = doc.CreateAttribute("BlockAll");
				blockAllAttribute.Value = GetValue("BlockAll");
				generalElement.Attributes.Append(enableAttribute);
				generalElement.Attributes.Append(blockAllAttribute);
				// root.FirstChild is now the Name element, so General goes directly after it.
				root.InsertAfter(generalElement, root.FirstChild);

				using (XmlTextWriter xtw = new XmlTextWriter(path, System.Text.Encoding.UTF8))
				{
					xtw.Formatting = Formatting.Indented;
					doc.Save(xtw);
				}
			}
			catch (Exception ex)
			{
				CyviVia.ManagementSuite.Diagnostics.RollingLog.Log(ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Any OSType other than WindowsXPSP2, including an unset one, falls through to the empty
		/// Vista configuration.
		/// </summary>
		override public void LoadBehaviorDefaults()
		{
			if (OSType == FirewallType.WindowsXPSP2.ToString())
			{
				// The {0} to {3} placeholders take localized item names from PatchResources; the
				// template has no other braces, so string.Format leaves the rest unchanged.
				SetPair("FirewallConfigurationXML",
									string.Format(@"<?xml version=""1.0"" encoding=""utf-8""?><FirewallConfigurationXML xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><Items><Item Name=""{0}"" Type=""BuiltInService"" Enabled=""True"" ServiceType=""0""><SubItems><SubItem Name=""TCP 139"" Type=""BuiltInPort"" Port=""139"" Scope=""0"" Protocol=""6"" Enabled=""True"" /><SubItem Name=""TCP 445"" Type=""BuiltInPort"" Port=""445"" Scope=""0"" Protocol=""6"" Enabled=""True"" /><SubItem Name=""UDP 137"" Type=""BuiltInPort"" Port=""137"" Scope=""0"" Protocol=""17"" Enabled=""True"" /><SubItem Name=""UDP 138"" Type=""BuiltInPort"" Port=""138"" Scope=""0"" Protocol=""17"" Enabled=""True"" /></SubItems></Item><Item Name=""{1}"" Type=""BuiltInApp"" Scope=""0"" Path=""%WINSYS%\sessmgr.exe"" Enabled=""True"" /><Item Name=""{2}"" Type=""BuiltInService"" Enabled=""False"" ServiceType=""2""><SubItems><SubItem Name=""TCP 3389"" Type=""BuiltInPort"" Port=""3389"" Scope=""0"" Protocol=""6"" Enabled=""False"" /></SubItems></Item><Item Name=""{3}"" Type=""BuiltInService"" Enabled=""False"" ServiceType=""1""><SubItems><SubItem Name=""TCP 2869"" Type=""BuiltInPort"" Port=""2869"" Scope=""1"" Protocol=""6"" Enabled=""False"" /><SubItem Name=""UDP 1900"" Type=""BuiltInPort"" Port=""1900"" Scope=""1"" Protocol=""17"" Enabled=""False"" /></SubItems></Item></Items></FirewallConfigurationXML>",
										PatchResources.GetString("FirewallConfiguration.DefaultRule.FileSharing"),
										PatchResources.GetString("FirewallConfiguration.DefaultRule.RemoteAssistance"),
										PatchResources.GetString("FirewallConfiguration.DefaultRule.RemoteDesktop"),
										PatchResources.GetString("FirewallConfiguration.DefaultRule.UPnP")));
				SetPair("OSType", FirewallType.WindowsXPSP2.ToString());
			}
			else
			{
                SetPair("FirewallConfigurationXML", @"<?xml version=""1.0"" encoding=""utf-8""?><FirewallVistaConfigurationXML xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""></FirewallVistaConfigurationXML>");
				SetPair("OSType", FirewallType.WindowsVista.ToString());
			}

			// Stored apart from the XML; SaveToFile turns them into the Enable and BlockAll
			// attributes of General.
			SetPair("Enable", true);
			SetPair("BlockAll", false);
		}
	}
}
