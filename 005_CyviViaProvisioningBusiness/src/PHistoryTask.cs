using System;
using System.Collections;
using System.Xml;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	using global::ProvisioningInterfaces;

	/// <summary>
	/// PHistoryTask is responsible for exposing History Tasks in the Provisioning DAL.
	/// </summary>
	public class PHistoryTask : PTree, IPHistoryTask
	{
		#region Fields
		// logging object
		private PRollingLog _log;

		// reflect Data.HistoryTask members
		protected int computerId; // the DALSALOR objectId of the machine

		protected int
			ldTaskId;

		// the DALSALOR scheduled task associated with this history entry
		protected int templateId; // the template definition idn associated with the history task

		protected int
			retryNumber; // retry number being read or set.

		protected HistoryTaskStateType state; //  running, success, failed, etc

		protected int
			historyEntryId; //history task last action executed /need to update each time an action is recorded

		// our dictionary objects
		protected PTemplate template; // shortcut to template

		/// <summary>
		/// Cached helper data for this history task.
		/// </summary>
		protected CyviVia.Provisioning.Data.HistoryTask.Helper
			taskHelper;

		protected DateTime firstRequestTimeUTC;

		// first time any action was requested for processing
		protected DateTime lastActionStatusTimeUTC; // now synonym for last action status provided by client

		#endregion Fields

		#region Status values
		// machine status values used with the task api
		private const int MachineStatusUnknown = 0;
		private const int MachineStatusExecutingAction = 1;
		private const int MachineStatusOk = 2;
		private const int MachineStatusFailed = 3;
		private const int MachineStatusSubscribed = 4;
		private const int MachineStatusInactive = 5;
		private const int MachineStatusMissed = 6;
		private const int MachineStatusRejected = 7;
		private const int MachineStatusCanceled = 8;
		private const int MachineStatusStarted = 10;

		// reason codes reported with a machine status change
		private const int ReasonCodeSuccess = 1162;
		private const int ReasonCodeFailed = 1163;
		private const int ReasonCodeCanceled = 1164;

		// task status values used with the task api
		private const int TaskStatusCompleted = 5;
		private const int TaskStatusFailed = 6;
		private const int TaskStatusCanceled = 7;
		private const int TaskStatusExecuting = 12;
		#endregion Status values

		#region methods
		/// <summary>
		/// Marks the object dirty only on a real change, so setting the same value does not force a
		/// commit.
		/// </summary>
		protected void SetHelper(ref int obj, int val)
		{
			if (obj != val)
			{
				obj = val;
				needsToCommit = true;
			}
		}

		protected void SetHelper(ref HistoryTaskStateType obj, HistoryTaskStateType val)
		{
			if (obj != val)
			{
				obj = val;
				needsToCommit = true;
			}
		}
		#endregion methods

		#region Properties
		public int ComputerId
		{
			get
			{
				return computerId;
			}
			// Identity fields may be set only before the row exists; once the id is in the valid
			// range the setter ignores new values.
			set
			{
				if (!OleDbHelper.IsValidIdnRange(Id))
				{
					SetHelper(ref computerId, value);
				}
			}
		}

		/// <summary>
		/// Returns the name of the computer that this history task is defined for.
		/// </summary>
		public string ComputerName
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.ComputerDeviceName;
				}
				return string.Empty;
			}
		}

		public int LDTaskId
		{
			get
			{
				return ldTaskId;
			}
			set
			{
				if (!OleDbHelper.IsValidIdnRange(Id))
				{
					SetHelper(ref ldTaskId, value);
				}
			}
		}

		public int TemplateId
		{
			get
			{
				return templateId;
			}
			set
			{
				if (!OleDbHelper.IsValidIdnRange(Id))
				{
					SetHelper(ref templateId, value);
				}
			}
		}

		/// <summary>
		/// Retry number - specifies the workflow or act of everything that happens associated with the same target
		/// </summary>
		public int RetryNumber
		{
			get
			{
				return retryNumber;
			}
			set
			{
				if (!OleDbHelper.IsValidIdnRange(Id))
				{
					SetHelper(ref retryNumber, value);
				}
			}
		}

		public HistoryTaskStateType State
		{
			get
			{
				return state;
			}
			set
			{
				SetHelper(ref state, value);
			}
		}

		public string sState
		{
			get
			{
				return L10n.GetString(string.Format("HistoryTask.State.{0}", state));
			}
		}

		/// <summary>
		/// History entry id that represents the when or how the deployment stopped.
		/// </summary>
		public int HistoryEntryId
		{
			get
			{
				return historyEntryId;
			}
			set
			{
				SetHelper(ref historyEntryId, value);
			}
		}

		/// <summary>
		/// Returns the element type reported for this node.
		/// </summary>
		public override ElementType Type
		{
			get
			{
				return ElementType.Template;
			}
		}

		/// <summary>
		/// Reloads the template whenever the id changed since the last read; an id of 0 clears it.
		/// </summary>
		internal PTemplate Template
		{
			get
			{
				if (templateId == 0)
				{
					template = null;
				}
				else if (
					(template == null && templateId > 0)
					|| (template != null && templateId != template.Id)
				)
				{
					template = new PTemplate(templateId);
				}

				return template;
			}
		}

		/// <summary>
		/// The helper is cached per id and reloaded when the id changes; an object that has no
		/// stored row yet gets null, so the name and description getters return empty strings.
		/// </summary>
		protected CyviVia.Provisioning.Data.HistoryTask.Helper TaskHelper
		{
			get
			{
				// Get rid of cached data
				if (!OleDbHelper.IsValidIdnRange(Id))
				{
					taskHelper = null;
				}
				else if (
					(taskHelper == null && OleDbHelper.IsValidIdnRange(Id))
					|| (taskHelper != null && Id != taskHelper.HistoryTaskIdn)
				)
				{
					taskHelper = CyviVia.Provisioning.Data.HistoryTask.Helper.Get(Id);
				}
				return taskHelper;
			}
		}

		public override string Name
		{
			get
			{
				return LdTaskName;
			}
		}

		public string TemplateName
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.TemplateName;
				}
				return string.Empty;
			}
		}

		public string LdTaskName
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.LdTaskName;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns the description of the history+template in this case
		/// </summary>
		public override string Description
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.TemplateDescription;
				}
				return string.Empty;
			}
		}

		public int TemplateOwnerId
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.TemplateOwnerIdn;
				}
				return ownerId;
			}
		}

		public int LdTaskOwnerId
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.LdTaskOwnerIdn;
				}
				return ownerId;
			}
		}

		public string TemplateOwnerName
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.TemplateOwnerName;
				}
				return string.Empty;
			}
		}

		public string LdTaskOwnerName
		{
			get
			{
				if (TaskHelper != null)
				{
					return TaskHelper.LdTaskOwnerName;
				}
				return string.Empty;
			}
		}

		public int Preboot_OS
		{
			get
			{
				if (Template != null)
				{
					return Template.Preboot_OS;
				}
				return 0;
			}
		}

		public string sPreboot_OS
		{
			get
			{
				return L10n.GetString(
					string.Format(
						"Provisioning.PreBoot_Environments.{0}",
						(PreBoot_Environments)Preboot_OS
					).ToString()
				);
			}
		}

		public int iFinal_OS
		{
			get
			{
				if (Template != null)
				{
					return Template.Final_OS;
				}
				return 0;
			}
		}

		public string Final_OS
		{
			get
			{
				if (Template == null)
				{
					return string.Empty;
				}
				POSDef targetOS = null;
				POSDef.GetOS(Template.Final_OS, out targetOS, ref err);
				if (targetOS != null)
				{
					return targetOS.Name;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Retrieves a list of the PSection objects that are children of this task's template.
		/// </summary>
		public override ArrayList Child
		{
			// returns a list of Sections
			get
			{
				// Deferred loading for the sections
				if (child == null || child.Count == 0)
				{
					bool bRet = PSection.GetSections(out child, ref err);
					if (bRet)
					{
						// load the history steps for this section
						if (Id > 0) // can't get steps for a task unless task exists
						{
							try
							{
								ArrayList attributes = null;
								foreach (PSection section in child)
								{
									// After the first section that fails to load, the remaining
									// sections get no steps but still get this task as parent.
									if (bRet)
									{
										bRet = PHistoryEntry.Read(
											TemplateId,
											Id,
											section.Id,
											out attributes,
											ref err
										);
										if (!bRet)
										{
											err = section.Error;
										}
										else
										{
											section.Child = attributes;
											foreach (PTree o in section.Child)
												o.parent = section;
										}
									}
									section.parent = this;
								}
							}
							catch (NullReaderException n)
							{
								err = new PError(
									"L10n.Provisioning.Error.DatabaseError",
									null,
									PBL.DEBUGLOC + n.Message,
									err
								);
								throw n;
							}
							catch (Exception x)
							{
								err = new PError(
									"L10n.Provisioning.Error.DatabaseError",
									null,
									PBL.DEBUGLOC + x.Message,
									err
								);
								bRet = false;
							}
						}
					}
					// On failure the cache is set to an empty list, which makes the next read try
					// again.
					if (!bRet) // in case of error the list is empty
					{
						child = new ArrayList();
					}
				}
				return child;
			}
		}

		/// <summary>
		/// Returns whether this history task or any of its sections needs committed.
		/// </summary>
		public override bool NeedsToCommit
		{
			get
			{
				bool commitCheck = needsToCommit;
				// Only sections already loaded are checked; reading Child here would trigger a
				// load.
				if (!commitCheck && child != null)
				{
					foreach (PSection childSection in child)
						if (childSection.NeedsToCommit)
						{
							commitCheck = true;
							break;
						}
				}

				return commitCheck;
			}
		}

		public DateTime FirstRequestTimestampUTC
		{
			get
			{
				return firstRequestTimeUTC;
			}
		}

		public DateTime FirstRequestTimestampLocal
		{
			get
			{
				return OleDbHelper.LocalTime(firstRequestTimeUTC);
			}
		}

		public DateTime LastActionStatusTimestampUTC
		{
			get
			{
				return lastActionStatusTimeUTC;
			}
		}

		public DateTime LastActionStatusTimestampLocal
		{
			get
			{
				return OleDbHelper.LocalTime(lastActionStatusTimeUTC);
			}
		}
		#endregion Properties

		#region Methods
		/// <summary>
		/// Constructs a new PHistoryTask object instance.
		/// </summary>
		public PHistoryTask()
		{
			nId = 0;
			_log = new PRollingLog("PHistoryTask");
			Refresh();
		}

		/// <summary>
		/// Constructs a new PHistoryTask object instance using a history task id (Idn) from the database to access
		/// an existing history task item.
		/// </summary>
		/// <param name="historyTaskId">the history task to build with</param>
		public PHistoryTask(int historyTaskId)
		{
			nId = historyTaskId;
			_log = new PRollingLog("PHistoryTask");
			Refresh(); // load the object from the DAL
		}

		public override bool Commit()
		{
			err = null;
			if (NeedsToCommit == false)
			{
				return true;
			}

			bool bRet = true;
			try
			{
				OleDbHelper.BeginTransaction();
				if (needsToCommit)
				{
					// A row is inserted only while the id is outside the valid range; on success
					// the new id is used for the update below in the same pass.
					if (!OleDbHelper.IsValidIdnRange(Id))
					{
						int iReturn = CyviVia.Provisioning.Data.HistoryTask.InsertRow(
							computerId,
							ldTaskId,
							templateId,
							retryNumber
						);

						// If operation is successful, copy the value.
						bRet = OleDbHelper.IsGoodInsertReturnValue(iReturn);
						if (bRet == false)
						{
							err = new PError(
								"L10n.Provisioning.Error.DatabaseError",
								null,
								PBL.DEBUGLOC,
								err
							);
						}
						else
						{
							nId = iReturn;
						}
					}

					// update an existing entry
					if (Id > 0) // if we have a valid task id from the DAL, go with it!
					{
						CyviVia.Provisioning.Data.HistoryTask existingTask =
							CyviVia.Provisioning.Data.HistoryTask.Get(Id);
						if (existingTask == null)
						{
							bRet = false;
						}
						else
						{
							// The state is written only when it differs from the stored row, which
							// avoids a needless update.
							if ((int)State != existingTask.State)
							{
								int iReturn = CyviVia.Provisioning.Data.HistoryTask.UpdateRow(
									Id,
									(int)state
								);
								bRet = OleDbHelper.IsGoodUpdateReturnValue(iReturn);
							}
							// A history entry id of 0 means none was recorded, so the last entry
							// and its timestamp are not written.
							if (HistoryEntryId != 0 && HistoryEntryId != existingTask.HistoryEntryIdn)
							{
								int iReturn = CyviVia.Provisioning.Data.HistoryTask.UpdateRow(
									Id,
									HistoryEntryId,
									LastActionStatusTimestampUTC
								);
								bRet = OleDbHelper.IsGoodUpdateReturnValue(iReturn) && bRet;
							}
						}
						if (bRet == false)
						{
							err = new PError(
								"L10n.Provisioning.Error.DatabaseError",
								null,
								PBL.DEBUGLOC,
								err
							);
						}
					}

					// Success if all attributes are committed without issue.
					if (bRet)
						needsToCommit = false;
				}

				// section modified flag will be set if a new action is inserted into the section
				foreach (PSection section in Child)
				{
					if (bRet && section.NeedsToCommit)
					{
						bRet = section.Commit();
						if (bRet == false)
						{
							err = section.Error;
						}
					}
				}
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}
			finally
			{
				// The transaction is committed in all cases, including after an error.
				OleDbHelper.CommitTransaction();
			}
			return bRet;
		}

		public int GetLastHistoryTask(string connect, int computerId, int ldTaskIdn)
		{
			return GetLastHistoryTask(computerId, ldTaskIdn);
		}

		/// <summary>
		/// This function provides the ability to just insert a new action to the History Task
		/// </summary>
		/// <param name="insertAfterHistoryEntryId"></param>
		/// <param name="injectedAction"></param>
		/// <returns></returns>
		public bool InjectAction(int insertAfterHistoryEntryId, PHistoryEntry injectedAction)
		{
			bool success = true;

			PHistoryEntry historyEntry = null;
			if (success)
			{
				// Load the specified history entry
				historyEntry = new PHistoryEntry(insertAfterHistoryEntryId);
				if (historyEntry.Id == 0)
				{
					err = new PError(
						"L10n.Provisioning.Error.InvalidHistoryEntry",
						null,
						PBL.DEBUGLOC,
						err
					);
					success = false;
				}
			}

			if (success)
			{
				// iterate over the sections - until the section containing the targeted history entry with the order of the history entry
				bool foundSection = false;
				foreach (PSection section in Child) // all children of the history task should be sections
				{
					if (section.Id == historyEntry.SectionId)
					{
						foundSection = true;
						// inject the action into the section
						success = section.AddAction(injectedAction);
						if (success)
						{
							// having added the action to the section, we now reorder the action to make it appear directly
							// after the action we intend to inject after - order is 1-based, so add 1 to the entry order
							success = section.ReorderAction(injectedAction, historyEntry.SectionOrder + 1);
						}
						if (success)
							break;

						// Something is very wrong as we failed inserting and reordering...
						err = section.Error;
						break;
					}
				}
				// A target entry whose section is not among this task's sections is reported as
				// invalid.
				if (success && !foundSection)
				{
					err = new PError(
						"L10n.Provisioning.Error.InvalidHistoryEntry",
						null,
						PBL.DEBUGLOC,
						err
					);
					success = false;
				}
			}
			return success;
		}

		/// <summary>
		/// This function stops All Tasks
		/// </summary>
		public bool StopAllTasks(
			string connectionString,
			int ldTaskIdn,
			ProvisioningInterfaces.HistoryTaskStateType state
		)
		{
			bool success = true;

			PError error = new PError();

			success = StopAllTasks(ldTaskIdn, (HistoryTaskStateType)state, ref error);

			if (success == false)
			{
				throw new Exception(error.Message);
			}

			return success;
		}

		/// <summary>
		/// This function stops a task
		/// </summary>
		public bool StopTask(
			string connectionString,
			int ldTaskIdn,
			int computerId,
			ProvisioningInterfaces.HistoryTaskStateType state
		)
		{
			bool success = true;

			PError error = new PError();

			success = StopTask(ldTaskIdn, computerId, (HistoryTaskStateType)state, ref error);

			if (success == false)
			{
				throw new Exception(error.Message);
			}

			return success;
		}

		/// <summary>
		/// This accesses the data layer to refresh the content of this object.  This may be required to ensure maximum concurrency.
		///
		/// WARNING - Calling this method on an object that NeedsToCommit will eliminate all changes.
		/// </summary>
		public override void Refresh()
		{
			nodeType = ElementNodeType.HistoryTask;
			// Any pending changes are discarded, and a missing row or read error resets every
			// field to the empty defaults with id 0.
			needsToCommit = false;
			// test for first time, set the ID to 0 if this is the case.
			bool bRet = true;
			if (Id > 0)
			{
				try
				{
					CyviVia.Provisioning.Data.HistoryTask dataHistoryTask =
						CyviVia.Provisioning.Data.HistoryTask.Get(Id);
					if (dataHistoryTask == null)
					{
						err = new PError(
							"L10n.Provisioning.Error.InvalidHistoryTask",
							null,
							PBL.DEBUGLOC,
							err
						);
						bRet = false;
					}
					else
					{
						child = null;
						computerId = dataHistoryTask.ComputerIdn;
						historyEntryId = dataHistoryTask.HistoryEntryIdn;
						retryNumber = dataHistoryTask.RetryNumber;
						state = (HistoryTaskStateType)dataHistoryTask.State;
						ldTaskId = dataHistoryTask.LdTaskIdn;
						template = null;
						templateId = dataHistoryTask.TemplateDefIdn;
						firstRequestTimeUTC = dataHistoryTask.FirstActionQueryDate;
						lastActionStatusTimeUTC = dataHistoryTask.LastActionStatusDate;
					}
				}
				catch (NullReaderException n)
				{
					err = new PError(
						"L10n.Provisioning.Error.DatabaseError",
						null,
						PBL.DEBUGLOC + n.Message,
						err
					);
					throw n;
				}
				catch (Exception e)
				{
					err = new PError(
						"L10n.Provisioning.Error.DatabaseError",
						null,
						PBL.DEBUGLOC + e.Message,
						err
					);
					bRet = false;
				}
			}
			if (Id <= 0 || bRet == false)
			{
				nId = 0;
				child = null;
				computerId = 0;
				historyEntryId = 0;
				retryNumber = 0;
				state = HistoryTaskStateType.Unknown;
				ldTaskId = 0;
				template = null;
				templateId = 0;
				// Both timestamps fall back to the epoch rather than DateTime.MinValue.
				firstRequestTimeUTC = OleDbHelper.Epoch;
				lastActionStatusTimeUTC = OleDbHelper.Epoch;
			}

			if (bRet == false)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
			}
		}

		/// <summary>
		/// Builds the xml describing this history task, its target machine, session variables and actions.
		/// Details about a failure are available through the Error property.
		/// </summary>
		/// <param name="historyTaskXml">the xml string data</param>
		/// <returns></returns>
		public bool ExportXml(out string historyTaskXml)
		{
			CyviVia.ManagementSuite.Data.MACHINE_DATA machineData =
				new CyviVia.ManagementSuite.Data.MACHINE_DATA();
			int attrCount = 0;

			historyTaskXml = string.Empty;

			// The XmlDocument is the foundation for generating the structure of the output xml.
			XmlDocument document = new XmlDocument();

			// Create the serverconfiguration - xml node reference vars - this may be optional
			XmlElement serverconf = null;

			// Create the actions to be executed - may be optional
			ArrayList actions = new ArrayList();

			CyviVia.ManagementSuite.Data.TaskApi taskApi = null;

			bool deferredLoadFailure = false;

			bool bRet = true;

			if (false == bRet)
			{
				return false;
			}

			try
			{
				string coreName = null;
				string modelName = null;
				string machineIdentifier = null;
				ArrayList prevHistoryVars = null;

				// Place the following access within a single transaction block.
				OleDbHelper.BeginTransaction();
				if (bRet == false)
					err = new PError(null, null, PBL.DEBUGLOC, err);

				if (bRet)
					taskApi = new CyviVia.ManagementSuite.Data.TaskApi(); // initialize this for the get core name operation.

				// Operation is denied unless PXE services are provisioned.
				if (bRet)
					bRet = PUser.ValidateProvisioningIsVisibleRight(ref err);

				if (bRet)
				{
					// The first export moves a waiting task to running; the change is saved by the
					// Commit near the end of this method.
					if (State == HistoryTaskStateType.Waiting)
					{
						State = HistoryTaskStateType.Running;
					}
				}

				// the state must already be marked as running, otherwise the task is reported as not running.
				if (bRet && State != HistoryTaskStateType.Running)
				{
					err = new PError(
						"L10n.Provisioning.Error.HistoryTaskNotRunning",
						null,
						PBL.DEBUGLOC,
						err
					);
					bRet = false;
				}

				machineData.iStatus = MachineStatusUnknown;
				machineData.szDisplayName = string.Empty;
				machineData.szDeviceID = string.Empty;

				if (bRet)
				{
					bRet = taskApi.GetTaskMachineData(LDTaskId, ComputerId, out machineData);
					if (bRet)
					{
						// A machine that is started, subscribed or unknown is moved to executing
						// before its actions are read; one in any other status keeps it, so no
						// actions are exported for it.
						if (
							machineData.iStatus == MachineStatusStarted
							|| machineData.iStatus == MachineStatusSubscribed
							|| machineData.iStatus == MachineStatusUnknown
						)
						{
							machineData.iStatus = MachineStatusExecutingAction;
							bRet = taskApi.SetTaskMachineStatusWithObjid(
								LDTaskId,
								ComputerId,
								machineData.iStatus,
								-1,
								-1
							);
							if (!bRet)
							{
								err = new PError(
									"L10n.Provisioning.Error.UnableToModifyMachineStatus",
									null,
									PBL.DEBUGLOC,
									err
								);
							}
						}
						// Don't do anything for an inactive or "final state" machine.
					}
				}

				// Search for history - entry
				if (bRet && machineData.iStatus == MachineStatusExecutingAction)
				{
					bool bRetrieveAllAttributes = true;
					try
					{
						foreach (PSection section in Child)
						{
							foreach (PHistoryEntry historyEntry in section.Child)
							{
								attrCount++;

								// Fail this operation if the Action State is FAILED and MUST_SUCCEED, leave retry/not retry decision to client.
								if (
									historyEntry.State == HistoryEntryStateType.FAILED
									&& historyEntry.MustSucceed == true
								)
								{
									err = new PError(
										"L10n.Provisioning.Error.HistoryTaskActionFailed",
										null,
										PBL.DEBUGLOC,
										err
									);
									bRet = false;
									break;
								}

								// Retrieve this attribute
								if (bRetrieveAllAttributes)
								{
									// The running count is passed in and read back, so an entry
									// may raise it by more than one; the final value becomes the
									// actioncount attribute.
									historyEntry.ActionCount = attrCount;
									XmlElement historyStep = historyEntry.ExportXml(document);
									attrCount = historyEntry.ActionCount;
									if (historyStep != null)
									{
										actions.Add(historyStep);
									}
									else
									{
										err = historyEntry.Error;
										bRet = false;
									}
								}
								if (!bRet)
									break;
							}
							if (!bRet)
								break;
						}
					}
					catch (NullReaderException n)
					{
						err = new PError(
							"L10n.Provisioning.Error.DatabaseError",
							null,
							PBL.DEBUGLOC + n.Message,
							err
						);
						// Database read errors do not clear bRet, so the xml is still built, but
						// the method reports failure through this flag.
						deferredLoadFailure = true;
					}
				}

				if (bRet)
				{
					// Add Job Data and Session Data
					modelName = machineData.szDisplayName;
					machineIdentifier = machineData.szDeviceID;

					// Retrieve the core name
					CyviVia.ManagementSuite.Data.TaskApi taskApi1 =
						new CyviVia.ManagementSuite.Data.TaskApi();
					taskApi1.GetCoreServerName(out coreName);
					// Falls back to the cached core name when the task API gives none.
					if (string.IsNullOrEmpty(coreName))
					{
						coreName = CyviVia.ManagementSuite.Database.DBCache.db.CoreName;
					}

					try
					{
						// Session variables are those recorded before the last history entry that
						// was reached.
						bRet = PHistoryVariable.ReadPrevious(
							Id,
							HistoryEntryId,
							out prevHistoryVars,
							ref err
						);
					}
					catch (NullReaderException n)
					{
						err = new PError(
							"L10n.Provisioning.Error.DatabaseError",
							null,
							PBL.DEBUGLOC + n.Message,
							err
						);
						deferredLoadFailure = true;
					}
				}

				if (bRet)
				{
					// Create the core, task and target machine name strings
					XmlDeclaration xmldecl = document.CreateXmlDeclaration("1.0", "utf-8", null);
					document.InsertBefore(xmldecl, document.DocumentElement);

					// create the task node, and add the core name and task name attributes
					XmlElement xmlTask = document.CreateElement("task");
					XmlHelper.AddXmlAttribute(xmlTask, "core", coreName);

					XmlHelper.AddXmlAttribute(xmlTask, "taskid", Id.ToString());

					XmlHelper.AddXmlAttribute(xmlTask, "ldtaskidn", LDTaskId.ToString());

					try
					{
						XmlHelper.AddXmlAttribute(xmlTask, "owner", LdTaskOwnerName);
					}
					catch (NullReaderException n)
					{
						err = new PError(
							"L10n.Provisioning.Error.DatabaseError",
							null,
							PBL.DEBUGLOC + n.Message,
							err
						);
						deferredLoadFailure = true;
					}
					XmlHelper.AddXmlAttribute(xmlTask, "taskname", LdTaskName);
					XmlHelper.AddXmlAttribute(xmlTask, "templatename", TemplateName);
					XmlHelper.AddXmlAttribute(xmlTask, "description", Description);
					XmlHelper.AddXmlAttribute(xmlTask, "actioncount", attrCount.ToString());

					#region XmlTarget
					// Create target machine node and associated attributes.
					serverconf = document.CreateElement("serverconfiguration");
					try
					{
						XmlHelper.AddXmlAttribute(
							serverconf,
							"preboottype",
							((PreBoot_Environments)Template.Preboot_OS).ToString()
						);
					}
					catch (NullReaderException n)
					{
						err = new PError(
							"L10n.Provisioning.Error.DatabaseError",
							null,
							PBL.DEBUGLOC + n.Message,
							err
						);
						deferredLoadFailure = true;
					}

					XmlHelper.AddXmlAttribute(serverconf, "idn", ComputerId.ToString());
					XmlHelper.AddXmlAttribute(serverconf, "model", modelName);
					XmlHelper.AddXmlAttribute(serverconf, "GUID", machineIdentifier);

					PError targetOS_err = new PError();
					POSDef targetOS_def = null;
					try
					{
						// Uses the cached template field, filled by the Template getter earlier in
						// this method.
						POSDef.GetOS(template.Final_OS, out targetOS_def, ref targetOS_err);
					}
					catch (NullReaderException n)
					{
						err = new PError(
							"L10n.Provisioning.Error.DatabaseError",
							null,
							PBL.DEBUGLOC + n.Message,
							err
						);
						deferredLoadFailure = true;
					}

					XmlElement osNode = document.CreateElement("TargetOS");
					osNode.AppendChild(targetOS_def.ExportXml(document));
					serverconf.AppendChild(osNode);

					xmlTask.AppendChild(serverconf);
					#endregion

					#region Session

					serverconf = document.CreateElement("session");

					foreach (PHistoryVariable attr in prevHistoryVars)
					{
						XmlElement sessionvariable = XmlHelper.CreateXmlElement(
							document,
							"variable",
							attr.Value
						);
						XmlHelper.AddXmlAttribute(
							sessionvariable,
							"name",
							attr.Name
						);
						XmlHelper.AddXmlAttribute(
							sessionvariable,
							"type",
							attr.TransformName
						);
						serverconf.AppendChild(sessionvariable);
					}

					xmlTask.AppendChild(serverconf);
					#endregion

					#region Actions
					foreach (XmlElement action in actions)
					{
						xmlTask.AppendChild(action);
					}
					#endregion
					// The text is captured before the commit, so a failed commit still leaves it
					// filled while the method returns false.
					historyTaskXml = XmlHelper.ReplaceCDataXmlToText(xmlTask.OuterXml);
					try
					{
						if (NeedsToCommit)
						{
							bRet = Commit();
						}

						// Update the History Task's LastAccessDate
						CyviVia.Provisioning.Data.HistoryTask.MarkAccessed(Id);
					}
					catch (NullReaderException n)
					{
						err = new PError(
							"L10n.Provisioning.Error.DatabaseError",
							null,
							PBL.DEBUGLOC + n.Message,
							err
						);
						deferredLoadFailure = true;
					}
				}
			}
			catch (NullReaderException n)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + n.Message,
					err
				);
				deferredLoadFailure = true;
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}

			// Deferred load failures make the method return false although bRet may still be true.
			return bRet && !deferredLoadFailure;
		}

		public bool GetBootOption(out PreBoot_Environments PreBoot, out int SectionOrder)
		{
			CyviVia.ManagementSuite.Data.MACHINE_DATA machineData =
				new CyviVia.ManagementSuite.Data.MACHINE_DATA();
			PreBoot = PreBoot_Environments.NotSpecified;
			SectionOrder = -1;
			bool bRet = true;

			if (false == bRet)
			{
				return false;
			}

			try
			{
				// Place the following access within a single transaction block.
				OleDbHelper.BeginTransaction();
				if (bRet == false)
					err = new PError(null, null, PBL.DEBUGLOC, err);

				// Operation is denied unless PXE services are provisioned.
				if (bRet)
					bRet = PUser.ValidateProvisioningIsVisibleRight(ref err);

				// the state must be waiting or running, otherwise the task is reported as not running.
				if (
					bRet
					&& State != HistoryTaskStateType.Running
					&& State != HistoryTaskStateType.Waiting
				)
				{
					err = new PError(
						"L10n.Provisioning.Error.HistoryTaskNotRunning",
						null,
						PBL.DEBUGLOC,
						err
					);
					bRet = false;
				}

				machineData.iStatus = MachineStatusUnknown;
				machineData.szDisplayName = string.Empty;
				machineData.szDeviceID = string.Empty;

				if (bRet)
				{
					CyviVia.ManagementSuite.Data.TaskApi taskApi = null;
					taskApi = new CyviVia.ManagementSuite.Data.TaskApi();
					bRet = taskApi.GetTaskMachineData(LDTaskId, ComputerId, out machineData);
					if (bRet == false)
					{
						err = new PError(
							@"Fail to GetTaskMachineData",
							null,
							PBL.DEBUGLOC,
							err
						);
					} // ERROR
				}

				// Search for history - entry
				if (bRet)
				{
					// ready to get the Boot Options for PreBoot_Environments: "AUTO",  "WINPE",  "LINUX",  "PXE_TASK_START", "NOTSPECIFIED"
					if (
						machineData.iStatus == MachineStatusStarted
						|| machineData.iStatus == MachineStatusSubscribed
						|| machineData.iStatus == MachineStatusUnknown
						|| machineData.iStatus == MachineStatusExecutingAction
					)
					{
						// Determine where Actions are to be Read from
						foreach (PSection pSection in Child)
						{
							// Once a later section is chosen, the remaining sections are not
							// examined.
							if (SectionOrder > 0)
								break;

							foreach (PHistoryEntry pHistoryEntry in pSection.Child)
							{
								// Fail this operation if the Action State is FAILED and MUST_SUCCEED, leave retry/not retry decision to client.
								if (
									pHistoryEntry.State == HistoryEntryStateType.FAILED
									&& pHistoryEntry.MustSucceed == true
								)
								{
									err = new PError(
										"L10n.Provisioning.Error.HistoryTaskActionFailed",
										null,
										PBL.DEBUGLOC,
										err
									);
									bRet = false;
									break;
								}
								else if (
									pHistoryEntry.State == HistoryEntryStateType.PENDING
									&& pHistoryEntry.MustSucceed == true
									&& pSection.SectionOrder == 0
								)
								{
									SectionOrder = pSection.SectionOrder;
									break; // Section is breaked
								}
								else if (pHistoryEntry.State == HistoryEntryStateType.PENDING)
								{
									SectionOrder = pSection.SectionOrder;
								}
								// Any pending action in a section with an order above 0 fixes the
								// result to that section and ends the search; SectionOrder stays
								// -1 when no pending action exists.
								if (SectionOrder > 0)
								{
									SectionOrder = pSection.SectionOrder;
									break; // Section is breaked
								}
							}
						}
						// The boot environment is reported only for a machine that is started,
						// subscribed, unknown or executing; a machine in a final state gets
						// NotSpecified.
						PreBoot = (PreBoot_Environments)Template.Preboot_OS;
					}
				}
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return bRet;
		}

		#region Static Methods

		public static bool Create(
			int computerId,
			int ldTaskId,
			int templateId,
			out int historicalTaskId,
			ref PError err
		)
		{
			historicalTaskId = 0; // This is to return the new history task id if successful.
			bool success = true;

			if (success == false)
			{
				return false;
			}

			try
			{
				// Operation is denied unless PXE services are provisioned.
				if (success)
					success = PUser.ValidateProvisioningCreateRight(ref err);

				if (success)
				{
					// Creating history tasks this way is not supported.
					err = new PError(
						"L10n.Provisioning.Error.InternalError",
						null,
						string.Format("{0} Not implemented.", PBL.DEBUGLOC),
						err
					);
					success = false;
				}
			}
			catch (Exception e)
			{
				success = false;
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
			}

			if (success == false)
			{
				err = new PError(
					"L10n.Provisioning.Error.UnableToCreateHistoryTask",
					null,
					PBL.DEBUGLOC,
					err
				);
			}

			return success;
		}

		/// <summary>
		/// Duplicating a history task is not supported; this always reports an error.
		/// </summary>
		/// <param name="originalHistoricalTaskId"></param>
		/// <param name="historicalTaskId"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool Create(
			int originalHistoricalTaskId,
			out int historicalTaskId,
			ref PError err
		)
		{
			historicalTaskId = 0; // This is to return the new history task id if successful.
			bool success = true;

			if (success == false)
			{
				return false;
			}

			// Operation is denied unless PXE services are provisioned.
			if (success)
				success = PUser.ValidateProvisioningCreateRight(ref err);

			if (success)
			{
				// Creating history tasks this way is not supported.
				err = new PError(
					"L10n.Provisioning.Error.InternalError",
					null,
					string.Format("{0} Not implemented.", PBL.DEBUGLOC),
					err
				);
				success = false;
			}

			if (success == false)
			{
				err = new PError(
					"L10n.Provisioning.Error.UnableToCreateHistoryTask",
					null,
					string.Format("{0} Not implemented.", PBL.DEBUGLOC),
					err
				);
			}

			return success;
		}

		public static bool GetActions(
			int historyTaskId,
			int sectionId,
			out ArrayList list,
			ref PError err
		)
		{
			list = new ArrayList();
			bool bRet = true;

			//  Load up the PHistoryTask
			PHistoryTask historyTask = null;
			if (bRet)
			{
				historyTask = new PHistoryTask(historyTaskId);
				if (historyTask == null || historyTask.Id == 0)
				{
					err = new PError(
						"L10n.Provisioning.Error.InvalidHistoryTask",
						null,
						PBL.DEBUGLOC,
						err
					);
					bRet = false;
				}
			}

			// navigate the section list and find the processes for this section
			if (bRet)
			{
				foreach (PSection section in historyTask.Child)
				{
					if (section.Id == sectionId)
					{
						// An unknown section id returns an empty list and still reports success.
						list = section.Child;
						break;
					}
				}
			}

			return bRet;
		}

		/// <summary>
		/// Get the number of history tasks for a computer (idn)
		/// </summary>
		/// <param name="computerId"></param>
		/// <param name="numberOfHistoryTasksForComputer"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool GetNumberOfHistoryTasksForComputer(
			int computerId,
			out int numberOfHistoryTasksForComputer,
			ref PError err
		)
		{
			numberOfHistoryTasksForComputer = 0;
			bool bRet = true;

			if (bRet == false)
			{
				return false;
			}

			try
			{
				CyviVia.Provisioning.Data.HistoryTask[] hts =
					CyviVia.Provisioning.Data.HistoryTask.GetByComputerIdn(computerId);
				// check for null
				if (hts != null)
				{
					numberOfHistoryTasksForComputer = hts.Length;
				}
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Gets the history tasks for a computer (idn).
		/// </summary>
		/// <param name="computerId"></param>
		/// <param name="startIndex"></param>
		/// <param name="numberOfTasks"></param>
		/// <param name="phistorytaskList"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool GetHistoryTasksForComputer(
			int computerId,
			int startIndex,
			int numberOfTasks,
			out ArrayList phistorytaskList,
			ref PError err
		)
		{
			phistorytaskList = new ArrayList();
			bool bRet = true;

			if (bRet == false)
			{
				return false;
			}

			try
			{
				CyviVia.Provisioning.Data.HistoryTask[] hts =
					CyviVia.Provisioning.Data.HistoryTask.GetByComputerIdn(computerId);
				// check for null
				if (hts != null)
				{
					// loop through and get the correct number of tasks from the startIdx
					for (int i = startIndex; bRet && (i < hts.Length && i < startIndex + numberOfTasks); ++i)
					{
						PHistoryTask pht = new PHistoryTask(hts[i].IDN);
						if (pht == null || pht.Id == 0)
						{
							err = pht.Error;
							bRet = false;
						}
						else
						{
							phistorytaskList.Add(pht);
						}
					}
				}
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}

			return bRet;
		}

		/// <summary>
		/// Get the number of history tasks for a specific template
		/// </summary>
		/// <param name="templateId"></param>
		/// <param name="numberOfHistoryTasksForTemplate"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool GetNumberOfHistoryTasksForTemplate(
			int templateId,
			out int numberOfHistoryTasksForTemplate,
			ref PError err
		)
		{
			numberOfHistoryTasksForTemplate = 0;
			bool bRet = true;

			if (bRet == false)
			{
				return false;
			}

			try
			{
				CyviVia.Provisioning.Data.HistoryTask[] hts =
					CyviVia.Provisioning.Data.HistoryTask.GetByTemplateDefIdn(templateId);
				// check for null
				if (hts != null)
				{
					numberOfHistoryTasksForTemplate = hts.Length;
				}
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Gets the history tasks for a specific template - paged based
		/// </summary>
		/// <param name="templateId"></param>
		/// <param name="startIndex"></param>
		/// <param name="numberOfTasks"></param>
		/// <param name="phistorytaskList"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool GetHistoryTasksForTemplate(
			int templateId,
			int startIndex,
			int numberOfTasks,
			out ArrayList phistorytaskList,
			ref PError err
		)
		{
			phistorytaskList = new ArrayList();
			bool bRet = true;

			if (bRet == false)
			{
				return false;
			}

			try
			{
				CyviVia.Provisioning.Data.HistoryTask[] hts =
					CyviVia.Provisioning.Data.HistoryTask.GetByTemplateDefIdn(templateId);
				// check for null
				if (hts != null)
				{
					// loop through and get the correct number of tasks from the startIdx
					for (int i = startIndex; bRet && (i < hts.Length && i < startIndex + numberOfTasks); ++i)
					{
						PHistoryTask pht = new PHistoryTask(hts[i].IDN);
						if (pht == null || pht.Id == 0)
						{
							err = pht.Error;
							bRet = false;
						}
						else
						{
							phistorytaskList.Add(pht);
						}
					}
				}
			}
			catch (Exception e)
			{
				err = new PError(
					"L10n.Provisioning.Error.DatabaseError",
					null,
					PBL.DEBUGLOC + e.Message,
					err
				);
				bRet = false;
			}

			return bRet;
		}
		#endregion
		#region get retry count
		/// <summary>
		///  This function returns the count of the number of times that the last history task for
		///  this task/computer combination has been processed.
		/// </summary>
		/// <param name="computerIdn">the computer to retrieve data for</param>
		/// <param name="ldTaskIdn">the scheduled task to retrieve data for</param>
		/// <returns></returns>
		public static int GetRetryCount(int computerIdn, int ldTaskIdn)
		{
			int retryCount = 0;
			CyviVia.Provisioning.Data.HistoryTask ht = CyviVia.Provisioning.Data.HistoryTask.GetLast(
				computerIdn,
				ldTaskIdn
			);
			if (ht != null)
			{
				// The next retry number is one more than the newest stored one; with no history
				// task it starts at 0.
				retryCount = ht.RetryNumber + 1;
			}
			return retryCount;
		}
		#endregion
		#region get last history task
		/// <summary>
		///  This function returns the last history task for this task/computer combination
		/// </summary>
		/// <param name="computerIdn">the computer to retrieve data for</param>
		/// <param name="ldTaskIdn">the scheduled task to retrieve data for</param>
		/// <returns></returns>
		public static int GetLastHistoryTask(int computerIdn, int ldTaskIdn)
		{
			int htaskId = 0;

			try
			{
				CyviVia.Provisioning.Data.HistoryTask ht =
					CyviVia.Provisioning.Data.HistoryTask.GetLast(computerIdn, ldTaskIdn);
				if (ht != null)
				{
					htaskId = ht.IDN;
				}
			}
			catch (NullReaderException n)
			{
				throw n;
			}

			return htaskId;
		}

		/// <summary>
		/// Removes the retry table entry for this task and computer once the last history task has finished.
		/// </summary>
		/// <param name="iLDTaskIdn"></param>
		/// <param name="iComputerIdn"></param>
		/// <returns></returns>
		private static int CheckForUpdateProvRetryTableEntry(int iLDTaskIdn, int iComputerIdn)
		{
			int iRet = -1;
			PRollingLog _logStj = new PRollingLog("PHistoryTask");

			// Looks up the newest history task for the pair, which may differ from the one just
			// stopped, and deletes the retry entry only when that task has reached failed or
			// success.
			int iHistoryIdn = GetLastHistoryTask(iComputerIdn, iLDTaskIdn);
			PHistoryTask pHistoryTask = new PHistoryTask(iHistoryIdn);
			if (pHistoryTask.Id == 0)
			{
				_logStj.Log(
					PRollingLog.logLevel.ERROR,
					"Unable to find the history task used for CheckForUpdateProvRetryTableEntry"
				);
				return iRet;
			}

			//Check if Status = HistoryTaskStateType.Failed or HistoryTaskStateType.Success
			if (
				pHistoryTask.State == HistoryTaskStateType.Failed
				|| pHistoryTask.State == HistoryTaskStateType.Success
			)
			{
				//Delete Table Entry for This LDTask and ComputerIdn
				iRet = ProvisioningRetryActionEntry.DeleteRow(iLDTaskIdn, iComputerIdn);
				_logStj.Log(
					PRollingLog.logLevel.INFO,
					"ProvisioningRetryActionEntry.DeleteRow returned: " + iRet.ToString()
				);
			}

			return iRet;
		}
		#endregion
		#region provisioning API support functions
		/// <summary>
		/// This function is meant to be called by a realtime job that has found its way
		/// onto a client after an image has been laid down.
		///
		/// WARNING:  This should not be called subsequently from the HistoryTask class
		/// </summary>
		///
		/// <param name="historyTaskId"></param>
		/// <param name="state"></param>
		/// <param name="err"></param>
		///
		/// <returns></returns>
		public static bool StopTask(
			int historyTaskId,
			HistoryTaskStateType state,
			ref PError err
		)
		{
			bool bRet = true;

			CyviVia.Provisioning.Data.HistoryTask historyTask =
				CyviVia.Provisioning.Data.HistoryTask.Get(historyTaskId);
			if (historyTask == null)
			{
				err = new PError(
					"L10n.Provisioning.Error.InvalidHistoryTask",
					null,
					PBL.DEBUGLOC,
					err
				);
				bRet = false;
			}
			else
			{
				bRet = StopProvisioningJob(
					historyTask.LdTaskIdn,
					historyTask.ComputerIdn,
					historyTask.IDN,
					state,
					ref err
				);
			}
			return bRet;
		}

		/// <summary>
		/// This function is meant to be called by a realtime job that has found its way
		/// onto a client after an image has been laid down.
		/// <br/>
		/// WARNING:  This should not be called subsequently from the HistoryTask class
		/// </summary>
		///
		/// <param name="ldTaskId"></param>
		/// <param name="computerId"></param>
		/// <param name="state"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool StopTask(
			int ldTaskId,
			int computerId,
			HistoryTaskStateType state,
			ref PError err
		)
		{
			bool bRet = true;
			CyviVia.Provisioning.Data.HistoryTask historyTask =
				CyviVia.Provisioning.Data.HistoryTask.GetLast(computerId, ldTaskId);
			if (historyTask == null)
			{
				// With no history task for the pair, id 0 is passed; the state update is skipped,
				// but machine status, task status and retry cleanup still run.
				bRet = StopProvisioningJob(ldTaskId, computerId, 0, state, ref err);
			}
			else
			{
				bRet = StopProvisioningJob(
					ldTaskId,
					computerId,
					historyTask.IDN,
					state,
					ref err
				);
			}
			return bRet;
		}

		/// <summary>
		/// the common logic to both stop task functions
		/// </summary>
		/// <param name="ldTaskId"></param>
		/// <param name="computerId"></param>
		/// <param name="historyTaskId"></param>
		/// <param name="state"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		protected static bool StopProvisioningJob(
			int ldTaskId,
			int computerId,
			int historyTaskId,
			HistoryTaskStateType state,
			ref PError err
		)
		{
			PRollingLog _logStj = new PRollingLog("PHistoryTask");
			_logStj.Log(
				PRollingLog.logLevel.VERBOSE,
				"StopProvisioningJob (LDTaskId {0}, computerId {1}, historyTaskIdn {2}), state {3}",
				ldTaskId,
				computerId,
				historyTaskId,
				state
			);
			bool bRet;
			bool bRet_ALL = true;
			try
			{
				_logStj.Log(
					PRollingLog.logLevel.VERBOSE,
					"update the history task state"
				);
				PHistoryTask historyTask = new PHistoryTask(historyTaskId);
				// The row is rewritten only while the task is not yet completed, except that a
				// canceled task may still be overwritten, for example to record failed or success
				// after a cancel.
				if (
					historyTask != null
					&& historyTask.Id > 0
					&& (
						IsState_Completed(historyTask.State) == false
						|| historyTask.State == HistoryTaskStateType.Canceled
					)
				)
				{
					try
					{
						OleDbHelper.BeginTransaction();
						int iReturn = CyviVia.Provisioning.Data.HistoryTask.UpdateRow(
							historyTaskId,
							(int)state
						);
						if (OleDbHelper.IsGoodUpdateReturnValue(iReturn) == false)
						{
							err = new PError(null, null, PBL.DEBUGLOC, err);
							bRet_ALL = false;
						}
					}
					finally
					{
						OleDbHelper.CommitTransaction();
					}
				}
				// Runs even when the history task row was not updated above, so scripts for the
				// computer are cleaned whenever the requested state reads as success under the low
				// mask.
				if (IsState_Success(state))
				{
					PScriptPublish.CleanScripts(computerId);
				}

				CyviVia.ManagementSuite.Data.TaskApi taskApi =
					new CyviVia.ManagementSuite.Data.TaskApi();
				#region update the machine status

				// First check to see what the machine status is and update it if it needs to be updated.
				CyviVia.ManagementSuite.Data.MACHINE_DATA machineData;
				bRet = taskApi.GetTaskMachineData(ldTaskId, computerId, out machineData);
				if (bRet)
				{
					int machineStatus = machineData.iStatus;
					// Stays 1000 only when the state maps to none of the three reason codes, and
					// in that case the status is never written.
					int reasonCode = 1000;
					if (state == HistoryTaskStateType.Canceled)
					{
						reasonCode = ReasonCodeCanceled;
						machineStatus = MachineStatusCanceled;
					}
					else if (state == HistoryTaskStateType.Failed)
					{
						reasonCode = ReasonCodeFailed;
						machineStatus = MachineStatusFailed;
					}
					else if (state == HistoryTaskStateType.Success)
					{
						reasonCode = ReasonCodeSuccess;
						machineStatus = MachineStatusOk;
					}

					// The machine status is written only when it changes; a state other than
					// canceled, failed or success leaves the status as read, so no call is made.
					if (machineStatus != machineData.iStatus)
					{
						bRet = taskApi.SetTaskMachineStatusWithObjid(
							ldTaskId,
							computerId,
							machineStatus,
							reasonCode,
							-1
						);
						if (bRet == false)
						{
							err = new PError(
								"L10n.Provisioning.Error.UnableToModifyMachineStatus",
								null,
								PBL.DEBUGLOC,
								err
							);
							bRet_ALL = false;
						}
					}
				}
				#endregion

				#region check for the task status
				// Also need to check to see if the task has finished.
				CyviVia.ManagementSuite.Data.TASK_DATA task;
				bRet = taskApi.FindTask(ldTaskId, out task);
				if (bRet)
				{
					// Check to see if the task is still active
					if (
						(int)task.taskStatus == TaskStatusExecuting
						|| (int)task.taskStatus == TaskStatusFailed
					)
					{
						// get the first task machine before entering the loop
						int failedCount = 0;
						int successCount = 0;
						int numMachines = 0;
						bool bFirstRun = taskApi.FindFirstTaskMachine(ldTaskId, out machineData);
						while (bFirstRun)
						{
							++numMachines;

							// count the ones that are in a successful finish state
							if (machineData.iStatus == MachineStatusOk)
							{
								++successCount;
							}
							// count any failure status as a failure
							else if (
								machineData.iStatus == MachineStatusFailed
								|| machineData.iStatus == MachineStatusInactive
								|| machineData.iStatus == MachineStatusMissed
								|| machineData.iStatus == MachineStatusCanceled
								|| machineData.iStatus == MachineStatusRejected
							)
							{
								++failedCount;
							}
							bFirstRun = taskApi.FindNextTaskMachine(out machineData);
						}

						// if all machines are in a completed state then update the task state
						if ((numMachines > 0) && (numMachines == successCount + failedCount))
						{
							// check to see if all machines have the same completion status
							int newTaskState;
							if (numMachines == successCount)
							{
								newTaskState = TaskStatusCompleted;
							}
							else if (numMachines == failedCount)
							{
								newTaskState = TaskStatusCanceled;
							}
							else
							{
								newTaskState = TaskStatusFailed;
							}

							// now we need to mark the task as completed
							bRet = taskApi.SetTaskStatus(
								ldTaskId,
								(CyviVia.ManagementSuite.Data.STATUS)newTaskState
							);
							if (bRet == false)
							{
								err = new PError(null, null, PBL.DEBUGLOC, err);
								bRet_ALL = false;
							}
							// The notification is sent even when setting the task status failed.
							MBSDKConnector mbSDK = MBSDKConnector.getInstance();
							mbSDK.Update(ldTaskId.ToString(), "");
						}
					}
				}
				#endregion
			}
			catch (Exception ex)
			{
				_logStj.Log(
					PRollingLog.logLevel.ERROR,
					"exception in StopProvisioningJob! {0}",
					PBL.DEBUGLOC + ex.Message
				);
				err = new PError(null, null, PBL.DEBUGLOC + ex.Message, err);
				bRet_ALL = false;
			}

			// Clean up the retry table entry once the job is complete.
			try
			{
				int iRetVal = -1;
				iRetVal = CheckForUpdateProvRetryTableEntry(ldTaskId, computerId);

				_logStj.Log(
					PRollingLog.logLevel.VERBOSE,
					"StopProvisioningJob called CheckForUpdateProvRetryTableEntry for LDTaskId: {0} and ComputerId: {1}, returned: {2}",
					ldTaskId,
					computerId,
					iRetVal
				);
			}
			catch (Exception ex1)
			{
				string strErr = ex1.ToString();
			}

			return bRet_ALL;
		} // end StopProvisioningJob()

		/// <summary>
		/// This function stops all client targets, including the clients that have
		/// already subscribed to the task, effectively cancelling the task.
		/// </summary>
		/// <param name="ldTaskIdn"></param>
		/// <param name="state"></param>
		/// <param name="err"></param>
		/// <returns></returns>
		public static bool StopAllTasks(
			int ldTaskIdn,
			HistoryTaskStateType state,
			ref PError err
		)
		{
			// kick off the task manager to get the task
			CyviVia.ManagementSuite.Data.TaskApi taskApi =
				new CyviVia.ManagementSuite.Data.TaskApi();
			bool bRet_all = true;
			CyviVia.ManagementSuite.Data.TASK_DATA taskData;
			if (taskApi.FindTask(ldTaskIdn, out taskData))
			{
				CyviVia.ManagementSuite.Data.MACHINE_DATA machineData;
				bool bRet = taskApi.FindFirstTaskMachine(ldTaskIdn, out machineData);
				while (bRet)
				{
					// Each machine is stopped through its most recent history task for this job; a
					// failure on one machine marks the overall result but does not stop the loop.
					if (StopTask(ldTaskIdn, machineData.objid, state, ref err) == false)
					{
						bRet_all = false;
					}
					bRet = taskApi.FindNextTaskMachine(out machineData);
				}

				// Only a cancel also cancels the scheduled task; other states leave the schedule
				// running.
				if (state == HistoryTaskStateType.Canceled)
				{
					// Cancel the scheduled task as well.
					if (taskApi.CancelTask(ldTaskIdn) == false)
					{
						bRet_all = false;
					}
				}
			}
			// If the task is not found, nothing is stopped and the call still reports success.
			if (bRet_all == false)
			{
				err = new PError(null, null, PBL.DEBUGLOC, err);
			}
			return bRet_all;
		}
		#endregion

		#region PXE Dhcp Support Functions
		/// <summary>
		/// Adds a PXE boot reservation for the computer and applies the PXE configuration.
		/// </summary>
		/// <param name="ComputerId"></param>
		/// <param name="ldTaskIdn"></param>
		/// <param name="strImgPath"></param>
		internal static void StartPXEBooting(int ComputerId, int ldTaskIdn, string strImgPath)
		{
			try
			{
				OleDbHelper.BeginTransaction();
				DHCPServerInterface server = new DHCPServerInterface();
				if (server.Initialize(false) == 0)
				{
					if (server.addReservation(ComputerId, ldTaskIdn, strImgPath, "") == 0)
					{
						server.DoPXEConfiguration();
					}
				}
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
		}

		/// <summary>
		/// Removes the PXE boot reservation for the computer and applies the PXE configuration.
		/// </summary>
		/// <param name="ComputerId"></param>
		internal static void StopPXEBooting(int ComputerId)
		{
			try
			{
				OleDbHelper.BeginTransaction();
				DHCPServerInterface server = new DHCPServerInterface();
				if (server.Initialize(false) == 0)
				{
					if (server.removeReservation(ComputerId) == 0)
					{
						server.DoPXEConfiguration();
					}
				}
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
		}
		#endregion
		#region HistoryTaskState functions

		/// <summary>
		/// The low 12 bits hold the base state, so a value carrying extra flags in the higher bits
		/// still compares equal to Success, Failed or Canceled.
		/// </summary>
		internal static int HistoryTaskState_Mask_A = 0x00000FFF;
		internal static int HistoryTaskState_Mask_B = 0x00FFF000;

		public static bool IsState_Failed(HistoryTaskStateType state)
		{
			if (((int)state & HistoryTaskState_Mask_A) == (int)HistoryTaskStateType.Failed)
			{
				return true;
			}
			return false;
		}

		public static bool IsState_Success(HistoryTaskStateType state)
		{
			if (((int)state & HistoryTaskState_Mask_A) == (int)HistoryTaskStateType.Success)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Canceled counts as completed, but StopProvisioningJob still lets a canceled task be
		/// overwritten.
		/// </summary>
		public static bool IsState_Completed(HistoryTaskStateType state)
		{
			int val = ((int)state & HistoryTaskState_Mask_A);
			if (
				val == (int)HistoryTaskStateType.Success
				|| val == (int)HistoryTaskStateType.Failed
				|| val == (int)HistoryTaskStateType.Canceled
			)
			{
				return true;
			}
			return false;
		}
		#endregion

		#endregion
	}
}
