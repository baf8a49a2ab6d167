/*
 * Plain data holders for Linux vulnerability content. A LinuxVulnerability carries ids, CVE list,
 * text, severity, vendor, a link and a list of LinuxProduct entries. Each product derives its .rpm
 * package name from its product name and optional patch version.
 */
using System;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class LinuxProduct
	{
		public String ProductName;
		public String ProductMajorVersion;
		public String Platform;
		public String UniqueFilename;
		public RebootEnum Reboot;
		public String PatchVersion; // optional

		String _patchName; // cache name

		/// <summary>
		/// Built on the first read and cached in _patchName. Later changes to ProductName or
		/// PatchVersion are not reflected once the cache is non-empty. For example, openssl with
		/// version 1.0.2k gives openssl-1.0.2k.rpm, and openssl with no version gives openssl.rpm.
		/// </summary>
		public String PatchName
		{
			get
			{
				if (String.IsNullOrEmpty(_patchName))
				{
					if (String.IsNullOrEmpty(PatchVersion))
					{
						_patchName = ProductName + ".rpm";
					}
					else
					{
						_patchName = ProductName + "-" + PatchVersion + ".rpm";
					}
				}
				return _patchName;
			}
		}
	}
	public class LinuxVulnerability
	{
		public String Lang;
		public String VulId;
		public List<String> CVEIDs;
		public String Title;
		public String Description;
		public Vulnerability.SeverityEnum Severity;
		public Vulnerability.VulnerabilitySeverityType SeverityType;
		public String Vendor;
		public String MoreInfoURL;
		public List<LinuxProduct> Products;

		public LinuxVulnerability()
		{
		}
		/// <summary>
		/// Only assigns fields. The lists are stored by reference, not copied.
		/// </summary>
		public LinuxVulnerability(string lang, string vulId, string platform, string title, string description, List<string> cveIDs, Vulnerability.SeverityEnum severity, Vulnerability.VulnerabilitySeverityType severityType, string vendor, List<LinuxProduct> products, string moreInfoURL)
		{
			this.Lang = lang;
			this.VulId = vulId;
			this.CVEIDs = cveIDs;
			this.Title = title;
			this.Description = description;
			this.Severity = severity;
			this.SeverityType = severityType;
			this.Vendor = vendor;
			this.MoreInfoURL = moreInfoURL;
			this.Products = products;
		}

	}

}
