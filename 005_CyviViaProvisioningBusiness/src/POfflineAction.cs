/*
 * Builds the XML "xmlsnippet" element for one provisioning action on offline media, and copies the
 * files that action needs onto the media drive. ExportXml first checks the user's right, the
 * action's type and its section. It then writes the variables and the snippet attributes, and
 * loads the action's parameters XML and adds an offline flag to it. By action type it calls
 * SetupHIILocation, WriteScriptToUSB, CopyImageToUSB or CopyAgentToUSB, which read or extend that
 * parameters document. The children of the parameters are then placed in the snippet. A failed
 * copy never fails the export; it only clears CopiesSucceeded. DriveLetter and _BootMediaHelper
 * must be set before the export if files are to be copied.
 */
using System;
using System.Collections;
using System.Xml;
using CyviVia.ManagementSuite.Data;
using CyviVia.Provisioning.Data;
using CyviVia.DataServices;
using System.IO;
using Microsoft.Win32;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Class responsible for holding and exporting (to XML) an action based on an offline template.
    /// Offline task/template has different XML structure than the connected XML
    /// because there is no connection to core.
    /// includes:
    /// Reads Actions, and copies specific Action files to media.
    /// Maintains proper order of Actions.
    /// </summary>
    class POfflineAction : PTree
    {
        /// <summary>
        /// Assigned by the template exporter before ExportXml. CopyImageToUSB and CopyAgentToUSB
        /// call it for progress text and for copying, so image and agent actions need it set.
        /// </summary>
        public BootMediaHelper _BootMediaHelper;

        /// <summary>
        /// Reads straight through to the wrapped action, so it is only valid once _Action is set;
        /// ExportXml reads it only after its null check.
        /// </summary>
        public bool MustSucceed { get { return _Action.MustSucceed; } }

        string logLocation;
        PRollingLog _log;
        /// <summary>
        /// With no action given, _Action stays null, so ExportXml on this instance stops with the
        /// invalid-action error. Both constructors create the log before Refresh runs.
        /// </summary>
        public POfflineAction(string LogLocation)
        {
            logLocation = LogLocation;
            nId = 0;
            _log = new PRollingLog("PActionOffline", logLocation);
            Refresh();
        }
        /// <summary>
        /// Wraps an existing action. nId is reset to 0 as in the other constructor.
        /// </summary>
        public POfflineAction(PAction action, string LogLocation)
        {
            logLocation = LogLocation;
            nId = 0;
            _Action = action;
            _log = new PRollingLog("PActionOffline", logLocation);
            Refresh();
        }
        /// <summary>
        /// Position of this action in the exported task, counted from 1 by the template exporter
        /// and written as the actionCount attribute.
        /// </summary>
        public int ActionCount;
        /// <summary>
        /// Root of the target media without a trailing backslash. Paths are built by appending a
        /// backslash and a name, e.g. "E:" and script 12 give "E:\12.script".
        /// </summary>
        public string DriveLetter { get; set; }
        protected PAction _Action;


        /// <summary>
        /// A bare SelectSingleNode with this name, run on a document, only matches when the
        /// document element is &lt;parameters&gt;. The parameters XML must therefore have that
        /// root, or appending to the null result throws.
        /// </summary>
        public const string parameters_tagstr = "parameters";
        public const string xmlsnippet_tagstr = "xmlsnippet";
        public const string variable_tagstr = "variable";
        /// <summary>
        /// Write the results of this provision action.
        /// </summary>
        protected internal bool ExportXml(out string actionXml,out bool CopiesSucceeded)
        {
            actionXml = String.Empty;
            CopiesSucceeded = true;
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlElemSnippet = ExportXml(xmlDoc,out CopiesSucceeded);
            if (xmlElemSnippet != null)
            {
                actionXml = xmlElemSnippet.OuterXml;
                return true;
            }
            //err is set in the method call above
            return false;
        }

        /// <summary>
        /// Write the results of this provision action.
        /// </summary>
        /// <returns>the snippet element, null on failure</returns>
        protected internal XmlElement ExportXml(XmlDocument xmldoc, out bool CopiesSucceeded)
        {
            err = null;
            bool bSuccess = true;
            CopiesSucceeded = true;
            // The rights check runs first; on failure err is already filled by that call.
            bSuccess = PUser.ValidateProvisioningIsVisibleRight(ref err);
            if (!bSuccess) { CopiesSucceeded = false;  return null; }

            if (_Action == null)
            {
                err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                CopiesSucceeded = false;
                return null;
            }
            //Check to see if this action might reboot or shutdown
            bool might_reboot = false;

            // Each later check runs only while bSuccess is still true, so err keeps the first
            // failure's reason.
            if (bSuccess)
            {
                ActionType enAT = ActionType.GetByEnum(_Action.ActionType);
                // A null lookup means the numeric type matches no known action type.
                if (enAT == null)
                {
                    err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                    bSuccess = false;
                }
                else if (enAT.MightReboot) { might_reboot = true; }
            }

            //Do the environment check
            bool could_execute_in_pe = false;
            if (bSuccess)
            {
                PSection sect = new PSection(_Action.SectionId);

                // A section Id of 0 means no record was found. An action inside a condition with
                // no section of its own takes the condition's section instead.
                if (sect.Id == 0 && _Action.parent is PCondition)
                {
                    sect = new PSection(((PCondition)_Action.parent).SectionId);
                }
                if (sect.Id == 0)
                {
                    string err_detail = string.Format("{0} Missing PROV_SECTION_DEF record with index={0}.", PBL.DEBUGLOC, _Action.SectionId);
                    err = new PError("L10n.Provisioning.Error.Database", null, err_detail, null);
                    bSuccess = false;
                }
                else if (sect.RequiredEnvironmentFlag == (int)SectionEnvironmentType.PE) { could_execute_in_pe = true; }
            }


            //Determine if this is the first snippet of the template
            bool fBeginOfTemplate = IsBeginOfTemplate(ref bSuccess);

            //Determine if this is the first snippet for the destination OS
            bool fBeginOfNewOs = IsBeginOfNewOs(ref bSuccess);

            //Create the node containing the variables for this action.
            XmlElement xmlVariables = xmldoc.CreateElement("variables");
            if (bSuccess && xmlVariables != null)
            {
                ArrayList VarList = _Action.Variables;

                if (bSuccess)
                {
                    // Each variable is written with its untransformed value, its name, and the
                    // name of its transform type as attributes.
                    foreach (PVariable var in VarList)
                    {
                        XmlElement xmlElemVar = XmlHelper.CreateXmlElement(xmldoc, variable_tagstr, var.ValueNoTransform);
                        XmlHelper.AddXmlAttribute(xmlElemVar, "name", var.Name);
                        XmlHelper.AddXmlAttribute(xmlElemVar, "type", PVariable.GetTransformTypeName(var.TransformType));
                        xmlVariables.AppendChild(xmlElemVar);
                    }
                }
            }

            // Reached with bSuccess false only after a failed check, which skips to returning null
            // with CopiesSucceeded false.
            if (bSuccess)
            {
                string actName = _Action.Name;
                string actDesc = _Action.Description;
                string actType = PAction.GetActionTypeString(_Action.ActionType);

                XmlElement xmlElemSnippet = xmldoc.CreateElement(xmlsnippet_tagstr);
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "type", actType);
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "name", actName);
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "description", actDesc);
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "actionCount", ActionCount.ToString());
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "state", "UNKNOWN");
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "idn", this.Id.ToString());
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "offline", "true");
                XmlHelper.AddXmlAttribute(xmlElemSnippet, "running", "false");
                // The optional flags are added only when true; otherwise they are absent, not
                // "false".
                if (might_reboot) { XmlHelper.AddXmlAttribute(xmlElemSnippet, "might-reboot", "true"); }
                if (could_execute_in_pe) { XmlHelper.AddXmlAttribute(xmlElemSnippet, "environment", "ExecutesInPE"); }
                if (bSuccess && MustSucceed) { XmlHelper.AddXmlAttribute(xmlElemSnippet, "must-succeed", "true"); }
                if (fBeginOfTemplate) { XmlHelper.AddXmlAttribute(xmlElemSnippet, "begin_of_template", "true"); }
                if (fBeginOfNewOs) { XmlHelper.AddXmlAttribute(xmlElemSnippet, "begin_of_new_os", "true"); }

                xmlElemSnippet.AppendChild(xmlVariables);


                //Need to find the action parameters and get the parameters string...   Parameters render the commands.
                string parametersString = _Action.Parameters;
                XmlDocument xmlParams = new XmlDocument();
                // LoadXml throws on empty or malformed parameters. The exception is not caught
                // here and reaches the caller, where the template exporter's catch turns it into a
                // failed export.
                xmlParams.LoadXml(parametersString);

                // Adds <offline>true</offline> under the <parameters> root, so every exported
                // action carries the offline marker.
                XmlElement xmloffline = xmlParams.CreateElement("offline");
                XmlNode parentparam = xmlParams.SelectSingleNode(parameters_tagstr);
                xmloffline.InnerText = "true";
                parentparam.AppendChild(xmloffline);


                //Need to copy some stuff to the USB drive....
                ActionType enAT = ActionType.GetByEnum(_Action.ActionType);
                if (enAT.InternalName.Equals("HII"))
                {
                    // SetupHIILocation adds a <location> element to xmlParams, so it must run
                    // before the parameters are imported below.
                    SetupHIILocation(xmlParams);
                }
                else if (_Action.ActionType == (int)PActionType.ApplyScript)
                {
                    if (!WriteScriptToUSB(xmlParams))
                    {
                        _log.Log(PRollingLog.logLevel.ERROR, "Could not export script to media. This will not fail media creation but template will not work correctly.  Please manually fix this issue.");
                        CopiesSucceeded = false;
                    }
                }
                else if (_Action.ActionType == (int)PActionType.DeployImage)
                {
                    if (!CopyImageToUSB(xmlParams))
                    {
                        _log.Log(PRollingLog.logLevel.ERROR, "Could not copy deploy image to media.  This will not fail media creation but template will not work correctly.  Please manually fix this issue.");
                        CopiesSucceeded = false;
                    }
                }
                else if (_Action.ActionType == (int)PActionType.DeployAgent)
                {
                    //default should behave as an msi agent.
                    if (!CopyAgentToUSB(xmlParams))
                    {
                        CopiesSucceeded = false;
                        _log.Log(PRollingLog.logLevel.ERROR, "Could not copy agent deploy to media.  This will not fail media creation but template will not work correctly.  Please manually fix this issue.");
                    }
                }

                // Only the children of <parameters> are kept. They become the content of an
                // element named by the action type string. For example,
                // <parameters><scriptid>12</scriptid><offline>true</offline></parameters> turns
                // into the same two children under that element.
                XmlNode importedParams = xmldoc.ImportNode(xmlParams.DocumentElement, true);

                XmlElement xmlOfflineActionElement = xmldoc.CreateElement(actType);
                xmlOfflineActionElement.InnerXml = importedParams.InnerXml;

                xmlElemSnippet.AppendChild(xmlOfflineActionElement);
                _log.Log(PRollingLog.logLevel.DEBUGGING, "XML Snippet to be used: {0}", xmlElemSnippet.InnerXml);
                return xmlElemSnippet;
            }
            // Reached only when one of the checks failed.
            CopiesSucceeded = false;
            return null;
        }

        /// <summary>
        /// Copy script action to USB media.
        /// </summary>
        /// <param name="paramsDoc"></param>
        /// <returns></returns>
        protected bool WriteScriptToUSB(XmlDocument paramsDoc)
        {
            _log.Log(PRollingLog.logLevel.INFO, "Copying script file to USB drive.");

            //get script name, i.e. scriptid element
            string scriptId = String.Empty;
            string scriptidpath = "//parameters/scriptid";
            //scriptid = //parameters/scriptid
            XmlNode scriptNode = paramsDoc.SelectSingleNode(scriptidpath);
            scriptId = scriptNode.InnerText;

            POSInstallScript script;
            PError err = null;
            // err here is a local, so a failed read is only logged and returned as false; the
            // object's err is untouched.
            if (!POSInstallScript.Read(scriptId, out script, ref err))
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Could not get script with ID: {0}.", scriptId);
                return false;
            }

            //The remote side expects file to be named by scriptid.

            string location = DriveLetter + "\\" + scriptId + ".script";

            // StreamWriter overwrites any existing file with the same name. Write errors such as a
            // missing drive throw to the caller.
            using (StreamWriter outfile = new StreamWriter(location))
            {
                outfile.Write(script.Script);
                outfile.Flush();
            }

            return true;
        }

        /// <summary>
        /// Copies the image named by //parameters/imagepath, together with every sibling file that
        /// shares its base name, to the drive root. The imagepath element must exist.
        /// </summary>
        protected bool CopyImageToUSB(XmlDocument paramsDoc)
        {
            _log.Log(PRollingLog.logLevel.INFO, "Copying imagefile to USB drive.");

            //get image path, i.e. imagepath element
            string imagepath = String.Empty;
            string imagelocation = "//parameters/imagepath";
            XmlNode scriptNode = paramsDoc.SelectSingleNode(imagelocation);
            imagepath = scriptNode.InnerText;

            //Need to copy all metadata on legacy images
            string fullsource = Path.GetDirectoryName(imagepath) + @"\" + Path.GetFileNameWithoutExtension(imagepath) + ".*";
            //need to know extension and check extension
            string imgextension = Path.GetExtension(imagepath);

            _BootMediaHelper.CurrentOperation(L10n.GetString("CreateMedia.CopyImages"));
            // The helper receives the wildcard source, the drive root and the image extension; a
            // false result is logged and returned.
            if (!_BootMediaHelper.ldMapandCopyFile(fullsource, DriveLetter + @"\", imgextension))
            { //always want the drive to be mapped for copying files
                _log.Log(PRollingLog.logLevel.ERROR, "Could not copy image file: {0}", imagepath);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Reads use_exe_agent only for logging. An exe_agent_path element is required: if it is
        /// missing the method returns false. If it is empty, nothing is downloaded and the method
        /// returns true. Otherwise the file goes to DriveLetter\ldprovision\.
        /// </summary>
        protected bool CopyAgentToUSB(XmlDocument paramsDoc)
        {
            _log.Log(PRollingLog.logLevel.INFO, "Checking XML if use_exe_agent is specified");
            
            string bIsUseExegent = String.Empty;
            bool bIsAgentTypeExe = false;

            string uesexepath = "//parameters/use_exe_agent";
            XmlNode uesexeNode = paramsDoc.SelectSingleNode(uesexepath);
            if (uesexeNode != null)
            {
                bIsUseExegent = uesexeNode.InnerText;
            }
            //check if we should only check if original xml specifies that this is an EXE agent
            if (!String.IsNullOrEmpty(bIsUseExegent))
            {
                bool recastbool = false;
                // bool.TryParse accepts "true" and "false" in any letter case; any other text,
                // e.g. "1" or "yes", yields false.
                bIsAgentTypeExe = bool.TryParse(bIsUseExegent, out recastbool) ? recastbool : false;
                _log.Log(PRollingLog.logLevel.INFO, "XML shows use_exe_agent is originally: {0} and interrupted as: {1}", bIsUseExegent, bIsAgentTypeExe);
            }

            _log.Log(PRollingLog.logLevel.INFO, "Starting checks for downloading AgentFile to USB drive.");

            //Agent filename not the full path.
            string agentpath = String.Empty;
            string agentlocation = "//parameters/exe_agent_path";
            XmlNode agentNode = paramsDoc.SelectSingleNode(agentlocation);

            //if script type = msi then skip as it should not be here and but should continue on
            if (agentNode != null)
            {
                agentpath = agentNode.InnerText;

                if (!String.IsNullOrEmpty(agentpath))
                {
                    _BootMediaHelper.CurrentOperation(L10n.GetString("CreateMedia.CopyAgent"));
                    string copylocation = DriveLetter + @"\ldprovision\";
                    // The ldprovision folder is created when missing. It is the same folder the
                    // media creator later fills with provisioning tools.
                    DirectoryInfo di = new DirectoryInfo(copylocation);
                    if (!di.Exists)
                    {
                        di.Create();
                    }

                    // The target keeps only the file name, e.g. "files\agent.exe" on "E:" is saved
                    // as "E:\ldprovision\agent.exe".
                    if (!_BootMediaHelper.ldDownloadFile(agentpath, copylocation + Path.GetFileName(agentpath)))
                    {
                        _log.Log(PRollingLog.logLevel.ERROR, "Could not download agent file: {0} to: {1}", agentpath, copylocation);
                        return false;
                    }
                }
                else
                {
                    _log.Log(PRollingLog.logLevel.INFO, "SKIPPED download of AgentFile to USB drive as NO EXE path was specified");
                }

                return true;
            }
            else
            {
                // A missing path element counts as a failed copy, so ExportXml clears
                // CopiesSucceeded but still exports the snippet.
                _log.Log(PRollingLog.logLevel.ERROR, "specified agent is not an exe agent.");
                return false;
            }
        }

        /// <summary>
        /// Appends a &lt;location&gt; element naming the driver root: a UNC share when
        /// GetDriverFilesMethod is "copy", else a web path on the core. A non-empty configured key
        /// value replaces the default. A lookup error is logged and the default is kept.
        /// </summary>
        protected internal void SetupHIILocation(XmlDocument paramsDoc)
        {
            _log.Log(PRollingLog.logLevel.INFO, "Setting HII location for xml export");
            string locationUrl = string.Empty;
            // Must determine if user requested to use URL or UNC
            string coreaddress = DbConnection.GetCoreName();


            //Read the xml
            string getdrivemethod = "//parameters/GetDriverFilesMethod";
            //getdrivermethod = //parameters/GetDriverFilesMethod
            XmlNode driverNode = paramsDoc.SelectSingleNode(getdrivemethod);

            var ckv = DBProvider.GetKeyValueInstance();
            // The comparison is case-sensitive, so "Copy" takes the web branch. A missing
            // GetDriverFilesMethod element throws here.
            if (driverNode.InnerText.Equals("copy"))
            {
                //Set the location for UNC
                string UNC_device = $@"\\{coreaddress}\ldmain\cyvivia\files\drivers";
                try
                {
                    string sHII_unc = ckv.GetStringValue(HIILocationConfig.HII_APP, HIILocationConfig.HII_UNC_ROOT_KEY);
                    if (!string.IsNullOrEmpty(sHII_unc))
                        UNC_device = sHII_unc;
                }
                catch (Exception e)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not get key value for HII unc driver location. {0}", e);
                }

                locationUrl = UNC_device;
                _log.Log(PRollingLog.logLevel.DEBUGGING, "HII using unc path: {0}", locationUrl);
            }
            else
            {
                //Set the location for URL
                string HII_driver_URL = $@"http://{coreaddress}/cyvivia/files/drivers";
                try
                {
                    string sHII_url = ckv.GetStringValue(HIILocationConfig.HII_APP, HIILocationConfig.HII_URL_ROOT_KEY);
                    if (!string.IsNullOrEmpty(sHII_url))
                        HII_driver_URL = sHII_url;
                }
                catch (Exception e)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not get key value for HII web driver location. {0}", e);

                }
                locationUrl = HII_driver_URL;
                _log.Log(PRollingLog.logLevel.DEBUGGING, "HII using web path: {0}", locationUrl);
            }

            // Created with no namespace, so it is an unqualified <location> element like its
            // siblings.
            XmlNode nlocation = paramsDoc.CreateNode(XmlNodeType.Element, "location", null);
            nlocation.AppendChild(paramsDoc.CreateTextNode(locationUrl));

            // Appended to the <parameters> root, so ExportXml later copies it into the snippet
            // with the other parameters.
            XmlNode parentnode = paramsDoc.SelectSingleNode(parameters_tagstr);
            parentnode.AppendChild(nlocation);

        }


        protected internal bool IsBeginOfTemplate(ref bool bSuccess)
        {
            return false;
        }
        protected internal bool IsBeginOfNewOs(ref bool bSuccess)
        {
            return false;
        }
    }
}
