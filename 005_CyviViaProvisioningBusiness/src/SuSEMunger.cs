using System;

namespace CyviVia.Provisioning.Business
{//class SuSEMunger
	public class SuSEMunger : GenericMunger
	{
		public const string SCRIPTS_HEADER = "<scripts>";
		private const string SCRIPTS_FOOTER = "</scripts>";
		private const string CHROOT_SEARCH = "<chroot-scripts";

		public const string CHROOT_HEADER = "<chroot-scripts config:type=\"list\">";
		private const string CHROOT_FOOTER = "</chroot-scripts>";

		/// <summary>
		/// Matches only with a single "\n" between the tags, exactly as SETUP_SCRIPT writes them.
		/// That is how a script inserted on an earlier run is found and replaced.
		/// </summary>
		public const string PROV_SCRIPT_SEARCH = "<script>\n<filename>provisioning.sh</filename>";
		private const string SCRIPT_FOOTER = "</script>";
		private const string PROFILE_FOOTER = "</profile>";

		/// <summary>
		/// String.Format fills {0} {1} {2} with actionIdn, nextActionIdn and taskIdn. The
		/// %corename% and %coreIP% markers pass through unchanged here. Any literal brace added to
		/// this script must be doubled, or String.Format throws FormatException.
		/// </summary>
		public const string SETUP_SCRIPT = 
		"<script>\n" +
		"<filename>provisioning.sh</filename>\n" +
		"<chrooted config:type=\"boolean\">true</chrooted>\n" +
		"<interpeter>shell</interpeter>\n" +
		"<source><![CDATA[#!/bin/bash\n" +
     "log=\"/tmp/ldprov.log\" \n" +
     "corename=\"%corename%\" \n" +
     "coreip=\"%coreIP%\" \n" +
     "echo \"Running CyviVia Provisioning Install script\" > $log \n" +
     "echo \"corename=$corename\" >> $log \n" +
     "echo \"coreip=$coreip\" >> $log \n" +
     "cd /tmp\n" +
     "ping -c 1 $corename >> $log \n" +
     "ret=$?\n" +
     "if [ $ret -ne 0 ]; then\n" +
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
     "sh /tmp/lin_prov_setup.sh $corename -report {0} {1} {2} >> $log \n" +
		"]]></source>\n" +
		"</script>\n";

		public override bool AppendProvisioning(int actionIdn,
 												int nextActionIdn,
												int taskIdn,
												ref string output)
		{
			// Output is cleared first, so a false return always leaves it empty.
			output = String.Empty;
			if(m_valid == false)
				return false;
			
			output = String.Empty;
			if(m_valid == false)
				return false;

			// If we find a provisioning post-config section, modify
			// it...
			int scriptSearch = -1;
			int chrootSearch = -1;
			int provScrptStart = -1;
			int provScriptEnd  = 0;


			// Each search starts at the previous hit. Only a provisioning script lying inside
			// chroot-scripts after <scripts> is recognised for removal.
			scriptSearch = m_source.IndexOf(SCRIPTS_HEADER, 0); 
			if (scriptSearch != -1)
			{
				chrootSearch = m_source.IndexOf(CHROOT_SEARCH, scriptSearch); 
				if (chrootSearch != -1)
				{
					provScrptStart = m_source.IndexOf(PROV_SCRIPT_SEARCH, chrootSearch); 
					if (provScrptStart != -1)
					{
						provScriptEnd = m_source.IndexOf(SCRIPT_FOOTER, provScrptStart);
						provScriptEnd += SCRIPT_FOOTER.Length;
					}
				}
			}

			// Remove existing provisioning script...
			if (provScrptStart != -1)
			{
				// The old copy is removed before the new one is added, so repeated runs leave
				// exactly one provisioning script.
				m_source = m_source.Remove(provScrptStart, provScriptEnd - provScrptStart);
			}

			// Construct the provisioning script...
			string scriptPing = String.Format(SETUP_SCRIPT, actionIdn, nextActionIdn, taskIdn);

			// Construct the provisioning script...
			if((scriptSearch != -1) && (chrootSearch  != -1))// both scripts and chroot-scripts are there - so append to chroot scripts
			{
				// Replace acts on every occurrence of the footer. With a single chroot-scripts
				// section, the script lands once, just before its closing tag.
				string provScripts = scriptPing + CHROOT_FOOTER;
				// append the new scripts to the chroot scripts...
				m_source = m_source.Replace(CHROOT_FOOTER, provScripts);
			}
			else if((scriptSearch != -1) && (chrootSearch  == -1)) // scripts exist but chroot scripts don't.
			{
				// get the updated completely new complete chroot script section.
				string complete_chroot_scripts = CHROOT_HEADER + scriptPing + "</chroot-scripts>" + SCRIPTS_FOOTER;
				// append the new scripts to the post-scripts...
				m_source = m_source.Replace(SCRIPTS_FOOTER, complete_chroot_scripts);
			}
			else // no scripts, no chroot scripts - they need to be appended, and appended within the profile node. 
			{
				// ok - we need to completely append these at the end of the seciton before the </profile>
				string sAppendToProfile = 
					SCRIPTS_HEADER + 
					"" +
					CHROOT_HEADER + 
					scriptPing + 
					CHROOT_FOOTER + 
					SCRIPTS_FOOTER + 
					PROFILE_FOOTER;

				// append the new scripts to the post-scripts...
				m_source = m_source.Replace(PROFILE_FOOTER, sAppendToProfile);
			}
			output = (string) m_source.Clone();
			return true;
		}
	}
}
