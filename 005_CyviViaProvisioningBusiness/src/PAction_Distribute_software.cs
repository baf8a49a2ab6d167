/*
 * Presents an action record as a software-distribution step that names a package by id and holds a
 * reboot-detection flag. It is valid for type code 10, on Windows and Mac final systems, and never
 * in a preboot environment. Its accessors read and write the action's HDParameters directly
 * through the action field, store values as strings and mark the action for commit after each
 * write. A static helper builds the list of packages to pick an id from.
 */
using System;
using System.Collections;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;


namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Distribute_software.
	/// </summary>
	public class PAction_Distribute_software : PAction_Base
	{
		/// <summary>
		/// Holds the action given to the constructor; Valid and every accessor in this class go
		/// through this field.
		/// </summary>
		protected IParameters action;
		public const string pSWDPackageId_HashtableKey = "SWDPackageId";
		public const string pDetectReboot_HashtableKey = "DetectReboot";
		public void InitializeDefaults()
		{
			pSWDPackageId = -1;
			pDetectReboot = true;
		}

		public override bool Valid
		{
			get
			{
				if((action != null) && ((int)action.ActionType == 10) )
					return true;
				else
					return false;
			}
		}

		#region OSBoundTasks

		public override bool ValidForFinalOS(POSDef os)
		{
			if(os.Family == POSFamily.Windows || os.Family == POSFamily.Mac)
				return true;
			else
				return false;
		}
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			return false;
		}

		#endregion OSBoundTasks



		#region SWDPackageId
		public int pSWDPackageId 
		{ 
			get
			{
				// Values are stored as strings and Convert.ToInt32 parses them back, so a stored
				// "42" reads as 42. An invalid step or missing entry gives -1, the same value
				// InitializeDefaults writes.
				if (Valid && action.HDParameters.Contains(pSWDPackageId_HashtableKey))
					return Convert.ToInt32(action.HDParameters[pSWDPackageId_HashtableKey]);
				else
					return -1;
			}
			set 
			{
				if (Valid)
				{
					if (action.HDParameters.Contains(pSWDPackageId_HashtableKey))
						action.HDParameters[pSWDPackageId_HashtableKey] = value.ToString();
					else
						action.HDParameters.Add(pSWDPackageId_HashtableKey, value.ToString());
					action.NeedsToCommit = true;
				}
			}
		}
		#endregion SWDPackageId

		public bool pDetectReboot
		{
			get
			{
				// Reboot detection is on by default: an invalid step or a missing entry reads as
				// true, while a stored "False" reads as false.
				if (Valid == false)
					return true;

				if (action.HDParameters.Contains(pDetectReboot_HashtableKey) == false)
					return true;

				return Convert.ToBoolean(action.HDParameters[pDetectReboot_HashtableKey]);
			}
			set
			{
				if (Valid)
				{
					action.HDParameters[pDetectReboot_HashtableKey] = value.ToString();
					action.NeedsToCommit = true;
				}
			}
		}

		public PAction_Distribute_software(IParameters action)
		{
			this.action = action;
		}

		/// <summary>
		/// For UI: create a list of packages
		/// </summary>
		public static bool GetSWDPackageList(int templateOwnerId, out ArrayList list, ref PError err)
		{
			// Wraps each loaded package as an id and name item; err is not changed, and the result
			// is true whenever the loader returns without throwing.
			list= new ArrayList();
			bool ret = true;
		
			SwdPackageLoader packageLoader = new SwdPackageLoader();
			PackageInfo[] packages = packageLoader.LoadSWDPackages(templateOwnerId, false);

			foreach(PackageInfo package in packages)
            {
				list.Add(new SWDPackageListItem(package.iPackageId, package.strName));
            }
			
			return ret;			
		}

		public class SWDPackageListItem
		{
			public int PackageId;
			public string Name;
			
			public SWDPackageListItem(int packageId, string name)
			{
				this.PackageId = packageId;
				this.Name = name;
			}

			/// <summary>
			/// List controls that display items through ToString show the package name.
			/// </summary>
			public override string ToString()
			{
				return this.Name;
			}
		}
	}
}
