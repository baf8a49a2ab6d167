/*
 * Presents an action record as a driver-injection step that holds a driver name and three
 * selection flags. Valid requires type code 7, and the step is rejected for every final OS and
 * every preboot environment. The flags and driver name are read and written directly in the
 * action's HDParameters, with invalid or missing cases reading as false or empty. A static helper
 * and a nested item class supply a list of drivers to choose from.
 */
using System;
using System.Collections;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Inject_driver.
	/// </summary>
	public class PAction_Inject_driver : PAction_Base
	{
		/// <summary>
		/// The constructor sets both this field and the base _action.
		/// </summary>
		protected IParameters action;
		/// <summary>
		/// Keys for the three selection flags and the driver name in HDParameters.
		/// </summary>
		protected const string pLastUsed_HashtableKey				= "LastUsed";
		protected const string pVendorsNewest_HashtableKey			= "VendorsNewest";
		protected const string pOther_HashtableKey					= "Other";
		protected const string pDriver_HashtableKey					= "Driver";
		/// <summary>
		/// Clears the driver name and sets all three flags to false; these writes take effect only
		/// when Valid holds.
		/// </summary>
		public void InitializeDefaults()
		{
			pDriver = "";
			this.pLastUsed = false;
			this.pVendorsNewest = false;
			this.pOther = false;
		}

		public override bool Valid
		{
			get
			{
				if((action != null) && ((int)action.ActionType == 7) )
					return true;
				else
					return false;
			}
		}
		#region OSBoundTasks
		public override bool ValidForFinalOS(POSDef os)
		{
			return false;
		}
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			return false;
		}
		#endregion OSBoundTasks

		#region LastUsed
		public bool pLastUsed 
		{ 
			get
			{
				bool retVal = false;
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pLastUsed_HashtableKey))
					{
						// The setters store the bool itself rather than text; Convert.ToBoolean
						// reads either a bool or a "True"/"False" string.
						return Convert.ToBoolean(action.HDParameters[pLastUsed_HashtableKey]);
					}
				}
				return retVal;
			}
			set 
			{
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pLastUsed_HashtableKey))
					{
						action.HDParameters[pLastUsed_HashtableKey] = value;
					}
					else
					{
						action.HDParameters.Add(pLastUsed_HashtableKey, value);
					}
					// Marks the action for commit after the flag is replaced or added.
					action.NeedsToCommit = true;
				}
			}
		}
		#endregion LastUsed
		#region VendorsNewest
		public bool pVendorsNewest 
		{ 
			get
			{
				bool retVal = false;
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pVendorsNewest_HashtableKey))
					{
						return Convert.ToBoolean(action.HDParameters[pVendorsNewest_HashtableKey]);
					}
				}
				return retVal;
			}
			set 
			{
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pVendorsNewest_HashtableKey))
					{
						action.HDParameters[pVendorsNewest_HashtableKey] = value;
					}
					else
					{
						action.HDParameters.Add(pVendorsNewest_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}
		#endregion VendorsNewest
		#region Other
		public bool pOther 
		{ 
			get
			{
				bool retVal = false;
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pOther_HashtableKey))
					{
						return Convert.ToBoolean(action.HDParameters[pOther_HashtableKey]);
					}
				}
				return retVal;
			}
			set 
			{
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pOther_HashtableKey))
					{
						action.HDParameters[pOther_HashtableKey] = value;
					}
					else
					{
						action.HDParameters.Add(pOther_HashtableKey, value);
					}
					action.NeedsToCommit = true;
				}
			}
		}
		#endregion Other
		#region Driver
		public string pDriver 
		{ 
			get
			{
				string retVal = string.Empty;
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pDriver_HashtableKey))
					{
						// Returns the stored driver text; an invalid step or a missing entry gives
						// an empty string.
						return action.HDParameters[pDriver_HashtableKey].ToString();
					}
				}
				return retVal;
			}
			set 
			{
				// Ignored unless Valid holds; replaces or adds the driver entry.
				if(action != null && Valid)
				{
					if(action.HDParameters.Contains(pDriver_HashtableKey))
					{
						action.HDParameters[pDriver_HashtableKey] = value;
					}
					else
					{
						action.HDParameters.Add(pDriver_HashtableKey, value);
					}
				}
			}
		}
		#endregion Driver

		/// <summary>
		/// Fills the list with five fixed entries, ids 1 to 5 with matching names, leaves err
		/// unchanged and returns true.
		/// </summary>
		public static bool GetDriverList(out ArrayList list, ref PError err)
		{
			list= new ArrayList();
			bool ret = true;
		
			DriverListItem tmp = new DriverListItem(1,"Driver name 1");
			list.Add(tmp);
			tmp = new DriverListItem(2,"Driver name 2");
			list.Add(tmp);
			tmp = new DriverListItem(3,"Driver name 3");
			list.Add(tmp);
			tmp = new DriverListItem(4,"Driver name 4");
			list.Add(tmp);
			tmp = new DriverListItem(5,"Driver name 5");
			list.Add(tmp);
			
			return ret;			
		}

		/// <summary>
		/// Pairs a driver id with its display name for the list built by GetDriverList.
		/// </summary>
		public class DriverListItem
		{
			public int DriverId;
			public string Name;
			
			public DriverListItem(int driverId, string name)
			{
				this.DriverId = driverId;
				this.Name = name;
			}
		}
		
		public PAction_Inject_driver(IParameters action)
		{
			this.action = action;
			this._action = action;
		}
	}
}
