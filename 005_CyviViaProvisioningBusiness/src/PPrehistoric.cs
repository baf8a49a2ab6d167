using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using CyviVia.Provisioning.Data;

using CyviVia.ManagementSuite.Data;

namespace CyviVia.Provisioning.Business
{
	using global::ProvisioningInterfaces;
	/// <summary>
	/// Builds the per-device history for one task run from a flattened template: one history task
	/// row, one history entry per action or condition, and the variables that apply to each.
	/// </summary>
	public class PPreHistoric
	{
        private static PRollingLog _log;
        /// <summary>
        /// Created lazily on first use so the log level is read from the ini file only when
        /// something is logged.
        /// </summary>
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("PreHistoric");
                }
                return _log;
            }
        }

		#region Helper Methods
		/// <summary>
		/// Later calls with the same variable name replace earlier entries, so the order of calls
		/// sets precedence. If ReadAll fails, nothing is added and the dictionary keeps what it
		/// had.
		/// </summary>
		protected static void GetVariables( PVariable.Source_Type type, int object_idn, HybridDictionary variables )
		{
			ArrayList varList = new ArrayList();
			PError err = new PError();
			if( PVariable.ReadAll( type, object_idn, out varList, ref err ) )
				foreach( PVariable pvar in varList )
					variables[pvar.Name] = pvar;
		}


		/// <summary>
		/// Precedence runs from lowest to highest: admin, console user, template, task, device. A
		/// name defined at device level wins over the same name anywhere else. history_task_idn is
		/// not used in the lookup.
		/// </summary>
		private static HybridDictionary GatherGlobalPVariableList( int ConsoleUser_Idn, int template_idn, int ld_task_idn, int history_task_idn, int device_idn)
		{
			//Build a collection of unique variables.

			HybridDictionary pvarDictionary = new HybridDictionary( false ); // New, unsorted variable dictionary.

			// Admin values go in first so every later source can override them.
			GetVariables( PVariable.Source_Type.ConsoleUser, Convert.ToInt32(UserEnum.Admin), pvarDictionary );	// First fill in the Admin level variables
			GetVariables( PVariable.Source_Type.ConsoleUser, ConsoleUser_Idn, pvarDictionary );		// Overwrite/replace w/ ConsoleUser specific variables first.
			GetVariables( PVariable.Source_Type.Template, template_idn, pvarDictionary );				// Fill-in/Overwrite/Replace w/ Template specific variables first.
			GetVariables( PVariable.Source_Type.LdTask, ld_task_idn, pvarDictionary );	// Fill-in/Overwrite/Replace w/ LTask specific variables.
			GetVariables( PVariable.Source_Type.Device, device_idn, pvarDictionary );	//Fill-in/Overwrite/Replace w/ Device specific variables.
			return pvarDictionary;
		}


		/// <summary>
		/// Object id 0 marks a history variable as global rather than tied to one history entry.
		/// </summary>
		protected static void InsertGlobalVariables( int history_task_idn, int device_idn, HybridDictionary pvarDictionary )
		{
			//Use the global bit && level==0 to denote a global history variable instance.

			InsertVariables( history_task_idn, 0, device_idn, pvarDictionary );

		}


		/// <summary>
		/// Only the variables attached to this one action order; no inherited levels are merged in.
		/// </summary>
		private static HybridDictionary GatherFlowPVariableList( int action_order_idn )
		{
			HybridDictionary pvarDictionary = new HybridDictionary( false ); // New, unsorted dictionary.
			GetVariables( PVariable.Source_Type.Flow, action_order_idn, pvarDictionary );		
			return pvarDictionary;
		}


		private static void InsertFlowVariables( int history_task_idn, int history_entry_idn, int device_idn, HybridDictionary pvarDictionary )
		{
			InsertVariables( history_task_idn, history_entry_idn, device_idn, pvarDictionary );

		}


		/// <summary>
		/// Each value is resolved for the given device before it is stored. A failed Add is not
		/// checked, so the remaining variables are still inserted.
		/// </summary>
		protected static void InsertVariables( int task_idn, int object_idn, int device_idn, HybridDictionary hdVariables )
		{
			IDictionaryEnumerator ie = hdVariables.GetEnumerator();
			while(ie.MoveNext()) 
			{
				PError err = new PError();
				PVariable pvar = (PVariable) ie.Value;

                PHistoryVariable.Add(task_idn, object_idn, pvar.Name, pvar.GetFinalizedValue(device_idn), pvar.TransformType, ref err);
			}
		}
		#endregion // Helper Methods


		/// <summary>
		/// Uses -1 as the console user, so only admin, template, task and device variables are
		/// gathered.
		/// </summary>
		public static PHistoryTask Historicalize( int template_idn, int ld_task_idn, int device_idn )
		{
			return Historicalize( -1, template_idn, ld_task_idn, device_idn );
		}


		/// <summary>
		/// Returns null, and writes nothing, when the template is not flattened. On an exception,
		/// or a failed commit, the transaction is rolled back in the finally block; on an
		/// exception null is returned.
		/// </summary>
		public static PHistoryTask Historicalize( int console_user_idn, int template_idn, int ld_task_idn, int device_idn )
		{
			PTemplate template = new PTemplate( template_idn );
			PHistoryTask history_task = null;
			bool fSuccess = template.IsFlattened();

			if (fSuccess == true)
			{
				try
				{
					//Encapsulated in a standard relational database transaction.

					CyviVia.Provisioning.Data.OleDbHelper.BeginTransaction();

					// Create the new top level HistoryTask record.
					history_task = new PHistoryTask();
					history_task.ComputerId = device_idn;
					history_task.LDTaskId = ld_task_idn;
					history_task.TemplateId = template_idn;
					// The retry count is read before this record commits, so it reflects the
					// earlier runs for this device and task only.
					history_task.RetryNumber = PHistoryTask.GetRetryCount(device_idn, ld_task_idn);
					history_task.State = (HistoryTaskStateType)HistoryTaskStateType.Waiting;
					fSuccess = history_task.Commit();
                    
                    
                    // The -1 values stand for "no enable override found" and are only read when
                    // foundOverride is true.
                    ProvisioningRetryActionEntry[] retryActions = null;
                    bool foundOverride = false;
                    bool foundDisable = false;
                    int iSectionToOverride = -1;
                    int iActionToOverride = -1;
                    int iConditionalActionToOverride = -1;
                    int iActionOverrideValue = -1;

                    List<ProvisioningRetryActionEntry> disableRetryActions = new List<ProvisioningRetryActionEntry>();

                    try
                    {
                        // Any exception here is treated as "no retry entries" and the history is
                        // built without skips.
                        retryActions = ProvisioningRetryActionEntry.Get(ld_task_idn, device_idn);

                        if ((retryActions != null) && (retryActions.Length > 0))
                        {
                            // Found some retry actions for this ld_task_id
                            log.Log(PRollingLog.logLevel.VERBOSE, "Provisioning Retry Action entry found");

                            foreach (ProvisioningRetryActionEntry retryAction in retryActions)
                            {
                                // Only the last ENABLE entry found is kept, because each one
                                // overwrites the override fields.
                                if (retryAction.ActionStateOverride == 0)
                                {
                                    // 0 = ENABLE. There can only be one of these, but if there are multiple, then it is a programming error creating the entries so just handle the first one.
                                    foundOverride = true;
                                    iSectionToOverride = retryAction.ProvSectionDefIdn;
                                    iActionToOverride = retryAction.ActionOrder;
                                    iConditionalActionToOverride = retryAction.ConditionalActionOrder;
                                    iActionOverrideValue = retryAction.ActionStateOverride;

                                    log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Provisioning Retry Action values are->" +
                                        $" iSectionToOverride:{iSectionToOverride}, iActionToOverride: {iActionToOverride}, iConditionalActionToOverride: {iConditionalActionToOverride}," +
                                        $" iActionOverrideValue: {iActionOverrideValue}"));
                                }
                                else if (retryAction.ActionStateOverride == 10)
                                {
                                    // 10 = DISABLE. Right now this just works for top-level section actions in the root (where SectionOrder === ActionOrder).
                                    // So if you define a DISABLE anywhere else it will just be ignored and the original action will be run whenever you get towards the end of the Provisioning script.
                                    // In order to handle Disable of actions that are conditional, to lower sections of the XTP, where the conditional section is reached
                                    // we need to check if parent section has any disable actions and mark the child action as skipping.
                                    foundDisable = true;
                                    // Contains uses the entry type's equality, so duplicates are
                                    // only filtered if that type defines it; otherwise each
                                    // instance is added.
                                    if (!disableRetryActions.Contains(retryAction))
                                    {
                                        disableRetryActions.Add(retryAction); // List of actions that are disable retry in the original xtp
                                        log.Log(PRollingLog.logLevel.VERBOSE, $"Provisioning Disable Action added values are->" +
                                       $" iSectionToDoDisable:{ retryAction.ProvSectionDefIdn}, iActionToDisable: { retryAction.ActionOrder}, iConditionalActionToDisable: {retryAction.ConditionalActionOrder}," +
                                       $" iDisableActionOverrideValue: { retryAction.ActionStateOverride}");                                        
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // It wasn't in the _RetrySectionEntries table, so there are no Retry specific steps to setup in the _ProvisioningHistoryEntries
                        string message = ex.ToString();
                    }
                    // If the history task commit failed, no entries are built, but global
                    // variables are still inserted below.
                    if (fSuccess == true)
                    {
                        // The first committed entry, whether action, condition or conditional
                        // child, becomes the history task's starting entry.
                        bool fHistoryTaskEntryIdNeedUpdate = true;

                        foreach (PSection section in template.Child)
                        {
                            foreach (PTree entry in section.Child)
                            {
                                if ((fSuccess == true) && (entry.NodeType == PTree.ElementNodeType.Action))
                                {
                                    PAction flow_entry = (PAction)entry;
                                    PHistoryEntry history_entry = new PHistoryEntry();

                                    CyviVia.Provisioning.Data.ActionOrder ao = PAction.ActionOrder_Get(flow_entry.Id);
                                    if (null != ao)
                                    {
                                        history_entry.ActionId = ao.EntryIdn;  // <-- Fill-in the foreign ActionOrder key (from TEMPLATE data).
                                        // Mirrored data from the original template.
                                        history_entry.SectionId = flow_entry.SectionId;
                                        history_entry.SectionOrder = flow_entry.SectionOrder;
                                        // Miscellaneous 
                                        history_entry.HistoryTaskId = history_task.Id;
                                        // Only root-level disables match here
                                        // (ConditionalActionOrder == -1). Disables aimed at
                                        // conditional children are handled in the conditional
                                        // block.
                                        if (foundDisable) // if a retry has the section/action/conditional set to DISABLE, then don't run this section/action
                                        {
                                            foreach(ProvisioningRetryActionEntry retryAction in disableRetryActions)
                                            {
                                                if (flow_entry.SectionId == retryAction.ProvSectionDefIdn &&
                                                    flow_entry.SectionOrder == retryAction.ActionOrder &&
                                                    retryAction.ConditionalActionOrder == -1)
                                                {
                                                    // Setting this action state as SKIP (it's disable)
                                                    history_entry.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;

                                                    log.Log(PRollingLog.logLevel.VERBOSE, $"Disable action check 1 - Provisioning DISABLE Action for HistoryTaskId: {history_entry.HistoryTaskId}," +
                                                        $" setting SectionId/ActionId/SectionOrder {history_entry.SectionId}/{history_entry.ActionId}/{history_entry.SectionOrder} state to SKIPPING");
                                                }
                                            }
                                        }
                                        // The override check runs after the disable check, so an
                                        // entry can be set to SKIPPING by either or both. Nothing
                                        // here sets a state back to running.
                                        if (foundOverride == true)
                                        {
                                            // if a retry has section/action higher up in the provisioning process, we need to skip any preceding section actions
                                            if (flow_entry.SectionId < iSectionToOverride)
                                            {
                                                // Setting this action state as SKIP (it's special for the retry)
                                                history_entry.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;

                                                log.Log(PRollingLog.logLevel.VERBOSE, $"Action check 1 - Provisioning Retry Action for HistoryTaskId: {history_entry.HistoryTaskId}," +
                                                    $" setting SectionId/ActionId/SectionOrder {history_entry.SectionId}/{history_entry.ActionId}/{history_entry.SectionOrder} state to SKIPPING");
                                            }
                                            // if a retry has the section/action set, then don't run any section/action that occurs before that action
                                            else if ((flow_entry.SectionId == iSectionToOverride) &&
                                                    (flow_entry.SectionOrder < iActionToOverride))
                                            {
                                                // Setting this action state as SKIP (it's special for the retry)
                                                history_entry.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;

                                                log.Log(PRollingLog.logLevel.VERBOSE, $"Action check 2 - Provisioning Retry Action for HistoryTaskId: {history_entry.HistoryTaskId}," +
                                                    $" setting SectionId/ActionId/SectionOrder {history_entry.SectionId}/{history_entry.ActionId}/{history_entry.SectionOrder} state to SKIPPING");
                                            }
                                        }
                                        // Variables are inserted even if this commit failed, using
                                        // whatever Id the entry has.
                                        fSuccess = history_entry.Commit();
                                        HybridDictionary varList = GatherFlowPVariableList(flow_entry.Id);
                                        InsertFlowVariables(history_task.Id, history_entry.Id, device_idn, varList);

                                        // After the first HistoryEntry commits, we need to make sure the HistoryTaskEntry field is updated

                                        if (fSuccess == true && fHistoryTaskEntryIdNeedUpdate == true)
                                        {
                                            history_task.HistoryEntryId = history_entry.Id;
                                            fSuccess = history_task.Commit();
                                            fHistoryTaskEntryIdNeedUpdate = false;
                                        }
                                    } // if (null != ao)
                                }//if ( entry.NodeType == PTree.ElementNodeType.Action)

                                // Setup the history entries for a conditional section of the template.
                                if ((fSuccess == true) && (entry.NodeType == PTree.ElementNodeType.Condition))
                                {
                                    PCondition flow_entry = (PCondition)entry;
                                    PHistoryEntry history_entry = new PHistoryEntry();
                                    bool retryStartsHere = false;

                                    CyviVia.Provisioning.Data.ActionOrder ao = PCondition.ActionOrder_Get(flow_entry.Id);
                                    if (null != ao)
                                    {
                                        history_entry.CondtionId = ao.EntryIdn;  // <-- Fill-in the foreign ActionOrder key (from TEMPLATE data).
                                        // Mirrored data from the original template.
                                        history_entry.SectionId = flow_entry.SectionId;
                                        history_entry.SectionOrder = flow_entry.SectionOrder;
                                        // Miscellaneous 
                                        history_entry.HistoryTaskId = history_task.Id;
                                        // need to process disable retry here
                                        if (foundDisable)
                                        {
                                            // This matches on the ActionOrder row's section id,
                                            // while action entries match on flow_entry.SectionId.
                                            int sectionOrder = entry.SectionOrder;
                                            int sectionIdn = ao.SectionIdn;

                                            foreach (ProvisioningRetryActionEntry retryAction in disableRetryActions)
                                            {
                                                if (sectionIdn == retryAction.ProvSectionDefIdn &&
                                                    sectionOrder == retryAction.ActionOrder &&
                                                    retryAction.ConditionalActionOrder == -1)
                                                {
                                                    // Setting this action state as SKIP (it's disable)
                                                    history_entry.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;
                                                    // Stops at the first match; the log line that the
                                                    // action branch writes is not written here.
                                                    break;
                                                }
                                            }
                                        }
                                        if (foundOverride == true)
                                        {
                                            // if a retry has section/action higher up in the provisioning process, we need to skip any preceding section actions
                                            if (history_entry.SectionId < iSectionToOverride)
                                            {
                                                // Setting this action state as SKIP (it's special for the retry)
                                                history_entry.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;
                                                log.Log(PRollingLog.logLevel.VERBOSE, $"Conditional check 1 - Provisioning Retry Action for HistoryTaskId: {history_entry.HistoryTaskId}," +
                                                    $" setting SectionId/ActionId/SectionOrder {history_entry.SectionId}/{history_entry.ActionId}/{history_entry.SectionOrder} state to SKIPPING");

                                                retryStartsHere = true;
                                            }
                                            else if ((history_entry.SectionId == iSectionToOverride) &&
                                                (history_entry.SectionOrder < iActionToOverride))
                                            {
                                                // Setting this action state as SKIP (it's special for the retry)
                                                history_entry.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;
                                                log.Log(PRollingLog.logLevel.VERBOSE, $"Conditional check 2 - Provisioning Retry Action for HistoryTaskId: {history_entry.HistoryTaskId}," +
                                                    $" setting SectionId/ActionId/SectionOrder {history_entry.SectionId}/{history_entry.ActionId}/{history_entry.SectionOrder} state to SKIPPING");

                                                // Need this history_entry state check for checking condition Else action disable
                                                retryStartsHere = true;
                                            }
                                        }
                                        fSuccess = history_entry.Commit();

                                        // After the first HistoryEntry commits, we need to make sure the HistoryTaskEntry field is updated

                                        if (fSuccess == true && fHistoryTaskEntryIdNeedUpdate == true)
                                        {
                                            history_task.HistoryEntryId = history_entry.Id;
                                            fSuccess = history_task.Commit();
                                            fHistoryTaskEntryIdNeedUpdate = false;
                                        }

                                        // Handle as separate if() block as we need to process the state of history_entry                                    
                                        foreach (PTree actionNode in flow_entry.Child)
                                        {
                                            if ((fSuccess == true) && (actionNode.NodeType == PTree.ElementNodeType.Action))
                                            {
                                                // Covers both conditional "then" and "else" blocks.
                                                PAction flow_entry2 = (PAction)actionNode;
                                                PHistoryEntry history_entry2 = new PHistoryEntry();

                                                CyviVia.Provisioning.Data.ActionOrder ao2 = PAction.ActionOrder_Get(flow_entry2.Id);
                                                if (null != ao2)
                                                {
                                                    history_entry2.ActionId = ao2.EntryIdn;  // <-- Fill-in the foreign ActionOrder key (from TEMPLATE data).
                                                    // Mirrored data from the original template.
                                                    history_entry2.SectionId = flow_entry2.SectionId;
                                                    history_entry2.SectionOrder = flow_entry2.SectionOrder;
                                                    // Miscellaneous 
                                                    history_entry2.HistoryTaskId = history_task.Id;

                                                    // Only used in log text, to tell then-block children
                                                    // from else-block children.
                                                    string condition = "IF";
                                                    int actionOrder = history_entry2.SectionOrder;
                                                    // For the else condition of an provisioning action, 
                                                    // the action order mismatch the EXP file, so resetting order
                                                    if (flow_entry.ConditionType == Condition_Type.Else)
                                                    {
                                                        actionOrder = (history_entry2.SectionOrder + 1);
                                                        condition = "ELSE";
                                                    }

                                                    if (foundDisable)
                                                    {
                                                        // We need to match any to-be-disabled child action, so that it wont run when user retries
                                                        foreach (ProvisioningRetryActionEntry retryAction in disableRetryActions)
                                                        {
                                                            // The match uses the parent condition's order and
                                                            // the child's adjusted order, within the parent
                                                            // condition's section.
                                                            if ((flow_entry.SectionId == retryAction.ProvSectionDefIdn) &&
                                                                (flow_entry2.parent.SectionOrder == retryAction.ActionOrder) &&
                                                                ((actionOrder == retryAction.ConditionalActionOrder)))
                                                            {
                                                                // Setting this action state as SKIPPING (it's disable)                                                                
                                                                history_entry2.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;
                                                                log.Log(PRollingLog.logLevel.VERBOSE, $"{condition} Conditional Disable action check 3 - Provisioning DISABLE Action for HistoryTaskId: {history_entry2.HistoryTaskId}," +
                                                                    $" setting SectionId/ActionId/SectionOrder {history_entry2.SectionId}/{history_entry2.ActionId}/{actionOrder} state to SKIPPING");
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    if (foundOverride == true)
                                                    {
                                                        // If the parent condition came before the override
                                                        // point, every child of that condition is skipped.
                                                        if (retryStartsHere)
                                                        {
                                                            history_entry2.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;
                                                            log.Log(PRollingLog.logLevel.VERBOSE, $"{condition} Conditional check 3 - Provisioning Retry Action for HistoryTaskId: {history_entry2.HistoryTaskId}," +
                                                                $" setting SectionId/ActionId/SectionOrder {history_entry2.SectionId}/{history_entry2.ActionId}/{history_entry2.SectionOrder} state to SKIPPING");
                                                        }
                                                        else if ((flow_entry2.parent.SectionOrder == iActionToOverride) &&
                                                            (actionOrder != 0) &&
                                                            (actionOrder < iConditionalActionToOverride))
                                                        {
                                                            history_entry2.State = (HistoryEntryStateType)HistoryEntryStateType.SKIPPING;
                                                            log.Log(PRollingLog.logLevel.VERBOSE, $"{condition} Conditional check 4 - Provisioning Retry Action for HistoryTaskId: {history_entry2.HistoryTaskId}," +
                                                                $" setting SectionId/ActionId/SectionOrder {history_entry2.SectionId}/{history_entry2.ActionId}/{actionOrder} state to SKIPPING");
                                                        }
                                                    }
                                                    fSuccess = history_entry2.Commit();
                                                    HybridDictionary varList = GatherFlowPVariableList(flow_entry2.Id);
                                                    InsertFlowVariables(history_task.Id, history_entry2.Id, device_idn, varList);

                                                    // After the first HistoryEntry commits, we need to make sure the HistoryTaskEntry field is updated

                                                    if (fSuccess == true && fHistoryTaskEntryIdNeedUpdate == true)
                                                    {
                                                        history_task.HistoryEntryId = history_entry2.Id;
                                                        fSuccess = history_task.Commit();
                                                        fHistoryTaskEntryIdNeedUpdate = false;
                                                    }
                                                } // null != ao2
                                            }//if ( entry2.NodeType == PTree.ElementNodeType.Action)
                                        } // foreach... flow_entry.Child
                                    }//if ( null != ao ) 
                                } // Conditional
                            }// foreach...
                        }// foreach...
                    }

                    // Setup the global varibale history.
                    HybridDictionary pvarDictionary = GatherGlobalPVariableList(console_user_idn, template_idn, ld_task_idn, history_task.Id, device_idn);
					InsertGlobalVariables( history_task.Id, device_idn, pvarDictionary );


					if (fSuccess == true)
					{
						// Now regulate the Provisioning TaskAPI machine state to "new"
						TaskApi taskApi = new TaskApi();
						// Resets the task machine status to 0 ("new") for this device so the run
						// starts fresh. It is only called when every commit succeeded.
						fSuccess = taskApi.SetTaskMachineStatusWithObjid(ld_task_idn, device_idn, 0, -1, -1);
					}

					// All done...!
					return history_task;

				}
				catch
				{
					fSuccess = false;
					history_task = null;
				}
				finally
				{
					// Commits only when every step succeeded; after a failed commit or an
					// exception the rows already written are rolled back.
					if (fSuccess == true)
					{
						CyviVia.Provisioning.Data.OleDbHelper.CommitTransaction();
					}
					else
					{
						CyviVia.Provisioning.Data.OleDbHelper.RollbackTransaction();
					}
				}
			}

			return history_task;
		}


	}


}
