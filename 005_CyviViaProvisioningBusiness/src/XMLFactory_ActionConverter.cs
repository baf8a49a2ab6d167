/*
 * Picks a converter for an action's XML by its action type and version. getInstance(string) loads
 * the XML, requires an action root element, reads its action-type child text and version
 * attribute, and passes them to getInstance(type, version). getInstance2 maps the type to a
 * second-level factory: a plug-in factory when the type is pluggable and indexed, a no-conversion
 * factory for the listed built-in types, a scripted-install factory for Scripted_install, and
 * otherwise a PError. That factory then yields the converter; errors are chained onto the incoming
 * err, and a null return signals failure.
 */
using System;
using System.Xml;
using CyviVia.ManagementSuite;
namespace CyviVia.Provisioning.Business
{
	internal class XMLFactory_ActionConverter
	{
		internal const string action_tagstr = "action";
		private const string actionType_tagstr = "action-type";
		private const string description_tagstr = "description";
		private const string name_attrstr = "name";
		private const string options_tagstr = "options";
		private const string option_tagstr = "option";
		private const string option_stopprocessing_tagstr = "StopProcessingTemplateIfActionFails";
		internal const string parameters_tagstr = "parameters";
		private const string variables_tagstr = "variables";
		internal const string version_attrstr = "version";

		/// <summary>
		/// Returns 0 when the action type has no factory; the error built by getInstance2 is
		/// discarded.
		/// </summary>
		public static int getCurrentXMLVersion(string actionType)
		{
			PError err = null;

			IXMLFactory2_ActionConverter factory2 = getInstance2(actionType, ref err);

			if (factory2 == null)
			{
				return 0;
			}

			return factory2.getCurrentXMLVersion();
		}

		/// <summary>
		/// Reads the version attribute as an integer; a missing attribute or a null node gives 0,
		/// and a non-numeric value makes Convert.ToInt32 throw.
		/// </summary>
		internal static int getVersion(XmlNode xmlNode)
		{
			if (xmlNode != null)
			{
				foreach (XmlAttribute xmlAttr in xmlNode.Attributes)
				{
					if (xmlAttr.Name == version_attrstr)
					{
						return Convert.ToInt32(xmlAttr.Value);
					}
				}
			}

			return 0;
		}

		/// <summary>
		/// Returns the inner text of the first direct child named action-type, or an empty string
		/// when there is none.
		/// </summary>
		internal static string getActionType(XmlNode xmlNode)
		{
			if (xmlNode != null)
			{
				foreach (XmlNode xmlNode_child in xmlNode)
				{
					if (xmlNode_child.Name == actionType_tagstr)
					{
						return xmlNode_child.InnerText;
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Loads xml and returns its node matching rootTag; on a mismatch it chains an XmlTag
		/// PError onto err and returns null. Null inputs become empty strings, and LoadXml throws
		/// on an empty or malformed document, which is not caught here.
		/// </summary>
		internal static XmlNode getXmlNode(string xml, string rootTag,
			ref PError err)
		{
			if (rootTag == null)
			{
				rootTag = string.Empty;
			}

			if (xml == null)
			{
				xml = string.Empty;
			}

			XmlNode rootNode = null;
			XmlDocument xmlDoc = new XmlDocument();

			if (xmlDoc != null)
			{
				// With no resolver, external DTDs and entities referenced by the document are not
				// fetched while loading.
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(xml);
				rootNode = xmlDoc.SelectSingleNode(rootTag);
			}

			if (rootNode == null || rootNode.Name != rootTag)
			{
				string rootNodeXML = string.Empty;

				if (rootNode != null)
				{
					rootNodeXML = rootNode.OuterXml;
				}

				// The message shows the expected tag and, when a node was found, its outer XML;
				// the previous err is passed in so it stays in the chain.
				err = new PError("L10n.Provisioning.Error.XmlTag",
					$"<{rootTag}>... {rootNodeXML}", PBL.DEBUGLOC, err);

				return null;
			}

			return rootNode;
		}

		public static IXML_ActionConverter getInstance(string actionXml, ref PError err)
		{
			XmlDocument xmlDoc = null;
			XmlNode actionNode = null;
			bool validRoot = false;

			xmlDoc = new XmlDocument();
			if (xmlDoc != null)
			{
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(actionXml);
				// SelectSingleNode on the document with a bare name matches only a root element
				// named action, so an action element nested deeper fails here.
				actionNode = xmlDoc.SelectSingleNode(action_tagstr);

				if (actionNode != null)
				{
					validRoot = true;
				}
			}

			if (!validRoot)
			{
				string actionNodeXML = string.Empty;

				if (actionNode != null)
				{
					actionNodeXML = actionNode.OuterXml;
				}

				err = new PError("L10n.Provisioning.Error.XmlTag",
					$"<action>... {actionNodeXML}", PBL.DEBUGLOC, err);
				return null;
			}

			return getInstance(
				XMLFactory_ActionConverter.getActionType(actionNode),
				XMLFactory_ActionConverter.getVersion(actionNode), ref err);
		}

		/// <summary>
		/// Returns null, with err set by getInstance2, when the type is unknown.
		/// </summary>
		public static IXML_ActionConverter getInstance(string actionType, int version,
			ref PError err)
		{
			IXMLFactory2_ActionConverter factory2 = getInstance2(actionType, ref err);

			if (factory2 != null)
			{
				return factory2.getInstance(version, ref err);
			}

			return null;
		}

		/// <summary>
		/// The pluggable check runs before the switch, so a pluggable type with an index entry gets
		/// its plug-in factory even if its name also appears below; a pluggable type without an
		/// index entry falls through to the switch.
		/// </summary>
		internal static IXMLFactory2_ActionConverter getInstance2(string actionType, ref PError err)
		{
			int actinType = PAction.GetActionTypeInt(actionType);

			if(PAction.IsActionPluggable(actinType))
			{
				IPLuggableIndex pluggableAction = PLuggableActionFactory.GetIndexObjectByActionType(actinType);
				if(pluggableAction != null)
				{
					return PLuggableActionFactory.CreatePluggableAction(actinType,null);

				}	

			}

			switch (actionType)
			{
				case "Capture_image":
				case "Inject_script":
				case "StartTemplate":
				case "Download_file":
				case "Enroll_In_MDM":
				case "Capture_Image_Mac":
				case "Uninstall_service":
				case "Configure_agent":
				case "Control_service":
				case "Install_service":
				case "Reboot_shutdown":
				case "Map_toPreferred":
				case "Update_registry":
				case "Capture_profile":
				case "Deploy_image":
				case "Patch_system":
				case "Execute_file":
				case "Deploy_Image_Mac":
				case "DeviceNamePrompt":
				case "Compare_Variable":
				case "Windows10_Update":
				case "Distribute_software":
				case "Configure_target_os":
				case "bootix_Deploy_Image":
				case "Download_fromPreferred":
				case "Partition":
				case "Map_drive":
				case "Mount_Iso":
				case "Copy_file":
				case "WindowsRefresh":
				case "Deploy_profile":
				case "Install_OS_Mac":
				case "HII":
				case "MappedSoftwareInstaller":
				case "Join_domain":
				case "Delete_file":
				case "Change_Agent_Settings":
				case "Bootix_Execute_Script":
				case "Customize_Mapped_Software":
				case "Unzip_file":
				case "Replace_text":
				case "Inject_driver":
                    return new XMLFactory2_ActionConverter_NoConversion();

				case "Scripted_install":
					return new XMLFactory2_ActionConverter_ScriptedInstall();

				default:
					// For an unknown type, the error text rebuilds the action-type element, for
					// example <action-type>Foo</action-type>.
					string sXml = string.Format("<{0}>{1}</{0}>", 
						XMLFactory_ActionConverter.actionType_tagstr, actionType);
					err = new PError("L10n.Provisioning.Error.XmlTag", sXml, PBL.DEBUGLOC, err);
					return null;
			}
		}
	}

	/// <summary>
	/// Base factory whose default getInstance reports the requested version against
	/// getCurrentXMLVersion as an error and returns null; subclasses that accept a version override
	/// it.
	/// </summary>
	internal abstract class XMLFactory2_ActionConverter : IXMLFactory2_ActionConverter
	{
		public abstract int getCurrentXMLVersion();

		public virtual IXML_ActionConverter getInstance(int version, ref PError err)
		{
			string sMsg = string.Format(L10n.GetString("Provisioning.Error.XmlActionVersion"),
				version, getCurrentXMLVersion());
			err = new PError("L10n.Provisioning.Error.XmlGeneral", sMsg, PBL.DEBUGLOC, err);
			return null;
		}
	}

	internal class XMLFactory2_ActionConverter_NoConversion : XMLFactory2_ActionConverter
	{
		/// <summary>
		/// Reports version 4 as current, and its getInstance returns a converter for any version
		/// without checking it.
		/// </summary>
		public override int getCurrentXMLVersion()
		{
			return 4;
		}

		public override IXML_ActionConverter getInstance(int version, ref PError err)
		{
			return new XML_ActionConverter_NoConversion(this);
		}
	}


	public class XML_ActionConverter_NoConversion : XML_ActionConverter
	{
		/// <summary>
		/// The private parameterless constructor forces callers to supply the factory, which is
		/// stored in the inherited factory field.
		/// </summary>
		private XML_ActionConverter_NoConversion()
		{
		}

		public XML_ActionConverter_NoConversion(
			IXMLFactory2_ActionConverter pFactory)
		{
			this.factory = pFactory;
		}
	}
}
