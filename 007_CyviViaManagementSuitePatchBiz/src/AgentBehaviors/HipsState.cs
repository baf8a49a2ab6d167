/*
 * Holds one HIPS policy's settings and turns them into the files packed into the agent zip.
 * GetNewBehavior, GetDefaultBehavior and GetBehaviors create or load instances; GetDefaultBehavior
 * saves a new default when the config table has none. AddFilesToZip builds DigitalSign.xml from
 * the endpoint security configuration's vendor list, Viguard.xml by merging this object's fields
 * with that configuration's settings, and FILEWALL.XML from the Filewall rules. Saving or deleting
 * an instance also walks every EndpointSecurity behavior whose default policy points at this Guid.
 * On save, those policies are re-saved. On delete, the ones with UseHIPS off are repointed to the
 * default HIPS behavior.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Collections;
using System.Xml.Serialization;
using System.IO;
using CyviVia.DataServices;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// Serialized with XmlSerializer; the Upgrade* properties and the *Specified flags let older
    /// XML still load into it.
    /// </summary>
    public class HipsState : SecurityConfiguration
    {
        #region Public Properties
        /// <summary>
        /// When false, GetVigaurdXML writes AutoLogDays="0" on the HIPS element instead of
        /// AutoLogDays; only read when HipsMode is Auto.
        /// </summary>
        public bool UseAutoLogDays = false;
        /// <summary>
        /// Written as the WhiteList Mode attribute when HIPS is enabled. When it equals Auto, the
        /// whitelist learn and log day attributes are also written.
        /// </summary>
        public ProtectionMode WhiteListMode;

        /// <summary>
        /// Together with BadReputationFileAsInTFL this decides the ReputationServer Enabled
        /// attribute: the server is enabled when either flag is true.
        /// </summary>
        public bool RequestReputationInfo = false;
        public bool BadReputationFileAsInTFL = false;
        /// <summary>
        /// When false, the WhiteList element gets AutoLogDays="0"; only read when WhiteListMode is
        /// Auto.
        /// </summary>
        public bool UseWhitelistAutoLogDays = false;
        /// <summary>
        /// Cast to int for the OnNewStartupModule element, so the numeric values here are what the
        /// agent reads; AlertAndPrompt is written as "0".
        /// </summary>
        public enum ActionToTakeEnum
        {
            AlertAndPrompt = 0,
            SimplyLogInReport = 1,
            RemoveFromStartup = 2
        }

        /// <summary>
        /// whether monitor whitelist executable use.   Learn and Automatic mode only
        /// </summary>
        public bool WhiteListExeLock;

        /// <summary>
        /// buffer wall enable flag
        /// </summary>
        public bool BufferWallEnabled;

        /// <summary>
        /// restrict physical access to devices
        /// </summary>
        public bool RestrictPhysicalAccess;

        /// <summary>
        /// ransomware protection
        /// </summary>
        public bool RansomwareProtection;

        /// <summary>
        /// treat scripts as executable
        /// </summary>
        public bool TreatScriptsAsExecutable;

        /// <summary>
        /// Only written to Viguard.xml, as OnNewStartupModule under ExeFiles.
        /// </summary>
        public ActionToTakeEnum ActionToTake = ActionToTakeEnum.AlertAndPrompt;
        #endregion Public Properties

        #region Static Variables
        /// <summary>
        /// The path where the config file is stored on the server
        /// </summary>
        [XmlIgnore]
        public static string HIPSPath { get { return GlobalBiz.LDLogon + "HIPS\\"; } }
        #endregion

        #region fields from endpoint security
        /// <summary>
        /// Different mode of protection: Automatic, Manual, Learn or Off
        /// </summary>
        public SecurityConfiguration.ProtectionMode HipsMode = SecurityConfiguration.ProtectionMode.Auto;

        /// <summary>
        /// If the LearnDays should be used
        /// </summary>
        public bool UseAutoLearnDays = true;

        /// <summary>
        /// When false, the whitelist AutoLearnDays attribute is written as "0" rather than
        /// WhitelistAutoLearnDays.
        /// </summary>
        public bool UseWhitelistAutoLearnDays = true;

        /// <summary>
        /// How many days will HIPS be in Learn Mode
        /// </summary>
        public int AutoLearnDays = 3;

        /// <summary>
        /// How many days will HIPS be in Automatic Mode and pretending to be in Learn Mode
        /// </summary>
        public int WhitelistAutoLearnDays = 3;

        /// <summary>
        /// How many days will HIPS scan the machine in Automatic Mode
        /// </summary>
        public int AutoLogDays = 3;

        /// <summary>
        /// How many days will HIPS scan the machine in Automatic Mode when whitelist is enabled
        /// </summary>
        public int WhitelistAutoLogDays = 3;

        /// <summary>
        /// Put the Data Execution Protection flag to true or false
        /// </summary>
        public bool MemoryProtection = true;

        /// <summary>
        /// Put Simple Mail Transport Protocol (SMTP) protection to true or false
        /// </summary>
        public bool SMTPProtection = true;

        /// <summary>
        /// Protect HKEY_LOCAL_MACHINE Keys
        /// </summary>
        public bool RegistryProtection = true;

        /// <summary>
        /// Written unchanged as the TrustPass element under ReputationServer.
        /// </summary>
        public ulong defaultRightsForGoodReputationFiles = 18128ul;

        /// <summary>
        /// Folder path that exit associated script interpreters
        /// </summary>
        [XmlArray("ScriptInterpreters")]
        public List<string> ScriptInterpreters = new List<string>();

        /// <summary>
        /// GetNewBehavior replaces this empty FileWall with the default rule set. After
        /// deserialization a null value or null Rules list is also replaced by
        /// OnDeserializeBehaviorXML.
        /// </summary>
        public FileWall Filewall = new FileWall();
        #endregion

        #region fileds from endpoint security
        [XmlElement("m_arrAdminPasswordMD5")]
        public byte[] ESAdminPasswordMD5 = null;

        /// <summary>
        /// XmlSerializer's Specified convention: the paired member is written only when this flag
        /// is true. It is set to true when the element is present on read. XmlIgnore keeps the flag
        /// itself out of the XML. The same pattern applies to every *Specified field below.
        /// </summary>
        [XmlIgnore]
        public bool ESAdminPasswordMD5Specified = false;

        [XmlElement("AllowServiceStop")]
        public bool ESAllowServiceStop = false;

        [XmlIgnore]
        public bool ESAllowServiceStopSpecified = false;

        [XmlElement("ViolationPopups")]
        public bool ESViolationPopups = false;

        [XmlIgnore]
        public bool ESViolationPopupsSpecified = false;

        /// <summary> 
        /// List of guids that are treated as trusted in this policy.
        /// </summary>
        [XmlArray("TrustedFileListGuids")]
        [XmlArrayItem("string", typeof(string))]
        public List<string> EPSTrustedFileListGuids = new List<string>();

        [XmlIgnore]
        public bool EPSTrustedFileListGuidsSpecified = false;

        /// <summary> 
        /// If an app meets the criteria to be learned (e.g., doesn't match an entry in a trusted file list
        /// and wasn't determined trusted, then it can optionall be added to a trusted file list).  If
        /// the trusted file list is based on certificates,
        /// this will be an ad-hoc list.  If it's based on singles, it will be an existing list
        /// that the single will be added to.  This guid will vary between the certificates and
        /// the singles because they are isolated
        /// </summary>
        [XmlElement("LearningListGuid")]
        public string EPSLearningListGuid = "";

        [XmlIgnore]
        public bool EPSLearningListGuidSpecified = false;

        /// <summary>
        /// If learning mode, if a digitally signed app doesn't match any entry in any trusted list, learn it.
        /// </summary>
        [XmlElement("LearningMatchAnyList")]
        public bool EPSLearningMatchAnyList = false;

        [XmlIgnore]
        public bool EPSLearningMatchAnyListSpecified = false;

        /// <summary>
        /// Allow Trust via Windows Trust (Certificates)
        /// </summary>
        [XmlElement("WinTrust")]
        public EndpointSecurity.WinTrustEnum EPSWinTrust = EndpointSecurity.WinTrustEnum.AllowSignedFromList;

        [XmlIgnore]
        public bool EPSWinTrustSpecified = false;

        [XmlArray("VendorList") ]
        [XmlArrayItem("TrustedVendor", typeof(TrustedVendor))]
        public List<TrustedVendor> EPSVendorList = new List<TrustedVendor>();

        [XmlIgnore]
        public  bool EPSVendorListSpecified = false;

        /// <summary>
        /// Serialized as WhiteListEnabled; GetVigaurdXML reads WhiteListMode rather than this flag
        /// when writing the WhiteList element.
        /// </summary>
        [XmlElement("WhiteListEnabled")]
        public bool WhiteListEnabled = false;
        [XmlIgnore]
        public bool WhiteListEnabledSpecified = false;

        /// <summary>
        /// Left null by default; XmlSerializer writes no Files element for a null array.
        /// </summary>
        [XmlArray("Files")]
        public FileEntry[] CertifiedFiles = null;

        [XmlIgnore]
        public bool CertifiedFilesSpecified = false;
        #endregion

        /// <summary>
        /// HIPS Core Constructor
        /// </summary>
        public HipsState()
        {
        	// Marks this configuration as the HIPS kind, the same key GetDefaultBehavior and
        	// GetBehaviors use when they look up and register defaults.
        	BehaviorType = (int)BehaviorTypes.HIPS;
        }
        
        /// <summary>
        /// Returns an empty Hips behaviors object
        /// </summary>
        /// <returns></returns>
        public static HipsState GetNewBehavior()
        {
            // A new object has empty Name and the field defaults until the lines below fill them.
            HipsState hipsBehavior = new HipsState();
            // The resource string is a format pattern; EAgentBehavior.GetNextID supplies its {0}
            // argument, giving each new behavior a numbered default name.
            hipsBehavior.Name = String.Format(PatchResources.GetString("Hips.DefaultName"), EAgentBehavior.GetNextID());
            // Must run after construction so Filewall holds the full default rule set instead of
            // the empty FileWall from the field initializer.
            hipsBehavior.LoadBehaviorDefaults();
            return hipsBehavior;
        }

        public override void LoadBehaviorDefaults()
        {
            // Clears the inherited values collection before the rule set is rebuilt, so calling
            // this on an existing behavior resets rather than merges.
            values.Clear();
            // A fresh FileWall per call, so editing this behavior's rules never changes another
            // behavior's rules.
            Filewall = GetDefaultFileWallRules();
        }

        /// <summary>
        /// Gets the default HIPS behavior from the database
        /// </summary>
        /// <returns></returns>
        public static HipsState GetDefaultBehavior()
        {
            // Stays null when the config table has no default ID or the ID no longer matches a
            // stored behavior; both cases fall through to creating one.
            HipsState hipsBehavior = null;

            //Get the default behavior from the config table
            string guid = EAgentBehavior.GetDefaultBehaviorID((int)BehaviorTypes.HIPS);

            // An empty or missing ID skips the lookup, because no stored default is registered.
            if (!string.IsNullOrEmpty(guid))
            {
                //Find the behavior object by the agent behavior guid
                hipsBehavior = (HipsState)FindWithGuid((int)BehaviorTypes.HIPS, guid);
                // FindWithGuid can return null when the ID points at a deleted behavior; the code
                // then creates a replacement instead of returning null.
                if (hipsBehavior != null)
                {
                    return hipsBehavior;
                }
            }

            //If none is found in the config table, create a new one
            hipsBehavior = GetNewBehavior();
            // Default behaviors are created with no owner and OwnerID 1.
            hipsBehavior.Owner = null;//gray out the text for default behavaiors
            hipsBehavior.OwnerID = 1;
            // Saved immediately so the new default has a stored Guid before it is returned.
            // GetBehaviors then registers that Guid as the default ID.
            hipsBehavior.Save(true);
            return hipsBehavior;
        }

        /// <summary>
        /// Get the behaviors from the database
        /// </summary>
        /// <returns></returns>
        public static ArrayList GetBehaviors()
        {
            // Built as an ArrayList of AgentBehavior objects so callers get the stored HIPS
            // behaviors in one list.
            ArrayList behaviors = new ArrayList();
            //Get all the exportables in the database
            List<Exportable> exportables = EnumerateInDB(typeof(HipsState));
            // The cast in the foreach assumes every Exportable returned for typeof(HipsState) is
            // an AgentBehavior; any other item throws InvalidCastException.
            foreach (AgentBehavior abh in exportables)
            {
                behaviors.Add(abh);
            }
            //If none is found, get the default behavior
            if (behaviors.Count == 0)
            {
                // Reached only when the database holds no HIPS behavior, so the returned list
                // never comes back empty.
                HipsState hipsBehavior = GetDefaultBehavior();
                // Registers the Guid so later GetDefaultBehavior calls find this object instead of
                // creating yet another default.
                EAgentBehavior.SetDefaultBehaviorID((int)BehaviorTypes.HIPS, hipsBehavior.Guid);
                behaviors.Add(hipsBehavior);
            }
            return behaviors;
        }

        #region Endpoint Security Specific Functions
        /// <summary>
        /// To intitalize the value to HipsMode
        /// </summary>
        [XmlElement("Mode")]
        public string UpgradeMode
        {
            // Returning null means XmlSerializer omits the Mode element on write, so this property
            // only acts on read, for XML that still carries the old Mode element.
            get { return null;}
            set
            {
                // Only the exact strings "Automatic" and "Learn" are mapped. Any other value,
                // including "Off" or a different case, leaves HipsMode at its current value, Auto
                // by default.
                if (value == "Automatic")
                {
                    HipsMode = ProtectionMode.Auto;
                }else if (value =="Learn")
                {
                    HipsMode = ProtectionMode.Learn;
                }
            }
        }
        [XmlElement("WhiteListLearnDays")]
        public string UpgradeLearnDays
        {
            // Also read-only in effect: null keeps WhiteListLearnDays out of newly written XML.
            get { return null; }
            set
            {
                // Empty input and "0" are ignored, so AutoLearnDays keeps its default of 3. For
                // example, "5" sets AutoLearnDays to 5, while "0" leaves it at 3.
                if (!string.IsNullOrEmpty(value)&&value!="0")
                {
                	// int.TryParse writes 0 to its out argument when parsing fails, so a
                	// non-numeric value such as "abc" sets AutoLearnDays to 0 rather than keeping
                	// 3.
                	int.TryParse(value,out AutoLearnDays);
                }
            }
        }
        /// <summary>
        /// Saving to a file is not done for this behavior
        /// </summary>
        /// <param name="path">The path to save the config file to</param>
        public override void SaveToFile(string path)
        {
        }


        #region edpoint security functionality

        /// <summary>
        /// securityConfig supplies the vendor list, password and policy settings; this object
        /// supplies the HIPS, whitelist and filewall settings. enableHIPS false forces both Mode
        /// attributes in Viguard.xml to Off.
        /// </summary>
        public void AddFilesToZip(ZipFile zipFile, string folderName, EndpointSecurity securityConfig,bool enableHIPS)
        {
            // Any exception ends the method silently, so the zip may hold only the entries added
            // before the failure.
            try
            {
                // A non-empty folder name becomes a path prefix: "Policy1" turns into "Policy1\\"
                // and entries are named like "Policy1\\Viguard.xml".
                if (!String.IsNullOrEmpty(folderName))
                {
                    folderName += "\\";
                }

                // Three separate streams, one per zip entry; all three are disposed when the using
                // block ends, after the AddFile calls.
                using (MemoryStream digitalSignMem = new MemoryStream())
                using (MemoryStream streamMem = new MemoryStream())
                using (MemoryStream filewallMem = new MemoryStream())
                {
                    // The digitally signed vendor file is built from the EndpointSecurity
                    // VendorList, not from this object's EPSVendorList.
                    DigitalSign digitalSign = new DigitalSign();
                    // The vendor list is copied to an array before DigitalSign writes it into the
                    // stream.
                    digitalSign.WriteToMem(securityConfig.VendorList.ToArray(), digitalSignMem);

                    // If writing fails, Viguard.xml is not added.
                    bool viguardWritten = WriteViguardXML(streamMem, securityConfig,enableHIPS);

                    // Written unconditionally, so FILEWALL.XML is added even when Viguard.xml
                    // could not be written.
                    Filewall.WriteToStream(filewallMem);

                    // Both branches add the same three entries in the same order; only the name
                    // prefix differs.
                    if (String.IsNullOrEmpty(folderName))
                    {
                        // At the zip root the entries are DigitalSign.xml, Viguard.xml when
                        // written, and FILEWALL.XML.
                        zipFile.AddFile(digitalSignMem, "DigitalSign.xml");
                        if (viguardWritten)
                            zipFile.AddFile(streamMem, "Viguard.xml");
                        zipFile.AddFile(filewallMem, "FILEWALL.XML");
                    }
                    else
                    {
                        // Same entries under the folder prefix built above.
                        zipFile.AddFile(digitalSignMem, folderName + "DigitalSign.xml");
                        if (viguardWritten)
                            zipFile.AddFile(streamMem, folderName + "Viguard.xml");
                        zipFile.AddFile(filewallMem, folderName + "FILEWALL.XML");
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns a new default rule set each time, so GetNewBehavior, LoadBehaviorDefaults and
        /// OnDeserializeBehaviorXML each get their own copy.
        /// </summary>
        public static FileWall GetDefaultFileWallRules()
        {
            FileWall fileWall = new FileWall();
            // Version string stored with the rule set and kept as is.
            fileWall.Version = "13.0804";
            // Thirteen rules, each built by FileWallRule.SetRule from a resource name, a bool, an
            // action, the source process list, a log level, the target pattern list, an activation
            // kind and flags. Lists inside one string are separated by semicolons. Some actions
            // and flags are numeric literals rather than enum members and are kept unchanged.
            fileWall.Rules = new ArrayList() { 
                    FileWallRule.SetRule(PBResources.EPSRuleProtectOffice1, true, (int)FileWallRule.ActionEnum.ActionDeny,
                    "EXCEL.EXE;POWERPNT.EXE;WINWORD.EXE;EXPLORER.EXE;DLLHOST.EXE" , (int)FileWallRule.LogEnum.LogAll,
                    "*.DOC;*.DOCX;*.PPT;*.PPTX;*.XLS;*.XLSX",(int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) FileWallRule.FlagEnum.FlagAccess),
                
                    FileWallRule.SetRule(PBResources.EPSRuleProtectOffice2, true, (int) FileWallRule.ActionEnum.ActionAskUser,
                    "", (int)FileWallRule.LogEnum.LogApplication,
                    "*.DOC;*.DOCX;*.PPT;*.PPTX;*.XLS;*.XLSX",(int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) FileWallRule.FlagEnum.FlagNone),
                
                    FileWallRule.SetRule(PBResources.EPSRulePreventOfficeScriptExecution,true, (int) FileWallRule.ActionEnum.ActionAlert,
                    "EXCEL.EXE;POWERPNT.EXE;WINWORD.EXE", (int) FileWallRule.LogEnum.LogInterpreter,
                    "WSCRIPT.EXE;CSCRIPT.EXE;CMD.EXE;POWERSHELL.EXE", (int)FileWallRule.ActivateEnum.ActivateScript,
                    34),
                
                    FileWallRule.SetRule(PBResources.EPSRulePreventBrowserMailerScriptExecution, false, (int) FileWallRule.ActionEnum.ActionAlert,
                    "CHROME.EXE;FIREFOX.EXE;IEXPLORE.EXE;OPERA.EXE;OUTLOOK.EXE;THUNDERBIRD.EXE", (int) FileWallRule.LogEnum.LogInterpreter,
                    "WSCRIPT.EXE;CSCRIPT.EXE;CMD.EXE;POWERSHELL.EXE", (int)FileWallRule.ActivateEnum.ActivateScript,
                    34),
                
                    FileWallRule.SetRule(PBResources.EPSRulePreventAccessToDownloadedScripts, false, 1,
                    "EXPLORER.EXE", (int) FileWallRule.LogEnum.LogInterpreter,
                    "*.BAT;*.CMD;*.JS;*.VBS", (int)FileWallRule.ActivateEnum.ActivateScript,
                    162),
                
                    FileWallRule.SetRule(PBResources.EPSRuleDangerousFile, false, 1,
                    "", (int) FileWallRule.LogEnum.LogApplication,
                    "*.SHS;*.SHB;*.VBE", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) (FileWallRule.FlagEnum.FlagContent)),

                    FileWallRule.SetRule(PBResources.EPSRuleMaliciousUseFTP1, false, (int) FileWallRule.ActionEnum.ActionDeny,
                    "EXPLORER.EXE;UPDATE.EXE", (int) FileWallRule.LogEnum.LogApplication,
                    "FTP.EXE;TFTP.EXE", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) (FileWallRule.FlagEnum.FlagAccess )),
                
                    FileWallRule.SetRule(PBResources.EPSRuleMaliciousUseFTP2, false, (int) FileWallRule.ActionEnum.ActionAlert,
                    "", (int) FileWallRule.LogEnum.LogApplication,
                    "FTP.EXE;TFTP.EXE", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) FileWallRule.FlagEnum.FlagNone),
                
                    FileWallRule.SetRule(PBResources.EPSRuleIsolationScriptMailer, false, 1,
                    "WSCRIPT.EXE;CSCRIPT.EXE", (int) FileWallRule.LogEnum.LogApplication,
                    "OUTLOOK.EXE;MSIMN.EXE", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) (FileWallRule.FlagEnum.FlagContent )),
                
                    FileWallRule.SetRule(PBResources.EPSRuleScriptsWriteProtection, false, 10,
                    "WSCRIPT.EXE;CSCRIPT.EXE", (int) FileWallRule.LogEnum.LogApplication,
                    "", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) (FileWallRule.FlagEnum.FlagContent)),
                
                    FileWallRule.SetRule(PBResources.EPSRuleFakeWindowsProcesses, false, 14,
                    "" , (int)FileWallRule.LogEnum.LogAll,
                    "%WINSYS%\\Explorer.exe", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) FileWallRule.FlagEnum.FlagContent),
                
                    FileWallRule.SetRule(PBResources.EPSRuleDNSHostFilesProtection, false, 10,
                    "", (int) FileWallRule.LogEnum.LogAll,
                    "%WINSYS%\\drivers\\etc\\hosts;%WINSYS%\\drivers\\etc\\networks;%WINSYS%\\drivers\\etc\\lmhosts.sam", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) FileWallRule.FlagEnum.FlagContent),
                
                    FileWallRule.SetRule(PBResources.EPSRuleProtectRemoteControl, true, (int) FileWallRule.ActionEnum.ActionDeny,
                    "rcservice.exe", (int) FileWallRule.LogEnum.LogAll,
                    "*", (int)FileWallRule.ActivateEnum.ActivateImmediatly,
                    (int) (FileWallRule.FlagEnum.FlagAccess))
            };
            // The caller owns the returned FileWall; nothing else keeps a reference to it.
            return fileWall;
        }

        /// <summary>
        /// Rebuilds a HipsState from serialized XML bytes and returns null instead of throwing when
        /// the bytes cannot be read.
        /// </summary>
        public static HipsState HipsDeserialize(byte[] bytes)
        {
            // Stays null on failure and is also null when the stream holds XML that does not
            // deserialize to a HipsState.
            HipsState hipsConfigObject = null;

            try
            {
                // The stream wraps the caller's byte array; a null array makes the constructor
                // throw, which the catch below turns into a null result.
                MemoryStream ms = new MemoryStream(bytes);
                XmlSerializer def = new XmlSerializer(typeof(HipsState));
                hipsConfigObject = def.Deserialize(ms) as HipsState;
            }
            catch(Exception ex)
            {
                // The raw bytes are logged as ASCII text next to the exception, so the log shows
                // the exact input that failed to parse.
                string sText = Encoding.ASCII.GetString(bytes);
                RollingLog.Log("HipsState.HipsDeserialize: {0}\n{1}\n", ex.ToString(), sText);
                // Callers must check for null.
                hipsConfigObject = null;
            }

            return hipsConfigObject;
        }


        /// <summary>
        /// Runs after the base class loads a behavior from XML, restoring a usable FileWall when
        /// the stored data lacked one.
        /// </summary>
        protected override void OnDeserializeBehaviorXML()
        {
        	// The base handling runs first, so the check below sees the fully loaded Filewall.
        	base.OnDeserializeBehaviorXML();
        	
            //To be compatible to XP80SP4 Release
            //The HIPS behavior is invalid, if the filewall is null or filewall rule is null;
            if (Filewall==null||Filewall.Rules==null)
            {
                //A default behavior to calibrate
                Filewall = GetDefaultFileWallRules();
            }
        }

        /// <summary>
        /// Builds Viguard.xml in memory. Agent-wide values such as the admin password, tray icon
        /// and monitored folders come from securityConfig; HIPS, whitelist and reputation values
        /// come from this object.
        /// </summary>
        private XmlFile GetVigaurdXML(EndpointSecurity securityConfig, bool enableHIPS)
        {
            // Created outside the try so the method always returns a document, even one only
            // partly built.
            XmlFile xml = new XmlFile();
            try
            {
                // The root is VigCfg, holding Name and ConfigGUID followed by a single Content
                // element for every section.
                xml.AddDeclaration();
                System.Xml.XmlElement vigCfg;
                System.Xml.XmlElement Content;
                System.Xml.XmlElement Admin;
                System.Xml.XmlElement Password;
                System.Xml.XmlElement ExeFiles;
                System.Xml.XmlElement WinTrustMode;
                System.Xml.XmlElement Misc;
                System.Xml.XmlElement WhiteList;
                System.Xml.XmlElement FileFilters;
                System.Xml.XmlElement FileFilter;
                System.Xml.XmlElement InitialLearnScan;
                System.Xml.XmlElement Paths;
                System.Xml.XmlElement HIPS;
                System.Xml.XmlElement ReputationServerNode;
                System.Xml.XmlElement MonitoredFolders;
                System.Xml.XmlElement AppMonitoring;

                vigCfg = xml.AddRootElement("VigCfg");
                xml.AddElement(vigCfg, "Name", Name);
                xml.AddElement(vigCfg, "ConfigGUID", Guid);

                Content = xml.AddElement(vigCfg, "Content");

                Admin = xml.AddElement(Content, "Admin");
                // The password text comes from securityConfig, and Enabled is "False" when the
                // password is empty. A Salt attribute is added only when a salt exists.
                Password = xml.AddElement(Admin, "Password", securityConfig.GetAdminPasswordAsString());
                xml.AddAttribute(Password, "Enabled", securityConfig.IsPasswordEmtpy()?"False":"True");
                if (!string.IsNullOrEmpty(securityConfig.AdminPasswordSalt))
                {
                    xml.AddAttribute(Password, "Salt", securityConfig.AdminPasswordSalt);
                }
                // Fixed values written unchanged for every policy.
                xml.AddElement(Admin, "ProtectFlags", "63");
                xml.AddElement(Admin, "PassDelay", "30");
                xml.AddElement(Admin, "AllowTempPassword", securityConfig.AllowTempPassword ? "True" : "False");
                xml.AddElement(Admin, "AllowServiceStop", securityConfig.AllowServiceStop ? "True" : "False");

                ExeFiles = xml.AddElement(Content, "ExeFiles");
                // The enum's numeric value, for example RemoveFromStartup becomes "2".
                xml.AddElement(ExeFiles, "OnNewStartupModule", ((int)ActionToTake).ToString());
                xml.AddElement(ExeFiles, "OnSetupProgram", "0");

                // WinTrustMode is the numeric WinTrust value from securityConfig; its Remote
                // attribute follows the default policy's AddToTrustedFileList flag.
                WinTrustMode = xml.AddElement(ExeFiles, "WinTrustMode", ((int)securityConfig.WinTrust).ToString());
                xml.AddAttribute(WinTrustMode, "Remote", securityConfig.DefaultPolicy.AddToTrustedFileList ? "True" : "False");
                xml.AddElement(ExeFiles, "WhiteListExeLock", WhiteListExeLock ? "True" : "False");

                Misc = xml.AddElement(Content, "Misc");
                // Written empty; no target directories are excluded here.
                xml.AddElement(Misc, "TargetDirsToAvoid");
                // The trusted-folder rights string comes from securityConfig.
                xml.AddElement(Misc, "ProcessDirsToAvoid", securityConfig.GetTrustedFolderRights());
                xml.AddElement(Misc, "TrayIcon", securityConfig.ShowNotificationAreaIcon ? "True" : "False");
                xml.AddElement(Misc, "ViolationPopups", securityConfig.ViolationPopups ? "True" : "False");
                xml.AddElement(Misc, "StartMenuShortcuts", securityConfig.ShowStartMenuShortcut ? "True" : "False");
                xml.AddElement(Misc, "BufferWall", BufferWallEnabled ? "True" : "False");
                xml.AddElement(Misc, "RestrictPhysicalDriveAccess", RestrictPhysicalAccess ? "True" : "False");
                xml.AddElement(Misc, "RansomwareProtection", RansomwareProtection ? "True" : "False");
                // The hotkey is written as its integer value.
                xml.AddElement(Misc, "BypassDcmHotkey", securityConfig.DeviceControlBypassHotkey.GetIntValue().ToString());
                xml.AddElement(Misc, "EnforceSafeMode", securityConfig.EnforceSafeMode ? "True" : "False");
                xml.AddElement(Misc, "MemoryProtection", MemoryProtection ? "True" : "False");
                xml.AddElement(Misc, "SMTPProtection", SMTPProtection ? "True" : "False");
                xml.AddElement(Misc, "RegistryProtection", RegistryProtection ? "True" : "False");
                xml.AddElement(Misc, "UseLocalPermissionList", securityConfig.DefaultPolicy.UseLocalPermissionList ? "True" : "False");

                // MsiExec is always listed first. User interpreters follow only when
                // TreatScriptsAsExecutable is on.
                List<string> interpreters = new List<string>();

                // Add MSIEXEC as a potential interpreter
                interpreters.Add("MsiExec");

                // add all user specified script interpreters
                if (TreatScriptsAsExecutable)
                {
                    // Entries are added unchanged; no duplicate check is made against MsiExec or
                    // each other.
                    foreach (string interpreter in ScriptInterpreters)
                    {
                        interpreters.Add(interpreter);
                    }
                }

                // Comma-joined: with TreatScriptsAsExecutable on and ScriptInterpreters
                // ["cscript","wscript"], this writes "MsiExec,cscript,wscript"; with it off, only
                // "MsiExec".
                xml.AddElement(Misc, "ScriptInterpreters", string.Join(",", interpreters.ToArray()));

                WhiteList = xml.AddElement(Content, "WhiteList");
                // enableHIPS false writes Off whatever WhiteListMode holds.
                xml.AddAttribute(WhiteList, "Mode", enableHIPS ? WhiteListMode.ToString() : ProtectionMode.Off.ToString());
                // Tests the stored WhiteListMode, not the written value. With enableHIPS false and
                // WhiteListMode Auto, the element reads Mode="Off" and still carries AutoLearnDays
                // and AutoLogDays.
                if (WhiteListMode == ProtectionMode.Auto)
                {
                    // Example: UseWhitelistAutoLearnDays true with WhitelistAutoLearnDays 3 writes
                    // "3". When the Use flag is false, "0" is written.
                    xml.AddAttribute(WhiteList, "AutoLearnDays", UseWhitelistAutoLearnDays ? WhitelistAutoLearnDays.ToString() : "0");
                    xml.AddAttribute(WhiteList, "AutoLogDays", UseWhitelistAutoLogDays ? WhitelistAutoLogDays.ToString() : "0");
                }

                // A single fixed filter pairing MSIEXEC.EXE with *.MSI files is always written.
                FileFilters = xml.AddElement(WhiteList, "FileFilters");
                FileFilter = xml.AddElement(FileFilters, "Filter");
                xml.AddAttribute(FileFilter, "Interpreter", "MSIEXEC.EXE");
                xml.AddAttribute(FileFilter, "FileTypes", "*.MSI");

                // The Paths element is left empty; only the two scan intervals, in milliseconds,
                // are set.
                InitialLearnScan = xml.AddElement(Content, "InitialLearnScan");
                Paths = xml.AddElement(InitialLearnScan, "Paths");

                xml.AddElement(InitialLearnScan, "ExeIntervalMs", "150");
                xml.AddElement(InitialLearnScan, "DirIntervalMs", "70");
                
                HIPS = xml.AddElement(Content, "HIPS");
                // Same pattern as the whitelist: enableHIPS false writes Off. The day attributes
                // below depend on the stored HipsMode.
                xml.AddAttribute(HIPS, "Mode", enableHIPS ? HipsMode.ToString() : ProtectionMode.Off.ToString());
                if (HipsMode == ProtectionMode.Auto)
                {
                    // With UseAutoLearnDays true and AutoLearnDays 3 this writes "3", otherwise
                    // "0"; AutoLogDays follows UseAutoLogDays in the same way.
                    xml.AddAttribute(HIPS, "AutoLearnDays", UseAutoLearnDays ? AutoLearnDays.ToString() : "0");
                    xml.AddAttribute(HIPS, "AutoLogDays", UseAutoLogDays ? AutoLogDays.ToString() : "0");
                }

                //reputation server setting
                ReputationServerNode = xml.AddElement(Content, "ReputationServer");
                // Example: RequestReputationInfo false and BadReputationFileAsInTFL true give
                // Enabled="True", AllowGoodReputationFile="False" and
                // BlockBadReputationFile="True".
                bool bEnabled = (RequestReputationInfo || BadReputationFileAsInTFL);
                xml.AddAttribute(ReputationServerNode, "Enabled", bEnabled ? "True" : "False");
                xml.AddAttribute(ReputationServerNode, "AllowGoodReputationFile", RequestReputationInfo ? "True" : "False");
                xml.AddAttribute(ReputationServerNode, "BlockBadReputationFile", BadReputationFileAsInTFL ? "True" : "False");
                // Port and RequiredTrust come from the static ReputationServer settings, not from
                // this object.
                xml.AddElement(ReputationServerNode, "Port", ReputationServer.Port.ToString());
                xml.AddElement(ReputationServerNode, "RequiredTrust", ReputationServer.RequiredTrust.ToString());
                xml.AddElement(ReputationServerNode, "TrustPass", defaultRightsForGoodReputationFiles.ToString());

                MonitoredFolders = xml.AddElement(Content, "MonitoredFolders");
                // Each monitored folder writes its own child element under MonitoredFolders.
                foreach (MonitoredFolder folderitem in securityConfig.MonitoredFolders)
                {
                    folderitem.AddToXmlElement(xml, MonitoredFolders);
                }

                AppMonitoring = xml.AddElement(Content, "AppMonitoring");
                xml.AddElement(AppMonitoring, "CollectIPUrl", securityConfig.CollectIPUrl ? "True" : "False");
                xml.AddElement(AppMonitoring, "CollectCPUMemory", securityConfig.CollectCPUMemory ? "True" : "False");
            }
            catch (Exception e)
            {
                //This is a catch all for all exceptions to make agentless work.  Since we have no idea
                //what could go wrong, we can't (as is) really prevent it.
                RollingLog.Log("GetViguardXML failed: " + e.ToString());
                // The message is read but not used; only the log line above records the failure.
                string message = e.Message;
            }
            // After an exception this is the document as far as it got, and callers still save it.
            return xml;
        }

        /// <summary>
        /// Returns true once the document is saved into streamMem; AddFilesToZip adds Viguard.xml
        /// only on true.
        /// </summary>
        private bool WriteViguardXML(MemoryStream streamMem, EndpointSecurity securityConfig, bool enableHIPS)
        {
            try
            {
                // This instance is replaced on the next line by the document GetVigaurdXML builds.
                XmlFile xml = new XmlFile();
                xml = GetVigaurdXML(securityConfig, enableHIPS);
                // GetVigaurdXML catches its own errors, so only a failure in Save reaches the
                // catch below and returns false.
                xml.Save(streamMem);
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("WriteViguardXML failed: " + e.ToString());
                string message = e.Message;
            }
            return false;
        }

        /// <summary>
        /// The base save finishes first, so the dependent policies re-saved by AfterSave see this
        /// behavior's stored state.
        /// </summary>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
            AfterSave();
        }
        /// <summary>
        /// Repoints dependent policies before the base class deletes this behavior.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            // Every EndpointSecurity behavior is loaded and checked; a null list skips the
            // repointing.
            ArrayList security_config_list = EndpointSecurity.GetBehaviors();
            if (security_config_list != null)
            {
                foreach (EndpointSecurity security_config in security_config_list)
                {
                    bool changed = false;
                    // Only policies with UseHIPS off are repointed. Policies with it on keep the
                    // reference and are the ones IsInUse reports.
                    if (!security_config.DefaultPolicy.UseHIPS)
                    {
                        if (!string.IsNullOrEmpty(security_config.DefaultPolicy.HIPSGuid))
                            if (security_config.DefaultPolicy.HIPSGuid == (this as AgentBehavior).Guid)
                            {
                                // Takes the registered default HIPS ID. If this behavior is itself
                                // the default, the policy gets the same Guid back.
                                security_config.DefaultPolicy.HIPSGuid = EAgentBehavior.GetDefaultBehaviorID((int)BehaviorTypes.HIPS);
                                changed = true;
                            }
                    }
                    if (changed)
                    {
                        // Each changed policy is saved right away, one save per policy.
                        security_config.Save();
                    }
                }
            }

            // Runs after every affected policy has been repointed and saved.
            base.OnDeleteFromDB();
        }
        /// <summary>
        /// Re-saves every endpoint security policy whose default policy names this behavior, so
        /// they pick up the new HIPS settings. Unlike the delete path, UseHIPS is not checked here.
        /// </summary>
        private void AfterSave()
        {
            // With no previous exportable state, nothing is propagated and no policies are loaded.
            if (_previousExportable == null)
            {
                return;
            }
            ArrayList security_config_list = EndpointSecurity.GetBehaviors();
            if (security_config_list != null)
            {
                foreach (EndpointSecurity security_config in security_config_list)
                {
                    bool needToSave = false;
                    // The empty catch covers one policy at a time, so a failure on one still lets
                    // the loop go on to the rest.
                    try
                    {
                        if (!string.IsNullOrEmpty(security_config.DefaultPolicy.HIPSGuid))
                            if (security_config.DefaultPolicy.HIPSGuid == (this as AgentBehavior).Guid)
                            {
                                needToSave = true;
                            }
                        if (needToSave)
                        {
                            // The current save state is pushed and reset before the policy is
                            // saved, and the finally below restores it even when the save throws.
                            ExportableSaveState save_state = ExportableSaveState.PushAndResetSaveState();
                            try
                            {
                                // Uses the shared DBCache.db connection.
                                security_config.SaveAfterPolicyModification(DBCache.db);
                            }
                            finally
                            {
                                ExportableSaveState.PopSaveState(save_state); // Don't save to DB!!!
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region Configuration XML functionality

        public override bool WriteConfigurationXML(MemoryStream streamMem, bool enableConfiguration)
        {
            try
            {
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("WriteConfigurationXML failed: " + e.ToString());
                string message = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Appends the Name of every policy that has UseHIPS on and names this Guid, returning true
        /// when any match. configurationNames must be non-null, and names are appended to whatever
        /// it already holds.
        /// </summary>
        public override bool IsInUse(ref List<string> configurationNames)
        {
            bool inuse = false;
            // A null list from EndpointSecurity.GetBehaviors leaves configurationNames unchanged
            // and returns false.
            ArrayList security_config_list = EndpointSecurity.GetBehaviors();
            if (security_config_list != null)
            {
                foreach (EndpointSecurity security_config in security_config_list)
                {
                    // Policies with UseHIPS off are not counted even when they reference this
                    // Guid; OnDeleteFromDB repoints those instead.
                    if (security_config.DefaultPolicy.UseHIPS)
                    {
                        if (!string.IsNullOrEmpty(security_config.DefaultPolicy.HIPSGuid))
                            if (security_config.DefaultPolicy.HIPSGuid == (this as AgentBehavior).Guid)
                            {
                                // One entry per matching policy, so two policies give two names.
                                configurationNames.Add((security_config as Exportable).Name);
                                inuse = true;
                            }
                    }
                }
            }
            return inuse;
        }
        #endregion
    }
    #endregion
}
