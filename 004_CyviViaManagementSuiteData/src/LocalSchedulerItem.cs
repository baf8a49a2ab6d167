/*
 * Holds one machine's local scheduler settings as three sub-schedules (timed, IP-address-change
 * and user-login) and exposes them through a flat set of properties for the settings interface.
 * Most flat properties read and write straight through to the TimedSchedule.
 * IPAddressChangedEnabled, UserLoginEvent and RandomDelayHours_UserLogin reach the other two
 * sub-schedules, and SchedulingEnabled touches all three. Because the sub-objects are the only
 * storage, a change made through a flat property or directly on a sub-schedule is seen by both.
 * Display strings for day ranges and frequency are built from resource text, and a static helper
 * maps the older single-value machine-state enum to the newer bit flags.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
	public class LocalSchedulerItem : ILocalSchedulerSettings
	{
		protected bool _allowUserLoginEvent;
		protected bool _allowIPChangeEvent;
	
		#region Constructor
		/// <summary>
		/// The three sub-schedules must be created first, because every later assignment here
		/// forwards into Timed, which would otherwise still be null. The values repeat
		/// TimedSchedule's own defaults: a frequency of one day over every hour, weekday and month
		/// day, and a one-hour random delay. The IP-change and login schedules start disabled.
		/// </summary>
		public LocalSchedulerItem()
		{
			Timed = new TimedSchedule();
			IPChange = new IPChangeSchedule();
			Login = new LoginSchedule();
			
			StartDate = DateTime.Now;
			BandwidthType = BandwidthTypeEnum.RAS;
			HourOfDayStart = 0;
			HourOfDayEnd = 23;
			DayOfWeekStart = 0;
			DayOfWeekEnd = 6;
			DayOfMonthStart = 1;
			DayOfMonthEnd = 31;
			RandomDelayChecked = true;
			RandomDelayHours = 1;
			ScheduleDrivenEnabled = true;
			FrequencyEnabled = true;
			FrequencyType = FrequencyTypeEnum.day;
			FrequencyValue = 1;
		}
		#endregion
	
		#region BehaviorPairs (get/set all schedule settings)
		[BehaviorPairInclude]
		public TimedSchedule Timed { get; set; }

		[BehaviorPairInclude]
		public IPChangeSchedule IPChange { get; set; }

		[BehaviorPairInclude]
		public LoginSchedule Login { get; set; }

		public bool AllowUserLoginEvent
		{
			get { return _allowUserLoginEvent; }
		}
		public bool AllowIPChangeEvent
		{
			get { return _allowIPChangeEvent; }
		}
		#endregion

		#region Non-Behavior Pairs
		private bool _schedulingEnabled = true;

		/// <summary>
		/// A false stored flag does not stick while any sub-schedule is enabled: the getter turns
		/// it back to true and keeps it. For example, setting this to false and later setting
		/// Timed.Enabled to true makes the next read return true. Setting false disables all three
		/// sub-schedules; setting true only stores the flag and enables none of them.
		/// </summary>
		public bool SchedulingEnabled
		{
			get 
			{
				if (!_schedulingEnabled)
				{
					if (IPChange.Enabled || Timed.Enabled || Login.Enabled)
					{
						_schedulingEnabled = true;
					}
				}
				return _schedulingEnabled;
			}
			set
			{
				_schedulingEnabled = value;
				if (!value)
				{
					IPChange.Enabled = false;
					Timed.Enabled = false;
					Login.Enabled = false;
				}
			}
		}
		/// <summary>
		/// ScheduleDrivenEnabled, IPAddressChangedEnabled and UserLoginEvent are the Enabled
		/// switches of Timed, IPChange and Login, so they also feed the SchedulingEnabled getter.
		/// </summary>
		public bool ScheduleDrivenEnabled
		{
			get { return Timed.Enabled; }
			set { Timed.Enabled = value; }
		}
		public bool IPAddressChangedEnabled
		{
			get { return IPChange.Enabled; }
			set { IPChange.Enabled = value; }
		}
		public bool UserLoginEvent
		{
			get { return Login.Enabled; }
			set { Login.Enabled = value; }
		}
		public bool FrequencyEnabled
		{
			get { return Timed.FrequencyEnabled; }
			set { Timed.FrequencyEnabled = value; }
		}
		public FrequencyTypeEnum FrequencyType 
		{ 
			get { return Timed.FrequencyType; }
			set { Timed.FrequencyType = value; }
		}
		public int FrequencyValue 
		{
			get { return Timed.FrequencyValue; }
			set { Timed.FrequencyValue = value; }
		}
		public bool BandwidthEnabled
		{
			get { return Timed.BandwidthEnabled; }
			set { Timed.BandwidthEnabled = value; }
		}
		public BandwidthTypeEnum BandwidthType
		{
			get { return Timed.BandwidthType; }
			set { Timed.BandwidthType = value; }
		}
		public string BandwidthMachine
		{
			get { return Timed.BandwidthMachine; }
			set { Timed.BandwidthMachine = value; }
		}
		public DateTime StartDate
		{
			get { return Timed.StartDate; }
			set { Timed.StartDate = value; }
		}
		public int HourOfDayStart
		{
			get { return Timed.HourOfDayStart; }
			set { Timed.HourOfDayStart = value; }
		}
		public int HourOfDayEnd
		{
			get { return Timed.HourOfDayEnd; }
			set { Timed.HourOfDayEnd = value; }
		}
		public int DayOfWeekStart
		{
			get { return Timed.DayOfWeekStart; }
			set { Timed.DayOfWeekStart = value; }
		}
		public int DayOfWeekEnd
		{
			get { return Timed.DayOfWeekEnd; }
			set { Timed.DayOfWeekEnd = value; }
		}
		public int DayOfMonthStart
		{
			get { return Timed.DayOfMonthStart; }
			set { Timed.DayOfMonthStart = value; }
		}
		public int DayOfMonthEnd
		{
			get { return Timed.DayOfMonthEnd; }
			set { Timed.DayOfMonthEnd = value; }
		}
		public bool StartTimeEnabled
		{
			get { return Timed.StartTimeEnabled; }
			set { Timed.StartTimeEnabled = value; }
		}
		public int RandomDelayHours
		{
			get { return Timed.RandomDelayHours; }
			set { Timed.RandomDelayHours = value; }
		}
		public int MinDelayMinutes
		{
			get { return Timed.MinDelayMinutes; }
			set { Timed.MinDelayMinutes = value; }
		}
		public MachineLockedStateFlags MachineState
		{
			get { return Timed.MachineState; }
			set { Timed.MachineState = value; }
		}
		public bool TimeOfDayEnabled
		{
			get { return Timed.TimeOfDayEnabled; }
			set { Timed.TimeOfDayEnabled = value; }
		}
		public bool DayOfWeekEnabled
		{
			get { return Timed.DayOfWeekEnabled; }
			set { Timed.DayOfWeekEnabled = value; }
		}
		public bool DayOfMonthEnabled
		{
			get { return Timed.DayOfMonthEnabled; }
			set { Timed.DayOfMonthEnabled = value; }
		}
		public bool RandomDelayChecked
		{
			get { return Timed.RandomDelayChecked; }
			set { Timed.RandomDelayChecked = value; }
		}
		/// <summary>
		/// This is the login schedule's own delay. RandomDelayHours above is the timed schedule's
		/// value, a separate number.
		/// </summary>
		public int RandomDelayHours_UserLogin
		{
			get { return Login.RandomDelayHours; }
			set { Login.RandomDelayHours = value; }
		}
		#endregion

		#region ILocalSchedulerSettings implementations

		public string Name
		{
			get 
			{
				return string.Empty; 
			}
		}

		/// <summary>
		/// Since Name is always empty, this always returns a bare line break.
		/// </summary>
		public string Description
		{
			get 
			{
				string retVal = Name + "\r\n";
				retVal = retVal ?? "";
				return retVal;
			}
		}

		/// <summary>
		/// Returns the any-day text when the month-day filter is off; otherwise the resource
		/// pattern is filled with start and end, e.g. 1 and 31.
		/// </summary>
		public string DayOfMonthAsString
		{
			get 
			{
				if (!DayOfMonthEnabled)
				{
					return DataStrings.LocalSchedule_AnyDay;
				}
				return string.Format(DataStrings.LocalSchedule_DayOfMonth, DayOfMonthStart, DayOfMonthEnd); 
			}
		}
		public string DayOfWeekAsString
		{
			get
			{
				if (!DayOfWeekEnabled)
				{
					return DataStrings.LocalSchedule_AnyDay;
				}
				// The array is indexed by DayOfWeekStart and DayOfWeekEnd, so only 0 to 6 are
				// valid, and any other value throws IndexOutOfRangeException.
				string[] days = new string[]{DataStrings.LocalSchedule_Day0,DataStrings.LocalSchedule_Day1,DataStrings.LocalSchedule_Day2,DataStrings.LocalSchedule_Day3,DataStrings.LocalSchedule_Day4,DataStrings.LocalSchedule_Day5,DataStrings.LocalSchedule_Day6};
				// Equal start and end, e.g. 3 and 3, use the single-day pattern with one name.
				if (this.DayOfWeekStart == this.DayOfWeekEnd)
				{
					return string.Format(DataStrings.LocalSchedule_DayOfWeekSingle, days[DayOfWeekStart]);
				}
				return string.Format(DataStrings.LocalSchedule_DayOfWeek, days[DayOfWeekStart], days[DayOfWeekEnd]);
			}
		}

		/// <summary>
		/// Returns empty text when frequency is off or the value is 0. A value of 1 picks the
		/// singular labels and pattern; every other value, negative ones included, picks the plural
		/// ones, so 5 with hour gives the plural pattern filled with 5 and the hours label. The
		/// default branches cover day and any unnamed FrequencyTypeEnum value.
		/// </summary>
		public string FrequencyAsString
		{
			get
			{
				if (!FrequencyEnabled)
				{
					return "";
				}
				string frequencyType;
				switch(FrequencyValue)
				{
					case 0:
						return "";
					case 1:
						switch (FrequencyType)
						{
							case FrequencyTypeEnum.minute:
								frequencyType = DataStrings.LocalSchedule_LabelMinute;	break;
							case FrequencyTypeEnum.hour:
								frequencyType = DataStrings.LocalSchedule_LabelHour;	break;
							default:
								frequencyType = DataStrings.LocalSchedule_LabelDay;		break;
						}
						return string.Format(DataStrings.LocalSchedule_Frequency_Singular, FrequencyValue, frequencyType);
					default:
						switch (FrequencyType)
						{
							case FrequencyTypeEnum.minute:
								frequencyType = DataStrings.LocalSchedule_LabelMinutes;	break;
							case FrequencyTypeEnum.hour:
								frequencyType = DataStrings.LocalSchedule_LabelHours;	break;
							default:
								frequencyType = DataStrings.LocalSchedule_LabelDays;	break;
						}
						return string.Format(DataStrings.LocalSchedule_Frequency, FrequencyValue, frequencyType);
				}
					
			}
		}
		#endregion
	
		#region Enums
		public enum BandwidthTypeEnum
		{
			[BehaviorStringEnum]
			None = -1,
			[BehaviorStringEnum]
			RAS, 
			[BehaviorStringEnum]
			WAN, 
			[BehaviorStringEnum]
			LAN
		};
		/// <summary>
		/// minute, hour and day are 0, 1 and 2. Minute and Hour share those values, so the switches
		/// above match either spelling.
		/// </summary>
		public enum FrequencyTypeEnum
		{
			minute, 
			hour, 
			day,
			Minute = minute,
			Hour = hour
		};
		/// <summary>
		/// Each basic state is one bit, so sums of distinct bits equal bitwise OR. ALL is 127; IDLE
		/// is 2 + 8 + 64 = 74; LoggedIn is 1 + 4 + 16 + 32 = 53. None and DontCare carry the same
		/// values as NONE and ALL.
		/// </summary>
		[Flags]
		public enum MachineLockedStateFlags
		{
			NONE		= 0,
			LOGON		= 1 << 0,
			LOCK		= 1 << 1,
			UNLOCK		= 1 << 2,
			STARTSCREENSAVER = 1 << 3,
			STOPSCREENSAVER = 1 << 4,
			STARTSHELL = 1 << 5,
			LOGOFF		= 1 << 6,
			ALL			= LOGON + LOCK + UNLOCK + STARTSCREENSAVER + STOPSCREENSAVER + STARTSHELL + LOGOFF,
			IDLE		= LOCK + STARTSCREENSAVER + LOGOFF,
			// Other names the patch code uses
			None		= NONE,
			DontCare	= ALL,
			LoggedIn	= LOGON + UNLOCK + STOPSCREENSAVER + STARTSHELL
		};

		/// <summary>
		/// This is used for backwards compat with the old scheduler.
		/// </summary>
		public enum OldMachineLockedStateEnum
		{
			[BehaviorStringEnum]
			DontCare, 
			[BehaviorStringEnum]
			ScreenSaverOrLocked, 
			[BehaviorStringEnum]
			Locked, 
			[BehaviorStringEnum]
			Idle, 
			[BehaviorStringEnum]
			MustBeLoggedIn, 
			[BehaviorStringEnum]
			MustBeLoggedOut
		}

		/// <summary>
		/// DontCare maps to NONE rather than to the DontCare flag value of ALL, and any value
		/// outside the named members also gives NONE. ScreenSaverOrLocked and Idle both give IDLE
		/// (74), and Locked gives LOCK | LOGOFF = 66.
		/// </summary>
		public static MachineLockedStateFlags OldMachineStateToNew(OldMachineLockedStateEnum oldEnum)
		{
			switch (oldEnum)
			{
				case OldMachineLockedStateEnum.DontCare:
					break;
				case OldMachineLockedStateEnum.ScreenSaverOrLocked:
					return MachineLockedStateFlags.IDLE;
				case OldMachineLockedStateEnum.Locked:
					return MachineLockedStateFlags.LOCK | MachineLockedStateFlags.LOGOFF;
				case OldMachineLockedStateEnum.Idle:
					return MachineLockedStateFlags.IDLE;
				case OldMachineLockedStateEnum.MustBeLoggedIn:
					return MachineLockedStateFlags.LOGON;
				case OldMachineLockedStateEnum.MustBeLoggedOut:
					return MachineLockedStateFlags.LOGOFF;
			} 
			return MachineLockedStateFlags.NONE;
		}
		#endregion
	}

	/// <summary>
	/// Enabled starts false. UserLoginEvent and Freq are fixed at true and 600 with no setters, so
	/// only Enabled and RandomDelayHours (default 1) can change.
	/// </summary>
	public class LoginSchedule
	{
		private bool _enabled;
	
		#region BehaviorPairs
		[BehaviorPair]
		public bool Enabled
		{
			get { return _enabled; }
			set	{ _enabled = value; }
		}
		[BehaviorPair]
		public bool UserLoginEvent
		{
			get { return true; }
		}
		[BehaviorPair]
		public int Freq
		{
			get { return 600; }
		}
		private int _randomDelayHours_UserLogin = 1;

		[BehaviorPair]
		public int RandomDelayHours
		{
			get { return _randomDelayHours_UserLogin; }
			set { _randomDelayHours_UserLogin = value; }
		}
	#endregion
	}

	/// <summary>
	/// Enabled starts false; IPChange and Freq are constants true and 600, and there is no delay
	/// setting.
	/// </summary>
	public class IPChangeSchedule
	{
		private bool _enabled;

		#region BehaviorPairs
		[BehaviorPair]
		public bool Enabled { get { return _enabled; } set { _enabled = value; } }

		[BehaviorPair]
		public bool IPChange { get { return true; } }

		[BehaviorPair]
		public int Freq { get { return 600; } }
		#endregion
	}

	/// <summary>
	/// Holds every timed-schedule setting that LocalSchedulerItem forwards to. Enabled starts true,
	/// unlike the other two sub-schedules, and MachineState gets no constructor value, so it starts
	/// as NONE.
	/// </summary>
	public class TimedSchedule
	{
		private bool _enabled = true;
		#region BehaviorPairs
		private bool _startTimeEnabled;
		private int _randomDelayHours;
		private int _minDelayMinutes;
		private bool _frequencyEnabled;
		private LocalSchedulerItem.MachineLockedStateFlags _machineLockedState;
		private bool _bandwidthEnabled;
		private bool _timeOfDayEnabled;
		private bool _dayOfWeekEnabled;
		private bool _dayOfMonthEnabled;
		private bool _randomDelayChecked;
		
		[BehaviorPair]
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}
		[BehaviorPair]
		public DateTime StartDate { get; set; }
		[BehaviorPair]
		public LocalSchedulerItem.FrequencyTypeEnum FrequencyType { get; set; }
		[BehaviorPair]
		public int FrequencyValue { get; set; }
		[BehaviorPair]
		public LocalSchedulerItem.BandwidthTypeEnum BandwidthType { get; set; }
		[BehaviorPair]
		public string BandwidthMachine { get; set; }
		[BehaviorPair]
		public int HourOfDayStart { get; set; }
		[BehaviorPair]
		public int HourOfDayEnd { get; set; }
		[BehaviorPair]
		public int DayOfWeekStart { get; set; }
		[BehaviorPair]
		public int DayOfWeekEnd { get; set; }
		[BehaviorPair]
		public int DayOfMonthStart { get; set; }
		[BehaviorPair]
		public int DayOfMonthEnd { get; set; }
		[BehaviorPair]
		public bool StartTimeEnabled
		{
			get { return _startTimeEnabled; }
			set { _startTimeEnabled = value; }
		}
		[BehaviorPair]
		public int RandomDelayHours
		{
			get { return _randomDelayHours; }
			set { _randomDelayHours = value; }
		}
		[BehaviorPair]
		public int MinDelayMinutes
		{
			get { return _minDelayMinutes; }
			set { _minDelayMinutes = value; }
		}
		[BehaviorPair]
		public bool FrequencyEnabled
		{
			get { return _frequencyEnabled; }
			set { _frequencyEnabled = value; }
		}
		[BehaviorPair]
		public LocalSchedulerItem.MachineLockedStateFlags MachineState
		{
			get { return _machineLockedState; }
			set { _machineLockedState = value; }
		}
		/// <summary>
		/// Uses the Flags enum's ToString, which prints a matching name or a comma-separated list
		/// of set flag names. Several names share values, so which spelling appears is not chosen
		/// by this code.
		/// </summary>
		[BehaviorPair]
		public string MachineState_Readable
		{
			get { return _machineLockedState.ToString(); }
		}
		[BehaviorPair]
		public bool BandwidthEnabled
		{
			get { return _bandwidthEnabled; }
			set { _bandwidthEnabled = value; }
		}
		[BehaviorPair]
		public bool TimeOfDayEnabled
		{
			get { return _timeOfDayEnabled; }
			set { _timeOfDayEnabled = value; }
		}
		[BehaviorPair]
		public bool DayOfWeekEnabled
		{
			get { return _dayOfWeekEnabled; }
			set { _dayOfWeekEnabled = value; }
		}
		[BehaviorPair]
		public bool DayOfMonthEnabled
		{
			get { return _dayOfMonthEnabled; }
			set { _dayOfMonthEnabled = value; }
		}
		[BehaviorPair]
		public bool RandomDelayChecked
		{
			get { return _randomDelayChecked; }
			set { _randomDelayChecked = value; }
		}
		#endregion
		#region Constructor
		/// <summary>
		/// Sets full ranges: hours 0 to 23, weekdays 0 to 6 and month days 1 to 31. A standalone
		/// TimedSchedule thus gets the same values as one created inside LocalSchedulerItem.
		/// </summary>
		public TimedSchedule()
		{
			StartDate = DateTime.Now;
			BandwidthType = LocalSchedulerItem.BandwidthTypeEnum.RAS;
			HourOfDayStart = 0;
			HourOfDayEnd = 23;
			DayOfWeekStart = 0;
			DayOfWeekEnd = 6;
			DayOfMonthStart = 1;
			DayOfMonthEnd = 31;
			RandomDelayChecked = true;
			RandomDelayHours = 1;
			FrequencyEnabled = true;
			FrequencyType = LocalSchedulerItem.FrequencyTypeEnum.day;
			FrequencyValue = 1;
			
		}
		#endregion
	}
}
