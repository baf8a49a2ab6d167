using System;
using System.Xml;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// The versions of the scripted-install action's XML. Up to version 4 the script was named by
	/// its Idn in "scriptid"; from version 5 "scriptid" holds the script's guid (which survives
	/// export and import) and the Idn moved to "scriptidKickstart".
	/// </summary>
	internal class XMLFactory2_ActionConverter_ScriptedInstall : XMLFactory2_ActionConverter
	{
		public override int getCurrentXMLVersion()
		{
			return 5;
		}

		public override IXML_ActionConverter getInstance(int version, ref PError err)
		{
			if (version == getCurrentXMLVersion())
				return new XML_ActionConverter_NoConversion(this);
			if (version >= 0 && version < getCurrentXMLVersion())
				return new XML_ActionConverter_ScriptedInstall_ScriptGuid(this);
			return base.getInstance(version, ref err);
		}
	}

	/// <summary>Version 4 and older to 5: the script's Idn in "scriptid" becomes its guid.</summary>
	public class XML_ActionConverter_ScriptedInstall_ScriptGuid : XML_ActionConverter
	{
		public XML_ActionConverter_ScriptedInstall_ScriptGuid(IXMLFactory2_ActionConverter pFactory)
		{
			this.factory = pFactory;
		}

		public override bool ConvertActionParametersXml(ref string parameters, ref PError err)
		{
			XmlNode root = XMLFactory_ActionConverter.getXmlNode(parameters, XMLFactory_ActionConverter.parameters_tagstr, ref err);
			if (root == null)
				return false;
			XmlNode scriptId = root.SelectSingleNode("scriptid");
			int idn;
			if (scriptId != null && int.TryParse(scriptId.InnerText, out idn))
			{
				XmlNode kickstart = root.SelectSingleNode("scriptidKickstart") ?? root.AppendChild(root.OwnerDocument.CreateElement("scriptidKickstart"));
				kickstart.InnerText = idn.ToString();
				scriptId.InnerText = POSInstallScript.LookupGuid(idn);
			}
			parameters = root.OuterXml;
			return base.ConvertActionParametersXml(ref parameters, ref err);
		}

		public override bool ConvertActionXml(ref string actionXml, ref PError err)
		{
			return ConvertActionXmlWhenOnlyParametersNeedsToBeModified(ref actionXml, ref err);
		}
	}
}
