/*
 * Wraps a service-control action's parameters, exposing the service name and control action as
 * strings kept in the action's HDParameters. It applies only to action type code 16, to Windows
 * final OSes and to no preboot environment. GetStartupTypeList builds localized list items from
 * ControlTypeEnum for a picker.
 */
using System;
using System.Collections;

using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Control_service.
	/// </summary>
	public class PAction_Control_service : PAction_Base
	{
		/// <summary>
		/// Valid and both properties read the action through this field.
		/// </summary>
		protected IParameters action;
		protected const string pServiceName_HashtableKey = "servicename";
		protected const string pServiceControlAction_HashtableKey = "action";

		public enum ControlTypeEnum
		{
			stop,
			start,
			restart
		}
		public enum FailureResponse
		{
			TakeNoAction,
			RestartService,
			RunAProgram,
			RestartComputer
		}

        /// <summary>
        /// Writes only when Valid holds, and otherwise nothing changes.
        /// </summary>
        public void InitializeDefaults()
		{
			this.pServiceName = "";
			this.pAction = "";
		}

		public override bool Valid
		{
			get
			{
				if (action != null && action.ActionType == 16)
					return true;
				else 
					return false;
			}
		}
		public override bool ValidForFinalOS(POSDef os)
		{
			if (os.Family == POSFamily.Windows)
				return true;
			else 
				return false;
		}
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			return false;
		}

		/// <summary>
		/// Returns an empty string when the action is not valid or the key is missing. The setter
		/// adds or replaces the value and flags the action for commit, and does nothing on an
		/// invalid action.
		/// </summary>
		public string pServiceName
		{
			get
			{
				string ret = string.Empty;
				if (action != null && Valid)
				{
					if (action.HDParameters.Contains(pServiceName_HashtableKey))
						return action.HDParameters[pServiceName_HashtableKey].ToString();
				}
				return ret;
			}
			set
			{
				if (action != null && Valid)
				{
					if (action.HDParameters.Contains(pServiceName_HashtableKey))
						action.HDParameters[pServiceName_HashtableKey] = value;
					else
						action.HDParameters.Add(pServiceName_HashtableKey,value);
					action.NeedsToCommit = true;
				}
			}
		}

		/// <summary>
		/// Same rules as pServiceName, stored under the "action" key.
		/// </summary>
		public string pAction
		{
			get
			{
				string ret = string.Empty;
				if (action != null && Valid)
				{
					if (action.HDParameters.Contains(pServiceControlAction_HashtableKey))
						return action.HDParameters[pServiceControlAction_HashtableKey].ToString();
				}
				return ret;
			}
			set
			{
				if (action != null && Valid)
				{
					if (action.HDParameters.Contains(pServiceControlAction_HashtableKey))
						action.HDParameters[pServiceControlAction_HashtableKey] = value;
					else
						action.HDParameters.Add(pServiceControlAction_HashtableKey,value);
					action.NeedsToCommit = true;
				}
			}
		}

		public class ServiceControlListItem
		{
			public int ControlId;
			public PAction_Control_service.ControlTypeEnum eControlType;
            /// <summary>
            /// The enum member name, such as "restart".
            /// </summary>
            public string ControlString
            {
                get { return eControlType.ToString(); }
            }
            public string Name = string.Empty;   // name to show in the list for this menu item

			public ServiceControlListItem()
			{
			}
			public ServiceControlListItem(int controlId_p, string name_p, PAction_Control_service.ControlTypeEnum ct_p)
			{
				ControlId = controlId_p;
				Name = name_p;
				eControlType = ct_p;
			}
			public override string ToString()
			{
				return Name;
			}
		}
		/// <summary>
		/// Yields one item per ControlTypeEnum member in declaration order, giving ids 0, 1 and 2
		/// for stop, start and restart. Each item is named from the localization key ending in the
		/// member name. Always returns true.
		/// </summary>
		public static bool GetStartupTypeList(out ArrayList list, ref PError err)
		{
			bool ret = true;
			Array tlist = Enum.GetValues(typeof(ControlTypeEnum));
			list = new ArrayList();
			ControlTypeEnum ct;
			for(int i = 0; i < tlist.GetLength(0); i++)
			{
				ServiceControlListItem item = new ServiceControlListItem();
				ct = (ControlTypeEnum)tlist.GetValue(i);
				item.eControlType = ct;
				item.ControlId = Convert.ToInt32(tlist.GetValue(i));
				item.Name = L10n.GetString("Provisioning.ControlServices.StartupType." + ct.ToString());
				list.Add(item);
			}
			return ret;
		}

		public PAction_Control_service(IParameters action)
		{
			this.action = action;
		}
	}
}
