/*
 * Holds a patch's uninstall settings in a form XmlSerializer can read and write: associated files,
 * registry keys and commands as XML arrays, plus flags and options. Clone builds an independent
 * copy by cloning each list item, and Compare tells how two instances differ: -1 for differing
 * files or registry keys, -2 when only the rest of their serialized form differs, and 0 when they
 * match.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	public class PatchUninstallXML
	{
		/// <summary>
		/// Written as a Files element holding File items. The initializer gives a new instance an
		/// empty list rather than null.
		/// </summary>
		[XmlArray("Files")]
		[XmlArrayItemAttribute("File", typeof(VA_FileXML))]
		public System.Collections.ArrayList AssociatedFiles = new System.Collections.ArrayList();

		[XmlArray("RegKeys")]
		[XmlArrayItemAttribute("Key", typeof(VA_RegistryXML))]
		public System.Collections.ArrayList AssociatedRegistryKeys = new System.Collections.ArrayList();
		
		public bool canBeUninstalled;
		public bool requiresOriginalPatch;

		/// <summary>
		/// Unlike the two lists above, this one has no initializer, so a new instance holds null
		/// until it is set or deserialized.
		/// </summary>
		[XmlArray("Cmds")]
		[XmlArrayItemAttribute("Cmd", typeof(PatchCommand))]
		public System.Collections.ArrayList Commands;

		public System.Collections.Generic.List<CyviVia.ManagementSuite.Data.NameValuePair> AdditionalConfig
		{
			get;
			set;
		}

		/// <summary>
		/// Determines if runas user property should be set to pm.exe for the uninstall
		/// </summary>
		public bool RunAsUser
		{
			get;
			set;
		}

		/// <summary>
		/// A string describing how to handle return strings returned during
		/// package execution.
		/// </summary>
		public string ReturnCodeTemplate
		{
			get;
			set;
		}

		/// <summary>
		/// Indicates the processes that need to be running in order to peform an uninstall of a patch.
		/// Each process has a leading e: or nothing.  "e:Process.exe" means that the process must exist before attempting
		/// the uninstall, and "Process.exe" means the process must not be running before attempting the uninstall
		/// </summary>
		public System.Collections.Generic.List<string> PreInstall
		{
			get;
			set;
		}

		public bool DisableWow64Redirect
		{
			get;
			set;
		}

		/// <summary>
		/// Enables UAC elevation for the uninstall process.
		/// </summary>
		public bool UACElevation
		{
			get;
			set;
		}

		public object Clone()
		{
			// A new instance starts with empty AssociatedFiles and AssociatedRegistryKeys lists,
			// so the null branches below assign null explicitly. A null source list stays null in
			// the copy instead of becoming empty.
			PatchUninstallXML newOne = new PatchUninstallXML();
			newOne.canBeUninstalled = this.canBeUninstalled;
			newOne.requiresOriginalPatch = this.requiresOriginalPatch;
			
			if(this.AssociatedFiles==null)
				newOne.AssociatedFiles = null;
			else
			{
				newOne.AssociatedFiles = new ArrayList();
				// Each element is cast to VA_FileXML and cloned. An element of another type throws
				// InvalidCastException here.
				foreach(VA_FileXML vaFile in this.AssociatedFiles)
				{
					newOne.AssociatedFiles.Add(vaFile.Clone());
				}
			}

			if(this.AssociatedRegistryKeys == null)
				newOne.AssociatedRegistryKeys = null;
			else
			{
				newOne.AssociatedRegistryKeys = new ArrayList();
				foreach(VA_RegistryXML vaReg in this.AssociatedRegistryKeys)
				{
					newOne.AssociatedRegistryKeys.Add(vaReg.Clone());
				}
			}

			// When a source list is null, the copy keeps the constructor's default of null for
			// Commands, AdditionalConfig and PreInstall.
			if (Commands != null)
			{
				newOne.Commands = new System.Collections.ArrayList();
				foreach (PatchCommand command in Commands)
				{
					newOne.Commands.Add(command.Clone());
				}
			}

			if (this.AdditionalConfig != null)
			{
				newOne.AdditionalConfig = new System.Collections.Generic.List<CyviVia.ManagementSuite.Data.NameValuePair>();
				foreach (CyviVia.ManagementSuite.Data.NameValuePair nvp in this.AdditionalConfig)
				{
					newOne.AdditionalConfig.Add(nvp.Clone());
				}
			}

			newOne.DisableWow64Redirect = this.DisableWow64Redirect;

			if (this.PreInstall != null)
			{
				newOne.PreInstall = new System.Collections.Generic.List<string>();
				foreach (string preInstallProcess in this.PreInstall)
				{
					// string.Copy gives the copy its own string instances. ReturnCodeTemplate
					// below shares one reference, and since strings cannot change in place this
					// does not link the two objects.
					newOne.PreInstall.Add(string.Copy(preInstallProcess));
				}
			}

			if (this.ReturnCodeTemplate != null)
			{
				newOne.ReturnCodeTemplate = this.ReturnCodeTemplate;
			}
			newOne.RunAsUser = this.RunAsUser;
			newOne.UACElevation = this.UACElevation;

			return newOne;
		}

		/// <summary>
		/// Registry keys and files are checked first, then the whole serialized form. In those
		/// first two checks a null list and an empty list count as the same. For example, this with
		/// 2 keys and otherGuy with none gives -1. otherGuy must not be null.
		/// </summary>
		public int Compare(PatchUninstallXML otherGuy)
		{
			if(this.AssociatedRegistryKeys != null && this.AssociatedRegistryKeys.Count > 0)
			{
				if(otherGuy.AssociatedRegistryKeys == null || otherGuy.AssociatedRegistryKeys.Count == 0)
					return -1;

				if(this.AssociatedRegistryKeys.Count != otherGuy.AssociatedRegistryKeys.Count)
					return -1;

				// Keys are matched by position, so the same keys in a different order give -1.
				for(int i=0; i<this.AssociatedRegistryKeys.Count; i++)
				{
					if(((VA_RegistryXML)this.AssociatedRegistryKeys[i]).Compare((VA_RegistryXML)otherGuy.AssociatedRegistryKeys[i]) != 0)
						return -1;
				}
			}
			else
			{
				if(otherGuy.AssociatedRegistryKeys != null && otherGuy.AssociatedRegistryKeys.Count > 0)
					return -1;
			}

			if(this.AssociatedFiles != null && this.AssociatedFiles.Count > 0)
			{
				if(otherGuy.AssociatedFiles == null || otherGuy.AssociatedFiles.Count == 0)
					return -1;

				if(this.AssociatedFiles.Count != otherGuy.AssociatedFiles.Count)
					return -1;

				for(int i=0; i<this.AssociatedFiles.Count; i++)
				{
					if(((VA_FileXML)this.AssociatedFiles[i]).Compare((VA_FileXML)otherGuy.AssociatedFiles[i]) != 0)
						return -1;
				}
			}
			else
			{
				if(otherGuy.AssociatedFiles != null && otherGuy.AssociatedFiles.Count > 0)
					return -1;
			}

			// This covers every serialized member, including the files and keys already checked,
			// after each side passes through GlobalBiz.NullOutIfEmpty. Any difference found only
			// here gives -2.
			string ser1 = GlobalBiz.SerializeObjectToString(GlobalBiz.NullOutIfEmpty(this));
			string ser2 = GlobalBiz.SerializeObjectToString(GlobalBiz.NullOutIfEmpty(otherGuy));
			if(string.Compare(ser1, ser2) != 0)
				return -2;

			return 0;

		}
	}
}
