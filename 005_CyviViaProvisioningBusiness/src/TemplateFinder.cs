/*
 * Works out which provisioning template and task apply to a computer, and maps hardware
 * identifiers (MAC address, BIOS serial number, AMT GUID) to computer IDs in the database.
 * GetTemplateForServer and GetProvisioningTaskForComputer both lead into
 * GetProvisioningTaskForComputerEx. That method first looks for a legacy pull task whose
 * configuration bytes hold the template ID, then for a package-based task whose package settings
 * name the template. For package tasks the template goes through EnsureFlattened and then
 * EnsureFrozen, and can then be historicalized, with the package rewritten to point at the locked
 * copy. All members are static and share one lazily created rolling log.
 */
using System;
using CyviVia.ManagementSuite.Data;
using System.Data;
using CyviVia.Provisioning.Data;
using System.Collections;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class TemplateFinder
    {
        /// <summary>
        /// Package setting key that holds the template ID; it is read when resolving a
        /// package-based task and rewritten after historicalizing.
        /// </summary>
        private const string TemplateIDName = "TemplateID";
        private static PRollingLog _log = null;        
        /// <summary>
        /// Zero means "nothing found" for both template and task IDs throughout the class.
        /// </summary>
        protected const int  INVALID_TEMPLATE_IDN = 0;
        /// <summary>
        /// Created on first read and writes to log\Provisioning\TemplateFinder.log under the
        /// install path; assigning null makes the next read create a fresh log.
        /// </summary>
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("TemplateFinder");
                    _log.LogPath = InstallInfo.InstallPath + "\\log\\Provisioning\\TemplateFinder.log";
                }
                return _log;
            }
            set { _log = value; } 
        }
        public TemplateFinder()
        {            
        }

        /// <summary>
        /// Returns the template ID of the computer's provisioning task, or 0 when the computer ID
        /// is not positive or no task resolves; taskIDN is 0 in those failure cases.
        /// </summary>
        public static int GetTemplateForServerEx(int computerIDN, bool bNewHistoricalize, out  int taskIDN, bool changeMachineStatus)
        {
            taskIDN = INVALID_TEMPLATE_IDN;

            log.Log(PRollingLog.logLevel.DEBUGGING, "GetTemplateForServer,computerIDN {0}", computerIDN);
            if (computerIDN <= 0)
            {
                log.Log(PRollingLog.logLevel.ERROR, "Invalid computerIDN: {0}", computerIDN );
                return INVALID_TEMPLATE_IDN;
            }

            ProvisioningTaskInfo task = new ProvisioningTaskInfo();
            // The out parameter replaces the task constructed above. On the package path,
            // task.templateId is the frozen copy's ID only when bNewHistoricalize is true;
            // otherwise it is the ID stored in the package.
            taskIDN = GetProvisioningTaskForComputerEx(computerIDN, bNewHistoricalize, out task, changeMachineStatus);

            if ( taskIDN <= 0 )
            {
                log.Log(PRollingLog.logLevel.INFO, "couldn't find task for computer {0}", computerIDN);
                return INVALID_TEMPLATE_IDN;
            }
            
            return task.templateId;
        }
        
        /// <summary>
        /// Same lookup with changeMachineStatus fixed to true.
        /// </summary>
        public static int GetTemplateForServer(int computerIDN, bool bNewHistoricalize, out int taskIDN)
        {
            return GetTemplateForServerEx(computerIDN, bNewHistoricalize, out taskIDN, true);
        }

        /// <summary>
        /// Each read obtains a new connection from GetFresh, so the caller has to dispose it, as
        /// the parameterless query overload does with using.
        /// </summary>
        protected static CyviVia.ManagementSuite.Database.CyviViaDatabase Database
        {
            get
            {
                return CyviVia.ManagementSuite.Database.CyviViaDatabase.GetFresh();
            }
        }

        /// <summary>
        /// Collects unique computer IDs matching any of the identifiers, in the order they are
        /// first found; the result is an empty array when nothing matches or sids is empty.
        /// </summary>
        public static int[] GetComputerId(ServerIdentifier[] sids)
        {
            int retCount = 0;
            ArrayList alRetVal = new ArrayList();

            for (int i = 0; i < sids.Length; i++)
            {

                ServerIdentifier sid = sids[i];
                // Each identifier type is looked up only when its Utilities switch is on; a
                // disabled type hits continue, and types not listed are ignored. Every helper adds
                // through AddNewComputerIDN, so an ID found by several identifiers appears once.
                switch (sid.sit)
                {
                    case ServerIdentifierType.MACAddress:
                        if (!Utilities.UseMacAddressIdentifier)
                            continue;

                        retCount+=GetComputersForMACAddress(sid.sIdentifier, ref alRetVal);
                        break;
                    case ServerIdentifierType.SerialNumber:
                        if (!Utilities.UseSerialNumberIdentifier)
                            continue;

                        retCount += GetComputersForSerialNumber(sid.sIdentifier, ref alRetVal);
                        break;
                    case ServerIdentifierType.AMT_GUID:
                        if (!Utilities.UseAMTGUIDIdentifier)
                            continue;

                        retCount += GetComputersForAMTGUID(sid.sIdentifier, ref alRetVal);
                        break;
                }                
            }

            // retCount is an int, so GetType() yields typeof(int) and ToArray builds an int[] from
            // the boxed values; the count itself plays no part here.
            return (int[])alRetVal.ToArray(retCount.GetType());

        }

        /// <summary>
        /// Finds computers whose bound adapter or network software reports this MAC address,
        /// passing the same value to both placeholders. Returns how many new IDs were added, or 0
        /// when the query throws.
        /// </summary>
        static private int GetComputersForMACAddress(string sMAC, ref ArrayList alIDNs)
        {
            int iRetVal = 0;

            string sql =
@"with IP as ( select distinct computer_idn from BoundAdapter where PhysAddress = ? UNION ALL select distinct computer_idn from NetworkSoftware where NicAddress = ? ) select distinct computer_idn from IP";

            try
            {
                DataTable dt = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteDataTableP(sql, new object[] { sMAC, sMAC });

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    int iNewID = IntHelper(dt.Rows[i]["COMPUTER_IDN"]);
                    if (AddNewComputerIDN(ref alIDNs, iNewID))
                        iRetVal++;
                }

            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, "An exception happened: [{0}]", ex.Message );

                return 0;
            }

            // A MAC address matching more than three new computers is not used to identify any.
            // For example, if five new IDs were appended, RemoveRange(Count - 5, 5) removes
            // exactly those from the end and the method reports 0.
            if (iRetVal > 3)
            {
                alIDNs.RemoveRange(alIDNs.Count - iRetVal, iRetVal);
                return 0;
            }

            return iRetVal;
        }

        /// <summary>
        /// Serial number and AMT GUID lookups both pass the identifier as a query parameter through
        /// the params overload of GetComputerIdnsWithQuery.
        /// </summary>
        static private int GetComputersForSerialNumber(string sSerial, ref ArrayList alIDNs)
        {
            string sQuery = "Select Computer_Idn from Bios where SerialNum = ?";
            return GetComputerIdnsWithQuery(sQuery, ref alIDNs, sSerial);
        }

        static private int GetComputersForAMTGUID(string sGUID, ref ArrayList alIDNs)
        {
            string sQuery = "Select Computer_Idn from Computer where AMTGuid = ?";
            return GetComputerIdnsWithQuery(sQuery, ref alIDNs, sGUID);
        }

        /// <summary>
        /// Runs the query text unchanged on a fresh connection, which the using block disposes; any
        /// exception is swallowed and reported as 0 added IDs.
        /// </summary>
        static private int GetComputerIdnsWithQuery(string sQuery, ref ArrayList alIDNs)
        {
            int iRetVal = 0;
            
            try
            {
                using (CyviVia.ManagementSuite.Database.CyviViaDatabase db = Database)
                {
                    DataTable dt = db.ExecuteDataTable(sQuery);                    

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        int iNewID = IntHelper(dt.Rows[i]["COMPUTER_IDN"]);
                        if (AddNewComputerIDN(ref alIDNs, iNewID))
                            iRetVal++;
                    }

                }
            }
            catch (Exception)
            {
                iRetVal = 0;
            }

            return iRetVal;
        }

        /// <summary>
        /// Parameterized variant that uses the shared DBCache connection; returns the number of IDs
        /// not already in the list, or 0 when the query throws.
        /// </summary>
        static private int GetComputerIdnsWithQuery(string sQuery, ref ArrayList alIDNs, params object[] parameters)
        {
            int iRetVal = 0;
            try
            {
                DataTable dt = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteDataTableP(sQuery, parameters);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The column is looked up by the name COMPUTER_IDN; IntHelper turns a null or
                    // non-integer value into 0, which is then added like any other ID.
                    int iNewID = IntHelper(dt.Rows[i]["COMPUTER_IDN"]);
                    if (AddNewComputerIDN(ref alIDNs, iNewID))
                        iRetVal++;
                }
            }

            catch (Exception)
            {
                iRetVal = 0;
            }

            return iRetVal;
        }

        /// <summary>
        /// Public entry that never historicalizes; returns the task ID (0 when none resolves), with
        /// info carrying the matching template ID.
        /// </summary>
        public static int GetProvisioningTaskForComputer(int computerIdn, out ProvisioningTaskInfo info)
        {
            return GetProvisioningTaskForComputerEx(computerIdn, false, out info, true);			
        }

        /// <summary>
        /// Returns the task ID and fills info, or returns 0. Legacy "Server Provisioning" pull
        /// tasks take precedence, and package-based tasks are searched only when no legacy task
        /// exists.
        /// </summary>
        private static int GetProvisioningTaskForComputerEx(int computerIdn, bool bNewHistoricalize, out ProvisioningTaskInfo info, bool changeMachineStatus)
        {
			info.templateId = 0;			
			info.taskId = 0;

            int iRetVal = INVALID_TEMPLATE_IDN;
            
            log.Log(PRollingLog.logLevel.DEBUGGING, "GetProvisioningTaskForComputer.computerIdn {0}", computerIdn);

            string exeType = "Server Provisioning";
            ProvisioningClientRequest clientRequest = new ProvisioningClientRequest();

            // A null table means the lookup itself failed, while an empty table means there is no
            // legacy task.
            DataTable dtTasks = clientRequest.FindPullTasksForExeTypeAndComputer(exeType, computerIdn);

            //if query doesn't execute, abort.
            if (dtTasks == null)
            {
                log.Log(PRollingLog.logLevel.ERROR, "null returned when lookup task.");
                return INVALID_TEMPLATE_IDN;
            }

            //found legacy task.
            if (dtTasks.Rows.Count > 0)
            {
                // When several legacy tasks match, the last row is used.
                int taskRow = dtTasks.Rows.Count - 1;
                iRetVal = IntHelper(dtTasks.Rows[taskRow]["LD_TASK_IDN"]);
                info.taskId = iRetVal;
                // The template ID is the first four bytes of Cfg_Params, read as an Int32 in the
                // platform's byte order.
                info.templateId = BitConverter.ToInt32((byte[])dtTasks.Rows[taskRow]["Cfg_Params"], 0);
				log.Log(PRollingLog.logLevel.VERBOSE, "info.taskId {0}.info.templateId {1}", info.taskId, info.templateId);
                return iRetVal;
            }
			
            //Did not find legacy task.  Tryind new style task.						
			int iProvPackage = 0;
			// A positive result is the task ID, and iProvPackage then receives the ID of the
			// package.
			iRetVal = clientRequest.FindPullTasksForProvisioningPackageType(computerIdn, 15, out iProvPackage);

			if (iRetVal > 0)
			{					
				//package based task

				Package provPackage = new Package(iProvPackage);
				info.taskId = iRetVal;
				// The package stores the template ID as a setting value, converted to int here.
				info.templateId = Convert.ToInt32(provPackage._PackageData.FindSetting(TemplateIDName));

				int origTemplateIdn = info.templateId;

				// A template with ID 0 passes through EnsureFlattened unchanged, so the Id check
				// below also catches a package without a usable template ID.
				PTemplate template = EnsureFlattened(new PTemplate(info.templateId));

				if (template == null || template.Id == 0)
				{
					log.Log(PRollingLog.logLevel.ERROR, "An error occured flattening template.  Task: {0}, Machine {1}, template {2} failed.", info.taskId, computerIdn, info.templateId);
					return INVALID_TEMPLATE_IDN;
				}

				PError err = new PError();
				// Freezing runs on the flattened result, so the locked copy is a flattened one.
				template = EnsureFrozen(template, ref err);

				if (template == null || template.Id==0)
				{
					log.Log(PRollingLog.logLevel.ERROR, "An error occured locking template.  Task: {0}, Machine {1}, template {2} failed.", info.taskId, computerIdn, info.templateId);
					return INVALID_TEMPLATE_IDN;
				}
				
				//success
				if (bNewHistoricalize)
				{
					// Only with bNewHistoricalize does info.templateId switch to the frozen copy
					// and the package's TemplateID setting get replaced, so later lookups of this
					// package start from the locked template.
					PHistoryTask tsk = PPreHistoric.Historicalize(template.Id, info.taskId, computerIdn);

                    info.templateId = template.Id;

					provPackage._PackageData.RemoveSetting(TemplateIDName);
					provPackage._PackageData.AddSetting(TemplateIDName, template.Id.ToString() );									
					
					provPackage.CommitNoValidate();
				}

                return iRetVal;
			}

            return INVALID_TEMPLATE_IDN;
        }

        /// <summary>
        /// Moves the task's machine entry from stopped back to in progress and leaves other
        /// statuses alone; throws if the status cannot be read or written.
        /// </summary>
        protected static void FixMachineStatus(int taskId, int computerIdn)
        {
            TaskApi api = new TaskApi();
            log.Log(PRollingLog.logLevel.VERBOSE, "before GetTaskMachineData. in FixMachineStatus");
            MACHINE_DATA data;

            if (!api.GetTaskMachineData(taskId, computerIdn, out data))
            {
                log.Log(PRollingLog.logLevel.ERROR, "can't get machine status.");
                throw new Exception("can't get machine status.");
            }

            if (data.iStatus == TaskApi.TaskMachineStatus.TaskStopped)
            {
                log.Log(PRollingLog.logLevel.VERBOSE, "before SetTaskMachineStatusWithObjid. in FixMachineStatus");
                data.iStatus = TaskApi.TaskMachineStatus.TaskInProgress;

                if (!api.SetTaskMachineStatusWithObjid(taskId, computerIdn, data.iStatus, -1, -1))
                {
                    log.Log(PRollingLog.logLevel.ERROR, "can't set machine status.");
                    throw new Exception("can't set machine status.");
                }
            }
        }

        /// <summary>
        /// Converts a database value to int only when it is boxed as Int32 or decimal. For example,
        /// decimal 42 gives 42, while a long 42, null or DBNull all give 0.
        /// </summary>
        protected static int IntHelper(object item)
        {
            if (item != null && item != DBNull.Value)
            {
                Type type = item.GetType();

                if ((type == typeof(Int32)) || (type == typeof(decimal)))
                    return Convert.ToInt32(item);
            }
            return 0;
        }

        /// <summary>
        /// Uses a linear Contains over boxed ints; returns true only when the ID was appended,
        /// which is how callers count new matches.
        /// </summary>
        static private bool AddNewComputerIDN(ref ArrayList alIDNs, int iNewIDN)
        {
            bool bRetVal = false;
            if (!alIDNs.Contains(iNewIDN))
            {
                alIDNs.Add(iNewIDN);
                bRetVal = true;
            }

            return bRetVal;
        }

        /// <summary>
        /// Returns a flattened form of the template. That is the template itself when its ID is not
        /// positive or it is already flattened, a stored flattened copy when that copy is still
        /// current, or otherwise a newly flattened copy. Returns null when flattening fails.
        /// </summary>
        public static PTemplate EnsureFlattened(PTemplate template)
        {
            if (template.Id > 0 && !template.IsFlattened())
            {
                //Check to see if it needs flattening
                if (template.FlattenedId > 0)
                {
                    PTemplate flatTemplate = new PTemplate(template.FlattenedId);

                    if (IsTemplateValid(flatTemplate))
                    {
                        DateTime newestChildModifiedDate = GetNewestChildTemplateModifiedDate(template);

                        // The stored copy is reused only if its last-modified time equals the
                        // newest last-modified time anywhere in the source template's include
                        // tree, so any later edit to the template or to an included child forces a
                        // new flatten.
                        if (flatTemplate.LastModifiedLocal == newestChildModifiedDate)
                        {
                            IsTemplateValid(flatTemplate);
                            return flatTemplate;
                        }
                    }
                }

                log.Log(PRollingLog.logLevel.INFO, "Template is not flattened, will attempt to flatten.");

                PError err = null;
                PTemplate flatTemplateClone = null;
                // err starts as null and is not checked afterwards; success is judged only by
                // whether the returned template is valid.
                PTemplate.Flatten(template.Id, out flatTemplateClone, ref err);

                if (IsTemplateValid(flatTemplateClone))
                {
                        log.Log(PRollingLog.logLevel.INFO, "Flattening template succeeded, new template idn = " + flatTemplateClone.Id.ToString());

                        // Recording the new ID on the source template and committing it lets the
                        // next call find and reuse this copy through the FlattenedId check above.
                        template.FlattenedId = flatTemplateClone.Id;
                        template.Commit();

                        template = flatTemplateClone;
                        template.Refresh();
                }
                else
                {
                    log.Log(PRollingLog.logLevel.INFO, "Flattening template failed.");
                    template = null;
                }
            }
            return template;
        }

        /// <summary>
        /// Recursively returns the latest LastModifiedLocal across the template and every included
        /// template, starting from OleDbHelper.Epoch. For example, a parent at 10:00 that includes
        /// children at 09:00 and 11:00 yields 11:00.
        /// </summary>
        private static DateTime GetNewestChildTemplateModifiedDate(PTemplate template)
        {
            DateTime newestChildModifiedDate = OleDbHelper.Epoch;
            DateTime oldestModifiedDate = newestChildModifiedDate;

            // oldestModifiedDate holds the running maximum over the children, while
            // newestChildModifiedDate holds only the current child's result.
            foreach (PTemplate_Included iTemp in template.IncludedTemplates)
            {
                newestChildModifiedDate = GetNewestChildTemplateModifiedDate(iTemp.ChildTemplate);

                if (oldestModifiedDate < newestChildModifiedDate)
                {
                    oldestModifiedDate = newestChildModifiedDate;
                }
            }

            if (template.LastModifiedLocal > oldestModifiedDate)
            {
                return template.LastModifiedLocal;
            }


            return oldestModifiedDate;
        }

        /// <summary>
        /// Null templates and templates with a non-positive ID both count as invalid.
        /// </summary>
        private static bool IsTemplateValid(PTemplate template)
        {
            return null != template && 0 < template.Id;
        }



        /// <summary>
        /// Returns a frozen (locked) form of the template. That is the template itself when its ID
        /// is not positive or it is already frozen, an existing frozen template found by derived
        /// name and owner, or a newly cloned and frozen copy. Returns null when cloning or freezing
        /// fails, logging err's message.
        /// </summary>
        private static PTemplate EnsureFrozen(PTemplate template, ref PError err)
        {
            if ((template.Id > 0) && !template.IsFrozen())
            {
                //Check to see if it needs to be frozen
                //If it does, attempt to find existing frozen copy 
                //otherwise, go ahead and clone and freeze it.        

                log.Log(PRollingLog.logLevel.INFO, "Searching for existing locked template");

                // The lookup name combines the template's name and last-modified time, so a locked
                // copy is reused only for the same name and modification time.
                string templateName = Provisioner.GetNameForTemplate(template.Name, template.LastModifiedLocal);

                TemplateDef templateDef = TemplateDef.GetByOwnerAndTemplateName(template.OwnerId, templateName);

                if (null != templateDef && templateDef.IsFrozen)
                {
                    log.Log(PRollingLog.logLevel.INFO, "Found existing locked template");

                    PTemplate frozenTemplate = new PTemplate(templateDef.TemplateIdn);

                    return frozenTemplate;
                }
                else
                {
                    log.Log(PRollingLog.logLevel.INFO, "Existing locked template not found. Cloning template.");

                    int templateIdn = 0;
                    PTemplate.Clone(template.Id, template.OwnerId, out templateIdn, ref err, true);

                    // A zero ID from Clone signals failure, and err then carries the message that
                    // is logged.
                    if (templateIdn == 0)
                    {
                        string errorLog = String.Format("Error:{0}", err.FullMessage);
                        log.Log(PRollingLog.logLevel.ERROR, errorLog);
                        return null;
                    }

                    log.Log(PRollingLog.logLevel.INFO, "Cloned template ID: {0}", templateIdn);

                    // Loads the clone by its ID so it can be committed and then frozen.
                    template = new PTemplate(templateIdn);
                    template.Commit();

                    //Freeze assets
                    if (PTemplate.Freeze(template.Id, ref err))
                    {
                        // Reloads the template so the returned object reflects its frozen state.
                        template.Refresh();
                        log.Log(PRollingLog.logLevel.INFO, "Freezing template succeeded.");
                    }
                    else
                    {
                        log.Log(PRollingLog.logLevel.ERROR, err.FullMessage);
                        log.Log(PRollingLog.logLevel.ERROR, "Freezing template failed.");
                        return null;
                    }
                }
            }
            return template;
        }
    }
}
