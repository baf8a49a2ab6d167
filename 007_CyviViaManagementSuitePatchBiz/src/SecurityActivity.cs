/*
 * Classifies agent-reported security actions by numeric code or type and sends each to the right
 * storage. RecordActions first removes exact duplicates from the incoming list. It sends
 * device-control and shadow-copy events straight to their own recorders and gathers every other
 * recognised action into one batch for RecordEPSActions. That batch saves the action rows, then
 * loads the endpoint security configuration for each run of equal configguid values and updates
 * trusted file lists, recertifications, digital signers and blacklist entries. The touched lists
 * and configuration are saved at the end. After recording, a once-per-day purge of old activity
 * runs, with its last-run time kept both in a static field and in PatchSettings.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Linq;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using Action = CyviVia.ManagementSuite.PatchBiz.XML.Action;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class SecurityActivity
	{
	
		public enum SecurityActivityType
		{
			CyviViaAntivirus,
			ApplicationControl,
			DeviceControl,
			ShadowCopy,
			CyviViaFirewall,
			Unknown,
			GeneralEvent,
			EndpointSecurity,
			ApplicationManager
		}

		/// <summary>
		/// IsEndpointSecurityAction checks membership in this array, so adding a code here changes
		/// which actions RecordEPSActions saves as SecurityAction rows.
		/// </summary>
		public static readonly SecurityActionCode[] EndpointSecurityActionsCodes = new SecurityActionCode[] { SecurityActionCode.SecurityActionCodeQuameniaProtectionBreachAttempt
																											, SecurityActionCode.VIGMODE_ALERT_MONITORED_DIR_MODIFICATION};
		/// <summary>
		/// IsHipsAction tests its own hard-coded list instead of reading this array, so a code
		/// added here alone does not change how actions are classified.
		/// </summary>
		public static readonly SecurityActionCode[] HipsActionsCodes = new SecurityActionCode[] { SecurityActionCode.VIGMODE_ALERT_FILE_BREACH
																								, SecurityActionCode.VIGMODE_ALERT_PROCESS_BREACH
																								, SecurityActionCode.VIGMODE_ALERT_PROCESS_SETUP
																								, SecurityActionCode.VIGMODE_ALERT_REG_BREACH
																								, SecurityActionCode.VIGMODE_ALERT_LOAD_LIBRARY
																								, SecurityActionCode.VIGMODE_ALERT_GLOBAL_HOOK
																								, SecurityActionCode.VIGMODE_ALERT_EXE_MODIF
																								, SecurityActionCode.VIGMODE_ALERT_NEW_STARTUP_MODULE
																								, SecurityActionCode.VIGMODE_ALERT_BUFFER_OVERFLOW
																								, SecurityActionCode.VIGMODE_ALERT_STORAGE_WRITE_BLOCKED
																								, SecurityActionCode.VIGMODE_ALERT_UNAUTHORIZED_EXECUTION
																								, SecurityActionCode.VIGMODE_ALERT_NET_SMTP
																								, SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST
																								, SecurityActionCode.SecurityActionCodePhysicalDriveWrite
																								, SecurityActionCode.SecurityActionCodeSuspiciousFileModification};
		/// <summary>
		/// IsCyviViaFirewallAction likewise tests its own literals, which also include
		/// VIGMODE_ALERT_NETWORK_SHARE_ACCESS.
		/// </summary>
		public static readonly SecurityActionCode[] FirewallActionsCodes = new SecurityActionCode[] { SecurityActionCode.VIGMODE_ALERT_NET_CONNECT
																										, SecurityActionCode.VIGMODE_ALERT_NET_BIND};

		/// <summary>
		/// Keys are the event codes treated as application manager actions;
		/// IsApplicationManagerAction looks only at the keys, and the text values are labels for
		/// each code.
		/// </summary>
		public static readonly Dictionary<int, string> ApplicationManagerCodes = new Dictionary<int, string>()
		{
		    { 9000, "Denied Execution" },
		    { 9001, "Allowed Execution" },
		    { 9002, "Overwrite Changed Owner" },
		    { 9003, "Rename Changed Owner" },
		    { 9004, "Application Limit Denial" },
		    { 9005, "Time Limit Denial" },
		    { 9006, "Self-Authorization" },
		    { 9007, "Self-Authorized allow" },
			//NOTE: There is no 9008 event.
			{ 9009, "Scripted Rule Timeout" },
		    { 9010, "Scripted Rule Fail" },
		    { 9011, "Scripted Rule Success" },
		    { 9012, "Trusted Vendor Denial" },
		    { 9013, "Network Item denied" },
		    { 9014, "Network Item allowed" },
		    { 9015, "Application Started" },
		    { 9016, "Unable to change ownership" },
		    { 9017, "Application Termination" },
			{ 9018, "Application User Privileges Changed" },
			{ 9019, "Web Installation allowed" },
			{ 9020, "Web Installation restricted" },
			{ 9021, "Web Installation restricted" },
			{ 9022, "Web Installation fail" },
			{ 9023, "Self-Elevation allowed" },
			{ 9024, "URL Redirection" },
			{ 9051, "Policy Change granted" },
			{ 9052, "Policy Change invalid response code" },
			{ 9053, "User-requested allow" },
			{ 9054, "User-requested elevate" },
			{ 9055, "Service start/stop" },
			{ 9056, "Untrusted file with metadata match" },
			{ 9096, "Configuration merge success" },
			{ 9097, "Configuration merge fail" },
			{ 9098, "Configuration merge timeout" },
			{ 9099, "Agent not licensed" }
		};

		/// <summary>
		/// Returns true when the value equals any declared SecurityActionType member, after
		/// checking every member in turn. The foreach unboxes each enum value as int, which only
		/// works while the enum's underlying type is int.
		/// </summary>
		public static bool IsSecurityActionType(int type)
		{
			foreach (int value in System.Enum.GetValues(typeof(SecurityActionType)))
			{
				if (type == value)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Recertification is recognised by action type, not by code, so callers pass action.type
		/// here.
		/// </summary>
		static bool IsRecertifyAction(int type)
		{
			return (
				type == (int)SecurityActionType.ApproveCorruption ||
				type == (int)SecurityActionType.ApproveMissingUpdate ||
				type == (int)SecurityActionType.ApproveModification ||
				type == (int) SecurityActionType.ApproveUnexpected || 
				type == (int) SecurityActionType.ApproveUnauthorized
				);
		}

		/// <summary>
		/// RecordEPSActions runs this check independently of IsSecurityAction, so a code present in
		/// both sets would produce both an AutomateAction row and a SecurityAction row.
		/// </summary>
		static bool IsAutomateAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_REMOTE_CODE_INJECTION_BLOCKED ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_INVALID_CODE_EXEC_BLOCKED ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_LUA_SCRIPT_DISABLED ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_ACCOUNT_STORE_HOOK_BLOCKED ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_LSASS_MEMORY_READ_BLOCKED ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_INJECT_SUSPEND_BLOCKED);
		}

		/// <summary>
		/// A true result makes RecordEPSActions save a SecurityAction row and consider trusted-file
		/// learning for that action.
		/// </summary>
		static bool IsSecurityAction(int code)
		{
			return (
				IsEndpointSecurityAction(code) ||
				IsHipsAction(code) ||
				IsCyviViaFirewallAction(code) ||
				IsApplicationManagerAction(code)
				);
		}

		public static bool IsApplicationManagerAction(int code)
		{
			return ApplicationManagerCodes.Keys.Contains(code);
		}

		public static bool IsEndpointSecurityAction(int code)
		{
			return EndpointSecurityActionsCodes.Contains((SecurityActionCode)code);
		}

		public static bool IsHipsAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_FILE_BREACH ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_REG_BREACH ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_PROCESS_BREACH ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_PROCESS_SETUP ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_LOAD_LIBRARY ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_GLOBAL_HOOK ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_EXE_MODIF ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_NEW_STARTUP_MODULE ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_BUFFER_OVERFLOW ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_STORAGE_WRITE_BLOCKED ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_UNAUTHORIZED_EXECUTION ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_NET_SMTP ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST ||
				code == (int)SecurityActionCode.SecurityActionCodeSuspiciousFileModification ||
				code == (int)SecurityActionCode.SecurityActionCodePhysicalDriveWrite  // 11.0.1 CBA8-240001A
				);
		}

		public static bool IsBlacklistingAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_CERTIFY_BLACKLIST
				);
		}

		static bool IsDigitalSignerAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_CERTIFY_ADD_DIGITAL_SIGNER
				);
		}

		/// <summary>
		/// Device-control and shadow-copy codes are only reached in RecordActions when none of the
		/// batch checks matched first.
		/// </summary>
		static bool IsDeviceControlAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_USB ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_FIREWIRE ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_PCMCIA ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_NON_US_KEYBOARD
				);
		}

		static bool IsShadowCopyAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_WRITE_TO_REMOVABLE_MEDIA ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_WRITE_TO_CD_DVD
				);
		}

		public static bool IsCyviViaFirewallAction(int code)
		{
			return (
				code == (int)SecurityActionCode.VIGMODE_ALERT_NET_CONNECT ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_NET_BIND ||
				code == (int)SecurityActionCode.VIGMODE_ALERT_NETWORK_SHARE_ACCESS
				);
		}

		/// <summary>
		/// Set on the first call, so the persisted last-purge time is read from PatchSettings only
		/// once per process.
		/// </summary>
		static bool _loadedStaticValues = false;
		/// <summary>
		/// DateTime.MinValue never shares a day and year with the current time, so the next purge
		/// check runs the purge.
		/// </summary>
		static DateTime _lastDeletedOldSecurityActions = DateTime.MinValue;

		// 4.0.0: Delete old security actions once per day
		public static void DeleteOldSecurityActivityOncePerDay()
		{
			 try 
			 {
				 if (_loadedStaticValues == false)
				 {
					 _loadedStaticValues = true;
					 try 
					 {
						 // A missing or unparsable setting lands in the catch and leaves MinValue,
						 // which forces a purge on this call.
						 _lastDeletedOldSecurityActions = DateTime.Parse(PatchSettings.GetStringValue("lastDeletedOldHipsActions"));
					 } 
					 catch 
					 {
						 _lastDeletedOldSecurityActions = DateTime.MinValue;
					 }
				 }

				 // Compares calendar day and year rather than elapsed hours, so a purge just
				 // before midnight and another just after both run; otherwise at most one purge
				 // runs per calendar day per process.
				 if (DateTime.Now.DayOfYear != _lastDeletedOldSecurityActions.DayOfYear || DateTime.Now.Year != _lastDeletedOldSecurityActions.Year)
				 {
					 // The timestamp is stored before purging, so a purge that throws is not
					 // retried until the next day; the exception is only logged by the outer
					 // catch.
					 _lastDeletedOldSecurityActions = DateTime.Now;
					 PatchSettings.SetStringValue("lastDeletedOldHipsActions", _lastDeletedOldSecurityActions.ToString());

					 // HipsActivityDeleteDays defaults to 14: a call at noon with the default
					 // passes a cut-off of noon fourteen days earlier to each Purge.
					 DateTime cutOffDate = DateTime.Now - new TimeSpan(PatchSettings.GetIntValue("HipsActivityDeleteDays", 14), 0, 0, 0);
					 HipsAction.Purge(cutOffDate);
					 CyviViaFirewallAction.Purge(cutOffDate);
					 DeviceControlAction.Purge(cutOffDate);
				 }
			 } 
			 catch (Exception e) 
			 {
				 RollingLog.Log(e.ToString());
			 }
		}

		public static void RecordActions( CyviViaDatabase database, int computer_idn, List< Action > actions )
		{
			// Captured before filtering because FilterDuplicateActions removes entries from the
			// same list object, so the caller's list shrinks too.
			int orig_count = actions.Count;
			List< Action > securityActions = new List< Action >();
			actions = FilterDuplicateActions( actions );
			RollingLog.Log( "SecurityActivity.RecordActions: {0}, original count: {1}, filtered count: {2}", computer_idn, orig_count, actions.Count );
			foreach ( Action action in actions )
			{
				// The checks run in this order, so a code matching any batch test is never sent to
				// the device-control or shadow-copy recorders.
				if ( IsAutomateAction( action.code ) || IsSecurityAction( action.code ) || IsRecertifyAction( action.type ) || IsDigitalSignerAction( action.code ) || IsBlacklistingAction( action.type ) )
				{
					// Security Events are posted in a batch when they are all added this way.
					// This is required because we need to "know" about ALL the actions for a
					// given configguid, before we "learn" the application list.
					securityActions.Add( action );
				}
				else if (IsDeviceControlAction(action.code))
				{
					DeviceControlAction.RecordAction(database, computer_idn, action);
				}
				else if (IsShadowCopyAction(action.code))
				{
					ShadowCopyAction.RecordAction(database, computer_idn, action);
				}
				else
				{
					// Unmatched actions are only logged and not stored anywhere.
					RollingLog.Log("Unknown security action code: {0}\r\n", action.code.ToString());
				}
			}

			// Record all security actions in a batch to know what parent id to use for all multisible activities
			if (securityActions.Count > 0)
			{
				// The batch is handled after the loop so every action for a configguid is known
				// before trusted-file learning. The daily purge call that follows runs on every
				// call, whatever the counts.
				RecordEPSActions( database, computer_idn, securityActions );
			}

			// 4.0.0: Delete old Hips actions on first successful Hips recording
			DeleteOldSecurityActivityOncePerDay();
		}

		/// <summary>
		/// Removes, in place, every later entry whose seven compared fields all equal an earlier
		/// entry, and returns the same list. Scanning j backwards means RemoveAt only shifts
		/// positions already visited. For example [A, B, A, A] with i=0 removes indexes 3 and 2,
		/// keeps B, logs a count of 2 and leaves [A, B].
		/// </summary>
		public static List< Action > FilterDuplicateActions( List< Action > actions )
		{
			for ( int i = 0; i < actions.Count; ++i )
			{
				int removedCount = 0;
				for ( int j = actions.Count - 1; j > i; --j )
				{
					// not enough to check for identical name/code. need to compare all fields
					if ( actions[i].name == actions[j].name &&
						 actions[i].user == actions[j].user &&
						 actions[i].type == actions[j].type &&
						 actions[i].code == actions[j].code &&
						 actions[i].status == actions[j].status &&
						 actions[i].configguid == actions[j].configguid &&
						 actions[i].location == actions[j].location )
					{
						++removedCount;
						actions.RemoveAt( j );
					}
				}
				if ( removedCount > 0 )
				{
					// Placeholder {7} carries removedCount, which is passed last among the
					// arguments.
					RollingLog.Log( "Removed {7} duplicate actions for '{0}', user: {1}, type: {2}, code: {3}, status: {4}, configguid: {5}, location: '{6}'",
					actions[i].name, actions[i].user, actions[i].type, actions[i].code, actions[i].status, actions[i].configguid, actions[i].location, removedCount );
				}
			}
			return actions;
		}

		/// <summary>
		/// Actions are expected in runs of equal configguid. The configuration is fetched whenever
		/// the guid changes, and the previous one is saved first if modified, so alternating guids
		/// refetch and resave each time. Trusted file lists are collected across the whole batch in
		/// modifiedTrustedFileLists and saved once after the loop.
		/// </summary>
		public static void RecordEPSActions(CyviViaDatabase database, int computer_idn, List<Action> securityActions)
		{
			EndpointSecurity securityConfig = null;
			string currentConfigguid = null;
			bool modifiedSecurityConfig = false;
			Dictionary<string, TrustedFileList> modifiedTrustedFileLists = new Dictionary<string, TrustedFileList>();
			
			foreach (Action securityAction in securityActions)
			{
				try
				{
					// Stays null unless IsSecurityAction matches; the learning update below only
					// uses it under that same test, and the blacklisting branch assigns its own.
					SecurityAction secAction = null;

					if (IsAutomateAction(securityAction.code))
					{
						AutomateAction secAction2 = new AutomateAction(computer_idn, securityAction);
						secAction2.Save(database);
					}

					if (IsSecurityAction(securityAction.code))
					{
						secAction = new SecurityAction(computer_idn, securityAction);
						secAction.Save(database);
					}

					// On the first action currentConfigguid is null, so any non-null guid triggers
					// a load, while a null guid leaves securityConfig null and the action is
					// skipped below.
					if (currentConfigguid != securityAction.configguid)
					{
						//save the current secuirtyConfig if we are saining for a new configuration
						if (securityConfig != null && modifiedSecurityConfig)
						{
							securityConfig.Save();
						}

						//get the configguid when see see the new configguid
						modifiedSecurityConfig = false;
						currentConfigguid = securityAction.configguid;

						// May return null for an unknown configuration, which the next check
						// handles.
						securityConfig = SecurityAction.GetEndpointSecurityConfig(computer_idn, securityAction.configguid);
					}

					// Rows already saved above stay saved; only the configuration-dependent steps
					// are skipped for this action.
					if (securityConfig == null)
					{
						RollingLog.Log("RecordEPSActions: skipping action for unknown config '{0}'.", currentConfigguid);
						continue;
					}

					// This action is learning or merging, update the trusted file list
					if (IsSecurityAction(securityAction.code) && SecurityAction.IsSecurityConfigLearning(securityConfig, securityAction))
					{
						TimeLogger secActionTimeLogger = new TimeLogger();

						// Updates go into the shared dictionary, which is saved after the loop
						// rather than once per action.
						SecurityAction.UpdateTrustedFiles(securityConfig, computer_idn, secAction, modifiedTrustedFileLists);
					
						secActionTimeLogger.LogIt("UpdateTrustedFiles");
					}

					if (IsRecertifyAction(securityAction.type))
					{
						TimeLogger secActionTimeLogger = new TimeLogger();

						RecertifyAction recertifyAction = new RecertifyAction(computer_idn, securityAction);
						RecertifyAction.RecertifyTrustedFiles(securityConfig, computer_idn, recertifyAction, modifiedTrustedFileLists);

						secActionTimeLogger.LogIt("RecertifyTrustedFiles");
					}

					if (IsDigitalSignerAction(securityAction.code))
					{
						TimeLogger secActionTimeLogger = new TimeLogger();

						// Only a true return marks the configuration dirty so it gets saved later;
						// the action's status is the value passed in.
						if (securityConfig.AddDigitalSigner(securityAction.status))
						{
							modifiedSecurityConfig = true;
						}

						secActionTimeLogger.LogIt("AddDigitalSigner");
					}

					if (IsBlacklistingAction(securityAction.type))
					{
						TimeLogger secActionTimeLogger = new TimeLogger();

						// Blacklisting saves its own SecurityAction row before updating trusted
						// files, separate from the row saved for IsSecurityAction codes.
						secAction = new SecurityAction(computer_idn, securityAction);
						secAction.Save(database);

						SecurityAction.UpdateTrustedFiles(securityConfig, computer_idn, secAction, modifiedTrustedFileLists);

						secActionTimeLogger.LogIt("BlacklistTrustedFiles");
					}
				}
				catch (Exception e)
				{
					// A failure affects only this action; the loop continues with the next one.
					RollingLog.Log("Failed to record security action: " + e.ToString());
				}
			}

			//save the modified trusted file list for this event
			foreach (var id in modifiedTrustedFileLists.Keys)
			{
				// Each list is saved once, keyed by the dictionary's string id, after all actions
				// are processed.
				TimeLogger modifiedTrustedFileListsTimeLogger = new TimeLogger();

				modifiedTrustedFileLists[id].Save();

				modifiedTrustedFileListsTimeLogger.LogIt("modifiedTrustedFileLists.Save()");
			}

			//save the modified securityConfig
			if (securityConfig != null && modifiedSecurityConfig)
			{
				// Only the last configuration loaded remains here; earlier ones were saved when
				// the guid changed.
				TimeLogger modifiedSecurityConfigTimeLogger = new TimeLogger();

				securityConfig.Save();

				modifiedSecurityConfigTimeLogger.LogIt("securityConfig.Save()");
			}
		}

		#region SecurityActions...

		/// <summary>
		/// WhiteList yields a single code as text. AppBehavior yields the iAppBehaviorCodes values
		/// as integers joined with ", ", and any other type yields an empty string.
		/// </summary>
		public static string GetActionCodesAsString(ViolationType violationType)
		{
			if ( violationType == ViolationType.WhiteList )
			{
				return ( (int) SecurityActionCode.VIGMODE_ALERT_UNAUTHORIZED_EXECUTION ).ToString();
			}
			else if ( violationType == ViolationType.AppBehavior )
			{
				return String.Join( ", ", iAppBehaviorCodes.Cast< int >().ToArray() );
			}
			else
			{
				return String.Empty;
			};
		}

		/// <summary>
		/// Checked in order: the unauthorized-execution code maps to WhiteList first, then
		/// membership in iAppBehaviorCodes gives AppBehavior, and everything else is Other.
		/// </summary>
		public static ViolationType GetViolationTypeByActionCode( SecurityActionCode code )
		{
			if ( code == SecurityActionCode.VIGMODE_ALERT_UNAUTHORIZED_EXECUTION )
			{
				return ViolationType.WhiteList;
			}
			else if ( iAppBehaviorCodes.Contains( code ) )
			{
				return ViolationType.AppBehavior;
			}
			else
			{
				return ViolationType.Other;
			}
		}

		/// <summary>
		/// Compared with HipsActionsCodes, this set adds the two CERTIFY permission codes and
		/// leaves out LOAD_LIBRARY, STORAGE_WRITE_BLOCKED, UNAUTHORIZED_EXECUTION and
		/// EXCEPTION_REQUEST, so the two lists must be edited separately.
		/// </summary>
		private static SecurityActionCode[] iAppBehaviorCodes = new SecurityActionCode[]
		{
			SecurityActionCode.VIGMODE_ALERT_FILE_BREACH,
			SecurityActionCode.VIGMODE_ALERT_PROCESS_BREACH,
			SecurityActionCode.VIGMODE_ALERT_PROCESS_SETUP,
			SecurityActionCode.VIGMODE_ALERT_REG_BREACH,
			SecurityActionCode.VIGMODE_ALERT_GLOBAL_HOOK,
			SecurityActionCode.VIGMODE_ALERT_EXE_MODIF,
			SecurityActionCode.VIGMODE_ALERT_NEW_STARTUP_MODULE,
			SecurityActionCode.VIGMODE_ALERT_BUFFER_OVERFLOW,
			SecurityActionCode.VIGMODE_ALERT_NET_SMTP,
			SecurityActionCode.VIGMODE_ALERT_CERTIFY_ADD_PERMISSION,
			SecurityActionCode.VIGMODE_ALERT_CERTIFY_REPLACE_PERMISSION,
	        SecurityActionCode.SecurityActionCodePhysicalDriveWrite,  // 11.0.1 CBA8-240001A
		    SecurityActionCode.SecurityActionCodeSuspiciousFileModification // 11.0.0 CBA8-222357
		};

		#endregion
	}
}
