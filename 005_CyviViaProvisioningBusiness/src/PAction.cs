/*
 * Models one action inside a provisioning template section. The action is backed by an action
 * definition record and by an action-order flow entry, and the flow entry's idn is this object's
 * Id. Refresh reads both records, migrates the stored parameter XML to the current version and
 * fills the fields. Setters raise needsToCommit, and Commit writes the records, the variables and
 * any orphaned variables in one transaction. Parameters are held as an XML string or as a lazily
 * parsed HybridDictionary, which wins when it has entries. Export and import move an action to and
 * from XML, parking literal passwords in a GUID-keyed cache, and static helpers create, delete,
 * move, freeze and read actions.
 */
using System;
using System.Collections;
using System.Security;
using CyviVia.Provisioning.Data;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Id, held in the inherited nId, is the idn of the action-order record. ActionIdn holds the
    /// idn of the action definition that the record points at, so the two numbers differ. Commit
    /// keeps them linked.
    /// </summary>
    public class PAction : PTree, IPAction, IParameters
    {
        /**
         * Constructor for an empty action.
         */
        public PAction()
        {
            // Refresh with Id 0 skips the database and resets every field to its default: section
            // order -1, MustSucceed true and no parameters. It leaves Error holding an
            // InvalidAction error.
            nId = 0; //This is the default because we don't create records.
            Refresh();
        }

        /**
         * Constructor for a populated action.
         */
        public PAction(int actionOrderIdn)
        {
            // The given idn names an action-order record. The load can fail because the record is
            // missing, is not an action entry, or has a definition that cannot be read or
            // migrated. In each case Refresh leaves Id at 0 with defaults, and Read and MoveUpDown
            // test for exactly that.
            nId = actionOrderIdn;
            Refresh();
        }


        /**
         * Constructor for an empty action with an action type.
         */
        public PAction(int actionType, string whatever)
        {
            // Refresh runs first because it resets the type. ActionType is then assigned through
            // its setter, which picks the type's handler and initial defaults, but only while Id
            // is 0.
            Refresh();
            ActionType = actionType;
        }

        /**
 * Private constructor for an action read from the database
 *
 * @param id
 * @param name
 * @param description
 * @param actionType
 * @param parameters
 * @param templateId
 * @param sectionId
 * @param sectionOrder
 * @param mustSucceed
 */
        internal PAction(int id, string name, string description, int actionType, string parameters,
            int templateId, int sectionId, int sectionOrder, bool mustSucceed)
            : base(ElementNodeType.Action, id, name, description, 0)

        {
            // The type and parent ids are assigned to fields directly, so the ActionType,
            // TemplateId and SectionId setters are bypassed. The Parameters and MustSucceed
            // setters still raise needsToCommit, so the flag is cleared last to mark the object as
            // matching the database.
            this.actionType = actionType;
            this.Parameters = parameters;
            this.parentTemplateId = templateId;
            this.parentSectionId = sectionId;
            this.parentSectionOrder = sectionOrder;
            this.MustSucceed = mustSucceed;
            base.needsToCommit = false;
        }

        /**
         * Copy constructor. The copy is a new, not yet committed action.
         */
        private PAction(PAction action)
        {
            // No Refresh runs here, so parentSectionOrder keeps its -1 initialiser and Commit
            // appends the copy after the last action of its section. Id is zeroed before the
            // setters below because TemplateId, SectionId and ActionType ignore assignments once
            // Id is non-zero.
            nodeType = PTree.ElementNodeType.Action;
            nId = 0;
            Name = action.Name;
            Description = action.Description;
            OwnerId = action.OwnerId;
            // ActionType must be set before Parameters. Its setter wipes the parameters and
            // applies the type's defaults, which the next line then overwrites with the source's
            // XML.
            ActionType = action.ActionType;
            Parameters = action.Parameters;
            SectionId = action.SectionId;
            TemplateId = action.TemplateId;
            MustSucceed = action.MustSucceed;
            // Reading Variables on the source may load them from the database. Each variable is
            // re-created for this copy with Id 0, so committing the copy writes new variable
            // records instead of reusing the source's.
            foreach (PVariable variable in action.Variables)
            {
                AddVariable(variable.Name, variable.Value, variable.TransformType);
            }
            needsToCommit = true;
        }

        /// <summary>
        /// Returns an uncommitted copy with Id 0. Committing the copy writes a new definition and a
        /// new action-order record and leaves the original's records untouched.
        /// </summary>
        public PAction Clone()
        {
            return new PAction(this);
        }

        /// <summary>
        /// Static counterpart of Clone that rejects a null source with ArgumentNullException.
        /// </summary>
        public static PAction getInstance(PAction orig)
        {
            if (orig == null)
            {
                throw new ArgumentNullException("orig", "Bad or missing object");
            }
            return orig.Clone();
        }

        /* Update the name of the action. */


        private string m_pluginInternalName = string.Empty;
        /// <summary>
        /// The getter fills a blank name from ActionTypeName through the setter, so merely reading
        /// Name on a nameless action raises needsToCommit. ActionTypeName stays empty until it is
        /// assigned a known internal name, and until then a blank name stays blank.
        /// </summary>
        public override string Name
        {
            get
            {
                if (name == null || name == string.Empty)
                {
                    Name = ActionTypeName;
                }
                return name;
            }

            set
            {
                needsToCommit = true;
                this.name = value;
            }
        }

        /// <summary>
        /// Holds the plug-in internal name that GetWebPluginPage uses. Each assignment reloads the
        /// full type list through ActionType.Get. The value is stored only when it matches some
        /// type's InternalName; any other value, including null, is dropped without error and the
        /// previous name stays.
        /// </summary>
        public string ActionTypeName
        {
            get
            {
                return m_pluginInternalName;
            }
            set
            {

                ActionType[] types = CyviVia.Provisioning.Data.ActionType.Get();

                foreach (ActionType type in types)
                {
                    // The comparison is exact and case-sensitive, as string equality is.
                    if (type.InternalName == value)
                    {
                        m_pluginInternalName = value;
                        return;
                    }
                }
                return;
            }
        }
        /* Update the action type of a new action. We need to update the actionBase object as well. */
        public int ActionType
        {
            get
            {
                return this.actionType;
            }
            set
            {
                // Once the action has an Id the whole setter does nothing, so a saved action
                // cannot change type. Only new, uncommitted actions reach the handler selection
                // below.
                if (this.Id == 0)
                {
                    this.needsToCommit = true;
                    // Clear any existing parameters in case the user changes their mind and
                    // instead of changing the action name to the same action destroy the
                    // existing parameters.
                    this.Parameters = null;

                    actionType = value;
                    // Each a* property builds a fresh wrapper around this action. So actionBase
                    // keeps one instance while InitializeDefaults runs on a second one, and both
                    // point back at this action. The handler chosen here is what ValidForFinalOS
                    // and ValidForPrebootOS consult.
                    switch ((CyviVia.Provisioning.Business.Action_Types)value)
                    {

                        case Action_Types.Capture_image:
                            actionBase = aCapture_image;
                            aCapture_image.InitializeDefaults();
                            break;

                        case Action_Types.Capture_Image_Mac:
                            actionBase = aCapture_Image_Mac;
                            aCapture_Image_Mac.InitializeDefaults();
                            break;

                        case Action_Types.Configure_agent:
                            actionBase = aConfigure_agent;
                            aConfigure_agent.InitializeDefaults();
                            break;

                        case Action_Types.Control_service:
                            actionBase = aControl_service;
                            aControl_service.InitializeDefaults();
                            break;

                        case Action_Types.Copy_file:
                            actionBase = aCopy_file;
                            aCopy_file.InitializeDefaults();
                            break;

                        case Action_Types.Delete_file:
                            actionBase = aDelete_file;
                            aDelete_file.InitializeDefaults();
                            break;

                        case Action_Types.Deploy_image:
                            actionBase = aDeploy_image;
                            aDeploy_image.InitializeDefaults();
                            break;

                        case Action_Types.Deploy_Image_Mac:
                            actionBase = aDeploy_Image_Mac;
                            aDeploy_Image_Mac.InitializeDefaults();
                            break;

                        case Action_Types.Distribute_software:
                            actionBase = aDistribute_software;
                            aDistribute_software.InitializeDefaults();
                            break;

                        case Action_Types.Download_file:
                            actionBase = aDownload_file;
                            aDownload_file.InitializeDefaults();
                            break;

                        case Action_Types.Download_fromPreferred:
                            actionBase = aDownloadFromPreferred;
                            aDownloadFromPreferred.InitializeDefaults();
                            break;

                        case Action_Types.Map_toPreferred:
                            actionBase = aMaptoPreferred;
                            aMaptoPreferred.InitializeDefaults();
                            break;

                        case Action_Types.Capture_profile:
                            actionBase = aCaptureProfile;
                            aCaptureProfile.InitializeDefaults();
                            break;

                        case Action_Types.Deploy_profile:
                            actionBase = aDeployProfile;
                            aDeployProfile.InitializeDefaults();
                            break;

                        case Action_Types.Execute_file:
                            actionBase = aExecute_file;
                            aExecute_file.InitializeDefaults();
                            break;

                        case Action_Types.Inject_driver:
                            actionBase = aInject_driver;
                            aInject_driver.InitializeDefaults();
                            break;

                        case Action_Types.Inject_script:
                            actionBase = aInject_script;
                            aInject_script.InitializeDefaults();
                            break;

                        case Action_Types.Install_service:
                            actionBase = aInstall_service;
                            aInstall_service.InitializeDefaults();
                            break;

                        case Action_Types.Patch_system:
                            actionBase = aPatch_system;
                            aPatch_system.InitializeDefaults();
                            break;

                        case Action_Types.Reboot_shutdown:
                            actionBase = aReboot_shutdown;
                            aReboot_shutdown.InitializeDefaults();
                            break;

                        case Action_Types.Scripted_install:
                            actionBase = aScripted_install;
                            aScripted_install.InitializeDefaults();
                            break;

                        case Action_Types.Uninstall_service:
                            actionBase = aUninstall_service;
                            aUninstall_service.InitializeDefaults();
                            break;

                        case Action_Types.Update_registry:
                            actionBase = aUpdate_registry;
                            aUpdate_registry.InitializeDefaults();
                            break;

                        case Action_Types.Map_drive:
                            actionBase = aMap_drive;
                            aMap_drive.InitializeDefaults();
                            break;

                        case Action_Types.Partition:
                            actionBase = aPartition;
                            aPartition.InitializeDefaults();
                            break;

                        case Action_Types.DeviceNamePrompt:
                            actionBase = aDeviceNamePrompt;
                            aDeviceNamePrompt.InitializeDefaults();
                            break;

                        case Action_Types.MappedSoftwareInstaller:
                            actionBase = aMappedSoftwareInstaller;
                            aMappedSoftwareInstaller.InitializeDefaults();
                            break;

                        case Action_Types.WindowsRefresh:
                            actionBase = aWindowsRefresh;
                            aWindowsRefresh.InitializeDefaults();
                            break;

                        case Action_Types.HII:
                            actionBase = aHII;
                            aHII.InitializeDefaults();
                            break;
                        case Action_Types.Configure_target_os:
                            actionBase = aCTOS;
                            aCTOS.InitializeDefaults();
                            break;
                        case Action_Types.Join_domain:
                            actionBase = aJoinDomain;
                            aJoinDomain.InitializeDefaults();
                            break;
                        case Action_Types.StartTemplate:
                            actionBase = aStartTemplate;
                            aStartTemplate.InitializeDefaults();
                            break;
                        case Action_Types.Mount_Iso:
                            actionBase = aMountIso;
                            aMountIso.InitializeDefaults();
                            break;
                        case Action_Types.Change_Action_Settings:
                            actionBase = aChangeAgentSettings;
                            aChangeAgentSettings.InitializeDefaults();
                            break;
                        case Action_Types.Customize_Mapped_Software:
                            actionBase = aCustomizeMappedSoftware;
                            aCustomizeMappedSoftware.InitializeDefaults();
                            break;
                        case Action_Types.Compare_Variable:
                            actionBase = aCompareVariable;
                            aCompareVariable.InitializeDefaults();
                            break;
                        case Action_Types.Windows10_Update:
                            actionBase = aSourceIso;
                            aSourceIso.InitializeDefaults();
                            break;
                        case Action_Types.Install_OS_Mac:
                            actionBase = aInstallOSMac;
                            aInstallOSMac.InitializeDefaults();
                            break;
                        case Action_Types.Enroll_In_MDM:
                            actionBase = aEnrollInMDM;
                            aEnrollInMDM.InitializeDefaults();
                            break;
                        case Action_Types.bootix_Deploy_Image:
                            actionBase = abootixDeployImage;
                            abootixDeployImage.InitializeDefaults();
                            break;
                        case Action_Types.Bootix_Execute_Script:
                            actionBase = aBootixExecuteScript;
                            aBootixExecuteScript.InitializeDefaults();
                            break;
                        // A value with no case here, such as a plug-in type, still updates
                        // actionType and clears the parameters, but leaves actionBase as it was.
                        default:
                            break;
                    }
                }
            }
        }

        // Variables associated with the action.
        protected ArrayList variables;
        /// <summary>
        /// Loaded lazily: on first access a saved action reads its flow variables from the
        /// database. If the read fails or returns nothing, an empty list is cached, so later calls
        /// do not retry the read. A new action with Id 0 always starts with an empty list.
        /// </summary>
        public ArrayList Variables
        {
            get
            {
                bool bTaskOkay = true;
                if (variables == null && Id > 0)
                {
                    // ReadAll fills the field through its out parameter and returns false on a
                    // failed read, chaining the error into err.
                    bTaskOkay = PVariable.ReadAll(PVariable.Source_Type.Flow, Id,
                        out variables, ref err);
                }

                if (variables == null || !bTaskOkay)
                {
                    variables = new ArrayList();
                }

                return variables;
            }
        }

        /// <summary>
        /// Tag and attribute names shared by parameter parsing, export and import. Import matches
        /// incoming XML against these same constants, so renaming one stops older XML from being
        /// recognised.
        /// </summary>
        public const string parameters_tagstr = "parameters";
        public const string environmentvariables_tagstr = "environmentvariables";
        public const string variable_tagstr = "variable";

        public const string name_attrstr = "name";
        public const string version_attrstr = "version";

        public const string action_tagstr = "action";
        public const string description_tagstr = "description";
        public const string actiontype_tagstr = "action-type";
        public const string variables_tagstr = "variables";
        public const string option_tagstr = "option";
        public const string options_tagstr = "options";
        public const string option_stopprocessing_tagstr = "StopProcessingTemplateIfActionFails";
        public const string type_tagstr = "type";

        /// <summary>
        /// Parses a parameters XML string, whose root element must be named parameters, into a
        /// HybridDictionary. For Execute_file, the environmentvariables child becomes a nested
        /// dictionary that maps each variable element's name attribute to its text, so a variable
        /// named A with text 1 gives A mapped to 1. Its other children go through
        /// XmlHelper.ParseXml. All other types use XmlHelper.RecursiveSendToHybridDictionary.
        /// Malformed XML or a different root yields an empty dictionary, never null.
        /// </summary>
        internal static HybridDictionary BuildHybridDictionary(String xml, Action_Types actionType)
        {
            HybridDictionary dictionary = null;
            // The length test admits the empty string, which LoadXml rejects with XmlException.
            // The catch below turns that into an empty dictionary.
            if (xml != null && xml.Length >= 0)
            {
                try
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml(xml);
                    // A bare element name in SelectSingleNode on the document matches only the
                    // root element.
                    XmlNode xnode = xdoc.SelectSingleNode(PAction.parameters_tagstr);
                    if (xnode != null)
                    {
                        //switch case would be better but this will only effect execute file option for now
                        if (actionType == Action_Types.Execute_file)
                        {
                            dictionary = new HybridDictionary();
                            foreach (XmlNode tempNode in xnode)
                            {
                                if (tempNode.Name == PAction.environmentvariables_tagstr)
                                {
                                    HybridDictionary tempDictionary = new HybridDictionary();
                                    foreach (XmlNode tempNodeInner in tempNode)
                                    {
                                        if (tempNodeInner.Name == PAction.variable_tagstr)
                                        {
                                            foreach (XmlAttribute attribute in tempNodeInner.Attributes)
                                            {
                                                if (attribute.Name == PAction.name_attrstr)
                                                {
                                                    // A variable element without a name attribute is
                                                    // skipped. A repeated name makes Add throw
                                                    // ArgumentException, which is not an XmlException
                                                    // and so leaves this method.
                                                    tempDictionary.Add(attribute.Value, tempNodeInner.InnerText);
                                                }
                                            }
                                        }
                                    }
                                    dictionary.Add(tempNode.Name, tempDictionary);
                                }
                                else
                                {
                                    // A second child with the same tag name makes Add throw
                                    // ArgumentException, which also escapes the catch below.
                                    dictionary.Add(tempNode.Name, XmlHelper.ParseXml(tempNode));
                                }
                            }
                        }
                        else
                        {
                            // All types other than Execute_file share this generic recursive
                            // conversion.
                            dictionary = XmlHelper.RecursiveSendToHybridDictionary(xnode);
                        }
                    }
                }
                catch (XmlException)
                {
                    // squash bad xml or non-existent tag.
                }
            }
            if (dictionary == null)
            {
                dictionary = new HybridDictionary();
            }

            return dictionary;
        }

        protected HybridDictionary hybridDictionaryParameters;
        /// <summary>
        /// Parsed lazily from _parameters using the current ActionType, so the Execute_file layout
        /// is used only if the type is already set. Changes made in place to the returned
        /// dictionary do not raise needsToCommit, but the Parameters getter re-serialises them
        /// whenever the dictionary has entries. The setter replaces the dictionary and marks the
        /// action dirty.
        /// </summary>
        public HybridDictionary HDParameters
        {
            get
            {
                if (hybridDictionaryParameters == null)
                {
                    hybridDictionaryParameters = BuildHybridDictionary(_parameters, (Action_Types)ActionType);
                }
                if (hybridDictionaryParameters == null)
                {
                    hybridDictionaryParameters = new HybridDictionary();
                }
                return hybridDictionaryParameters;
            }
            set
            {
                this.hybridDictionaryParameters = value;
                this.needsToCommit = true;
            }
        }
        protected String SimpleXmlTagString(string tagName, string guts, bool isXml)
        {
            return SimpleXmlTagString(tagName, null, guts, isXml);
        }

        /// <summary>
        /// Each call uses its own XmlDocument, because only the serialised string leaves the
        /// method.
        /// </summary>
        protected String SimpleXmlTagString(string tagName, string nameAttrVal, string guts, bool isXml)
        {
            return SimpleXmlTagString(new XmlDocument(), tagName, nameAttrVal, guts, isXml);
        }

        /// <summary>
        /// Builds a standalone element and returns its OuterXml. guts become inner XML when isXml
        /// is true and escaped text otherwise, and a non-empty nameAttrVal adds a name attribute.
        /// Called with tag parameters and no guts, it returns an empty self-closing parameters
        /// element. Any exception, such as guts that are not well-formed XML, makes it return an
        /// empty string.
        /// </summary>
        protected String SimpleXmlTagString(XmlDocument xmldoc, string tagName, string nameAttrVal, string guts, bool isXml)
        {
            try
            {

                XmlElement tagElement = xmldoc.CreateElement(tagName);
                if (tagElement != null)
                {
                    if (guts != null && guts.Length > 0)
                    {
                        if (isXml)
                        {
                            tagElement.InnerXml = guts;
                        }
                        else
                        {
                            tagElement.InnerText = guts;
                        }
                    }

                    if (nameAttrVal != null && nameAttrVal.Length > 0)
                    {
                        XmlHelper.AddXmlAttribute(tagElement, PAction.name_attrstr, nameAttrVal);
                    }
                    return tagElement.OuterXml;
                }
            }
            catch
            {
                // ignore
            }
            return string.Empty;
        }

        /// <summary>
        /// Wraps XmlHelper.CreateXmlElement and adds a name attribute only when attrVal is
        /// non-empty. Used to write each environment variable as a named variable element.
        /// </summary>
        protected static XmlElement CreateXmlElement(XmlDocument xmldoc, string tagName, string attrVal, string text)
        {
            XmlElement element = XmlHelper.CreateXmlElement(xmldoc, tagName, text);
            if (element != null)
            {
                if (attrVal != null && attrVal.Length > 0)
                {
                    element.SetAttribute(PAction.name_attrstr, attrVal);
                }
            }
            return element;
        }




        /// <summary>
        /// Will take a hashdictionary in the format similar to the parameters XML for every action
        /// except Execute file. Example, the structure is:
        /// 
        /// Hashdictionary: 
        ///     Attempts, String
        ///     Value_Data, String
        ///     ValueName, String
        ///     Subkey_Path, String
        ///     Which_Hive, String 
        ///     Value_Type, String
        /// 
        /// 
        /// Each of these types is the actual parameter for the action and the value is the 
        /// value of Key_Value or string.Empty if there was no value. 
        /// 
        /// For the Execute File instance the Hashtable should be in following format:
        /// Hashtable:
        ///     Working_Directory, String
        ///     Command, String
        ///     EnvironmentVariables, HybridDictionary
        ///         Variable, HybridDictionary
        ///             Name, Value
        ///             Name2, Value2
        /// 
        /// The environment variables have a duplicate key name of "variable" but the key name can be 
        /// overwritten.
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        internal static string XmlFromHybridDictionary(HybridDictionary dict, Action_Types actionType)
        {
            // Inverse of BuildHybridDictionary. For Execute_file the root is built by hand, so the
            // nested environmentvariables dictionary becomes an environmentvariables element
            // holding one variable element per entry, named by its key and holding its value as
            // text. That is the shape BuildHybridDictionary reads back. Other entries, and every
            // other action type, are serialised by XmlHelper.CreateXmlElement.
            XmlDocument doc = new XmlDocument();
            XmlElement root = null;

            //see if Execute File
            if (actionType == Action_Types.Execute_file)
            {
                //manually set the root because XmlHelper default will not handle different element type duplicates
                root = doc.CreateElement(PAction.parameters_tagstr);

                // Entries are written in the dictionary's enumeration order.
                foreach (DictionaryEntry item in dict)
                {

                    XmlElement elementRoot = null;

                    //check if the element is environment variable
                    if (item.Key.ToString() == PAction.environmentvariables_tagstr)
                    {
                        //if this is environment variable we need to iterate through the test and process each one of the variables
                        //also need to create different root element for environment variables
                        elementRoot = doc.CreateElement(PAction.environmentvariables_tagstr);

                        // The value under environmentvariables must be a HybridDictionary or the
                        // cast throws InvalidCastException. A null variable value makes ToString
                        // throw NullReferenceException.
                        foreach (DictionaryEntry variableDictionaryEntry in (HybridDictionary)item.Value)
                        {
                            string key = variableDictionaryEntry.Key.ToString();
                            string value = variableDictionaryEntry.Value.ToString();
                            XmlElement childElement = PAction.CreateXmlElement(doc, PAction.variable_tagstr, key, value);
                            elementRoot.AppendChild(childElement);
                        }
                    }
                    else
                    {
                        // All other values, including nested objects, are formatted by XmlHelper.
                        elementRoot = XmlHelper.CreateXmlElement(doc, item.Key.ToString(), item.Value);
                    }

                    if (elementRoot != null)
                    {
                        root.AppendChild(elementRoot);
                    }
                }
            }
            else
            {
                root = XmlHelper.CreateXmlElement(doc, PAction.parameters_tagstr, dict);
            }

            return root.OuterXml;

        }

        /// <summary>
        /// Applies no Execute_file special case; every entry goes through XmlHelper.
        /// </summary>
        internal static string XmlFromHashtable(Hashtable ht)
        {
            XmlElement root = XmlHelper.CreateXmlElement(new XmlDocument(), PAction.parameters_tagstr, ht);
            return root.OuterXml;
        }


        protected string _parameters;
        /// <summary>
        /// Two representations coexist. When hybridDictionaryParameters holds entries it wins and
        /// is re-serialised on every read, overwriting _parameters. Otherwise _parameters is
        /// returned, and a null or empty value is reported and cached as an empty parameters
        /// element. The setter stores an empty string as null.
        /// </summary>
        public string Parameters
        {
            get
            {

                // A count of 0 falls through to the string, so an emptied dictionary does not
                // erase the stored parameters.
                if (hybridDictionaryParameters != null && hybridDictionaryParameters.Count > 0)
                {
                    _parameters = XmlFromHybridDictionary(hybridDictionaryParameters, (Action_Types)ActionType);
                }
                else if (_parameters == null || _parameters.Length <= 0)
                {
                    _parameters = SimpleXmlTagString(PAction.parameters_tagstr, null, true);
                }

                return _parameters;
            }
            set
            {
                // The parsed copy is dropped first so the two representations cannot disagree.
                // Otherwise the getter would re-serialise the old dictionary over the new string,
                // and the next HDParameters read now re-parses the new value.
                hybridDictionaryParameters = null;
                if (value == null || value == string.Empty)
                {
                    _parameters = null;
                }
                else
                {
                    _parameters = value;
                }
                needsToCommit = true;
            }
        }


        /// <summary>
        /// Starts at OleDbHelper.Epoch and is filled only by Refresh, from the definition's
        /// FrozenDateUTC. No setter exists.
        /// </summary>
        protected DateTime frozenInTimeUTC = OleDbHelper.Epoch;
        public DateTime FrozenInTimeUTC
        {
            get
            {
                return frozenInTimeUTC;
            }
        }

        // this is the time that the tempalte will execute the action
        public DateTime FrozenInTimeLocal
        {
            get
            {
                return OleDbHelper.LocalTime(frozenInTimeUTC);
            }
        }

        // Does the template stop if this action fails?
        protected bool _mustSucceed = true;
        /// <summary>
        /// Defaults to true. Commit stores true as ActionStatusType.StopOnFail and false as
        /// Continue. Export writes the value as the StopProcessingTemplateIfActionFails option.
        /// </summary>
        public bool MustSucceed
        {
            get
            {
                return _mustSucceed;
            }
            set
            {
                _mustSucceed = value;
                needsToCommit = true;
            }
        }


        public override PTree.ElementType Type
        {
            get
            {
                return PTree.ElementType.Action;
            }
        }

        /// <summary>
        /// True when the action's own flag is set, when removed variables wait in orphan to be
        /// deleted, or when any variable is dirty. Reading it can load variables from the database
        /// through the Variables getter. Commit uses it to skip all writing when nothing has
        /// changed.
        /// </summary>
        public override bool NeedsToCommit
        {
            get
            {
                bool needsToCommit = this.needsToCommit;
                if (!needsToCommit && orphan != null && orphan.Count > 0)
                {
                    needsToCommit = true;
                }

                if (!needsToCommit)
                {
                    foreach (PVariable variable in Variables)
                    {
                        if (variable.NeedsToCommit)
                        {
                            needsToCommit = true;
                            break;
                        }
                    }
                }

                return needsToCommit;
            }
        }

        /// <summary>
        /// Each of these properties returns a new type-specific wrapper around this action on every
        /// access. Nothing is cached, so two reads of the same property give two distinct objects.
        /// </summary>
        public PAction_Capture_image aCapture_image
        {
            get { return new PAction_Capture_image(this); }
        }
        public PAction_Capture_Image_Mac aCapture_Image_Mac
        {
            get { return new PAction_Capture_Image_Mac(this); }
        }

        public PAction_Configure_agent aConfigure_agent
        {
            get { return new PAction_Configure_agent(this); }
        }

        public PAction_Control_service aControl_service
        {
            get { return new PAction_Control_service(this); }
        }

        public PAction_Copy_file aCopy_file
        {
            get { return new PAction_Copy_file(this); }
        }

        public PAction_Delete_file aDelete_file
        {
            get { return new PAction_Delete_file(this); }
        }

        public PAction_Deploy_image aDeploy_image
        {
            get { return new PAction_Deploy_image(this); }
        }
        public PAction_Deploy_Image_Mac aDeploy_Image_Mac
        {
            get { return new PAction_Deploy_Image_Mac(this); }
        }
        public PAction_Distribute_software aDistribute_software
        {
            get { return new PAction_Distribute_software(this); }
        }

        public PAction_Download_file aDownload_file
        {
            get { return new PAction_Download_file(this); }
        }

        public PAction_DownloadFromPreferred aDownloadFromPreferred
        {
            get { return new PAction_DownloadFromPreferred(this); }
        }

        public PAction_MaptoPreferred aMaptoPreferred
        {
            get { return new PAction_MaptoPreferred(this); }
        }

        public PAction_Capture_profile aCaptureProfile
        {
            get { return new PAction_Capture_profile(this); }
        }

        public PAction_Deploy_profile aDeployProfile
        {
            get { return new PAction_Deploy_profile(this); }
        }

        public PAction_Execute_file aExecute_file
        {
            get { return new PAction_Execute_file(this); }
        }

        public PAction_Inject_driver aInject_driver
        {
            get { return new PAction_Inject_driver(this); }
        }

        public PAction_Inject_script aInject_script
        {
            get { return new PAction_Inject_script(this); }
        }

        public PAction_Install_service aInstall_service
        {
            get { return new PAction_Install_service(this); }
        }

        public PAction_Patch_system aPatch_system
        {
            get { return new PAction_Patch_system(this); }
        }

        public PAction_Reboot_shutdown aReboot_shutdown
        {
            get { return new PAction_Reboot_shutdown(this); }
        }

        public PAction_Replace_text aReplace_text
        {
            get { return new PAction_Replace_text(this); }
        }

        public PAction_Scripted_install aScripted_install
        {
            get { return new PAction_Scripted_install(this); }
        }

        public PAction_Uninstall_service aUninstall_service
        {
            get { return new PAction_Uninstall_service(this); }
        }

        public PAction_Unzip_file aUnzip_file
        {
            get { return new PAction_Unzip_file(this); }
        }

        public PAction_Update_registry aUpdate_registry
        {
            get { return new PAction_Update_registry(this); }
        }

        public PAction_Map_drive aMap_drive
        {
            get { return new PAction_Map_drive(this); }
        }

        public PAction_Partition aPartition
        {
            get { return new PAction_Partition(this); }
        }
        public PAction_WindowsRefresh aWindowsRefresh
        {
            get { return new PAction_WindowsRefresh(this); }
        }
        public PAction_CTOS aCTOS
        {
            get { return new PAction_CTOS(this); }
        }
        public PAction_HII aHII
        {
            get { return new PAction_HII(this); }
        }

        public PAction_DeviceNamePrompt aDeviceNamePrompt
        {
            get { return new PAction_DeviceNamePrompt(this); }
        }

        public PAction_MappedSoftwareInstaller aMappedSoftwareInstaller
        {
            get { return new PAction_MappedSoftwareInstaller(this); }
        }

        public PAction_Join_Domain aJoinDomain
        {
            get { return new PAction_Join_Domain(this); }
        }

        public PAction_StartTemplate aStartTemplate
        {
            get { return new PAction_StartTemplate(this); }
        }

        public PAction_MountIso aMountIso
        {
            get { return new PAction_MountIso(this); }
        }

        public PAction_Change_Agent_Settings aChangeAgentSettings
        {
            get { return new PAction_Change_Agent_Settings(this); }
        }

        public PAction_CustomizeMappedSoftware aCustomizeMappedSoftware
        {
            get { return new PAction_CustomizeMappedSoftware(this); }
        }
        public PAction_CompareVariable aCompareVariable
        {
            get { return new PAction_CompareVariable(this); }
        }
        public PAction_Windows10_Update aSourceIso
        {
            get { return new PAction_Windows10_Update(this); }
        }
        public PAction_Install_OS_Mac aInstallOSMac
        {
            get { return new PAction_Install_OS_Mac(this); }
        }
        public PAction_Enroll_In_MDM aEnrollInMDM
        {
            get { return new PAction_Enroll_In_MDM(this); }
        }
        public PAction_bootixDeployImage abootixDeployImage
        {
            get { return new PAction_bootixDeployImage(this); }
        }
        public PAction_BootixExecuteScript aBootixExecuteScript
        {
            get { return new PAction_BootixExecuteScript(this); }
        }
        /// <summary>
        /// Returns false whenever no handler has been chosen. Only the ActionType setter assigns
        /// actionBase, and it acts only while Id is 0. Refresh and the internal database
        /// constructor set actionType without going through it.
        /// </summary>
        public bool ValidForFinalOS(POSDef os)
        {
            return (this.actionBase != null && this.actionBase.ValidForFinalOS(os));
        }
        public bool ValidForPrebootOS(PreBoot_Environments pe)
        {
            return (this.actionBase != null && this.actionBase.ValidForPrebootOS(pe));
        }


        /// <summary>
        /// Set by ImportXml and checked by Commit, which then deletes the action's stored variable
        /// definitions before writing the imported ones. Commit and Refresh clear it.
        /// </summary>
        protected bool actionWasImported = false;
        /// <summary>
        /// Imported variables keyed by name, so a later duplicate replaces an earlier one.
        /// ImportXml creates the table and MergeImportedVariables sets it back to null.
        /// </summary>
        private Hashtable importedVariables = null;

        /// <summary>
        /// Type-specific handler chosen by the ActionType setter; null until then.
        /// </summary>
        private PAction_Base actionBase;



        /// <summary>
        /// Idn of the action definition record. Commit stores here the value returned by each
        /// definition write.
        /// </summary>
        public int ActionIdn = 0;
        protected int actionType;

        protected int parentTemplateId;

        /// <summary>
        /// Like SectionId below, the setter takes effect only while Id is 0. On a saved action the
        /// assignment is dropped without error.
        /// </summary>
        public int TemplateId
        {
            get
            {
                return parentTemplateId;
            }
            set
            {
                if (Id == 0)
                {
                    needsToCommit = true;
                    this.parentTemplateId = value;
                }
            }
        }

        protected int parentSectionId;
        public int SectionId
        {
            get
            {
                return this.parentSectionId;
            }
            set
            {
                if (Id == 0)
                {
                    needsToCommit = true;
                    this.parentSectionId = value;
                }
            }
        }


        /// <summary>
        /// -1 means the action is not yet placed. The getter reports it as 0, but Commit tests the
        /// field and, on insert, replaces -1 with one more than the highest order in the section.
        /// Existing orders 0, 1 and 4 give 5, and an empty section gives 0.
        /// </summary>
        protected int parentSectionOrder = -1;
        public override int SectionOrder
        {
            get
            {
                if (parentSectionOrder < 0)
                {
                    return 0;
                }
                return parentSectionOrder;
            }
            set
            {
                // Unlike TemplateId and SectionId, this setter also works on saved actions. Commit
                // then rewrites the action-order record with the new order.
                needsToCommit = true;
                parentSectionOrder = value;
            }
        }

        /// <summary>
        /// Variables removed by RemoveVariable, kept until Commit deletes their records; null when
        /// nothing is pending.
        /// </summary>
        protected ArrayList orphan;

        /// <summary>
        /// Exports the XML.
        /// </summary>
        /// <param name="xmldoc">The xmldoc.</param>
        /// <param name="tempPasswordCache">The temp password cache.</param>
        /// <returns></returns>
        public System.Xml.XmlElement ExportXml(System.Xml.XmlDocument xmldoc, ref Dictionary<String, String> tempPasswordCache)
        {
            // Every export entry point funnels into the static getInstance, which builds the full
            // action element.
            return this.getInstance(xmldoc, ref tempPasswordCache);
        }

        public System.Xml.XmlElement getInstance(System.Xml.XmlDocument xmldoc, ref Dictionary<String, String> tempPasswordCache)
        {
            return getInstance(xmldoc, this, ref tempPasswordCache);
        }



        /// <summary>
        /// Exports theItem rather than this; the instance only serves as the call site.
        /// </summary>
        public XmlElement ExportXml(XmlDocument xmldoc, PAction theItem, ref Dictionary<String, String> tempPasswordCache)
        {
            return getInstance(xmldoc, theItem, ref tempPasswordCache);
        }

        /// <summary>
        /// Creates the action element, with a name attribute and a version attribute. The version
        /// is the current parameter XML version for the type's internal name. ImportXml passes the
        /// whole action XML to XMLFactory_ActionConverter before reading it.
        /// </summary>
        private static XmlElement ExportActionRoot(XmlDocument xmldoc, PAction theItem)
        {
            XmlElement actionElement = xmldoc.CreateElement(action_tagstr);
            XmlHelper.AddXmlAttribute(actionElement, name_attrstr, theItem.Name);
            int currentVersion = XMLFactory_ActionConverter.getCurrentXMLVersion(GetActionTypeString(theItem.ActionType));
            XmlHelper.AddXmlAttribute(actionElement, version_attrstr, currentVersion.ToString());
            return actionElement;
        }

        private XmlElement ExportDescription(XmlDocument xmldoc)
        {
            return XmlHelper.CreateXmlElement(xmldoc, description_tagstr, this.Description);
        }

        /// <summary>
        /// The type is exported as its internal name string, not its number. ImportXml maps it back
        /// through GetActionTypesHash, so both sides need the same ActionType table.
        /// </summary>
        private XmlElement ExportActionType(XmlDocument xmldoc)
        {
            string actionType = PAction.GetActionTypeString(this.ActionType);
            return XmlHelper.CreateXmlElement(xmldoc, actiontype_tagstr, actionType);
        }

        /// <summary>
        /// Each variable exports itself. A null result is skipped, so the variables element may end
        /// up empty.
        /// </summary>
        private XmlElement ExportVariables(XmlDocument xmldoc)
        {
            XmlElement variablesElement = xmldoc.CreateElement(variables_tagstr);

            foreach (PVariable pVariable in Variables)
            {
                XmlElement variableElement = pVariable.ExportXml(xmldoc);
                if (variableElement != null)
                {
                    variablesElement.AppendChild(variableElement);
                }
            }

            return variablesElement;
        }

        /// <summary>
        /// Produces an options element holding one option named
        /// StopProcessingTemplateIfActionFails, with text true or false from MustSucceed. ImportXml
        /// accepts true in any casing.
        /// </summary>
        private XmlElement ExportOptions(XmlDocument xmldoc)
        {
            XmlElement optionsElement = xmldoc.CreateElement(options_tagstr);
            string mustSucceed = this.MustSucceed ? "true" : "false";
            var optionChildElement = XmlHelper.CreateXmlElement(xmldoc, option_tagstr, mustSucceed);
            if (optionChildElement != null)
            {
                XmlHelper.AddXmlAttribute(optionChildElement, name_attrstr, option_stopprocessing_tagstr);
                optionsElement.AppendChild(optionChildElement);
            }
            return optionsElement;
        }

        /// <summary>
        /// Exports the parameters.
        /// </summary>
        /// <param name="xmldoc">The xmldoc.</param>
        /// <param name="tempPasswordCache">The temp password cache.</param>
        /// <returns></returns>
        protected virtual XmlElement ExportParameters(XmlDocument xmldoc, ref Dictionary<String, String> tempPasswordCache)
        {
            // Re-parses Parameters into a scratch document, strips or hides passwords, and imports
            // the result into xmldoc. For Configure_agent, Download_file, Join_domain and
            // Scripted_install, literal passwords are moved into tempPasswordCache and blanked.
            // For Map_drive they are removed outright when the drive action is disconnect or
            // disconnectresource, and cached otherwise. Any failure returns an empty parameters
            // element.
            XmlElement parmsElement = xmldoc.CreateElement(parameters_tagstr);

            try
            {
                XmlDocument tmpdoc = new XmlDocument();
                tmpdoc.LoadXml(this.Parameters);
                bool isNonVariablePassword = false; // check for value or variable

                bool OkToRemove = false;  // are we allowed to remove the password?
            switch (PAction.GetActionTypeString(ActionType))
            {
                case "Configure_agent":
                case "Download_file":
                case "Join_domain":
                case "Scripted_install":
                    // IsNonVariablePassword is true when no password element references a
                    // variable, and also when there is no password element at all. A single
                    // variable reference anywhere turns off all password handling for this export.
                    isNonVariablePassword = IsNonVariablePassword(tmpdoc, "password");
                    // okToRemove is initially false
                    break;

                case "Map_drive":
                    isNonVariablePassword = IsNonVariablePassword(tmpdoc, "password");
                    // aMap_drive builds a fresh Map_drive wrapper here just to read the configured
                    // drive action.
                    OkToRemove = (aMap_drive.CurrentAction == MapDriveType.disconnect
                                  || aMap_drive.CurrentAction == MapDriveType.disconnectresource);
                    break;

                default:
                    // okToRemove, setting both false.
                    isNonVariablePassword = OkToRemove = false;
                    break;
            }
              
                // With OkToRemove false, ReplaceOrRemoveElement changes nothing, and
                // SwapPasswordToCache then replaces each value with an exportname attribute and
                // empty text. With OkToRemove true the password elements are gone and nothing is
                // cached.
                if (isNonVariablePassword)
                {
                    ReplaceOrRemoveElement(tmpdoc, "password", "", OkToRemove);
                    if(!OkToRemove)
                    {
                        SwapPasswordToCache(tmpdoc, "password", ref tempPasswordCache);
                    }
                }

                // Nodes from tmpdoc must be imported into xmldoc before they can be added to its
                // elements. The deep import carries every parameter child along.
                XmlNode impRoot = xmldoc.ImportNode(tmpdoc.DocumentElement, true);
                parmsElement = (XmlElement)impRoot;


            }
            catch (Exception)
            {
                // do nothing
            }

            return parmsElement;
        }

        /// <summary>
        /// Builds the action element with children in this order: description, action-type,
        /// variables, options, parameters. ImportXml restores cached passwords while reading
        /// action-type and copies the parameters element when it reaches it. So action-type must
        /// come before parameters for the restored text to be captured.
        /// </summary>
        public static XmlElement getInstance(XmlDocument xmldoc, PAction theItem, ref Dictionary<String, String> tempPasswordCache)
        {
            XmlElement actionElement = ExportActionRoot(xmldoc, theItem);

            //ExportDescription
            actionElement.AppendChild(theItem.ExportDescription(xmldoc));
            //ExportActionType
            actionElement.AppendChild(theItem.ExportActionType(xmldoc));
            //ExportVariables
            actionElement.AppendChild(theItem.ExportVariables(xmldoc));
            //ExportOptions
            actionElement.AppendChild(theItem.ExportOptions(xmldoc));
            //ExportParameters
            actionElement.AppendChild(theItem.ExportParameters(xmldoc, ref tempPasswordCache));

            return actionElement;
        }

        /// <summary>
        /// Feeds each imported variable through AddVariable, so an existing name is updated in
        /// place and a new name is appended, then drops the table. ImportXml calls it only on
        /// success. Success requires an action element, which is what creates the table.
        /// </summary>
        protected void MergeImportedVariables()
        {
            foreach (DictionaryEntry entry in importedVariables)
            {
                AddVariable(entry.Value as PVariable);
            }

            importedVariables = null;
        }

        internal void ImportVariable(PVariable newVar)
        {
            // The last occurrence of a name wins.
            if (importedVariables.ContainsKey(newVar.Name))
            {
                importedVariables[newVar.Name] = newVar;
            }
            else
            {
                importedVariables.Add(newVar.Name, newVar);
            }
        }

        /// <summary>
        /// Updates the first variable with the same name from other and copies that variable's
        /// dirty state onto the action. Returns false when no name matches, leaving the list
        /// unchanged.
        /// </summary>
        public bool ModifyVariable(PVariable other)
        {
            foreach (PVariable variable in Variables)
            {
                if (variable.Name == other.Name)
                {
                    // Modify merges other's values into the stored variable.
                    variable.Modify(other, false);
                    this.NeedsToCommit = variable.NeedsToCommit;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Merges by name. A matching variable is modified from newVar and newVar itself is not
        /// stored; otherwise newVar is appended and the action is marked dirty. Always returns
        /// true.
        /// </summary>
        public bool AddVariable(PVariable newVar)
        {
            foreach (PVariable variable in Variables)
            {
                if (variable.Name == newVar.Name)
                {
                    variable.Modify(newVar, false);
                    newVar = null;
                    this.NeedsToCommit = variable.NeedsToCommit;
                    break;
                }
            }

            if (newVar != null)
            {
                Variables.Add(newVar);
                this.needsToCommit = true;
            }

            return true;
        }

        /// <summary>
        /// Unlike the overload above, this updates every entry with a matching name and always
        /// marks the action dirty. A new name gets a fresh flow variable created for the current
        /// Id. For an uncommitted action that Id is 0, and Commit sets EntryIdn once the real Id
        /// exists.
        /// </summary>
        public bool AddVariable(string name, string Value, PVariable.Transform transformType)
        {
            bool bFoundName = false;
            foreach (PVariable variable in Variables)
            {
                if (variable.Name == name)
                {
                    variable.Value = Value;
                    variable.TransformType = transformType;
                    bFoundName = true;
                }
            }

            if (!bFoundName)
            {
                PVariable addVariable = (PVariable)PVariable.getInstance(PVariable.Source_Type.Flow, this.Id, name);
                addVariable.Value = Value;
                addVariable.TransformType = transformType;
                // The field is used directly because the Variables getter in the loop above has
                // already replaced a null list.
                variables.Add(addVariable);
            }

            this.needsToCommit = true;
            return true;
        }

        /// <summary>
        /// PVariable.ReconcileVariableLists splits the difference between the current and new lists
        /// into additions, updates and deletions, which are applied in that order. Deletions go to
        /// orphan and leave the database only on Commit.
        /// </summary>
        public void UpdateVariableList(ArrayList newVariableList)
        {
            ArrayList add;
            ArrayList update;
            ArrayList delete;
            PVariable.ReconcileVariableLists(Variables, newVariableList,
                out add, out update, out delete);

            foreach (PVariable add2 in add)
            {
                AddVariable(add2);
            }

            foreach (PVariable update2 in update)
            {
                ModifyVariable(update2);
            }

            foreach (PVariable delete2 in delete)
            {
                RemoveVariable(delete2.Name);
            }
        }

        public ArrayList Orphan
        {
            get
            {
                if (orphan == null)
                {
                    orphan = new ArrayList();
                }

                return orphan;
            }
        }

        /// <summary>
        /// The removed variable goes to orphan so Commit can delete its record. The break right
        /// after Remove matters, because continuing a foreach over a modified ArrayList throws
        /// InvalidOperationException. Only the first match is removed, and the method returns true
        /// even when nothing matched.
        /// </summary>
        public bool RemoveVariable(string name)
        {
            foreach (PVariable variable in Variables)
            {
                if (variable.Name == name)
                {
                    Orphan.Add(variable);
                    variables.Remove(variable);
                    needsToCommit = true;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Fetches a definition by idn. The as cast yields null both for a missing record and for a
        /// record that is not an ActionDef.
        /// </summary>
        internal static ActionDef ActionDef_Get(int idn)
        {
            ActionFactory af = ActionFactory.getInstance();
            return af.fetch(idn) as ActionDef;
        }

        internal static ActionOrder ActionOrder_Get(int idn)
        {
            FlowEntryFactory fef = FlowEntryFactory.getInstance();
            return fef.fetch(idn) as ActionOrder;
        }

        /// <summary>
        /// Returns every flow entry of one template section as ActionOrder objects, or null when
        /// there are none. CopyTo throws if any entry is not an ActionOrder.
        /// </summary>
        internal static ActionOrder[] ActionOrder_Get(int templateIdn, int sectionIdn)
        {
            FlowEntryFactory fef = FlowEntryFactory.getInstance();
            FlowEntry[] fea = fef.fetch(templateIdn, sectionIdn);

            if (fea != null && fea.Length > 0)
            {
                ActionOrder[] aoa = new ActionOrder[fea.Length];
                fea.CopyTo(aoa, 0);
                return aoa;
            }
            return null;
        }

        /// <summary>
        /// Writes pending changes in one transaction. A new action with Id 0 gets a definition
        /// record and then an action-order record pointing at it, whose idn becomes Id. A saved
        /// action rewrites its definition only when a stored field differs, and repoints or
        /// reorders its action-order record as needed. Imported-variable cleanup, orphan deletion
        /// and variable commits follow. needsToCommit is cleared only if every step succeeds.
        /// </summary>
        public override bool Commit()
        {
            this.err = null;

            if (!NeedsToCommit)
            {
                return true;
            }

            // ReadyToCommit comes from the PTree base. When it is false nothing is written.
            if (!base.ReadyToCommit)
            {
                this.err = new PError("L10n.Provisioning.Error.NotReadyToCommit", null, PBL.DEBUGLOC, err);
                return false;
            }



            // Every definition write stamps this version, and Refresh later uses the stored
            // version to pick the converter for the parameters.
            int currentVersion = XMLFactory_ActionConverter.getCurrentXMLVersion(GetActionTypeString(ActionType));
            bool good = true;


            try
            {
                // The finally block calls CommitTransaction whether or not the steps below
                // succeed.
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                // do we need new records in the database?
                if (good && Id == 0)
                {
                    int nIdn = 0;

                    // Do we need to write a new action record?
                    ActionFactory af = ActionFactory.getInstance();
                    // Creates the definition from the current name, description, type, version,
                    // parameter XML and stop-on-fail status. Write returns the new idn, which is
                    // also kept in ActionIdn.
                    IAction pA = af.create(this.Name, this.Description, this.ActionType, currentVersion, this.Parameters,
                        this.MustSucceed ? ActionStatusType.StopOnFail : ActionStatusType.Continue);

                    if (pA != null)
                    {
                        nIdn = pA.Write();
                        this.ActionIdn = nIdn;
                    }

                    // If create returned null, nIdn stays 0 and this check decides whether the
                    // insert counts as good.
                    good = OleDbHelper.IsGoodInsertReturnValue(nIdn);

                    int badSectionOrder;
                    // The field is tested rather than the SectionOrder property, so an unset -1 is
                    // told apart from a real order of 0.
                    if (good && this.parentSectionOrder < 0)
                    {
                        // Set sectionOrder of this to 1 + highest sectionOrder.
                        int newSectionOrder = -1;
                        // Reads every action-order row of the target section inside the same
                        // transaction to find the current maximum.
                        ActionOrder[] actionOrderA = ActionOrder_Get(this.TemplateId, this.SectionId);

                        if (actionOrderA != null)
                        {
                            for (int ii = 0; ii < actionOrderA.Length; ++ii)
                            {
                                if (actionOrderA[ii].Order > newSectionOrder)
                                {
                                    newSectionOrder = actionOrderA[ii].Order;
                                }
                            }
                        }

                        // Goes through the SectionOrder setter, which raises needsToCommit again.
                        // The flag is cleared at the end if everything succeeds.
                        this.SectionOrder = (newSectionOrder = newSectionOrder + 1);
                    }

                    // Write the action order record to the database
                    badSectionOrder = 0;
                    if (good)
                    {
                        FlowEntryFactory fef = FlowEntryFactory.getInstance();
                        // The action-order record places the new definition in the template
                        // section at SectionOrder. The value its Write returns becomes this
                        // action's Id.
                        FlowEntry fe = fef.create(TemplateId, SectionId, SectionOrder,
                            FlowEntryType.Action, nIdn);

                        if (fe != null)
                        {
                            badSectionOrder = fe.Write();
                            if (!OleDbHelper.IsValidIdnRange(badSectionOrder))
                            {
                                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                good = false;
                            }
                        }
                    }

                    if (good)
                    {
                        // From here on Id names the action-order record, the key that Refresh,
                        // Delete and the static helpers use. The variable loop below relies on it
                        // for EntryIdn.
                        this.nId = badSectionOrder;
                    }
                }
                else if (good && Id > 0)
                {
                    // Do we need to update an existing action record?
                    string parameters = Parameters; // Make sure it replaces stuff.

                    // A missing action-order record makes good false and leaves err as it was.
                    ActionOrder ao = ActionOrder_Get(Id);
                    if (ao == null)
                    {
                        good = false;
                    }

                    int nIdn = 0;
                    if (good)
                    {
                        // EntryIdn on the action-order record is the idn of the definition it
                        // points at.
                        nIdn = ao.EntryIdn;
                        ActionDef ad = ActionDef_Get(nIdn);

                        if (ad != null)
                        {
                            // The definition is rewritten only when the name, description, type,
                            // parameters or stop-on-fail status differ from what is stored. Name,
                            // description, parameters, version and status are then copied onto the
                            // fetched record.
                            if (Name != ad.Name
                                || Description != ad.Description
                                || ActionType != ad.ActionType
                                || parameters != ad.ParamString
                                || (ad.StatusAction == ActionStatusType.StopOnFail) != MustSucceed)
                            {
                                ActionFactory af = ActionFactory.getInstance();
                                IAction pA = af.fetch(nIdn);

                                // summit with this and modify everything
                                if (pA == null)
                                {
                                    good = false;
                                }
                                else
                                {
                                    pA.Name = Name;
                                    pA.Description = Description;
                                    pA.ParamString = parameters;
                                    pA.ParamVersion = currentVersion;
                                    pA.StatusAction = MustSucceed
                                        ? ActionStatusType.StopOnFail
                                        : ActionStatusType.Continue;
                                    // Write can return an idn different from the one fetched. The
                                    // block below repoints the action-order record at whatever idn
                                    // came back.
                                    nIdn = pA.Write();
                                    this.ActionIdn = nIdn;
                                    good = OleDbHelper.IsGoodInsertReturnValue(nIdn);
                                }
                            }
                        }
                    }

                    if (good)
                    {
                        // The action-order record is written only when it must point at a new
                        // definition idn or when the order has changed, for example after Modify
                        // set SectionOrder.
                        if (ao.EntryIdn != nIdn || ao.Order != SectionOrder)
                        {
                            ao.EntryIdn = nIdn;
                            ao.Order = SectionOrder;
                            int nTid = ao.Write(); // update the record
                            if (!OleDbHelper.IsValidIdnRange(nTid))
                            {
                                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                good = false;
                            }
                        }
                    }


                    /* Committal reworking here.
                     PAction.Modify writes the record which causes needsToCommit to be false
                     archive exported creates a new action and imports.  It still has it's old Id
                     so here we removed the previous attachments and write out the new ones
                     */
                }

                // After an import, the action's stored variable definitions are deleted first, so
                // the imported set replaces them instead of adding to them. The first failed
                // delete stops the loop and the commit.
                if (good && actionWasImported)
                {
                    VariableDef[] vda = PVariable.VariableDef_Get(
                        VariableType.Action_Variable, Id);

                    if (vda != null)
                    {
                        foreach (VariableDef vd in vda)
                        {
                            good = vd.Delete();
                            if (!good)
                            {
                                err = new PError("L10n.Provisioning.Error.UnableToDeleteVariable",
                                    null, PBL.DEBUGLOC, err);
                                break;
                            }
                        }
                    }

                    // MergeImportedVariables sets this table to null after a successful import. In
                    // that case the imported variables are written by the Variables loop further
                    // down.
                    if (good && importedVariables != null)
                    {
                        foreach (DictionaryEntry entry in importedVariables)
                        {
                            PVariable variable = entry.Value as PVariable;
                            if (variable != null)
                            {
                                good = variable.Commit();
                                // will set Id
                            }
                            if (!good)
                            {
                                break;
                            }
                        }
                    }
                    actionWasImported = false;

                }

                // Every orphan is tried even after a failure, and err holds the last failure. The
                // list is kept unless every delete succeeds, so a later Commit retries them.
                if (good && orphan != null)
                {
                    foreach (PObject obj in orphan)
                    {
                        // A failed delete passes the object's own Error on as the action's error.
                        if (!obj.Delete())
                        {
                            err = obj.Error;
                            good = false;
                        }
                    }

                    if (good)
                    {
                        orphan = null;
                    }
                }

                // New variables get this action's Id as EntryIdn. For an inserted action that Id
                // was assigned only above, which is why variables are committed after the
                // action-order record.
                if (good)
                {
                    foreach (PVariable variable in Variables)
                    {
                        if (variable.Id == 0)
                        {
                            variable.EntryIdn = this.Id;
                        }
                        // Only dirty variables are written. A failure sets good to false, but the
                        // remaining variables are still attempted.
                        if (variable.NeedsToCommit && !variable.Commit())
                        {
                            err = variable.Error;
                            good = false;
                        }
                    }
                }

                if (good)
                {
                    // Because the flag is cleared only on full success, the action stays dirty
                    // after a partial failure and a later Commit runs again.
                    needsToCommit = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a DatabaseError carrying its message, and the method
                // returns false.
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            return good;
        }




        /// <summary>
        /// Deletes the stored records through the static Delete, then resets this object to an
        /// empty new action with Id 0 whether or not the delete worked. A failure is reported
        /// through Error.
        /// </summary>
        public override bool Delete()
        {

            PError delerr = null;
            bool good = true;

            // Clean things up?
            if (Id > 0)
            {
                // The static Delete runs its own transaction and also renumbers the remaining
                // actions of the section.
                good = Delete(this.Id, ref delerr); // all the fun stuff.
            }

            nId = 0; // set that sum'cup
            this.Refresh(); // clean up.
            if (!good)
            {
                this.Error = new PError("L10n.Provisioning.Error.UnableToDeleteAction", null, PBL.DEBUGLOC, delerr);
            }
            return good;
        }



        /// <summary>
        /// Reloads everything for the current Id. The Id is parked in a local and set to 0, and
        /// Refresh is re-entered once to clear all fields. Then the action-order record, its
        /// definition and, when the definition has a blob, the blob text are read; the parameter
        /// XML is migrated to the current version and the fields are filled. On any failure nId
        /// stays 0, the defaults stay in place and err keeps the error.
        /// </summary>
        public override void Refresh()
        {
            PError err = null;
            bool good = true;
            if (Id > 0)
            {
                try
                {
                    int nTemp = Id; // set it back.

                    nId = 0;
                    // The nested call sees Id 0, so it only resets the fields and does not recurse
                    // further.
                    this.Refresh();
                    /* Now get all the goodies. */
                    ActionOrder ao = null;
                    if (good)
                    {
                        ao = ActionOrder_Get(nTemp);
                        if (ao == null)
                        {
                            err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                            good = false;
                        }
                    }

                    if (good)
                    {
                        // The flow entry must be an action. Any other entry type is reported as an
                        // internal error.
                        if (FlowEntryType.Action != ao.EntryType)
                        {
                            err = new PError("L10n.Provisioning.Error.InternalError", null,
                                PBL.DEBUGLOC + " Object not action, type=" + ao.EntryType + ".", err);
                            good = false;
                        }
                    }

                    ActionDef ad = null;
                    if (good)
                    {
                        ad = ActionDef_Get(ao.EntryIdn);
                        if (ad == null)
                        {
                            err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                            good = false;
                        }
                    }

                    Blob b = null;
                    if (good)
                    {
                        // A valid blob idn means the parameters are stored in the blob as UTF-8
                        // text. Otherwise they come from the definition's ParamString.
                        if (OleDbHelper.IsValidIdnRange(ad.BlobDefIdn))
                        {
                            b = BlobFactory.getInstance().fetch(ad.BlobDefIdn);
                            if (b == null)
                            {
                                err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                                good = false;
                            }
                        }
                    }

                    string xml = null;
                    if (good)
                    {
                        if (OleDbHelper.IsValidIdnRange(ad.BlobDefIdn))
                        {
                            xml = b.GetString(Encoding.UTF8);
                        }
                        else
                        {
                            xml = ad.ParamString;
                        }

                        // Migrate xml from previous version
                        var converter = XMLFactory_ActionConverter.getInstance(PAction.GetActionTypeString(ad.ActionType), ad.ParamVersion, ref err);
                        // The converter is chosen by internal type name and stored version and
                        // rewrites xml in place. A missing converter or a failed conversion aborts
                        // the load.
                        if (converter == null)
                        {
                            good = false;
                        }
                        else
                        {
                            good = converter.ConvertActionParametersXml(ref xml, ref err);
                        }

                    }

                    /*** good to go. get all the stuff */
                    if (good)
                    {
                        // Id is restored only here, once every read has succeeded. Fields are
                        // written directly, so no setter side effects run.
                        this.nId = nTemp;
                        ActionIdn = ad.ActionIdn;
                        actionWasImported = false;
                        actionType = ad.ActionType;
                        description = ad.Description;
                        this.err = null;
                        frozenInTimeUTC = ad.FrozenDateUTC;
                        hybridDictionaryParameters = null;
                        name = ad.Name;
                        nodeType = PTree.ElementNodeType.Action;
                        orphan = null;
                        parentSectionId = ao.SectionIdn;
                        parentSectionOrder = ao.Order;
                        parentTemplateId = ao.TemplateIdn;
                        _parameters = null;
                        variables = null;
                        _mustSucceed = ad.StatusAction == ActionStatusType.StopOnFail;
                        // Set through the setter so the parsed dictionary is dropped; the setter
                        // also raises needsToCommit, which is cleared just below. The type
                        // assigned above then decides how HDParameters parses the XML.
                        Parameters = xml;

                        needsToCommit = false;
                    }
                }
                catch (Exception ex)
                {
                    err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                    good = false;
                }
            }
            else
            {
                err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                good = false;
            }

            // Runs for a new action and for any failed load. Parameters = null goes through the
            // setter, which is why needsToCommit is cleared after it.
            if (Id == 0 || !good)
            {
                nId = 0;
                actionWasImported = false;
                actionType = 0;
                description = string.Empty;
                this.err = null;
                frozenInTimeUTC = OleDbHelper.Epoch;
                hybridDictionaryParameters = null;
                name = string.Empty;
                nodeType = PTree.ElementNodeType.Action;
                orphan = null;
                parentSectionId = 0;
                parentSectionOrder = -1;
                parentTemplateId = 0;
                _parameters = null;
                variables = null;
                _mustSucceed = true;
                Parameters = null;

                needsToCommit = false;
            }

            // err here is the local chain of load errors. It replaces the null set just above, so
            // callers can read why the load failed.
            if (!good)
            {
                this.err = err;
            }
        }

        private static Hashtable _actionTypesHash = null;
        /// <summary>
        /// Builds the ActionType table once, caches it, and keys each type twice: by internal name
        /// string and by enum int. A "Map_drive" key and that type's EnumValue key hold the same
        /// object. The keys are read from a clone because adding to a Hashtable while enumerating
        /// it throws. Two types with the same EnumValue would make Add throw ArgumentException.
        /// </summary>
        public static Hashtable GetActionTypesHash()
        {
            if (_actionTypesHash == null)
            {
                _actionTypesHash = CyviVia.Provisioning.Data.ActionType.GetInternalNameHashtable();

                Hashtable ht = (Hashtable)_actionTypesHash.Clone();
                foreach (DictionaryEntry item in ht)
                {
                    ActionType type = (ActionType)item.Value;
                    _actionTypesHash.Add(type.EnumValue, type);
                }

            }
            return _actionTypesHash;
        }

        /// <summary>
        /// Looks up by string key. An unknown name gives 0, the same value ImportXml treats as a
        /// missing action type.
        /// </summary>
        internal static int GetActionTypeInt(string actionType)
        {
            Hashtable types = PAction.GetActionTypesHash();
            if (types != null)
            {
                ActionType pvActionType = (ActionType)types[actionType];
                if (pvActionType != null)
                {
                    return pvActionType.EnumValue;
                }
            }
            return 0;
        }

        /// <summary>
        /// Looks up by boxed int key, so an int must be passed. An unknown value gives an empty
        /// string, which matches no named case in ExportParameters.
        /// </summary>
        internal static string GetActionTypeString(int actionType)
        {
            Hashtable types = PAction.GetActionTypesHash();
            if (types != null)
            {
                ActionType pvActionType = (ActionType)types[actionType];
                if (pvActionType != null)
                {
                    return pvActionType.InternalName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns a list item built from the type's EnumValue, display name, plug-in path and
        /// internal name, or null for an unknown value.
        /// </summary>
        public static ActionListItem GetActionType(int actionType)
        {
            Hashtable types = PAction.GetActionTypesHash();
            if (types != null)
            {
                ActionType pvActionType = (ActionType)types[actionType];
                if (pvActionType != null)
                {
                    return new ActionListItem(pvActionType.EnumValue, pvActionType.Name, pvActionType.PluginPath, pvActionType.InternalName);
                }
            }
            return null;
        }

        /// <summary>
        /// Whether or not an action type is a pluggable action.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public static bool IsActionPluggable(int actionType)
        {
            ActionListItem item = PAction.GetActionType(actionType);
            if (item == null)
            {
                return false;
            }
            return item.Pluggable;
        }

        /// <summary>
        /// Reads one exported action element into this object without writing anything, so Commit
        /// must follow. It checks the create right, upgrades the XML through the converter, and
        /// reads the name attribute and the description, action-type, variables, options and
        /// parameters children. Importer.MapImportRet turns the outcome, together with whether a
        /// password was not restored from tempPasswordCache, into an ImportRet.
        /// </summary>
        internal ImportRet ImportXml(string actionXml, Dictionary<String, String> tempPasswordCache)
        {
            actionWasImported = true;
            this.err = null;
            bool good = true;
            // if there is a password and we are the receiving end we want to cancel this out if we don't have the correct filed.
            bool b_failPasswordIsNotOurs = false;
            string strVersion = "";

            if (good)
            {
                // Importing needs the same create right as creating an action.
                good = PUser.ValidateProvisioningCreateRight(ref this.err);
            }

            if (good)
            {
                // The converter is chosen from the incoming XML and rewrites actionXml in place
                // before it is parsed.
                var converter = XMLFactory_ActionConverter.getInstance(actionXml, ref this.err);
                if (converter == null)
                {
                    good = false;
                }
                else
                {
                    good = converter.ConvertActionXml(ref actionXml, ref this.err);
                }
            }

            if (good)
            {
                this.actionType = 0; // default if not set

                XmlDocument doc = new XmlDocument();
                // An XmlException from LoadXml is not caught here and reaches the caller.
                doc.LoadXml(actionXml);
                // The action element must be the document root. Otherwise nothing is read, and the
                // zero actionType fails the import below.
                XmlNode actionNode = doc.SelectSingleNode(PAction.action_tagstr);
                if (actionNode != null)
                {
                    // get a list of the action types so we can get the proper enum value
                    Hashtable acTypes = GetActionTypesHash();

                    // The table is created only once the action element is found, and
                    // MergeImportedVariables relies on that.
                    importedVariables = new Hashtable();
                    foreach (XmlAttribute attr in actionNode.Attributes)
                    {
                        if (attr.Name == PAction.name_attrstr)
                        {
                            // Name goes through its setter, which marks the action dirty.
                            Name = attr.Value;
                        }
                        else if (attr.Name == PAction.version_attrstr)
                        {
                            strVersion = attr.Value;
                        }
                    }

                    foreach (XmlNode child in actionNode)
                    {
                        if (child.Name == PAction.description_tagstr)
                        {
                            Description = child.InnerText;
                        }
                        else if (child.Name == PAction.actiontype_tagstr)
                        {
                            // The action-type text is an internal name looked up by string key. An
                            // unknown name records the offending element in err and stops reading
                            // further children.
                            ActionType acType = (ActionType)acTypes[child.InnerText];
                            if (acType != null)
                            {
                                // Assigned to the field, so no handler is chosen, no defaults are
                                // applied and no parameters are cleared.
                                actionType = acType.EnumValue;
                            }
                            else
                            {
                                this.err = new PError(string.Format("'{0}'.", child.OuterXml), null,
                                        PBL.DEBUGLOC, this.err);
                                good = false;
                                break;
                            }

                            // If the action has one or more passwords
                            // then we can only import if there is not
                            // a password variable.

                            bool bCheckPassword = false;
                            // For the listed types the document's password elements are checked.
                            // Configure_agent, Download_file and Join_domain also set the not-ours
                            // flag outright, so for them the flag stays set even when restoring
                            // succeeds.
                            switch (actionType)
                            {
                                case (int)Action_Types.Configure_agent:
                                    bCheckPassword = IsNonVariablePassword(doc, "password");
                                    b_failPasswordIsNotOurs = true;
                                    break;
                                case (int)Action_Types.Download_file:
                                case (int)Action_Types.Join_domain:
                                    b_failPasswordIsNotOurs = true;
                                    break;
                                case (int)Action_Types.Control_service:
                                case (int)Action_Types.Copy_file:
                                case (int)Action_Types.Install_service:
                                    bCheckPassword = IsNonVariablePassword(doc, "password");
                                    break;
                                default:
                                    break;
                            }

                            // Join_domain is also matched by name, so its passwords are checked,
                            // which the switch above does not do.
                            if (child.InnerText == "Join_domain")
                            {
                                bCheckPassword = IsNonVariablePassword(doc, "password");
                            }

                            // SwapPasswordFromCache writes cached values back into this same
                            // document, so the parameters element copied later carries the
                            // restored passwords. A null cache, a password element without
                            // exportname, or a document with no password element at all restores
                            // nothing and sets the not-ours flag.
                            if (bCheckPassword)
                            {
                                if (!SwapPasswordFromCache(doc, "password", tempPasswordCache))
                                {
                                    b_failPasswordIsNotOurs = true;
                                }
                            }
                        }
                        else if (child.Name == PAction.variables_tagstr)
                        {
                            // process variables into a temp store.
                            foreach (XmlNode node in child.ChildNodes)
                            {
                                // Only element children are imported, so comments and whitespace
                                // nodes are skipped. Each variable is tied to the current Id and
                                // held in importedVariables until the import succeeds.
                                if (node.NodeType == XmlNodeType.Element)
                                {
                                    PVariable tmp = PVariable.ImportXml(node as XmlElement,
                                        PVariable.Source_Type.Flow, Id);

                                    if (tmp != null)
                                    {
                                        ImportVariable(tmp);
                                    }
                                }
                            }
                        }
                        else if (child.Name == PAction.options_tagstr)
                        {
                            foreach (XmlNode optionNode in child)
                            {
                                if (optionNode.Name == PAction.option_tagstr)
                                {
                                    foreach (XmlAttribute attr in optionNode.Attributes)
                                    {
                                        if (attr.Name == PAction.name_attrstr)
                                        {
                                            if (attr.Value == PAction.option_stopprocessing_tagstr)
                                            {
                                                // Any text other than true in any casing sets
                                                // MustSucceed to false.
                                                MustSucceed = optionNode.InnerText.ToLower() == "true" ? true : false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (child.Name == PAction.parameters_tagstr)
                        {
                            // The whole parameters element, restored passwords included, becomes
                            // the new parameter string through the setter, which drops any parsed
                            // dictionary.
                            Parameters = child.OuterXml;
                        }
                    }
                }
            }


            // With no recognised action-type element, actionType is still 0 and the import fails.
            if (good && this.actionType == 0)
            {
                this.err = new PError(String.Format(L10n.GetString("Provisioning.Error.XmlTag"), "<action-type>"), null, PBL.DEBUGLOC, this.err);
                good = false;

            }

            if (!good)
            {
                // Every failure is wrapped once more, so the error names the action being
                // imported.
                this.err = new PError(String.Format(L10n.GetString("Provisioning.Error.ActionNameIs"),
                    Name), null, PBL.DEBUGLOC, err);
            }

            if (good)
            {
                MergeImportedVariables();
            }
            return Importer.MapImportRet(good, b_failPasswordIsNotOurs);
        }


        public bool IsPluggableActionType()
        {
            if (ActionType == (Int32)CyviVia.Provisioning.Business.Action_Types.Bootix_Execute_Script
                || ActionType >= (Int32)CyviVia.Provisioning.Business.Action_Types.EndOfStockActionTypes)
            {
                return true;
            }

            return false;
        }


        public string GetWebPluginPage()
        {
            String returnVal = String.Empty;

            if (m_pluginInternalName != String.Empty)
            {
                IPLuggableIndex index = PLuggableActionFactory.GetIndexObjectByInternalName(
                    m_pluginInternalName);

                if (index != null)
                {
                    IPLuggableActionView_WebUI obj = index.CreateActionView_WebUI(this);
                    if (obj != null)
                    {
                        returnVal = obj.PluginPageName;
                    }
                }
            }
            return returnVal;
        }

        /// <summary>
        /// Creates and commits a new action for a template section and returns its action-order idn
        /// in actionId. The caller needs the provisioning create right. ActionType is set before
        /// Parameters because its setter wipes parameters and applies defaults. The section order
        /// is left at -1, so Commit appends the action after the last one in the section.
        /// </summary>
        public static bool Create(string name, string description, int actionType,
            string parameters, int templateId, int sectionId,
            out int actionId, ref PError err)
        {
            actionId = 0;
            bool good = true;

            /* You cannot audit the security role right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                /* you must have the create right. */
                if (good)
                {
                    good = PUser.ValidateProvisioningCreateRight(ref err);
                }

                if (good)
                { // create a template

                    PAction p = new PAction();
                    p.Name = name;
                    p.Description = description;
                    p.ActionType = actionType;
                    p.Parameters = parameters;
                    p.TemplateId = templateId;
                    p.SectionId = sectionId;

                    // Commit opens and ends its own transaction inside this one. On success p.Id
                    // is the new action-order idn.
                    good = p.Commit();
                    if (!good)
                    {
                        err = p.Error;
                    }
                    else
                    {
                        actionId = p.Id;
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToCreateAction", null, PBL.DEBUGLOC, err);
            }
            return good;
        }

        /**
         * Deletes an action and renumbers the remaining actions of its section.
         * @param actionId Id of the action in the PROV_ACTION table.
         * @param err The ERROR structure
         * @return Returns true on success.
         */
        public static bool Delete(int actionId, ref PError err)
        {
            bool good = true;

            /* You cannot audit the security role right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                ActionOrder ao = null;
                /* can we write this thing */
                if (good)
                {
                    ao = ActionOrder_Get(actionId);
                    // An idn with no action-order record is reported as a database error.
                    if (ao == null)
                    {
                        err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                        good = false;
                    }
                    else
                    {
                        good = ao.Delete();
                    }
                }

                // Now if we are good, renumber the rest of the sections.
                if (good)
                {
                    // The deleted record's template, section and order are still in memory, and
                    // they select the siblings to renumber.
                    ActionOrder[] aos = ActionOrder_Get(ao.TemplateIdn, ao.SectionIdn);

                    if (aos != null)
                    {
                        // A failed write records an error, but the loop continues and later
                        // siblings are still renumbered.
                        foreach (ActionOrder ao2 in aos)
                        {
                            if (ao2.Order > ao.Order)
                            {
                                ao2.Order--;
                                int result = ao2.Write();
                                if (!OleDbHelper.IsValidIdnRange(result))
                                {
                                    err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                    good = false;
                                }
                            }
                        }
                    }
                }

                // Now delete all of the variable definitions.
                if (good)
                {
                    // Variable definitions are looked up with VariableType.Template_Variable and
                    // the action-order idn.
                    VariableDef[] vda = PVariable.VariableDef_Get(
                        VariableType.Template_Variable, actionId);

                    for (int ii = 0; good && vda != null && ii < vda.Length; ++ii)
                    {
                        VariableDef vd = vda[ii];
                        // The loop condition checks good, so the first failed delete ends the
                        // loop.
                        good = vd.Delete();
                        if (!good)
                        {
                            err = new PError("L10n.Provisioning.Error.UnableToModifyTemplate", null,
                                PBL.DEBUGLOC + " Unable to delete a record from the PROV_VARIABLE_DEF table.", err);
                        }
                    }
                }

                // delete the blob_def and action_order records
                if (good && ao != null)
                {

                    // The action definition goes last, found through the deleted record's
                    // EntryIdn. A missing definition is not treated as an error.
                    ActionDef actionDef = ActionDef_Get(ao.EntryIdn);

                    if (actionDef != null)
                    {
                        good = actionDef.Delete();
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToDeleteAction", null, PBL.DEBUGLOC, err);
            }
            return good;

        }


        /*
         * Freeze An action in time. Syntax and Behavior of the Parent:1.Refresh()
         */
        internal static bool Freeze2(int action_id, ref PError err)
        {
            bool good = true;

            /* You cannot audit the security role right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                /* you must have the create right. */
                if (good)
                {
                    good = PUser.ValidateProvisioningCreateRight(ref err);
                }

                ActionOrder fe = null;

                if (good)
                { // create a template
                    fe = ActionOrder_Get(action_id);
                    if (fe != null && FlowEntryType.Action == fe.EntryType)
                    {
                        ActionFactory af = ActionFactory.getInstance();
                        IAction a = af.fetch(fe.EntryIdn);
                        good = a.FreezeDB();
                        if (!good)
                        {
                            err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                        }
                    }
                    else
                    {
                        err = new PError("L10n.Provisioning.Error.UnableToLocateAction", null, PBL.DEBUGLOC, err);
                        good = false;
                    }
                }


            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToPerformFreeze", null, PBL.DEBUGLOC, err);
            }
            return good;
        }


        /**
         * Associates a given action with a given section.
         * @param actionId Id of the action in the PROV_ACTION table.
         * @param sectionOrder Order of the action within the section.
         * @param err The ERROR structure
         * @return Returns true on success.
         */
        public static bool Modify(int actionId, int sectionOrder, ref PError err)
        {
            bool good = true;

            /* You cannot audit the security role right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                /* can we write this thing */
                if (good)
                { // create a template
                    PAction a = new PAction(actionId);
                    a.SectionOrder = sectionOrder;
                    good = a.Commit();
                    if (!good)
                    {
                        err = a.Error;
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToModifyAction", null, PBL.DEBUGLOC, err);
            }
            return good;
        }

        /**
         * Modifies an existing action.
         * @param id Id of the action in the PROV_ACTION table.
         * @param name Name of the action.
         * @param description Description of the action.
         * @param parameters XML string of the action's parameters.
         * @param err The ERROR structure
         * @return Returns true on success.
         */
        public static bool Modify(int actionId, string name,
            string description, string parameters,
            ref PError err)
        {
            bool good = true;

            /* You cannot audit the security role right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                /* can we write this thing */
                if (good)
                { // create a template
                    PAction p = new PAction(actionId);
                    p.Name = name;
                    p.Description = description;
                    p.Parameters = parameters;
                    good = p.Commit();
                    if (!good)
                    {
                        err = p.Error;
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToModifyAction", null, PBL.DEBUGLOC, err);
            }
            return good;
        }

        /// <summary>
        /// Same as the overload above, but also moves the action to sectionOrder in the same
        /// commit.
        /// </summary>
        protected static bool Modify(int actionId, string name,
            string description, string parameters, int sectionOrder,
            ref PError err)
        {
            bool good = true;

            /* You cannot audit the security role right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                /* can we write this thing */
                if (good)
                {
                    PAction p = new PAction(actionId);
                    p.Name = name;
                    p.Description = description;
                    p.Parameters = parameters;
                    p.SectionOrder = sectionOrder;
                    good = p.Commit();
                    if (!good)
                    {
                        err = p.Error;
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToModifyAction", null, PBL.DEBUGLOC, err);
            }
            return good;
        }

        //Handles op to move an action up or down in a section
        public static bool MoveUpDown(int actionId, int upDownCount, ref PError err)
        {
            IPAction actionBase = null;
            PTemplate template = null;
            bool good = true;

            if (!good)
            {
                return false;
            } // bail

            try
            {
                OleDbHelper.BeginTransaction();

                if (!good)
                {
                    err = new PError(null, null, PBL.DEBUGLOC, err);
                }

                /* can we write this thing */
                if (good)
                {
                    // An idn that does not load as an action leaves Id 0, so it is retried as a
                    // template placeholder.
                    actionBase = new PAction(actionId);
                    if (actionBase == null || ((PAction)actionBase).Id == 0)
                    {   // That's not an action, it might be a template placeholder
                        actionBase = new PTemplate_Placeholder(actionId);
                    }

                    if (actionBase != null)
                    {
                        // The owning template is loaded from the item's TemplateId, so its section
                        // children give the current ordering.
                        template = new PTemplate(actionBase.TemplateId);
                    }

                    if (actionBase == null || template == null)
                    {
                        err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
                        good = false;
                    }
                }



                /*
                 * Get's the section order for the action in combination with
                 * the upDownCount passed and the action' section order.
                 * The selection of the section order is based off of what the
                 * action in question would be should it be moved up or down
                 * n positions as specified by upDownCount.
                 */
                int sectionOrder = actionBase.SectionOrder;
                // Only the section whose Id matches the item's SectionId is searched. If the item
                // is not among its children, or upDownCount is 0, sectionOrder keeps the item's
                // current order.
                if (good)
                {
                    PTree currTree;
                    PSection section;

                    foreach (PSection tSection in template.Child)
                    {
                        section = tSection;

                        if (actionBase.SectionId == section.Id)
                        {
                            for (int index = 0; index < section.Child.Count; index++)
                            {
                                currTree = (PTree)section.Child[index];

                                if (currTree.Id == actionId)
                                {
                                    // A target outside the list is clamped, so moving past either
                                    // end lands on the first or the last child.
                                    int newIndex = index - upDownCount;

                                    if (upDownCount > 0)
                                    {
                                        if (newIndex < 0)
                                        {
                                            newIndex = 0;
                                        }

                                        // Only action and placeholder children supply an order.
                                        // Any other child type at the target leaves sectionOrder
                                        // unchanged.
                                        if (((PTree)section.Child[newIndex]).NodeType == PTree.ElementNodeType.Action)
                                        {
                                            sectionOrder = ((PAction)section.Child[newIndex]).SectionOrder;
                                        }
                                        else if (((PTree)section.Child[newIndex]).NodeType == PTree.ElementNodeType.Template_Placeholder)
                                        {
                                            sectionOrder = ((PTemplate_Placeholder)section.Child[newIndex]).SectionOrder;
                                        }

                                        break;
                                    }
                                    else if (upDownCount < 0)
                                    {
                                        if (newIndex >= section.Child.Count)
                                        {
                                            newIndex = section.Child.Count - 1;
                                        }

                                        if (((PTree)section.Child[newIndex]).NodeType == PTree.ElementNodeType.Action)
                                        {
                                            sectionOrder = ((PAction)section.Child[newIndex]).SectionOrder;
                                        }
                                        else if (((PTree)section.Child[newIndex]).NodeType == PTree.ElementNodeType.Template_Placeholder)
                                        {
                                            sectionOrder = ((PTemplate_Placeholder)section.Child[newIndex]).SectionOrder;
                                        }

                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }

                if (good)
                {
                    // The template's ReorderAction and Commit do the renumbering; this method only
                    // chooses the target order.
                    good = template.ReorderAction(actionId, sectionOrder);

                    if (good)
                    {
                        good = template.Commit();
                    }
                    if (!good)
                    {
                        err = template.Error;
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            if (!good)
            {
                err = new PError("L10n.Provisioning.Error.UnableToMoveAction", null, PBL.DEBUGLOC, err);
            }
            return good;
        }

        /**
         * Reads an action's attributes.
         * @param id Id of the action in the PROV_ACTION table.
         * @param err The ERROR structure
         * @return Returns the action's properties on success, returns
         * null on failure.
         */
        public static bool Read(int actionId, out string name,
            out string description, out int actionType,
            out string parameters, out DateTime frozenInTimeUTC,
            out int templateId, out int sectionId,
            out int sectionOrder, out bool mustSucceed,
            ref PError err)
        {
            name = string.Empty;
            description = string.Empty;
            actionType = 0;
            parameters = string.Empty;
            frozenInTimeUTC = OleDbHelper.Epoch;
            templateId = 0;
            sectionId = 0;
            sectionOrder = 0;
            mustSucceed = true;
            bool good = true;

            /* You cannot read the action right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {
                PAction action = null;

                /* can we write this thing */
                if (good)
                { // create a template
                    action = new PAction(actionId);
                    if (action == null || action.Id == 0)
                    {
                        err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                        good = false;
                    }
                }

                if (good)
                {
                    name = action.Name;
                    description = action.Description;
                    actionType = action.ActionType;
                    parameters = action.Parameters;
                    frozenInTimeUTC = action.FrozenInTimeUTC;
                    templateId = action.TemplateId;
                    sectionId = action.SectionId;
                    sectionOrder = action.SectionOrder;
                    mustSucceed = action.MustSucceed;
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }

            return good;
        }


        /// <summary>
        /// Returns the loaded action, or false with InvalidAction when the idn does not resolve. On
        /// that path action holds the empty object rather than null.
        /// </summary>
        public static bool Read(int actionId, out PAction action, ref PError err)
        {
            action = null;
            bool good = true;

            /* You cannot read the action right now */
            if (!good)
            {
                return false;
            } // bail

            try
            {

                /* can we write this thing */
                if (good)
                { // create a template
                    action = new PAction(actionId);
                    if (action == null || action.Id == 0)
                    {
                        err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                        good = false;
                    }
                }

            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }

            return good;
        }

        /// <summary>
        /// Adapter for callers that work with PTree.
        /// </summary>
        public static bool Read(int actionId, out PTree action, ref PError err)
        {
            PAction a;

            bool b = Read(actionId, out a, ref err);
            action = a;

            return b;
        }


        /// <summary>
        /// ToString returns Name, so list controls that display items through ToString show the
        /// name.
        /// </summary>
        public class DataTypeListItem
        {
            public int DataType;
            public string Name;
            public string InternalName;

            /// <summary>
            /// InternalName defaults to empty when it is not given.
            /// </summary>
            public DataTypeListItem(int dataType, string name)
            {
                DataType = dataType;
                Name = name;
                InternalName = string.Empty;
            }

            public DataTypeListItem(int dataType, string name, string internalName)
            {
                DataType = dataType;
                Name = name;
                InternalName = internalName;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Describes one action type for pickers. IsValid and L10nNameOfNotValidText start as valid
        /// with no message, and GetActionList(templateId, sectionId) fills them in.
        /// </summary>
        public class ActionListItem
        {
            public int ActionType;
            public string ActionTypeName;
            public string Name;
            public string PluginPath;
            public bool IsValid;
            public string L10nNameOfNotValidText;

            public Boolean Pluggable
            {
                get
                {
                    return (PluginPath != null && PluginPath != string.Empty);
                }
            }

            public string LocalizedNotValidText
            {
                get
                {
                    // Empty when the item is valid or when no message key was supplied. Otherwise
                    // the key is localised through L10n.
                    if (this.IsValid || L10nNameOfNotValidText == null)
                    {
                        return string.Empty;
                    }
                    return L10n.GetString(L10nNameOfNotValidText);
                }
            }

            public ActionListItem(int actionType, string name, string pluginPath, string actionTypeName)
            {
                ActionType = actionType;
                Name = name;
                PluginPath = pluginPath;
                this.IsValid = true;
                this.L10nNameOfNotValidText = null;
                ActionTypeName = actionTypeName;
            }
        }
        /// <summary>
        /// Section id 0 accepts any action type. Otherwise the type's ActionTypeIdn, found from its
        /// enum value, must appear among the ids fetched for the section. The section list is
        /// fetched before the 0 test, so a fetch exception returns false even for section 0, with
        /// err set.
        /// </summary>
        public bool IsActionValidForSection(int sectionId)
        {
            bool good = false;

            try
            {
                int[] validSections = null;
                validSections = ActionTypeSectionFactory.getInstance().fetchBySection(sectionId);

                ActionType pvActionType = CyviVia.Provisioning.Data.ActionType.GetByEnum(actionType);

                //return true if action is undefined.
                if (sectionId == 0)
                {
                    return true;
                }

                if (validSections != null)
                {
                    foreach (int section in validSections)
                    {
                        if (section == pvActionType.ActionTypeIdn)
                        {
                            good = true;
                            break;
                        }
                    }
                }
            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }

            return good;
        }



        /**
         * Gets the action type name.
         * @return Returns true on success.
         */
        public static string GetActionTypeName(int actionEnum, ref PError err)
        {
            ActionType pvActionType;

            try
            {
                pvActionType = CyviVia.Provisioning.Data.ActionType.GetByEnum(actionEnum);
            }
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message +
                    String.Format("Could not find actionName for type {0}.", actionEnum), err);
                return "";
            }
            return pvActionType.Name;
        }

        /**
         * Gets a list of actions.
         * @param list Array list of action object.
         * @param err The ERROR structure
         * @return Returns true on success.
         */
        public static bool GetActionList(int sectionId, out System.Collections.ArrayList list, ref PError err)
        {
            list = new ArrayList();
            bool good = true;

            if (!good)
            {
                return false;
            }

            try
            {
                ActionType[] actionArray = null;

                /* Get Action Array */
                if (good)
                {
                    actionArray = CyviVia.Provisioning.Data.ActionType.Get();
                    if (actionArray == null || actionArray.Length <= 0)
                    {
                        err = new PError("L10n.Provisioning.Error.DatabaseError", null,
                            PBL.DEBUGLOC + "No records in PROV_ACTION_TYPE table.", err);
                        good = false;
                    }
                }

                int[] validSections = null;

                /*Get Action Section Array*/
                if (good)
                {
                    if (sectionId > 0)
                    {
                        validSections = ActionTypeSectionFactory.getInstance().fetchBySection(sectionId);

                        if (validSections == null || validSections.Length <= 0)
                        {
                            err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC +
                                String.Format("No records in PROV_ACTION_SECTIONS table for sectionId = '{0}'.", sectionId), err);
                            good = false;
                        }
                    }
                }

                if (good)
                {
                    foreach (ActionType pvActionType in actionArray)
                    {

                        bool validSection = false;

                        if (sectionId == 0)
                        {
                            validSection = true;
                        }
                        else if (validSections != null)
                        {
                            foreach (int section in validSections)
                            {
                                // Compared against ActionTypeIdn, the type's table idn, not its
                                // EnumValue.
                                if (section == pvActionType.ActionTypeIdn)
                                {
                                    validSection = true;
                                    break;
                                }
                            }
                        }

                        if (validSection == true)
                        {
                            ActionListItem newItem = new ActionListItem(
                                pvActionType.EnumValue, pvActionType.Name, pvActionType.PluginPath, pvActionType.InternalName);
                            if (newItem != null)
                            {
                                list.Add(newItem);
                            }
                        }


                    }
                }
            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }

            return good;
        }

        /**
         * Gets a list of actions types
         * @param table Hashtable of action Types
         * @param err The ERROR structure
         * @return Returns true on success.
         */
        public static bool GetAllActionType(out System.Collections.Hashtable table, ref PError err)
        {
            table = new Hashtable();
            bool good = true;

            if (!good)
            {
                return false;
            }

            try
            {
                ActionType[] actionArray = null;

                /* Get Action Array */
                if (good)
                {
                    actionArray = CyviVia.Provisioning.Data.ActionType.Get();
                    if (actionArray == null || actionArray.Length <= 0)
                    {
                        err = new PError("L10n.Provisioning.Error.DatabaseError", null,
                            PBL.DEBUGLOC + "No records in PROV_ACTION_TYPE table.", err);
                        good = false;
                    }
                }


                if (good)
                {
                    foreach (ActionType pvActionType in actionArray)
                    {
                        ActionListItem newItem = new ActionListItem(
                            pvActionType.EnumValue, pvActionType.Name, pvActionType.PluginPath, pvActionType.InternalName);
                        if (newItem != null)
                        {
                            table.Add(pvActionType.EnumValue, newItem);
                        }
                    }

                }
            } // All errors were rethrown...
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
                good = false;
            }

            return good;
        }

        /**
         * Gets a list of actions and marks whether or not they're
         * valid for the template.
         * @param templateId Id of the template in the PROV_TEMPLATE table.
         * @param sectionId Id of the section in the PROV_SECTION table.
         * If 0 then return all actions.
         * @param list Array list of action objects.
         * @param err The ERROR structure
         * @return Returns true on success.
         */
        public static bool GetActionList(int templateId, int sectionId,
            out System.Collections.ArrayList list, ref PError err)
        {
            list = new ArrayList();
            bool good = true;

            if (!good)
            {
                return false;
            }

            PTemplate template = null;
            if (good)
            {
                template = new PTemplate(templateId);
                if (template == null || template.Id == 0)
                {
                    err = new PError("L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
                    good = false;
                }
            }

            if (good)
            {
                good = GetActionList(sectionId, out list, ref err);
            }

            if (good)
            {
                foreach (ActionListItem actionListItem in list)
                {
                    String errString;
                    // The template decides validity. Its reason key, if any, is kept for
                    // LocalizedNotValidText.
                    actionListItem.IsValid = template.IsActionTypeValidForTemplate(actionListItem.ActionType, out errString);
                    actionListItem.L10nNameOfNotValidText = errString;
                }
            }

            return good;
        }



        /// <summary>
        /// Removes the document's password elements when bRemove is true and at least one of them
        /// holds a literal value rather than a variable reference. With bRemove false nothing
        /// changes.
        /// </summary>
        private void ModifyCredentials(XmlDocument tmpdoc, bool bRemove)
        {
            bool isNonVariablePassword = false;     // bite check for value or variable

            // have to check it
            XmlNodeList activePassword = tmpdoc.GetElementsByTagName("password");
            foreach (XmlNode passNode in activePassword)
            {
                // PPassword.HasVariable tells a variable reference from a literal, and one literal
                // is enough to trigger removal.
                if (!PPassword.HasVariable(passNode.InnerText))
                {
                    // yep where not okay, probably the first check needed to force removal of the password.
                    isNonVariablePassword = true;
                }
            }


            if (isNonVariablePassword)
            {
                ReplaceOrRemoveElement(tmpdoc, "password", "", bRemove);
            }
        }

        /// <summary>
        /// Removes each element with the given name when bRemove is true. With bRemove false the
        /// document is left as it is.
        /// </summary>
        public static void ReplaceOrRemoveElement(XmlDocument tmpdoc, string elementName, String replacementText,
                bool bRemove)
        {
            XmlNodeList activePassword = tmpdoc.GetElementsByTagName(elementName);
            for (int i = 0; i < activePassword.Count; i++)
            {
                if (bRemove)
                {
                    activePassword[i].ParentNode.RemoveChild(activePassword[i]);
                }
            }
        }

        /// <summary>
        /// Swaps the password element value with a VIRTUAL! guid
        /// </summary>
        /// <param name="tmpdoc"></param>
        /// <param name="elementName"></param>
        /// <param name="tempPasswordCache">refreshes the temp caching object</param>
        public static void SwapPasswordToCache(XmlDocument tmpdoc, string elementName, 
            ref Dictionary<String, String> tempPasswordCache)
        {
            XmlNodeList passwordElements = tmpdoc.GetElementsByTagName(elementName);

            foreach (XmlNode n in passwordElements)
            {
                String passwordVal = n.InnerText;
                String tempId = "unassigned";

                // Check if it's a custom credential or use the default.
                // cache was null for a reason at one point.  Be sure if you change this, to check what other actions rely on it.
                if (tempPasswordCache != null && !PPassword.HasVariable(passwordVal))
                {
                    tempId = GenerateCacheId(tempPasswordCache);
                    tempPasswordCache.Add(tempId, passwordVal);
                }

                XmlAttribute newAttr = tmpdoc.CreateAttribute("exportname");
                newAttr.Value = tempId;
                n.Attributes.Append(newAttr);

                n.InnerText = "";
            }
        }

        /// <summary>
        /// Draws GUIDs until one is not already a key, so two passwords in one export never share
        /// an id.
        /// </summary>
        protected static String GenerateCacheId(Dictionary<String, String> tempPasswordCache)
        {
            string newVal = string.Empty;
            do
            {
                newVal = Guid.NewGuid().ToString();
            }
            while (tempPasswordCache.ContainsKey(newVal));
            return newVal;
        }

        /// <summary>
        /// A key absent from the cache makes the indexer throw KeyNotFoundException.
        /// </summary>
        protected static String GetCacheItemById(string key, Dictionary<String, String> tempPasswordCache)
        {
            return tempPasswordCache[key];
        }

        /// <summary>
        /// Swaps the password back out of the temporary  id cache.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="elementName"></param>
        /// <param name="tempPasswordCache"></param>
        protected static bool SwapPasswordFromCache(XmlDocument doc, string elementName,
                Dictionary<String, String> tempPasswordCache)
        {
            // this doesn't need null verification on cache at the moment. but will if 
            // actions end up calling this.
            bool retVal = false;
            if (tempPasswordCache != null)
            {
                XmlNodeList passwordElements = doc.GetElementsByTagName(elementName);
                foreach (XmlNode n in passwordElements)
                {
                    XmlAttribute attr = n.Attributes["exportname"];
                    if (attr == null)
                    {
                        return false;
                    }

                    string id = attr.Value;

                    // remove the exportname attribute so it does not complain on weird comparios.
                    n.Attributes.Remove(attr);
                    if (id != null && id != string.Empty && !PPassword.HasVariable(n.InnerText))
                    {
                        string passowrdVal = GetCacheItemById(id, tempPasswordCache);
                        n.InnerText = passowrdVal;
                        retVal = true;
                    }
                }
            }
            // return false, hijack on password being allowed to be imported.
            return retVal;
        }

        /// <summary>
        /// True unless some element's text holds a variable reference according to
        /// PPassword.HasVariable. A document with no matching elements also gives true.
        /// </summary>
        protected bool IsNonVariablePassword(XmlDocument doc, string elementName)
        {
            bool isNonVariablePassword = true;
            XmlNodeList activePassword = doc.GetElementsByTagName(elementName);
            foreach (XmlNode passNode in activePassword)
            {
                if (PPassword.HasVariable(passNode.InnerText))
                {
                    isNonVariablePassword = false;
                    break;
                }
            }
            return isNonVariablePassword;
        }

    }
}
