using System;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Base munger that passes the script through unchanged.
	/// </summary>
	public class GenericMunger:MungerBase
	{
		protected bool m_valid;
		protected string m_source = string.Empty;

		public GenericMunger()
		{
		}

		/// <summary>
		/// Always returns true, because the assignment after the empty check overwrites it; an
		/// empty or null source is still accepted.
		/// </summary>
		public virtual bool Parse(string source)
		{
			m_source = source;
			if (source == string.Empty || source == null)
				m_valid = false;
			m_valid = true;	
			return m_valid;
		}

		public virtual bool AppendProvisioning(int actionIdn, int nextActionIdn, int taskIdn,
			ref string output)
		{
			output = this.m_source;
			return true;
		}
	}

	/// <summary>
	/// This class will munge a script to run on an ESX3.x machine bootstrap.  The script is placed
	/// around the %post section of the kick start file, and the setup runs in -report mode.
	/// </summary>
	public class ESX3Munger : GenericMunger
	{
		public const string SETUP_SCRIPT = @"

%post --nochroot
{
#!/usr/bin/bash
LDPROV_DEST=/mnt/sysimage/tmp
log=""$LDPROV_DEST/ldprovisioning.log""
corename=""%corename%""
coreip=""%coreIP%"" 

echo ""Running CyviVia Provisioning Install script"" > $log
echo ""corename=$corename"" >> $log
echo ""coreip=$coreip"" >> $log
cd /tmp
ping -c 1 $corename >> $log
ret=$?
if [ $ret -ne 0 ]; then
	corename=$coreip
fi
echo ""Using corename=$corename"" >> $log
#get the libstdc version so that we can download the right one
if [[ -e ""/usr/lib/libstdc++.so.6.0.8"" || -e ""/usr/lib/libstdc++.so.6"" ]]; then
	LIBSTDC_VERSION=""6""
else
	LIBSTDC_VERSION=""5""
fi
 
LDPROVISION_DIR=libstdc++$LIBSTDC_VERSION
 
#get the stuff
 
wget http://$corename/ldlogon/provisioning/linux/$LDPROVISION_DIR/ldProvision -P $LDPROV_DEST >> $log 2>&1
wget http://$corename/ldlogon/unix/linux/baseclient.tar.gz -P $LDPROV_DEST >> $log 2>&1
if [[ ! -e $LDPROV_DEST/baseclient.tar.gz 
	|| ! -e $LDPROV_DEST/ldProvision ]]; then
	echo ""Could not retrieve CBA8 files from the core."" >> $log
	exit -1
fi
 
wget http://$corename/ldlogon/provisioning/linux/lin_prov_setup.sh -P $LDPROV_DEST >> $log 2>&1
ret=$?
if [ $ret -ne 0 ]; then
	echo ""Could not retrieve the lin_prov_setup.sh from $corename"" >> $log
	exit -1
fi
wget http://$corename/ldlogon/provisioning/linux/provisioning.init.d.redhat -P $LDPROV_DEST >> $log 2>&1
wget http://$corename/ldlogon/provisioning/linux/provisioning.init.d.suse -P $LDPROV_DEST >> $log 2>&1
if [[ ! -e $LDPROV_DEST/provisioning.init.d.redhat
   || ! -e $LDPROV_DEST/provisioning.init.d.suse ]]; then
   echo ""Could not retrieve initialization scripts from the core."" >> $log
   exit -1
fi
}

";
		public const string SECOND_SCRIPT = @"

%post
#!/bin/bash
log=""/tmp/ldprovisioning.log""
corename=""%corename%""
coreip=""%coreIP%""

echo ""Starting /tmp/lin_prov_setup.sh -report {0} {1} {2} "" >> $log
sh /tmp/lin_prov_setup.sh $corename -report {0} {1} {2} >> $log
";

		private const string POST_TAG = "%post";

		/// <summary>
		/// Inserts SETUP_SCRIPT just before the line holding the first %post and appends
		/// SECOND_SCRIPT at the end, so setup runs before the user's %post and the agent setup runs
		/// after it.
		/// </summary>
		public override bool AppendProvisioning(int actionIdn, int nextActionIdn, int taskIdn, 
		ref string output)
		{
			output = string.Empty;
			if (!this.m_valid)
			{
				return false;
			}
			int index = 0;

			try
			{
				//find the beginning of %post script section
				index = m_source.IndexOf(POST_TAG, 0);
				// A %post at index 0 skips the split and the whole source follows SETUP_SCRIPT; with
				// no %post at all the whole source is kept in front of SETUP_SCRIPT.
				if (0 < index)
				{
					//leave the front end of the file intact
					index = m_source.LastIndexOf('\n', index-1, index-1);
					output = m_source.Substring(0, index);
				}
				else if (index < 0)
				{
					output = m_source;
				}
			}
			catch (Exception ex)
			{
				// A %post with no earlier newline makes Substring throw; index is set to -1 and
				// the whole source goes before the setup script.
				if (ex is ArgumentOutOfRangeException)
				{
					index = -1;
				}
				output = m_source;
			}

			//to ensure our first script runs before the user scripted stuff
			output = output + SETUP_SCRIPT;

			if (index >= 0)
			{
				//add back the rest of the file
				output = output + m_source.Substring(index, m_source.Length - index);
			}

			//to ensure our second script runs after the user scripted stuff
			output = output + string.Format(SECOND_SCRIPT, actionIdn, nextActionIdn, taskIdn);

			return true;
		}
	}
}
