/*
 * Upgrades stored Endpoint Protection data in place when the suite moves up from an older version.
 * It rebuilds HIPS, Endpoint Security, Device Control and trusted file list behaviors, merges old
 * action tables into SecurityAction, and turns location-aware Endpoint Security policies into
 * Adaptive Settings triggers and rules. DoUpgrade is the entry point: it compares the previous
 * version with fixed thresholds and calls a step only when the previous version is older than that
 * step's threshold. The steps share no fields; they read and write behaviors through the behavior
 * classes' load and save calls and through the database taken from DBCache. Most steps catch and
 * log their own exceptions through RollingLog, so one failed step does not stop the later ones.
 */
using System;
using System.Net;
using System.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;

namespace CyviVia.ManagementSuite.PatchBiz.Upgrade
{
	//
	// Upgrades Endpoint Protection behaviors and settings.
	//
	public class UpgradeEPS
	{
		//
		// Do the upgrade...
		//
		public static void DoUpgrade(Version previousVersion)
		{
			// Fetched once from the shared DBCache and handed to each step that takes a database
			// parameter.
			CyviViaDatabase db = (CyviViaDatabase)DBCache.db;

			//
			// First, take care of the fact that there is no 9.0 version. So, if we are upgrading
			// from 7.0, only the 9.0 upgrade is done here
			//
			if (VersionCompareHelper.CompareToString(previousVersion, "9.0") < 0)
			{
				// Example: a previous version of 8.8 compares below 9.0, so only the HIPS
				// conversion runs, and the return skips every later step even though 8.8 is also
				// below their thresholds.
				UpgradeHipsBehaviors(db, previousVersion);
				return;
			}

			// The checks below are not exclusive. A previous version of 9.0 passes all three, so
			// it runs every later step in order.
			if (VersionCompareHelper.CompareToString(previousVersion, "9.5") < 0)
			{
				UpgradeEndpointSecurity(db, previousVersion);
				UpgradeDCMBehaviors(db, previousVersion);
				// Reached from here only for previous versions from 9.0 up to 9.5. Because the
				// merge exits for 9.1 and later, it only does work for 9.0 up to 9.1, and then it
				// folds CyviViaFirewallAction into SecurityAction.
				MergeSecurityActionTables(db, previousVersion);
			}

			if (VersionCompareHelper.CompareToString(previousVersion, "9.51") < 0)
				UpgradeTrustedFileInfo(db, previousVersion);

			// Calls the overload that takes no arguments, which loads every Endpoint Security
			// behavior itself instead of using the database handle.
			if (VersionCompareHelper.CompareToString(previousVersion, "9.70") < 0)
				UpgradeEPSLocationAwarenessToAdaptiveSettings();
		}

		//
		// Update the trusted file list behavior to handle new fields that were
		// created for 9.5.1. Since these are string replacements for what
		// should be retrieved from the endpoint, we can just save it to the db
		// to get the new fields populated.
		//
		public static void UpgradeTrustedFileInfo(CyviViaDatabase db, Version previousVersion)
		{
		    // There is no try block here, so an exception from loading or saving propagates out of
		    // DoUpgrade, and the 9.70 step after it does not run.
		    System.Collections.ArrayList behaviorList = AgentBehavior.GetBehaviors(15);

		    // The foreach casts every element to TrustedFileList, so an element of any other type
		    // would throw InvalidCastException.
		    foreach (TrustedFileList behavior in behaviorList)
		        behavior.SaveToDB();
		}

		//
		// Updates Endpoint Security behaviors in the upgrade from 7.0/8.8 to 9.50
		//
		public static void UpgradeEndpointSecurity(CyviViaDatabase db, Version previousVersion)
		{
			// On a rollup core the method returns before logging anything, so neither the start
			// message nor the completion message appears.
			if (GlobalBiz.IsRollupCore() == true)
				return;

			RollingLog.Log("Upgrading Endpoint Security settings");

			try
			{
				// A single try covers the whole loop, so one behavior that throws stops the
				// remaining ones, which keep their old form. The error is logged and the
				// completion message is still written.
				System.Collections.ArrayList behaviorList = AgentBehaviors.EndpointSecurity.GetBehaviors();

				if (behaviorList != null)
				{
					foreach (AgentBehaviors.EndpointSecurity endpointProtection in behaviorList)
					{
						// Location-aware behaviors are split in two: the 'Untrusted' fields become
						// the default policy, and the 'Trusted' fields become one location policy
						// tied to the stored location conditions. Other behaviors get only a
						// default policy, built from the 'Trusted' fields.
						if (endpointProtection.UseLocationAwareness == true)
						{
							// Create the default 'Untrusted' policy
							endpointProtection.DefaultPolicy = new SecurityPolicy();
							endpointProtection.DefaultPolicy.HIPSGuid						= endpointProtection.EPSUntrustedHIPSGuid;
							endpointProtection.DefaultPolicy.CyviViaFirewallGuid			= endpointProtection.EPSUntrustedCyviViaFirewallGuid;
							endpointProtection.DefaultPolicy.DeviceControlGuid				= endpointProtection.EPSUntrustedDeviceControlGuid;
							endpointProtection.DefaultPolicy.UseHIPS						= endpointProtection.EPSUseUntrustedHIPS;
							endpointProtection.DefaultPolicy.UseCyviViaFirewall				= endpointProtection.EPSUseUntrustedCyviViaFirewall;
							endpointProtection.DefaultPolicy.UseDeviceControl				= endpointProtection.EPSUseUntrustedDeviceControl;
							// The HipsState is loaded by the default policy's HIPS GUID whether or
							// not UseHIPS is set, because WinTrust and the vendor list are taken
							// from it in every case.
							AgentBehaviors.HipsState hipsState = (AgentBehaviors.HipsState)AgentBehaviors.HipsState.LoadFromDB(typeof(AgentBehaviors.HipsState), DBLoadSaveLevel.Object | DBLoadSaveLevel.Database, endpointProtection.DefaultPolicy.HIPSGuid);
							endpointProtection.WinTrust										= hipsState.EPSWinTrust;
							endpointProtection.VendorList									= hipsState.EPSVendorList;
							endpointProtection.VendorList.Add(new TrustedVendor("Credant Technologies", false));
							endpointProtection.VendorList.Add(new TrustedVendor("Hewlett-Packard Company", false));

							if (endpointProtection.DefaultPolicy.UseHIPS == true)
							{
								// Contains keeps each GUID only once when the HIPS and firewall
								// lists overlap. The HIPS GUIDs come first, then any new ones from
								// the firewall.
								foreach (String trustedFileListGuid in hipsState.EPSTrustedFileListGuids)
								{
									if (endpointProtection.DefaultPolicy.TrustedFileListGuids.Contains(trustedFileListGuid) == false)
										endpointProtection.DefaultPolicy.TrustedFileListGuids.Add(trustedFileListGuid);
								}

								// HIPS learning settings take priority, because the firewall block
								// below copies its learning list only when UseHIPS is false.
								// Example: with both enabled, the trusted lists are the union of
								// both, but the learning list is the one from HIPS.
								endpointProtection.DefaultPolicy.LearningListGuid			= hipsState.EPSLearningListGuid;
								endpointProtection.DefaultPolicy.LearningMatchAnyList		= hipsState.EPSLearningMatchAnyList;
							}

							if (endpointProtection.DefaultPolicy.UseCyviViaFirewall)
							{
								AgentBehaviors.CyviViaFirewall firewall = (AgentBehaviors.CyviViaFirewall)AgentBehaviors.CyviViaFirewall.LoadFromDB(typeof(AgentBehaviors.CyviViaFirewall), DBLoadSaveLevel.Object | DBLoadSaveLevel.Database, endpointProtection.DefaultPolicy.CyviViaFirewallGuid);
								
								foreach (String trustedFileListGuid in firewall.EPSTrustedFileListGuids)
								{
									if (endpointProtection.DefaultPolicy.TrustedFileListGuids.Contains(trustedFileListGuid) == false)
										endpointProtection.DefaultPolicy.TrustedFileListGuids.Add(trustedFileListGuid);
								}

								if (endpointProtection.DefaultPolicy.UseHIPS == false)
								{
									endpointProtection.DefaultPolicy.LearningListGuid		= firewall.EPSLearningListGuid;
									endpointProtection.DefaultPolicy.LearningMatchAnyList	= firewall.EPSLearningMatchAnyList;
								}
							}

							// Create the 'Trusted' location policy
							LocationPolicy locationPolicy = new LocationPolicy();
							// Filled the same way as the default policy, but from the 'Trusted'
							// fields. Its location takes the core-server check, host names and
							// conditions that the Adaptive Settings conversion reads later.
							locationPolicy.AssociatedPolicy.HIPSGuid						= endpointProtection.EPSTrustedHIPSGuid;
							locationPolicy.AssociatedPolicy.CyviViaFirewallGuid				= endpointProtection.EPSTrustedCyviViaFirewallGuid;
							locationPolicy.AssociatedPolicy.DeviceControlGuid				= endpointProtection.EPSTrustedDeviceControlGuid;
							locationPolicy.AssociatedPolicy.UseHIPS							= endpointProtection.EPSUseTrustedHIPS;
							locationPolicy.AssociatedPolicy.UseCyviViaFirewall				= endpointProtection.EPSUseTrustedCyviViaFirewall;
							locationPolicy.AssociatedPolicy.UseDeviceControl				= endpointProtection.EPSUseTrustedDeviceControl;
							locationPolicy.AssociatedLocation.VerifyCoreServer				= endpointProtection.EPSVerifyCoreServer;
							locationPolicy.AssociatedLocation.CoreHostNames					= endpointProtection.EPSCoreHostNames;
							locationPolicy.AssociatedLocation.LocationConditions			= endpointProtection.EPSLocationConditions;

							if (locationPolicy.AssociatedPolicy.UseHIPS == true)
							{
								// Reuses the hipsState variable for the trusted policy's own HIPS
								// behavior. WinTrust and the vendor list were already taken from
								// the untrusted one above.
								hipsState = (AgentBehaviors.HipsState)AgentBehaviors.HipsState.LoadFromDB(typeof(AgentBehaviors.HipsState), DBLoadSaveLevel.Object | DBLoadSaveLevel.Database, locationPolicy.AssociatedPolicy.HIPSGuid);

								foreach (String trustedFileListGuid in hipsState.EPSTrustedFileListGuids)
								{
									if (locationPolicy.AssociatedPolicy.TrustedFileListGuids.Contains(trustedFileListGuid) == false)
										locationPolicy.AssociatedPolicy.TrustedFileListGuids.Add(trustedFileListGuid);
								}

								locationPolicy.AssociatedPolicy.LearningListGuid			= hipsState.EPSLearningListGuid;
								locationPolicy.AssociatedPolicy.LearningMatchAnyList		= hipsState.EPSLearningMatchAnyList;
							}

							if (locationPolicy.AssociatedPolicy.UseCyviViaFirewall == true)
							{
								AgentBehaviors.CyviViaFirewall firewall = (AgentBehaviors.CyviViaFirewall)AgentBehaviors.CyviViaFirewall.LoadFromDB(typeof(AgentBehaviors.CyviViaFirewall), DBLoadSaveLevel.Object | DBLoadSaveLevel.Database, locationPolicy.AssociatedPolicy.CyviViaFirewallGuid);
								
								foreach (String trustedFileListGuid in firewall.EPSTrustedFileListGuids)
								{
									if (locationPolicy.AssociatedPolicy.TrustedFileListGuids.Contains(trustedFileListGuid) == false)
										locationPolicy.AssociatedPolicy.TrustedFileListGuids.Add(trustedFileListGuid);
								}

								if (locationPolicy.AssociatedPolicy.UseHIPS == false)
								{
									locationPolicy.AssociatedPolicy.LearningListGuid		= firewall.EPSLearningListGuid;
									locationPolicy.AssociatedPolicy.LearningMatchAnyList	= firewall.EPSLearningMatchAnyList;
								}
							}

							// Each behavior gets one location policy, which holds all the stored
							// conditions.
							endpointProtection.LocationPolicies.Add(locationPolicy);
						}
						else
						{
							// Create a default policy and ignore 'Untrusted' fields
							endpointProtection.DefaultPolicy = new SecurityPolicy();
							// Same merge as the location-aware branch, except that the 'Trusted'
							// fields feed the default policy and no location policy is added.
							endpointProtection.DefaultPolicy.HIPSGuid						= endpointProtection.EPSTrustedHIPSGuid;
							endpointProtection.DefaultPolicy.CyviViaFirewallGuid			= endpointProtection.EPSTrustedCyviViaFirewallGuid;
							endpointProtection.DefaultPolicy.DeviceControlGuid				= endpointProtection.EPSTrustedDeviceControlGuid;
							endpointProtection.DefaultPolicy.UseHIPS						= endpointProtection.EPSUseTrustedHIPS;
							endpointProtection.DefaultPolicy.UseCyviViaFirewall				= endpointProtection.EPSUseTrustedCyviViaFirewall;
							endpointProtection.DefaultPolicy.UseDeviceControl				= endpointProtection.EPSUseTrustedDeviceControl;
							AgentBehaviors.HipsState hipsState = (AgentBehaviors.HipsState)AgentBehaviors.HipsState.LoadFromDB(typeof(AgentBehaviors.HipsState), DBLoadSaveLevel.Object | DBLoadSaveLevel.Database, endpointProtection.DefaultPolicy.HIPSGuid);
							endpointProtection.WinTrust										= hipsState.EPSWinTrust;
							endpointProtection.VendorList									= hipsState.EPSVendorList;
							endpointProtection.VendorList.Add(new TrustedVendor("Credant Technologies", false));
							endpointProtection.VendorList.Add(new TrustedVendor("Hewlett-Packard Company", false));

							if (endpointProtection.DefaultPolicy.UseHIPS == true)
							{
								foreach (String trustedFileListGuid in hipsState.EPSTrustedFileListGuids)
								{
									if (endpointProtection.DefaultPolicy.TrustedFileListGuids.Contains(trustedFileListGuid) == false)
										endpointProtection.DefaultPolicy.TrustedFileListGuids.Add(trustedFileListGuid);
								}

								endpointProtection.DefaultPolicy.LearningListGuid			= hipsState.EPSLearningListGuid;
								endpointProtection.DefaultPolicy.LearningMatchAnyList		= hipsState.EPSLearningMatchAnyList;
							}

							if (endpointProtection.DefaultPolicy.UseCyviViaFirewall)
							{
								AgentBehaviors.CyviViaFirewall firewall = (AgentBehaviors.CyviViaFirewall)AgentBehaviors.CyviViaFirewall.LoadFromDB(typeof(AgentBehaviors.CyviViaFirewall), DBLoadSaveLevel.Object | DBLoadSaveLevel.Database, endpointProtection.DefaultPolicy.CyviViaFirewallGuid);

								foreach (String trustedFileListGuid in firewall.EPSTrustedFileListGuids)
								{
									if (endpointProtection.DefaultPolicy.TrustedFileListGuids.Contains(trustedFileListGuid) == false)
										endpointProtection.DefaultPolicy.TrustedFileListGuids.Add(trustedFileListGuid);
								}

								if (endpointProtection.DefaultPolicy.UseHIPS == false)
								{
									endpointProtection.DefaultPolicy.LearningListGuid		= firewall.EPSLearningListGuid;
									endpointProtection.DefaultPolicy.LearningMatchAnyList	= firewall.EPSLearningMatchAnyList;
								}
							}
						}

						// Saved before the conversion, which copies this behavior together with
						// its new default and location policies, then clears them and saves again.
						endpointProtection.Save();

						if (endpointProtection.UseLocationAwareness)
							UpgradeEPSLocationAwarenessToAdaptiveSettings(endpointProtection);
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("Upgrading Endpoint Security failed: " + ex.ToString());
			}

			RollingLog.Log("Completed upgrading Endpoint Security");
		}

		//
		// Updates HIPS behaviors in the upgrade from 7.0/8.8 to 9.0
		//
		public static void UpgradeHipsBehaviors(CyviViaDatabase db, Version previousVersion)
		{
			// Skipped on a rollup core, like the other behavior upgrades.
			if (GlobalBiz.IsRollupCore() == true)
				return;

			try
			{
				// Each HipsState gets a new EndpointSecurity behavior with the same name, whose
				// default policy points at that state. A throw inside the loop ends the loop for
				// all remaining states.
				System.Collections.ArrayList behaviorList = AgentBehaviors.HipsState.GetBehaviors();

				if (behaviorList != null)
				{
					foreach (AgentBehaviors.HipsState hipsState in behaviorList)
					{
						// The rule fixes change the state's Filewall only in memory; they are
						// persisted by hipsState.Save at the end of the iteration.
						UpgradeHipsProtectionRules(hipsState.Filewall);
						
						AgentBehaviors.EndpointSecurity endpointProtection	= AgentBehaviors.EndpointSecurity.GetNewBehavior();
						endpointProtection.Name								= hipsState.Name;
						endpointProtection.AllowServiceStop					= hipsState.ESAllowServiceStop;
						endpointProtection.ViolationPopups					= hipsState.ESViolationPopups;
						endpointProtection.WinTrust							= hipsState.EPSWinTrust;
						endpointProtection.VendorList						= hipsState.EPSVendorList;
						endpointProtection.VendorList.Add(new TrustedVendor("Credant Technologies", false));
						endpointProtection.VendorList.Add(new TrustedVendor("Hewlett-Packard Company", false));

						// A null hash means there was no admin password, so the new behavior's
						// password is cleared rather than set to null.
						if (hipsState.ESAdminPasswordMD5 != null)
							endpointProtection.AdminPasswordMD5					= hipsState.ESAdminPasswordMD5;
						else
							endpointProtection.ClearAdminPassword();

						endpointProtection.DefaultPolicy.UseHIPS			= true;
						// The state's own Guid links the new behavior's default policy back to the
						// HIPS settings it came from.
						endpointProtection.DefaultPolicy.HIPSGuid			= hipsState.Guid;

						// HIPS 9.0 no longer has separate 'Trusted' and 'Known/Unknown' file lists
						// so combining certified files into the learning mode
						if (hipsState.CertifiedFiles != null)
						{
							// The list is saved before its Guid is added to the default policy,
							// which then uses this same list both as a trusted list and as the
							// learning list.
							AgentBehaviors.TrustedFileList fileList			= AgentBehaviors.TrustedFileList.GetNewBehavior();
							fileList.Name									= String.Format(PatchResources.GetString("TrustedFileList.UpgradeName"), hipsState.Name);
							fileList.OwnerID								= hipsState.OwnerID;
							fileList.Owner									= hipsState.Owner;

							foreach (AgentBehaviors.FileEntry fileEntry in hipsState.CertifiedFiles)
							{
								fileList.AddOrMerge(fileEntry.UpgradeFileEntry());
							}

							fileList.Save();
							endpointProtection.DefaultPolicy.TrustedFileListGuids.Add(fileList.Guid);
							endpointProtection.DefaultPolicy.LearningListGuid = fileList.Guid;
						}

						// Example: with WhiteListEnabled true, WhiteListMode takes the current
						// HipsMode; with it false, WhiteListMode is Off whatever HipsMode is.
						if (hipsState.WhiteListEnabled == true)
							hipsState.WhiteListMode = hipsState.HipsMode;
						else
							hipsState.WhiteListMode = AgentBehaviors.SecurityConfiguration.ProtectionMode.Off;
							
						endpointProtection.Default							= hipsState.Default;
						// Every new behavior gets owner ID 1 and "1", rather than the HIPS state's
						// owner that the file list above copies.
						endpointProtection.OwnerID							= 1;
						endpointProtection.Owner							= "1";

						// The new behavior is saved before the state, so if the state's save
						// throws, the EndpointSecurity behavior is already stored while the state
						// keeps its old form.
						endpointProtection.Save();
						hipsState.Save();
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("Upgrading HIPS behaviors failed: " + ex.ToString());
			}

			RollingLog.Log("Completed upgrading HIPS behaviors");
		}

		//
		// Adds the new 'InstancePath" field to the [DeviceControlAction] table. This
		// needs to be done in circumstances where there is no migration plugin, as those
		// would take care of this alteration automatically
		//
		private static void UpdateDeviceControlActionTable()
		{
			RollingLog.Log("Upgrading [DeviceControlAction] table");
			try
			{
				CyviViaDatabase db = (CyviViaDatabase)DBCache.db;
				// Returns early only when a row's EXISTS value is above zero. If the result has no
				// rows or no EXISTS column, the ALTER below runs.
				using (DataTable results = db.ExecuteDataTable(CHECK_INSTANCEPATH_EXISTS))
				{
					foreach (DataRow row in results.Rows)
					{
						if (row.Table.Columns.Contains("EXISTS"))
						{
							if (GlobalBiz.GetOptionalRowIntValue(row, "EXISTS", 0) > 0)
							{
								// Column already exists
								return;
							}
						}
					}
				}

				// Errors from either statement are logged and not rethrown, so UpgradeDCMBehaviors
				// still goes on to the behaviors.
				db.ExecuteNonQuery(ADD_INSTANCEPATH);
			}
			catch (Exception e)
			{
				RollingLog.Log("Failed to upgrade [DeviceControlAction] table");
				RollingLog.Log("{0}", e.ToString());
			}
		}

		/// <summary>
		/// Counts columns named InstancePath on tables named DeviceControlAction, using the SQL
		/// Server syscolumns and sysobjects catalog views. The caller reads the count through the
		/// EXISTS alias.
		/// </summary>
		private const String CHECK_INSTANCEPATH_EXISTS = @"
            SELECT COUNT(*) AS [EXISTS] FROM [syscolumns] 
            WHERE 
                [id] IN (SELECT [id] FROM [sysobjects] WHERE name='DeviceControlAction') 
                AND [NAME]='InstancePath'
        ";

		/// <summary>
		/// Adds the column with no default value.
		/// </summary>
		private const String ADD_INSTANCEPATH = @"
            ALTER TABLE [DeviceControlAction]
            ADD InstancePath VARCHAR(255)
        ";
        
		//
		// Updates Device Control behaviors in the upgrade from 7.0/8.8 to 9.50
		//
		public static void UpgradeDCMBehaviors(CyviViaDatabase db, Version previousVersion)
		{
			if (GlobalBiz.IsRollupCore() == true)
				return;

			RollingLog.Log("Upgrading Device Control behaviors");

			// Adds 'InstancePath' field to [DeviceControlAction] table, if it is missing
			UpdateDeviceControlActionTable();

			// The table change above runs first and outside this try, so its failure does not stop
			// the behavior upgrade. One try covers the whole loop, so a throw ends it for the
			// remaining behaviors.
			try
			{
				System.Collections.ArrayList behaviorList = AgentBehaviors.DeviceControl.GetBehaviors();

				if (behaviorList != null)
				{
					foreach (AgentBehaviors.DeviceControl deviceControl in behaviorList)
					{
						// In the 8.8 behavior, this wasn't exposed in a combobox but the bits were the same,
						// mainly the 'Not Manageable' state (Allowed with prompt)
						AgentBehaviors.DeviceControl.DeviceEntry entry = deviceControl.GetOrAddDeviceEntry(DeviceControl.DeviceEntry.DeviceType.USBHub);
						// Both flags are cleared on the returned entry, whatever they were before.
						entry.AlwaysAllow = false;
						entry.Blocked = false;

						// Upgrade volume notification settings into separate media drive settings
						// because they are now different
						deviceControl.MediaDriveNotify = deviceControl.VolumeNotify;
						deviceControl.MediaDriveNotificationMessage = deviceControl.VolumeNotificationMessage;

						// Only a message that still equals the default volume text is swapped for
						// the media drive default. A custom message is carried over exactly as
						// typed.
						if (deviceControl.MediaDriveNotificationMessage == PatchResources.GetString("DeviceControlSettings.DefaultVolumeNotificationMessage")) 
							deviceControl.MediaDriveNotificationMessage = PatchResources.GetString("DeviceControlSettings.DefaultMediaDriveNotificationMessage");

						deviceControl.Save();
					}
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("Upgrading Device Control behaviors failed: " + ex.ToString());
			}

			RollingLog.Log("Completed upgrading Device Control behaviors");
		}

		//
		// Checks to see if protection rule entries exist for CyviVia files and 
		// creates them if they don't. This is only for files that
		// haven't been upgraded yet, as default HIPS behaviors will create these
		// exceptions if they don't exist already.
		//
		public static void UpgradeHipsProtectionRules(AgentBehaviors.FileWall fileWall)
		{
			// Record whether the rule list already covers the antivirus data exception and the
			// config-file self-protection, so each default rule is added only when it is missing.
			bool avDatExceptionFound = false;
			bool dataFileProtectionFound = false;

			// All string checks here are case-sensitive, so a target stored in other casing counts
			// as not found.
			foreach (AgentBehaviors.FileWallRule rule in fileWall.Rules)
			{
				// Fix rule where Virblock.sys was added by mistake
				rule.TargetName = rule.TargetName.Replace("VIRBLOCK.SYS", "LDSECDRV.SYS");

				// Add the %LDSECDATA% as a protected target
				if ((rule.TargetName.Contains(@"%LDCLIENT%\*.*") == true) && (rule.TargetName.Contains(@"%LDSHARED%\*.*") == true) && (rule.TargetName.Contains(@"%LDMAIN%\*.*") == true) && (rule.TargetName.Contains(@"%LDSECDATA%\*") == false))
					rule.TargetName += ";%LDSECDATA%\\*";

				// The append above adds %LDSECDATA%\* only to rules that list all three folders
				// and lack it, so running this again does not add it twice.
				if (rule.TargetName.Contains(@"%LDCLIENT%\ANTIVIRUS\BASES\*") == true)
					avDatExceptionFound = true;

				if (rule.TargetName.Contains(@"%MYPATH%\VIGUARD.XML") == true)
					dataFileProtectionFound = true;
			}

			// Missing rules are inserted at index 0, the data-file rule first and the exception
			// second. When both are missing, the exception therefore ends up ahead of the deny
			// rule.
			if (dataFileProtectionFound == false)
			{
				AgentBehaviors.FileWallRule rule		= new AgentBehaviors.FileWallRule();
				rule.ProtectionType						= FileWallRule.ProtectionTypeFlags.DenyAccess;
				rule.SourceProcessFlags					= FileWallRule.SourceProcessFlagsFlags.AlwaysSet;
				rule.TargetType							= 0;
				// Lists several XML files under %MYPATH%, but only VIGUARD.XML is checked above,
				// so a rule naming just the other files still leads to this rule being added.
				rule.TargetName							= @"%MYPATH%\VIGUARD.XML;%MYPATH%\FIREWALL.XML;%MYPATH%\FILEWALL.XML;%MYPATH%\CCM.XML;%MYPATH%\DCM.XML;%MYPATH%\DIGITALSIGN.XML";
				rule.TargetFlags						= 3;
				rule.RulesFlags							= 1;
				rule.Description						= "CyviVia self-protection";
				fileWall.Rules.Insert(0, rule);
			}

			if (avDatExceptionFound == false)
			{
				AgentBehaviors.FileWallRule rule		= new AgentBehaviors.FileWallRule();
				rule.ProtectionType						= FileWallRule.ProtectionTypeFlags.DenyNone;
				rule.SourceProcessFlags					= FileWallRule.SourceProcessFlagsFlags.AlwaysSet;
				rule.TargetType							= 0;
				rule.TargetName							= @"%LDCLIENT%\ANTIVIRUS\BASES\*";
				rule.TargetFlags						= 3;
				rule.RulesFlags							= 2;
				rule.Description						= "CyviVia self-protection exception";
				fileWall.Rules.Insert(0, rule);
			}
		}

		//
		// Merges the three action tables into one. Only merges data for which the source
		// table exists (i.e. HipsAction table doesn't exist on upgraded database from 9.0)
		//
		private static String SqlForMergingActionTables(Version previousVersion, String tableName)
		{
			// Example: for a 9.0 source and the table CyviViaFirewallAction, both column lists end
			// with ConfigGuid and UserName; for a source before 9.0, both stop at Type. The INSERT
			// and SELECT lists therefore always match, and tableName is placed into the text as
			// is.
			return "INSERT INTO SecurityAction (ActionCode,ActionDate,ActionTaken,Application,Computer_Idn,FileDate,FileSize,FileVersion,Hash,Type" +
				(VersionCompareHelper.CompareToString(previousVersion, "9.0") < 0 ? ")" : ",ConfigGuid,UserName)") + 
				"SELECT ActionCode, ActionDate, ActionTaken, Application, Computer_Idn, FileDate, FileSize, FileVersion, Hash, Type" +
				(VersionCompareHelper.CompareToString(previousVersion, "9.0") < 0 ? " FROM " : ", ConfigGuid, UserName FROM ") + tableName;
		}

		public static void MergeSecurityActionTables(CyviViaDatabase db, Version previousVersion)
		{
			// Exits for 9.1 and later. Below that, exactly one of the two blocks runs: HipsAction
			// for versions under 9.0, and CyviViaFirewallAction for 9.0 up to 9.1.
			try
			{
				// The tables we're going to merge don't exist as of 9.1, so skip this on later upgrades
				if (VersionCompareHelper.CompareToString(previousVersion, "9.1") >= 0)
					return;

				RollingLog.Log("Merging HipsAction and CyviViaFirewallAction tables into SecurityAction");

				if (VersionCompareHelper.CompareToString(previousVersion, "9.0") < 0)
				{
					// The copy and the drop share one try. A failed copy leaves the source table
					// in place, and a failed drop leaves the source table as well as the rows
					// already copied into SecurityAction.
					db.ExecuteNonQuery(SqlForMergingActionTables(previousVersion, "HipsAction"));
					db.ExecuteNonQuery("DROP TABLE HipsAction");
				}

				if (VersionCompareHelper.CompareToString(previousVersion, "9.0") >= 0)
				{
					db.ExecuteNonQuery(SqlForMergingActionTables(previousVersion, "CyviViaFirewallAction"));
					db.ExecuteNonQuery("DROP TABLE CyviViaFirewallAction");
				}

				RollingLog.Log("Merging HipsAction and CyviViaFirewallAction tables complete.");
			}
			catch (Exception ex)
			{
				RollingLog.Log("Merging HipsAction and CyviViaFirewallAction tables failed: " + ex.ToString());
			}
		}

        internal static void SubnetToRange(string subnet, string mask, out string startIP, out string endIP)
        {
            try
            {
                byte[] subnetBytes = System.Net.IPAddress.Parse(subnet).GetAddressBytes();
                // An unparsable address, or a mask shorter than the subnet, throws and lands in
                // the catch, which returns empty strings that the caller treats as no range.
                byte[] maskBytes = System.Net.IPAddress.Parse(mask).GetAddressBytes();
                byte[] startIpBytes = new byte[subnetBytes.Length];
                byte[] endIpBytes = new byte[subnetBytes.Length];

                for (int i = 0; i < subnetBytes.Length; i++)
                {
                    startIpBytes[i] = (byte)(subnetBytes[i] & (int)maskBytes[i]);
                    // The ~ operator promotes the byte to int and sets the high bits, but the byte
                    // cast keeps only the low eight bits, which form the inverted mask byte.
                    endIpBytes[i] = (byte)(subnetBytes[i] | (int)~maskBytes[i]);
                }

                startIP = new System.Net.IPAddress(startIpBytes).ToString();
                endIP = new System.Net.IPAddress(endIpBytes).ToString();
            }
            catch
            {
                startIP = "";
                endIP = "";
            }
        }

        public static void UpgradeEPSLocationAwarenessToAdaptiveSettings(AgentBehaviors.EndpointSecurity es)
        {
            if (es.UseLocationAwareness) // if this is false then this EPS is already using the new system that is location independent. UseLocationAwareness is set in upgrade script and ONLY exists for 8.8 -> 9.5 upgrade
            {
                // Counts the triggers created across all location policies of this behavior, and
                // numbers the trigger and rule names from 0.
                int newBehaviorsCreated = 0;

                // This creates a Adaptive Settings behavior for ALL EPS behaviors. We create a new behavior for each 'trust' policy.
                foreach (LocationPolicy trustPolicy in es.LocationPolicies)
                {
                    try
                    {
                        // Create new EPS behavior for policy
                        AgentBehaviors.EndpointSecurity endpointProtection = (AgentBehaviors.EndpointSecurity)es.MakeCopy();
                        endpointProtection.Name += String.Format(" (Location: {0})", trustPolicy.AssociatedLocation.Name);
                        endpointProtection.DefaultPolicy = trustPolicy.AssociatedPolicy;
                        endpointProtection.LocationPolicies.Clear();
                        endpointProtection.UseLocationAwareness = false;
                        endpointProtection.SaveToDB();

                        // Create a trigger for each condition (supported: Subnet, IPAddress, IPRange)
                        foreach (LocationCondition trustPolicyLocationCondition in trustPolicy.AssociatedLocation.LocationConditions)
                        {
                            string startIP = "";
                            string endIP = "";
                            // Condition types other than these three leave both strings empty, so
                            // they create no trigger.
                            switch (trustPolicyLocationCondition.Type)
                            {
                                case global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.ConditionType.IPAddress:
                                    startIP = ((global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.IPAddress)trustPolicyLocationCondition).Address;
                                    endIP = startIP;
                                    break;
                                case global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.ConditionType.IPRange:
                                    startIP = ((global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.IPRange)trustPolicyLocationCondition).StartAddress;
                                    endIP = ((global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.IPRange)trustPolicyLocationCondition).EndAddress;
                                    break;
                                case global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.ConditionType.Subnet:
                                    string subnet = ((global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.Subnet)trustPolicyLocationCondition).Address;
                                    string mask = ((global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.Subnet)trustPolicyLocationCondition).Mask;
                                    SubnetToRange(subnet, mask, out startIP, out endIP);
                                    break;
                            }

                            if (startIP != "" && endIP != "") // Could be invalid values in the data
                            {
                                // Create new Adaptive Settings Trigger behavior
                                global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.AdaptiveSettingsTrigger newTrigger = new AgentBehaviors.AdaptiveSettingsTrigger();
                                // The trigger and the rule use the same counter value, so Trigger
                                // #n pairs with Rule #n for the same behavior GUID.
                                newTrigger.Name = String.Format(@"Trigger #{0} imported from Endpoint Security Location Awarness GUID [{1}] ", newBehaviorsCreated, es.Guid);
                                newTrigger.Type = global::CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.AdaptiveSetting_TriggerTypes.IPAddressRange;
                                newTrigger.StartIP = startIP;
                                newTrigger.EndIP = endIP;
                                newTrigger.VerifyCore = trustPolicy.AssociatedLocation.VerifyCoreServer;
                                newTrigger.SaveToDB();

                                // Create new Adaptive Settings Rule behavior and associate settings with it
                                // Build the setting list for the adaptive settings apply rule
                                ASRuleSettings endpointSettings = new AgentBehaviors.ASRuleSettings(endpointProtection.BehaviorType, endpointProtection.UniqueID, endpointProtection.ID, DBBehaviorType.BehaviorTypes[endpointProtection.BehaviorType].Prefix);

                                // The rule ties the saved trigger to a settings entry that names
                                // the copied behavior by type, UniqueID, ID and type prefix.
                                AgentBehaviors.AdaptiveSettingsRule newRule = new AgentBehaviors.AdaptiveSettingsRule();
                                newRule.Name = String.Format(@"Rule #{0} imported from Endpoint Security Location Awarness GUID [{1}] ", newBehaviorsCreated, es.Guid);
                                newRule.SelectedTrigger = newTrigger;
                                newRule.Settings.Add(endpointSettings);
                                newRule.SaveToDB();

                                newBehaviorsCreated++;
                            }
                        }
                    }
                    catch (Exception conversionException)
                    {
                        // A failure stops only the remaining conditions of this location.
                        // Behaviors, triggers and rules saved before it stay in place, and the
                        // next location is still tried.
                        RollingLog.Log("Failed to convert EPS location \"" + trustPolicy.AssociatedLocation.Name + "\" to adaptive settings rule - Exception: " + conversionException.ToString());
                    }
                }

                // Now clear the LocationPolicies and UseLocationAwareness field since they are no longer in use
                es.LocationPolicies.Clear();
                // Runs even if some locations failed, so the original behavior loses its location
                // policies either way. The false flag also makes later calls return at once for
                // this behavior.
                es.UseLocationAwareness = false;
                es.SaveToDB();
            }
        }

        public static void UpgradeEPSLocationAwarenessToAdaptiveSettings()
        {
            // Behaviors already converted during the 9.5 step have UseLocationAwareness set to
            // false, so the conversion leaves them alone.
            System.Collections.ArrayList behaviorList = AgentBehaviors.EndpointSecurity.GetBehaviors();

            if (behaviorList != null)
            {
                foreach (AgentBehaviors.EndpointSecurity es in behaviorList)
                {
                    try
                    {
                        // Each behavior has its own try, so one failure is logged and the
                        // remaining behaviors are still converted.
                        UpgradeEPSLocationAwarenessToAdaptiveSettings(es);
                    }
                    catch (Exception conversionException)
                    {
                        RollingLog.Log("Failed to convert EPS behavior {" + es.Guid + "} to adaptive settings rules - Exception: " + conversionException.ToString());
                    }
                }
            }
        }
	}
}
