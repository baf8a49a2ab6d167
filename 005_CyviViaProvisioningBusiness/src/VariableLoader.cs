using System;
using System.Xml;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Loads the pre-defined variables (a &lt;variables&gt; list of &lt;variable&gt; elements) as the
	/// administrator's variables, which every provisioning run starts from.
	/// </summary>
	public class VariableLoader : GenericLoader
	{
		private const string variables_tagstr = "variables";

		public override bool Load(XmlNode node)
		{
			if (String.Compare(node.Name, variables_tagstr, false) != 0)
				return false;
			foreach (XmlNode child in node.ChildNodes)
			{
				XmlElement element = child as XmlElement;
				if (element == null)
					continue;
				PVariable variable = PVariable.ImportXml(element, PVariable.Source_Type.ConsoleUser, (int)UserEnum.Admin);
				if (variable == null || !variable.Commit())
					return false;
			}
			return true;
		}
	}
}
