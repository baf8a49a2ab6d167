/*
 * Reads scheduler settings from the XML attributes of an agent configuration element into an
 * ILocalSchedulerSettings object. GetSchedulerSettingsFromAgentConfigNode finds the element. The
 * generic ReadScheduleItems chooses between an unsuffixed layout and one with suffixes 0, 1 and 2,
 * and the non-generic overload reads the attributes whose names end in one given suffix. A set
 * counts as found only when its StartTime attribute exists.
 */
using System;
using System.Xml;
using System.Globalization;

namespace CyviVia.ManagementSuite.Data
{
	public class LocalSchedulerUpgrade
	{
		#region Public Methods
		/// <summary>
		/// A new T is always assigned to the out value, so callers get defaults even when this
		/// returns false for a null document or no matching element. Only the first element with
		/// the tag name is read.
		/// </summary>
		public static bool GetSchedulerSettingsFromAgentConfigNode<T>(XmlDocument defaultAgentXML, string agentConfigNodeName, out T schedulerSettings)
			where T : ILocalSchedulerSettings, new()
		{
			schedulerSettings = new T();
			bool retVal = false;
			if (defaultAgentXML != null)
			{
				XmlNodeList nodeList = defaultAgentXML.GetElementsByTagName(agentConfigNodeName);
				if (nodeList.Count > 0)
				{
					XmlAttributeCollection attributes = nodeList[0].Attributes;
					retVal = ReadScheduleItems<T>(attributes, schedulerSettings);
				}
			}			
			return retVal;
		}
		
		/// <summary>
		/// An unsuffixed StartTime means a single timed schedule, so the IP-change and login
		/// switches are turned off. Otherwise suffix 0 fills the main item, and suffixes 1 and 2
		/// are read into separate items. Only the IP-change switch, or the login switch and the
		/// delay hours derived from RandomDelayMinutes2, are copied from them. The failed
		/// unsuffixed pass has already written optional unsuffixed values, and these stay unless a
		/// suffix 0 attribute replaces them.
		/// </summary>
		public static bool ReadScheduleItems<T>(XmlAttributeCollection attributes, ILocalSchedulerSettings schedulerItem)
			where T : ILocalSchedulerSettings, new()
		{
			bool retVal = false;
			
			// First operate on scheduler items that may or may not have indices, and could have been operated on by previous upgrades
			if (ReadScheduleItems(attributes, "", ref schedulerItem))
			{
				schedulerItem.IPAddressChangedEnabled = false;
				schedulerItem.UserLoginEvent = false;
				retVal = true;
			}
			// Check for indexed schedulers settings that need to be updated to the behavior pair schedulers
			else
			{
				ILocalSchedulerSettings ipChange = new T();
				ILocalSchedulerSettings userLogin = new T();
				retVal = ReadScheduleItems(attributes, "0", ref schedulerItem);
				if (ReadScheduleItems(attributes, "1", ref ipChange))
				{
					schedulerItem.IPAddressChangedEnabled = ipChange.IPAddressChangedEnabled;
					retVal = true;
				}
				if (ReadScheduleItems(attributes, "2", ref userLogin))
				{
					schedulerItem.UserLoginEvent = userLogin.UserLoginEvent;
					schedulerItem.RandomDelayHours_UserLogin = userLogin.RandomDelayHours;
					retVal = true;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Each attribute name is the setting name plus itemIdentifier, e.g. StartTime0. Numeric
		/// attributes go through Convert.ToInt32, which throws on non-numeric text. Only the
		/// LoggedInState, MachineState and RandomDelayMinutes reads catch errors.
		/// </summary>
		public static bool ReadScheduleItems(XmlAttributeCollection attributes, string itemIdentifier, ref ILocalSchedulerSettings schedulerItem)
		{
			bool retVal = false;
			string dtFormat = "";
			XmlNode atr = attributes.GetNamedItem("DateTimeSpec" + itemIdentifier);
			if (atr != null)
			{
				dtFormat = atr.Value;
			}

			atr = attributes.GetNamedItem("StartTime" + itemIdentifier);
			if (atr != null)
			{
				retVal = true;
				// With a DateTimeSpec the start time is parsed exactly with invariant culture;
				// without one, Convert.ToDateTime uses the current culture.
				if (!string.IsNullOrEmpty(dtFormat))
				{
					schedulerItem.StartDate = DateTime.ParseExact(atr.Value, dtFormat, System.Globalization.CultureInfo.InvariantCulture);
				}
				else
				{
					schedulerItem.StartDate = Convert.ToDateTime(atr.Value);
				}
			}

			atr = attributes.GetNamedItem("FrequencyType" + itemIdentifier);
			if (atr != null)
			{
				// The integer is cast without a range check, so a value such as 7 becomes an
				// unnamed FrequencyTypeEnum and is shown with day labels.
				schedulerItem.FrequencyType = (LocalSchedulerItem.FrequencyTypeEnum)Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("FrequencyValue" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.FrequencyValue = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("BandwidthType" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.BandwidthType = (LocalSchedulerItem.BandwidthTypeEnum)Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("BandwidthMachine" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.BandwidthMachine = atr.Value;
			}

			atr = attributes.GetNamedItem("HourOfDayStart" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.HourOfDayStart = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("HourOfDayEnd" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.HourOfDayEnd = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("DayOfWeekStart" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.DayOfWeekStart = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("DayOfWeekEnd" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.DayOfWeekEnd = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("DayOfMonthStart" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.DayOfMonthStart = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("DayOfMonthEnd" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.DayOfMonthEnd = Convert.ToInt32(atr.Value);
			}

			atr = attributes.GetNamedItem("StartTimeEnabled" + itemIdentifier);
			// Flag attributes count as true only for the exact lowercase text true. A missing
			// attribute sets false, overwriting any earlier value.
			schedulerItem.StartTimeEnabled = (atr != null) ? atr.Value.Equals("true") : false;

			atr = attributes.GetNamedItem("FrequencyEnabled" + itemIdentifier);
			schedulerItem.FrequencyEnabled = (atr != null) ? atr.Value.Equals("true") : false;

			// MachineState is rebuilt from NONE and ORed from three attributes; e.g. UserEnabled
			// true and LoggedInState Locked give LOGON | LOCK | LOGOFF = 67.
			schedulerItem.MachineState = LocalSchedulerItem.MachineLockedStateFlags.NONE;
			atr = attributes.GetNamedItem("UserEnabled" + itemIdentifier);
			if (atr != null && atr.Value.Equals("true"))
			{
				schedulerItem.MachineState |= LocalSchedulerItem.MachineLockedStateFlags.LOGON;
			}

			atr = attributes.GetNamedItem("LoggedInState" + itemIdentifier);
			try
			{
				if (atr != null)
				{
					// Enum.Parse accepts member names or numbers. An unknown name throws and is
					// ignored, leaving the bits gathered so far.
					schedulerItem.MachineState |= LocalSchedulerItem.OldMachineStateToNew((LocalSchedulerItem.OldMachineLockedStateEnum)Enum.Parse(typeof(LocalSchedulerItem.OldMachineLockedStateEnum),atr.Value));
				}
			}
			catch{}
			atr = attributes.GetNamedItem("BandwidthEnabled" + itemIdentifier);
			schedulerItem.BandwidthEnabled = (atr != null) ? atr.Value.Equals("true") : false;

			atr = attributes.GetNamedItem("TimeOfDayEnabled" + itemIdentifier);
			schedulerItem.TimeOfDayEnabled = (atr != null) ? atr.Value.Equals("true") : false;

			atr = attributes.GetNamedItem("DayOfWeekEnabled" + itemIdentifier);
			schedulerItem.DayOfWeekEnabled = (atr != null) ? atr.Value.Equals("true") : false;

			atr = attributes.GetNamedItem("DayOfMonthEnabled" + itemIdentifier);
			schedulerItem.DayOfMonthEnabled = (atr != null) ? atr.Value.Equals("true") : false;

			atr = attributes.GetNamedItem("IPAddressChangedEnabled" + itemIdentifier);
			schedulerItem.IPAddressChangedEnabled = (atr != null) ? atr.Value.Equals("true") : false;
			atr = attributes.GetNamedItem("MachineState" + itemIdentifier);
			if (atr != null)
			{
				try
				{
					LocalSchedulerItem.OldMachineLockedStateEnum objStateEnum = (LocalSchedulerItem.OldMachineLockedStateEnum)Enum.Parse(typeof(LocalSchedulerItem.OldMachineLockedStateEnum), atr.Value);
					schedulerItem.MachineState |= LocalSchedulerItem.OldMachineStateToNew(objStateEnum);
				}
				catch{}
			}

			// Unlike the other flags, UserLoginEvent is left unchanged when its attribute is
			// missing.
			atr = attributes.GetNamedItem("UserLoginEvent" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.UserLoginEvent = atr.Value.Equals("true");
			}

			atr = attributes.GetNamedItem("RandomDelayMinutes" + itemIdentifier);
			if (atr != null)
			{
				try
				{
					int minutes = Convert.ToInt32(atr.Value);
					// Integer division drops partial hours: 90 minutes give 1 hour, 59 give 0.
					schedulerItem.RandomDelayHours = minutes / 60;
				}
				catch{}
			}

			atr = attributes.GetNamedItem("MinimumDelayMinutes" + itemIdentifier);
			if (atr != null)
			{
				schedulerItem.MinDelayMinutes = Convert.ToInt32(atr.Value);
			}
			// Derived last, so 0 hours (for example from 59 minutes) turns the random delay off. A
			// missing RandomDelayMinutes keeps the existing hours, 1 for a new LocalSchedulerItem,
			// and so keeps it on.
			schedulerItem.RandomDelayChecked = schedulerItem.RandomDelayHours > 0;
			return retVal;
		}
		#endregion
	}
}
