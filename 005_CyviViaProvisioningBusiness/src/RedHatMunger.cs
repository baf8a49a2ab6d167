using System;
using System.Text.RegularExpressions;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Thie file is used to muge red hat kickstart type scripts
	/// </summary>
	public class RedHatMunger : GenericMunger
	{
		// RED HAT SCRIPTLETS
		public const string SETUP_SCRIPT =
			"#!/bin/bash\n" +
			"log=\"/tmp/ldprov.log\" \n" +
			"corename=\"%corename%\" \n" +
			"coreip=\"%coreIP%\" \n" +
			"echo \"Running CyviVia Provisioning Install script\" > $log \n" +
			"echo \"corename=$corename\" >> $log \n" +
			"echo \"coreip=$coreip\" >> $log \n" +
			"cd /tmp\n" +
			"ping -c 1 $corename >> $log \n"+
			"ret=$?\n"+
			"if [ $ret -ne 0 ]; then\n"+
			"\tcorename=$coreip\n" +
			"fi \n" +
			"echo \"Using corename=$corename\" >> $log \n" +
			"/usr/bin/wget http://$corename/ldlogon/provisioning/linux/lin_prov_setup.sh >> $log \n" +
			"ret=$? \n" +
			"if [ $ret -ne 0 ]; then \n" +
			"\techo \"Could not retrieve the lin_prov_setup.sh from $corename\" >> $log \n" +
			"\texit -1\n" +
			"fi \n" +
			"echo \"Starting /tmp/lin_prov_setup.sh -report {0} {1} {2} \" >> $log \n" +
			"sh /tmp/lin_prov_setup.sh $corename -report {0} {1} {2} >> $log \n";

		// grouping directives
		private const string POST_TAG = "%%post";

		/// <summary>
		/// Modify the script to run the provisioning action for linux
		/// </summary>
		public override bool AppendProvisioning(int actionIdn, int nextActionIdn, int taskIdn, ref string output)
		{
			output = string.Empty;
			// An invalid source returns false with empty output.
			if (!m_valid)
				return false;

			// let's look for 1 or more pattern matches such as  
			// {%packages}, {%post}, { %post}, etc after a newline
			Regex expr = new Regex(@"^%packages", RegexOptions.Multiline|RegexOptions.IgnoreCase);
			Match m = expr.Match(m_source);
			if (m.Success)
			{
				m_source = expr.Replace(m_source, "%%packages");
			}

			expr = new Regex(@"^%post", RegexOptions.Multiline|RegexOptions.IgnoreCase);
			m = expr.Match(m_source);
			if (m.Success)
			{
				m_source = expr.Replace(m_source, POST_TAG);
			}
			
			int pos = m_source.IndexOf(POST_TAG, 0);
			// With no post section, one is added so the script has a section to fall in. The
			// script is appended at the end and joins whichever section comes last.
			if (pos == -1)
				m_source += "\n\n%%post"; // append post section

			string appendStr = string.Format(SETUP_SCRIPT, actionIdn, nextActionIdn, taskIdn);
			// m_source itself grows, so each call appends another copy of the script.
			m_source += appendStr;
			output = m_source;
			return true;
		}
	}
}
