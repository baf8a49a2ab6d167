/*
 * Builds the full offline task XML for a template and lets each action copy its files to the media
 * during the build. ExportXml flattens the template if needed and walks all its actions in order.
 * Each PAction goes through POfflineAction, and each PCondition is exported by the condition
 * itself. A shared counter numbers the actions from 1. It then builds the task root with a
 * serverconfiguration node (preboot type and target OS), a session node of variables, and the
 * snippets. Copy failures from all actions fold into one flag that can only turn false. The work
 * runs inside an OleDbHelper transaction that is committed in finally.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using CyviVia.ManagementSuite.Data;
using CyviVia.Provisioning.Data;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Class responsible for creating an offline task XML
    /// By grabbing individual actions, and the task's template properties.
    /// Offline template is different from connected application as there is no
    /// connection to core.
    /// </summary>
    class POfflineTemplate : PTree
    {
        private PRollingLog _log;
        string logLocation;
        protected PTemplate template;
        public BootMediaHelper _BootMediaHelper;

        public int Preboot_OS
        {
            // Returns 0 when no template is set.
            get { if (template != null) { return template.Preboot_OS; } return 0; }
        }

        public string DriveLetter { get; set; }

        public string sPreboot_OS
        {
            // The resource key is the prefix plus the enum member's name, or the plain number when
            // the value matches no member.
            get { return L10n.GetString(string.Format("Provisioning.PreBoot_Environments.{0}", (PreBoot_Environments)Preboot_OS).ToString()); }
        }

        public int iFinal_OS
        {
            get { if (template != null) { return template.Final_OS; } return 0; }
        }

        /// <summary>
        /// Empty when there is no template or the OS lookup finds nothing; any lookup error goes
        /// into err.
        /// </summary>
        public string Final_OS
        {
            get
            {
                if (template == null) { return string.Empty; }
                POSDef osdef = null;
                POSDef.GetOS(template.Final_OS, out osdef, ref err);
                if (osdef != null)
                    return osdef.Name;

                return string.Empty;
            }
        }
        private bool _AllCopiesSucceeded = true;
        public POfflineTemplate(PTemplate Template, string LogLocation)
        {
            CyviViaDatabase db = CyviViaDatabase.Get();
            logLocation = LogLocation;
            _log = new PRollingLog("POfflineTemplate", logLocation);
            template = Template;
        }

        /// <summary>
        /// The setter ignores true, so once any action reports a failed copy the flag stays false
        /// for this instance.
        /// </summary>
        private bool AllCopiesSucceeded
        {
            get { return _AllCopiesSucceeded; }
            set { if (!value) { _AllCopiesSucceeded = value; } }
        }
        public bool ExportXml(out string TaskXml, out bool CopiesSucceeded)
        {
            // Starts at 1 and rises after each exported PAction. A PCondition receives the current
            // value and hands back its own ActionCount as the next one. With two plain actions the
            // task's actioncount attribute ends as "3".
            int nActionCount = 1;
            TaskXml = String.Empty;
            XmlDocument xmldoc = new XmlDocument();
            XmlElement xmlElemSession = null;
            ArrayList SnippetList = new ArrayList();

            TaskApi t = null;
            bool bSuccess = true;


            try
            {
                // The transaction begun here is committed in finally on every path, including the
                // early return and after exceptions.
                OleDbHelper.BeginTransaction();

                if (bSuccess)
                {
                    t = new TaskApi();
                }

                if (bSuccess)
                {
                    bSuccess = PUser.ValidateProvisioningIsVisibleRight(ref err);
                }

                StringBuilder snippetbuilder = new StringBuilder();
                if (bSuccess)
                {
                    //Get the template and traverse the entire template.
                    if (!template.IsFlattened())
                    {
                        PTemplate ftemplate;
                        PTemplate.Flatten(this.template.Id, out ftemplate, ref err);
                        // The flattened copy replaces the field, so Id, Name and Variables used
                        // later come from it.
                        template = ftemplate;
                    }

                    ArrayList AllActions;
                    PTemplate.GetAllActions(template.Id, out AllActions, ref err);

                    // Items that are neither PAction nor PCondition leave the snippet null, which
                    // stops the export.
                    foreach (PTree it in AllActions)
                    {
                        XmlElement xmlSnippetElem = null;
                        if (it is PAction)
                        {
                            PAction act = it as PAction;
                            POfflineAction action = new POfflineAction(act, logLocation);
                            action.DriveLetter = this.DriveLetter;
                            action._BootMediaHelper = _BootMediaHelper;
                            action.ActionCount = nActionCount;
                            bool bActionCopiesSucceeded = true;
                            xmlSnippetElem = action.ExportXml(xmldoc, out bActionCopiesSucceeded);
                            // Each action's copy result is folded into the latch, so one failed
                            // copy marks the whole export.
                            AllCopiesSucceeded = bActionCopiesSucceeded;
                            if (xmlSnippetElem != null)
                            {
                                SnippetList.Add(xmlSnippetElem);
                            }
                            else { err = action.Error; bSuccess = false; }

                            // On the first failing action its err is taken over and the loop
                            // stops; later actions are not exported.
                            if (!bSuccess)
                            {
                                break;
                            }
                            nActionCount++;
                        }
                        else if (it is PCondition)
                        {
                            //Need to export the Conditional action.
                            PCondition cond = it as PCondition;
                            cond.logLocation = logLocation;
                            cond.ActionCount = nActionCount;
                            bool bActionCopiesSucceeded = true;
                            // The condition gets the drive and helper so that its inner actions
                            // copy files the same way.
                            xmlSnippetElem = cond.ExportOfflineXml(xmldoc, DriveLetter, _BootMediaHelper,out bActionCopiesSucceeded);
                            AllCopiesSucceeded = bActionCopiesSucceeded;
                            nActionCount = cond.ActionCount;

                        }

                        if (xmlSnippetElem != null)
                        {
                            SnippetList.Add(xmlSnippetElem);
                        }
                        else
                        {
                            bSuccess = false;
                        }

                        if (!bSuccess)
                        {
                            break;
                        }
                    }
                }
                string core = null, Model = null, GUID = null;

                ArrayList slist = null;

                if (bSuccess)
                {
                    Model = "";
                    GUID = "";

                    TaskApi aTask = new TaskApi();

                    //get txsession variables
                    aTask.GetCoreServerName(out core);

                    if (String.IsNullOrEmpty(core))
                    {
                        core = ((Database)DBCache.db).CoreFQDN;

                    }

                    // Console-user variables come first, then the template's variables; the
                    // session lists them in that order without removing duplicates.
                    PVariable.ReadAll(PVariable.Source_Type.ConsoleUser, Convert.ToInt32(UserEnum.CURRENT_CONSOLE_USER), out slist, ref err);
                    //add template variable list
                    slist.AddRange(template.Variables.ToArray());
                }

                XmlElement xmlElemTask = null;

                if (bSuccess)
                {
                    //Create the task XML
                    XmlDeclaration xmldecl = xmldoc.CreateXmlDeclaration("1.0", "utf-8", null);
                    // The declaration is added to xmldoc, but TaskXml is taken from the task
                    // element's OuterXml, which does not include it.
                    xmldoc.InsertBefore(xmldecl, xmldoc.DocumentElement);

                    // create some nodes in the document (notice that order is important)
                    xmlElemTask = xmldoc.CreateElement("task");

                    XmlHelper.AddXmlAttribute(xmlElemTask, "core", core);
                    // Id and Description are read from this exporter object, not from the
                    // template.
                    XmlHelper.AddXmlAttribute(xmlElemTask, "taskid", Id.ToString());
                    XmlHelper.AddXmlAttribute(xmlElemTask, "ldtaskidn", "0");
                    XmlHelper.AddXmlAttribute(xmlElemTask, "owner", "");

                    XmlHelper.AddXmlAttribute(xmlElemTask, "taskname", "");
                    XmlHelper.AddXmlAttribute(xmlElemTask, "templatename", template.Name);
                    XmlHelper.AddXmlAttribute(xmlElemTask, "description", Description);

                    XmlHelper.AddXmlAttribute(xmlElemTask, "actioncount", nActionCount.ToString());


                    xmlElemSession = xmldoc.CreateElement("serverconfiguration");
                    XmlHelper.AddXmlAttribute(xmlElemSession, "preboottype", ((PreBoot_Environments)template.Preboot_OS).ToString());
                    XmlHelper.AddXmlAttribute(xmlElemSession, "idn", "0");
                    XmlHelper.AddXmlAttribute(xmlElemSession, "model", Model);
                    XmlHelper.AddXmlAttribute(xmlElemSession, "GUID", GUID);

                    PError err = new PError();
                    POSDef osDef = null;
                    POSDef.GetOS(template.Final_OS, out osDef, ref err);
                    // A missing target OS ends the export with false before any snippets are
                    // attached; the copy flag is still reported.
                    if (osDef == null)
                    {
                        this.err = err;
                        CopiesSucceeded = AllCopiesSucceeded;
                        return false;
                    }

                    XmlElement xmlos = xmldoc.CreateElement("TargetOS");
                    xmlos.AppendChild(osDef.ExportXml(xmldoc));

                    xmlElemSession.AppendChild(xmlos);


                    xmlElemTask.AppendChild(xmlElemSession);


                    //Create the session node...
                    xmlElemSession = xmldoc.CreateElement("session");
                    //iterate through variables to build session node
                    foreach (PVariable var in slist)
                    {
                        XmlElement xmlElemVar = XmlHelper.CreateXmlElement(xmldoc, "variable", var.ValueNoTransform);
                        XmlHelper.AddXmlAttribute(xmlElemVar, "name", var.Name);
                        XmlHelper.AddXmlAttribute(xmlElemVar, "type", PVariable.GetTransformTypeName(var.TransformType));
                        xmlElemSession.AppendChild(xmlElemVar);
                    }
                    xmlElemTask.AppendChild(xmlElemSession);

                    //Put the Action snippets
                    foreach (XmlElement snippet in SnippetList)
                    {
                        xmlElemTask.AppendChild(snippet);
                    }

                    TaskXml = XmlHelper.ReplaceCDataXmlToText(xmlElemTask.OuterXml);

                    // When a commit is pending, its result becomes the return value.
                    if (NeedsToCommit)
                    {
                        bSuccess = Commit();
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception becomes a database error in err carrying the message, is logged,
                // and the method returns false.
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
                _log.Log(PRollingLog.logLevel.INFO, "ExportXml Exception: " + PBL.DEBUGLOC + e.Message  + " " + err?.ToString());
                bSuccess = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }
            CopiesSucceeded = AllCopiesSucceeded;
            return bSuccess;
        }
    }
}
