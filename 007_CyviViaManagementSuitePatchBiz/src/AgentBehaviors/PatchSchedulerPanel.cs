/*
 * Defines scheduler items for distribution, patch, Linux, pilot and high-frequency scans, each a
 * LocalSchedulerItem whose settings BehaviorBase loads and saves as behavior pairs under a fixed
 * key prefix. Each class uses the same prefix literal in load, save and default loading, so those
 * literals must stay equal. Constructors choose which trigger events the schedule may use.
 * HighFreqLocalSchedulerItem adds behavior, group and auto-fix settings and can be built from an
 * older agent configuration XML.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using CommonAgentSettingsProvider;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.Utils;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.UserManagement.Business;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	/// <summary>
	/// Allows both user-login and IP-change triggers.
	/// </summary>
	public class DistributionLocalSchedulerItem : LocalSchedulerItem
	{
		public DistributionLocalSchedulerItem()
		{
			_allowUserLoginEvent = true;
			_allowIPChangeEvent = true;
		}

		public void LoadFromBehavior(AgentBehavior ab)
		{
			BehaviorBase.LoadBehaviorPairs(ab, this, "DistSchedule");
		}

		public void SaveToBehavior(AgentBehavior ab)
		{
			BehaviorBase.SaveBehaviorPairs(ab, this, "DistSchedule");
		}

        /// <summary>
        /// Fills this item from the default behavior's pairs stored under the same prefix.
        /// </summary>
        public void LoadFromDefault()
        {
			BehaviorBase.LoadObjectFromDefault(0, "DistSchedule", this);
		}
	}

	public class HighFreqLocalSchedulerItem : LocalSchedulerItem
	{
		/// <summary>
		/// XmlIgnore keeps these members out of XML serialization.
		/// </summary>
		[BehaviorPair]
		[XmlIgnore]
		public string SelectedBehavior { get; set; }

		[BehaviorPair]
		[XmlIgnore]
		public string SelectedGroup { get; set; }

		private bool _autoFix;
		[BehaviorPair]
		[XmlIgnore]
		public bool AutoFix
		{
			get
			{
				return _autoFix;
			}
			set
			{
				_autoFix = value;
			}
		}

		/// <summary>
		/// Defaults to a disabled 30-minute schedule with no random delay that requires a logged-in
		/// user.
		/// </summary>
		public HighFreqLocalSchedulerItem()
		{
			_allowUserLoginEvent = true;
			_allowIPChangeEvent = true;

			// set default value
			// [Panel] Frequency - every 30 mins
			FrequencyType = FrequencyTypeEnum.Minute;
			FrequencyValue = 30;

			// [Panel] Check random delay box unchecked
			RandomDelayChecked = false;

			// [Panel] Require user is logged on and system is unlocked
			MachineState = MachineLockedStateFlags.LoggedIn;

			// [Panel] Schedule or not
			SchedulingEnabled = false;
		}

		public void LoadFromBehavior(AgentBehavior ab)
		{
			BehaviorBase.LoadBehaviorPairs(ab, this, "highfreq_schedule");
		}

		public void SaveToBehavior(AgentBehavior ab)
		{
			BehaviorBase.SaveBehaviorPairs(ab, this, "highfreq_schedule");
		}

		/// <summary>
		/// When the document is null or HighFreqVulScanEnable is not "true" in any letter case, the
		/// constructor defaults are returned unchanged, with scheduling off.
		/// </summary>
		public static HighFreqLocalSchedulerItem UpgradeFromAgentConfigXML(XmlDocument xmlDoc)
		{
			HighFreqLocalSchedulerItem item = new HighFreqLocalSchedulerItem();
			bool schedulingEnabled = false;
			if ((xmlDoc != null) && (String.Compare("true", XMLHelper.GetAttributeValueFromXmlDoc(xmlDoc, "HighFreqVulScan", "HighFreqVulScanEnable"), true) == 0))
			{
				schedulingEnabled = true;
				// load frequency number
				int frequencyNumber = 30;
				string frequencyNumberString = String.Empty;
				FrequencyTypeEnum frequencyType = FrequencyTypeEnum.Minute;
				try
				{
					frequencyNumberString = XMLHelper.GetAttributeValueFromXmlDoc(xmlDoc, "HighFreqVulScan", "FrequencyNumber");
					// The two arrays are parallel: "2 Hours" is at index 2, giving 2 with the Hour
					// type; "30 Minutes" is at index 0, giving 30 and keeping Minute. Unknown text
					// gives index -1, the array access throws, and the catch falls back to 30
					// minutes.
					string[] frequencyTextList = new string[] {"30 Minutes", "1 Hour", "2 Hours", "4 Hours", "6 Hours", "8 Hours"};
					int[] frequencyValueList = new int[] {30, 1, 2, 4, 6, 8};
					int index = Array.IndexOf(frequencyTextList, frequencyNumberString);
					frequencyNumber = frequencyValueList[index];
					if (index > 0)
					{
						frequencyType = FrequencyTypeEnum.Hour;
					}
				}
				catch
				{
					RollingLog.Log("Unable to convert string: {0} to a frequency value, defaulting to 30 mins", frequencyNumberString);
					frequencyNumber = 30;
					frequencyType = FrequencyTypeEnum.Minute;
				}

				// load behavior and group
				string spySettingBehaviorGuid = string.Empty;
				string group = string.Empty;
				bool autoFix = false;
				try
				{
					spySettingBehaviorGuid = XMLHelper.GetAttributeValueFromXmlDoc(xmlDoc, "HighFreqVulScan", "AgentBehavior");
					AgentBehavior behavior = null;
					if (String.IsNullOrEmpty(spySettingBehaviorGuid) == false)
					{
						// The group and auto-fix values come from the referenced behavior; when no
						// behavior is found they stay empty and false.
						behavior = AgentBehavior.FindWithGuid(0, spySettingBehaviorGuid);
					}
					if (behavior != null)
						group = behavior.GetValue("group");
					if (behavior != null)
						autoFix = behavior.GetBool("autofix");
				}
				catch
				{
					// Only the GUID is reset here; a group or auto-fix value read before the
					// exception is kept.
					RollingLog.Log("Unable to get behavior or group, defaulting to empty");
					spySettingBehaviorGuid = String.Empty;
				}

				MachineLockedStateFlags machineState = MachineLockedStateFlags.DontCare;
				string loggedInState = String.Empty;
				try
				{
					loggedInState = XMLHelper.GetAttributeValueFromXmlDoc(xmlDoc, "HighFreqVulScan", "LoggedInState");
					// Enum.Parse matches the old enum's names case-sensitively, so unknown or
					// missing text falls back to DontCare rather than the constructor's LoggedIn.
					OldMachineLockedStateEnum oldState = (OldMachineLockedStateEnum)Enum.Parse(typeof(OldMachineLockedStateEnum), loggedInState);
					machineState = OldMachineStateToNew(oldState);
				}
				catch
				{
					RollingLog.Log("Unable to convert string: {0} to MachineLockedStateEnum, defaulting to MachineLockedStateEnum.DontCare", loggedInState);
					machineState = MachineLockedStateFlags.DontCare;
				}

				// The item's fields are only assigned on this enabled path.
				item.SchedulingEnabled = schedulingEnabled;
				item.FrequencyValue = frequencyNumber;
				item.FrequencyType = frequencyType;
				item.SelectedBehavior = spySettingBehaviorGuid;
				item.SelectedGroup = group;
				item.AutoFix = autoFix;
				item.MachineState = machineState;
			}

			return item;
		}
	}

	public class PatchLocalSchedulerItem : LocalSchedulerItem
	{
		/// <summary>
		/// Allows the user-login trigger; the IP-change flag keeps LocalSchedulerItem's value.
		/// </summary>
		public PatchLocalSchedulerItem()
		{
			_allowUserLoginEvent = true;
		}

		public void LoadFromBehavior(AgentBehavior ab)
		{
			BehaviorBase.LoadBehaviorPairs(ab, this, "PatchSchedule");
		}

		public void SaveToBehavior(AgentBehavior ab)
		{
			BehaviorBase.SaveBehaviorPairs(ab, this, "PatchSchedule");
		}

		public void LoadFromDefault()
		{
			BehaviorBase.LoadObjectFromDefault(0, "PatchSchedule", this);
		}
	}

    public class LinuxPatchLocalSchedulerItem : LocalSchedulerItem
    {
        public LinuxPatchLocalSchedulerItem()
        {
            _allowUserLoginEvent = true;
        }

        public void LoadFromBehavior(AgentBehavior ab)
        {
            BehaviorBase.LoadBehaviorPairs(ab, this, "LinuxPatchSchedule");
        }

        public void SaveToBehavior(AgentBehavior ab)
        {
            BehaviorBase.SaveBehaviorPairs(ab, this, "LinuxPatchSchedule");
        }

		public void LoadFromDefault()
		{
			BehaviorBase.LoadObjectFromDefault(0, "LinuxPatchSchedule", this);
		}
	}

    public class LinuxDistSchedulerPanelItem : LocalSchedulerItem
    {
        public LinuxDistSchedulerPanelItem()
        {
            _allowUserLoginEvent = true;
        }

        public void LoadFromBehavior(AgentBehavior ab)
        {
            BehaviorBase.LoadBehaviorPairs(ab, this, "LinuxDistSchedule");
        }

        public void SaveToBehavior(AgentBehavior ab)
        {
            BehaviorBase.SaveBehaviorPairs(ab, this, "LinuxDistSchedule");
        }

        public void LoadFromDefault()
        {
            BehaviorBase.LoadObjectFromDefault(0, "LinuxDistSchedule", this);
        }
    }

	/// <summary>
	/// Sets no trigger flags and, unlike the other items, has no default-loading method.
	/// </summary>
	public class PilotSchedulerItem : LocalSchedulerItem
	{
		public PilotSchedulerItem()
		{
		}

		public void LoadFromBehavior(AgentBehavior ab)
		{
			BehaviorBase.LoadBehaviorPairs(ab, this, "PilotSchedule");
		}

		public void SaveToBehavior(AgentBehavior ab)
		{
			BehaviorBase.SaveBehaviorPairs(ab, this, "PilotSchedule");
		}
	}
}
