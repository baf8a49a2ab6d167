/*
 * Copies one task row between an ADO.NET DataRow and a COM-visible struct, and back into parallel
 * column-name and value arrays. InitFromDataRow reads each column by name through three private
 * helpers that turn DBNull into 0, an empty string or the converted DateTime.MinValue. Dates are
 * kept as integers from Database.DateTimeToTimeT. The private accessors turn them back into
 * DateTime values for Values. Columns and Values list the same fields in the same order, so a
 * caller can pair them by index. The Has* properties classify the task's target from queryIdn and
 * queryType.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using Database = CyviVia.ManagementSuite.Database.Database;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// The TASK_DATA structure represents one row in the CyviViaTask table.
	/// </summary>
	[ComVisible(true),
	Guid("79C0C430-B8A4-4ae9-A12F-CC97AD600FDA")]
    public struct TASK_DATA
    {
        /// <summary>
        /// Kind of target a task is aimed at.
        /// </summary>
        [ComVisible(false)]
        public enum QueryType { None = 0, LdapQuery = 2, DbQuery = 0x00000001, DeviceGroup = 3, Scope = 401 };

        /// <summary>
        /// A task will reschedule itself depending on what happened with the last instance of the task.
        /// </summary>
        [ComVisible(false)]
        public enum RescheduleType { Failed=0x00000000, OffBusyCanceled=0x00000001, All=0x00000002, FailedRetrying=0x00000003, None=0x00000004 }

        /// <summary>
        /// Read with Convert.ToInt32 and no DBNull guard, and left out of Columns and Values, so it
        /// is loaded but never written back through those arrays.
        /// </summary>
        public int taskid;

        /// <summary>
        /// BStr marshalling lets COM clients receive this string as a BSTR.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string taskName;

        public int cfgid;

        public STATUS taskStatus;

        public CyviVia.ManagementSuite.Data.WakeupType wakeMachines;

        /// <summary>
        /// These hold integers from Database.DateTimeToTimeT. The region at the end converts them
        /// back for Values, and every accessor except LastModified turns 0 into null.
        /// </summary>
        public int timeNextStart;
        public int timeLastModified;
        public int timeLastStart;
        public int timeLastEnd;

        public int lastStatus;

        public uint weekFlags;

        public uint dayFlags;

        public int maxRetries;

        public int timesTried;

        /// <summary>
        /// Filled only inside the inner try of InitFromDataRow, so it can keep its previous value
        /// when SCRIPTTYPE cannot be read.
        /// </summary>
        public int taskType;

        [MarshalAs(UnmanagedType.BStr)]
        public string clsid;

        public int consoleuserid;

        public int packageid;

        public int deliverymethodid;

        public int rescheduleType;

        public int userGroupId;

        public int commonGroupId;

        public int queryIdn;

        /// <summary>
        /// Holds a QueryType value as a plain int, which the Has* properties compare against.
        /// </summary>
        public int queryType;

        public int isPublic;

        [MarshalAs(UnmanagedType.BStr)]
        public string remoteObjHash;

        [MarshalAs(UnmanagedType.BStr)]
        public string remoteObjName;

        /// <summary>
        /// Read as a raw integer with no date conversion, and not included in Values.
        /// </summary>
        public int timeLastRestartAll;

        public String lastSavedBy;

        public String sourceCore;

        public int alwaysRun;

        public String groupTag;

        public String notes;

        public int revision;

        public int syncenabled;

        public int autostart;

        public int scopeuser_idn;

        public String timezoneAware;

        public int timeInitialStart;

        public int repeatInterval;

        public int isIpv6;

        public string targetedIpv6;

		[ComVisible(false)]
		private int GetIntValue(Object val)
		{
			if (val == System.DBNull.Value)
				return 0; // no value

			return Convert.ToInt32(val);
		}

        [ComVisible(false)]
		private string GetStringValue(Object val)
		{
			if (val == System.DBNull.Value)
				return ""; // no value

			return Convert.ToString(val).Trim();
		}


        [ComVisible(false)]
		private int GetDatetimeValue(Object val)
		{
			if (val == System.DBNull.Value)
                return CyviVia.ManagementSuite.Database.Database.DateTimeToTimeT(DateTime.MinValue); // no value

			return CyviVia.ManagementSuite.Database.Database.DateTimeToTimeT(Convert.ToDateTime(val)); 
		}

        [ComVisible(false)]
		public void InitFromDataRow(DataRow row)
		{
			// Fails before any field is touched, so a null row leaves the struct unchanged.
			if (row == null) 
			{
				throw new ArgumentException();
			}
			
			try
			{
                // Set first so the log line in the catch block can show the id if a later column
                // fails. If this line itself fails, the log shows whatever taskid held before.
                taskid = Convert.ToInt32(row["LD_TASK_IDN"]);
                taskName = GetStringValue(row["TASK_NAME"]).Trim();
                cfgid = GetIntValue(row["LD_TASK_CONFIG_IDN"]);
                // The casts do not check that the integer is a defined STATUS or WakeupType
                // member, so any stored number is accepted.
                taskStatus = (STATUS) GetIntValue(row["TASK_STATUS"]);
                wakeMachines = (WakeupType) GetIntValue(row["TASK_WAKE_MACHINES"]);
                timeNextStart = GetDatetimeValue(row["NEXT_START"]);
                timeLastModified = GetDatetimeValue(row["LAST_MODIFIED"]);
                timeLastStart = GetDatetimeValue(row["LAST_START"]);
                timeLastEnd = GetDatetimeValue(row["LAST_END"]);
                lastStatus = GetIntValue(row["LAST_STATUS"]);
                // The int-to-uint cast keeps the bit pattern, so -1 becomes 0xFFFFFFFF under the
                // default unchecked context.
                weekFlags = (uint)GetIntValue(row["DAY_WEEK_FLAGS"]);
                dayFlags = (uint)GetIntValue(row["DAY_MONTH_FLAGS"]);
                maxRetries = GetIntValue(row["MAX_RETRIES"]);
                timesTried = GetIntValue(row["TIMES_TRIED"]);
                consoleuserid = GetIntValue(row["CONSOLEUSER_IDN"]);
                scopeuser_idn = GetIntValue(row["SCOPEUSER_IDN"]);
                deliverymethodid = GetIntValue(row["DELIVERYMETHOD_IDN"]);
                packageid = GetIntValue(row["PACKAGE_IDN"]);
                rescheduleType = GetIntValue(row["RESCHEDULE_TYPE"]);
                queryIdn = GetIntValue(row["QUERY_IDN"]);
                queryType = GetIntValue(row["QUERY_TYPE"]);
                isPublic = GetIntValue(row["ISPUBLIC"]);
                userGroupId = GetIntValue(row["USER_CUSTOMGROUP_IDN"]);
                commonGroupId = GetIntValue(row["COMMON_CUSTOMGROUP_IDN"]);
                remoteObjHash = GetStringValue(row["REMOTE_OBJECT_HASH"]).Trim(); 
                remoteObjName = GetStringValue(row["REMOTE_OBJECT_NAME"]).Trim();
                lastSavedBy = GetStringValue(row["LastSavedBy"]).Trim();
                sourceCore = GetStringValue(row["SourceCore"]).Trim();
                alwaysRun = GetIntValue(row["ALWAYS_RUN"]);
                groupTag = GetStringValue(row["GroupTag"]).Trim();
                notes = GetStringValue(row["notes"]).Trim();
                revision = GetIntValue(row["revision"]);
                syncenabled = GetIntValue(row["syncenabled"]);
                autostart = GetIntValue(row["autostart"]);
                
                // A DBNull column leaves timeLastRestartAll as it was, where GetIntValue would
                // have reset it to 0.
                if (System.DBNull.Value != row["LAST_RESCHEDULE_TIMET"])
                    timeLastRestartAll = GetIntValue(row["LAST_RESCHEDULE_TIMET"]);

                // Errors here are swallowed, so rows without these columns still load. If
                // SCRIPTTYPE succeeds but EXE_CLSID fails, taskType is updated and clsid is not. A
                // DBNull EXE_CLSID gives an empty string through DBNull.ToString.
                try
                {
                    taskType = GetIntValue(row["SCRIPTTYPE"]);
                    this.clsid = row["EXE_CLSID"].ToString().Trim();
                }
                catch{}

                timezoneAware = GetStringValue(row["TIMEZONE_AWARE"]);
                timeInitialStart = GetDatetimeValue(row["INITIAL_START"]);
                repeatInterval = row.GetInt("RepeatInterval", 1);
                isIpv6 = GetIntValue(row["ISIPV6"]);
                targetedIpv6 = GetStringValue(row["TARGETED_IPV6"]);
			}
			catch (Exception e)
			{
                // The message includes e.ToString(), so the logged text carries the inner
                // exception's type and stack before the exception is rethrown.
                RollingLog.Log("GetTaskDataFromRow failed for taskid " + this.taskid.ToString() + ".  Error: " + e.ToString());
				throw e;
			}
		}

        [ComVisible(false)]
        public bool HasDbQueryTarget
        {
            // Both parts must hold. For example, queryIdn 7 with queryType 1 is true here and
            // false in the other two properties, while queryIdn 0 is false whatever the type.
            get { return queryIdn > 0 && queryType == (int)QueryType.DbQuery; }
        }

        [ComVisible(false)]
        public bool HasLdapQueryTarget
        {
            get { return queryIdn > 0 && queryType == (int)QueryType.LdapQuery; }
        }

        [ComVisible(false)]
        public bool HasDeviceGroupTarget
        {
            get { return queryIdn > 0 && queryType == (int)QueryType.DeviceGroup; }
        }

		/// <summary>
		/// A new array is built on every get, so callers may change it freely. It omits
		/// LD_TASK_IDN, SCRIPTTYPE, EXE_CLSID and LAST_RESCHEDULE_TIMET, which InitFromDataRow
		/// still reads.
		/// </summary>
		static public string[] Columns
		{
			get
			{
				return new string[] { "TASK_NAME", "LD_TASK_CONFIG_IDN", "TASK_STATUS", "TASK_WAKE_MACHINES", "NEXT_START", 
										"LAST_MODIFIED", "LAST_START", "LAST_END", "LAST_STATUS", "DAY_WEEK_FLAGS", "DAY_MONTH_FLAGS", 
										"MAX_RETRIES", "TIMES_TRIED", "CONSOLEUSER_IDN", "DELIVERYMETHOD_IDN", "PACKAGE_IDN",
										"RESCHEDULE_TYPE", "QUERY_IDN", "QUERY_TYPE", "ISPUBLIC", "USER_CUSTOMGROUP_IDN", "COMMON_CUSTOMGROUP_IDN",
										"REMOTE_OBJECT_HASH", "REMOTE_OBJECT_NAME", "LastSavedBy", "SourceCore", "ALWAYS_RUN", "GroupTag", "Notes", "Revision", "SyncEnabled", "AutoStart", "ScopeUser_Idn", "TIMEZONE_AWARE", "INITIAL_START", "RepeatInterval", "ISIPV6", "TARGETED_IPV6"};
			}
		}

		/// <summary>
		/// The order must match Columns index for index. taskStatus is boxed as an int but
		/// wakeMachines as its enum. The time fields go through the accessors below, so a zero time
		/// becomes null.
		/// </summary>
		public Object[] Values()
		{
			return new Object[]{  taskName,
								  cfgid,
								  (int) taskStatus,
								  wakeMachines,
								  NextStart,
								  LastModified,
								  LastStart,
								  LastEnd,
								  lastStatus,
								  weekFlags,
								  dayFlags,
								  maxRetries,
								  timesTried,
								  consoleuserid,
								  deliverymethodid,
								  packageid,
								  rescheduleType,
								  queryIdn,
								  queryType,
								  isPublic,
								  userGroupId,
								  commonGroupId,
								  remoteObjHash,
								  remoteObjName,
								  lastSavedBy,
								  sourceCore,
								  alwaysRun,
								  groupTag,
								  notes,
								  revision,
								  syncenabled,
								  autostart,
								  scopeuser_idn,
								  timezoneAware,
								  InitialStart,
								  repeatInterval,
								  isIpv6,
								  targetedIpv6
							  };
		}
		#region Accessors for the timet fields

		private DateTime? NextStart
		{
            // Zero maps to null, so an unset next start is returned as no value rather than
            // converted.
            get { return (timeNextStart == 0) ? (DateTime?)null : CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(timeNextStart); }
		}

		private DateTime LastModified 
		{
            // No zero check, unlike the other accessors, so a zero timeLastModified is always
            // converted to a DateTime.
            get { return CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(timeLastModified); }
		}

		private DateTime? LastStart
		{
            get { return (timeLastStart == 0) ? (DateTime?)null : CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(timeLastStart); }
		}

		private DateTime? LastEnd
		{
            get { return (timeLastEnd == 0) ? (DateTime?)null : CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(timeLastEnd); }
		}

		private DateTime? InitialStart
		{
            get { return (timeInitialStart == 0) ? (DateTime?)null : CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(timeInitialStart); }
		}

		#endregion

	}
}
