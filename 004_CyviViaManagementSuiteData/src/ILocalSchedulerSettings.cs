/*
 * Declares the settings behind a local scheduler item. On/off switches choose which triggers
 * apply: start time, frequency, bandwidth, time, weekday, day of month, IP change, user login and
 * schedule. Value members hold what each trigger needs. Read-only members give the name, the
 * description and text forms.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
    public interface ILocalSchedulerSettings
    {
        bool SchedulingEnabled { get; set; }
        bool StartTimeEnabled { get; set; }
        int RandomDelayHours { get; set; }
        int RandomDelayHours_UserLogin { get; set; }
        int MinDelayMinutes { get; set; }

        bool FrequencyEnabled { get; set; }                            
        LocalSchedulerItem.MachineLockedStateFlags MachineState { get; set; }
        bool BandwidthEnabled { get; set; }
        bool TimeOfDayEnabled { get; set; }
        bool DayOfWeekEnabled { get; set; }
        bool DayOfMonthEnabled { get; set; }
        bool IPAddressChangedEnabled { get; set; }
        bool ScheduleDrivenEnabled { get; set; }
        bool UserLoginEvent { get; set; }

        bool RandomDelayChecked { get; set; }
        DateTime StartDate { get; set; }

        LocalSchedulerItem.FrequencyTypeEnum FrequencyType { get; set; }
        int FrequencyValue { get; set; }
        
        LocalSchedulerItem.BandwidthTypeEnum BandwidthType { get; set; }
        string BandwidthMachine { get; set; }

        /// <summary>
        /// Each range is a Start/End pair of plain ints. The interface itself sets no bounds or
        /// ordering on them.
        /// </summary>
        int HourOfDayStart { get; set; }
        int HourOfDayEnd { get; set; }
        int DayOfWeekStart { get; set; }
        int DayOfWeekEnd { get; set; }
        int DayOfMonthStart { get; set; }
        int DayOfMonthEnd { get; set; }

        string Name { get; }
        string Description { get; }
        string DayOfMonthAsString { get; }
        string DayOfWeekAsString { get; }
        string FrequencyAsString { get; }

        /// <summary>
        /// These two are getter-only, unlike the settings above, so callers can read whether these
        /// events are allowed but cannot set it here.
        /// </summary>
        bool AllowUserLoginEvent { get; }
        bool AllowIPChangeEvent { get; }
    }
}
