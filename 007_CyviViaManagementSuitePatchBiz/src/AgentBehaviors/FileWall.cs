/*
 * Holds the data types behind file protection rules and trusted files, plus their XML readers and
 * writers. FileEntry turns a flat set of boolean rights into a TrustedFile, and DigitalSign writes
 * a list of signers as XML into a memory stream. FileWallRule holds one rule and converts it to
 * and from a Rule element. FileWall keeps an untyped list of those rules: ReadFromStream rebuilds
 * the list from every Rule element in a document, and WriteToStream and WriteToFile emit only the
 * enabled rules. RulesFlags links two rule fields: every read recomputes one bit from
 * ProtectionType, so the order of assignments does not matter but the moment of reading does.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// Flat per-file record of identity data and boolean rights, kept as public fields;
    /// UpgradeFileEntry converts it into a TrustedFile.
    /// </summary>
    public class FileEntry
    {
        public string strDescription = "";
        public string strFileName = "";
        public long   Size = 0;
        public DateTime Date = DateTime.MinValue;
        /// <summary>
        /// Set when the object is built, so an entry whose date is never assigned carries its
        /// creation time into TrustedFile.TrustDate.
        /// </summary>
        public DateTime CertificationDate = DateTime.Now;
        public string Version = "";
        /// <summary>
        /// Raw 16-byte digest; strMD5Hash is a hex view over this array, and setting that property
        /// replaces the array.
        /// </summary>
        public byte[] m_arrMD5 = new byte[16];

        /// <summary>
        /// Execution is the only right granted by default; every other flag starts false.
        /// </summary>
        public bool   bAllowExecution = true;
        public bool   bBypassAllProtection = false;
        public bool   bBypassBufferOverflow = false;

        public bool   bModifyExeFiles = false;
        public bool   bModifyProtFiles = false;
        public bool   bModifyProtRegKeys = false;
        public bool   bAddToSysStartup = false;
        public bool   bAuthorizedInstaller = false;
        public bool   bProtAppInMem = false;
        public bool   bInheritToChildProc = false;

        public bool   bAllowNetConnect = false;
        public bool   bAllowNetListen = false;
        public bool   bAllowTrustedNetConnect = false;
        public bool   bAllowTrustedNetListen = false;
        public bool   bAllowSmtpOut = false;

        public bool   bCertifiedContent = false;
        public bool   bLockedFromLearning = false;

        public FileEntry()
        {
        }

        /// <summary>
        /// Hidden from XmlSerializer, so only m_arrMD5 is serialized and the hash is not written
        /// twice.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public string strMD5Hash
        {
          get { return SecurityConfiguration.BinToHex(this.m_arrMD5); }
          set { m_arrMD5 = SecurityConfiguration.HexToBin(value) ;}
        }

        /// <summary>
        /// Adds one FileRights value for each set flag, then copies name, hex hash, version, size,
        /// description, certification date and the learning lock; Date is not carried over. With
        /// default field values, only AllowExecution is added.
        /// </summary>
        public TrustedFile UpgradeFileEntry()
        {
            TrustedFile itfe = new TrustedFile();
            {
                if (bAddToSysStartup)
                {
                    itfe.AddRight(FileRights.AddToSysStartup);
                }
                if (bAllowExecution)
                {
                    itfe.AddRight(FileRights.AllowExecution);
                }
                // A plain connect right also adds the trusted-connect right, so that right is
                // added twice when both flags are set.
                if (bAllowNetConnect)
                { 
                    itfe.AddRight(FileRights.AllowNetConnect);
                    itfe.AddRight(FileRights.AllowTrustedNetConnect);
                }
                // Listening follows the same pairing: listen also adds trusted listen.
                if (bAllowNetListen)
                {
                    itfe.AddRight(FileRights.AllowNetListen);
                    itfe.AddRight(FileRights.AllowTrustedNetListen);
                }
                if (bAllowSmtpOut)
                {
                    itfe.AddRight(FileRights.AllowSmtpOut);
                }
                if (bAllowTrustedNetConnect)
                { 
                    itfe.AddRight(FileRights.AllowTrustedNetConnect);
                }
                if (bAllowTrustedNetListen)
                { 
                    itfe.AddRight(FileRights.AllowTrustedNetListen);
                }
                if (bAuthorizedInstaller)
                {
                    itfe.AddRight(FileRights.AuthorizedInstaller);
                }
                if (bBypassAllProtection)
                {
                    itfe.AddRight(FileRights.BypassAllProtection);
                }
                if (bBypassBufferOverflow)
                {
                    itfe.AddRight(FileRights.BypassBufferOverflow);
                }
                if (bCertifiedContent)
                {
                    itfe.AddRight(FileRights.CertifiedContent);
                }
                if (bInheritToChildProc)
                {
                    itfe.AddRight(FileRights.InheritToChildProc);
                }
                if (bModifyExeFiles)
                {
                    itfe.AddRight(FileRights.ModifyExeFiles);
                }
                if (bModifyProtFiles)
                {
                    itfe.AddRight(FileRights.ModifyProtFiles);
                }
                if (bModifyProtRegKeys)
                {
                    itfe.AddRight(FileRights.ModifyProtRegKeys);
                }
                if (bProtAppInMem)
                {
                    itfe.AddRight(FileRights.ProtAppInMem);
                }
                itfe.Details.Name = strFileName;
                itfe.Details.MD5Hash = strMD5Hash;
                itfe.Details.Version = Version;
                itfe.Details.Size = Size;
                itfe.Description = strDescription;
                itfe.TrustDate = CertificationDate;
                itfe.LockFileRights = bLockedFromLearning;
            }
            return itfe;
        }
    }

    /// <summary>
    /// Writes a list of signer names to XML for a stream the caller supplies.
    /// </summary>
    public class DigitalSign
    {
        public DigitalSign()
        { 
        }

        /// <summary>
        /// Builds a DigitalSigners root with one Signer per vendor, holding the name as text and
        /// TrustedInstaller as the bool's True or False, then saves to strMem at its current
        /// position. Any exception, including one from a null array, is swallowed and the result is
        /// false.
        /// </summary>
        public bool WriteToMem(TrustedVendor[] arrSignerNames,MemoryStream strMem)
        {
            bool bRetVal = false;

            try
            {
                XmlDocument doc = new XmlDocument();
                // With the XmlDeclaration type, CreateNode yields a version 1.0 declaration, and
                // it has to be appended before the root element.
                XmlNode docNode = doc.CreateNode(XmlNodeType.XmlDeclaration,"","");
                doc.AppendChild(docNode);

                XmlElement rootElement = doc.CreateElement("DigitalSigners");
                doc.AppendChild(rootElement);

                foreach (TrustedVendor tv in arrSignerNames)
                {
                    XmlElement e = doc.CreateElement("Signer");
                    XmlText t = doc.CreateTextNode(tv.Name);
                    e.AppendChild(t);
                    XmlAttribute TI = doc.CreateAttribute("TrustedInstaller");
                    TI.InnerText = tv.TrustedInstaller.ToString();
                    e.Attributes.Append(TI);
                    rootElement.AppendChild(e);
                }
                doc.Save(strMem);
                bRetVal = true;
            }
            catch (Exception e)
            {
                string strMsg = e.Message;
            }

            // bRetVal is true only when the document was saved.
            return bRetVal;
        }
    }

    /// <summary>
    /// One protection rule: enum fields are exposed to XmlSerializer as ints, and a hand-written
    /// reader and writer use the same element names.
    /// </summary>
    public class FileWallRule
    {
        public bool Enabled = true;
        /// <summary>
        /// SetRule clears this default to an empty string, and ReadFromXmlElement replaces it when
        /// a Version child exists; WriteToXmlElement does not emit it.
        /// </summary>
        public string Version = "11.0101";

        // The values SetRule takes for its protection type, source-process flags, target flags and
        // rule flags, under the names the default rules use.
        public enum ActionEnum { ActionAlert = 0, ActionDeny = 1, ActionAskUser = 2 }
        public enum LogEnum { LogAll = 0, LogApplication = 1, LogInterpreter = 2 }
        public enum ActivateEnum { ActivateImmediatly = 0, ActivateScript = 1 }
        public enum FlagEnum { FlagNone = 0, FlagAccess = 1, FlagContent = 4 }

        /// <summary>
        /// The bits combine, e.g. DenyAccess|DenyExecution is 5; DenyNone (0) is the empty set and
        /// changes what RulesFlags returns.
        /// </summary>
        [Flags]
        public enum ProtectionTypeFlags { DenyAccess       = 0x00000001,
                                         DenyModification  = 0x00000002, 
                                         DenyExecution     = 0x00000004, 
                                         DenyCreation      = 0x00000008, 
                                         DenyRegistryWrite = 0x00000010, 
                                         DenyNone          = 0x00000000 }
        /// <summary>
        /// The enum is hidden from XmlSerializer; the int property below carries it under the
        /// element name ProtectionType.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public ProtectionTypeFlags ProtectionType;
        [System.Xml.Serialization.XmlElement("ProtectionType")]
        public int ProtectionTypeAsInt // backdoor to CS devs for ProtectionType
        {
            // Any int survives the cast round trip, including bit patterns with no named member.
            get { return Convert.ToInt32(ProtectionType); }
            set { ProtectionType = (ProtectionTypeFlags)value; }
        }

        public string ProcessName = "";

        [Flags]
        public enum SourceProcessFlagsFlags { AlwaysSet = 1,
                                             DoNotUse = 2,
                                             ModifyProtectedFiles = 4 }
        [System.Xml.Serialization.XmlIgnore()]
        public SourceProcessFlagsFlags SourceProcessFlags;
        [System.Xml.Serialization.XmlElement("SourceProcessFlags")]
        public int SourceProcessFlagsAsInt // backdoor to CS devs for SourceProcessFlags
        {
            get { return Convert.ToInt32(SourceProcessFlags); }
            set { SourceProcessFlags = (SourceProcessFlagsFlags)value; }
        }

        [Flags]
        public enum TargetTypeFlags { AlwaysSet = 1,
                                     Recursive  = 2 }
        /// <summary>
        /// Stored as a plain int rather than TargetTypeFlags; SetRule always sets it to 0.
        /// </summary>
        public int TargetType = 0;

        public string TargetName = "";

        public int TargetFlags;

        /// <summary>
        /// Only the setter stores a caller's value here; the getter rewrites bit 2 in place.
        /// </summary>
        private int _rulesFlags;

        [Flags]
        public enum RuleFlags { BreakOnMatch = 2,
                                CheckExecutionChain = 32,
                                TargetFileFromInternet = 128 }
        /// <summary>
        /// Each read recomputes bit 2 from the current ProtectionType and stores it back. Example:
        /// with _rulesFlags 32 and DenyNone it reads 34; after ProtectionType becomes DenyAccess it
        /// reads 32 again.
        /// </summary>
        public int RulesFlags
        {
            get
            {
                // hack for ProtectionType == 0
                if (ProtectionType == ProtectionTypeFlags.DenyNone)
                {
                    _rulesFlags |= 2; // Break on match
                }
                else // reset
                {
                    _rulesFlags &= ~2; // Break off match back to default
                }                
                return _rulesFlags;
            }
            set
            {
                _rulesFlags = value;
            }
        }

        public string Description;
        public string UID;
        public string Exceptions;

        /// <summary>
        /// Emits a Rule element with children in a fixed order, ending with Desc that wraps an en
        /// child. Null or empty strings give empty elements rather than missing ones, and the flags
        /// go out as decimal ints, which ReadFromXmlElement parses back.
        /// </summary>
        public System.Xml.XmlElement WriteToXmlElement(XmlDocument doc)
        {
            XmlElement rule = doc.CreateElement("Rule");

            XmlElement element = doc.CreateElement("Enabled");
            // Written as True or False, the exact text ReadFromXmlElement compares against.
            element.InnerText = (Enabled)?"True":"False";
            rule.AppendChild(element);

            element = doc.CreateElement("ProtectionType");
            element.InnerText= Convert.ToInt32(ProtectionType).ToString();
            rule.AppendChild(element);

            element = doc.CreateElement("ProcessName");
            if ((ProcessName != null) && (ProcessName!=""))
            {
                element.InnerText = ProcessName;
            }
            rule.AppendChild(element);

            element = doc.CreateElement("SourceProcessFlags");
            element.InnerText = Convert.ToInt32(SourceProcessFlags).ToString();
            rule.AppendChild(element);

            element = doc.CreateElement("TargetType");
            element.InnerText = TargetType.ToString();
            rule.AppendChild(element);

            element = doc.CreateElement("TargetName");
            if ((TargetName != null) && (TargetName != ""))
            {
                element.InnerText = TargetName;
            }
            rule.AppendChild(element);

            element = doc.CreateElement("TargetFlags");
            element.InnerText = this.TargetFlags.ToString();
            rule.AppendChild(element);

            element = doc.CreateElement("RulesFlags");
            // This goes through the getter, so bit 2 reflects ProtectionType at write time rather
            // than the last value assigned.
            element.InnerText = this.RulesFlags.ToString();
            rule.AppendChild(element);

            element = doc.CreateElement("UID");
            if ((UID != null) && (UID != ""))
            {
                element.InnerText = UID;
            }
            rule.AppendChild(element);

            element = doc.CreateElement("Exceptions");
            if ((Exceptions != null) && (Exceptions != ""))
            {
                element.InnerText = Exceptions;
            }
            rule.AppendChild(element);

            element = doc.CreateElement("Desc");
            rule.AppendChild(element);

            XmlElement subElement = doc.CreateElement("en");
            subElement.InnerText = this.Description;
            element.AppendChild(subElement);
            
            return rule;
        }

        /// <summary>
        /// Walks direct children only, matching names exactly and ignoring unknown ones; fields
        /// with no matching element keep their values. The first conversion failure, such as empty
        /// or non-numeric text in a numeric element, is logged and returns false, and the fields
        /// read before it stay assigned.
        /// </summary>
        public bool ReadFromXmlElement(XmlElement rule)
        {
            foreach (XmlNode element in rule.ChildNodes)
            {
                try
                {
                    if (element.Name == "Version")
                    {
                        this.Version = element.InnerText;
                    }
                    else if (element.Name == "Enabled")
                    {
                        // Only the exact text True enables the rule; true or 1 gives false.
                        this.Enabled = (element.InnerText == "True");
                    }
                    else if (element.Name == "ProtectionType")
                    {
                        this.ProtectionType = (ProtectionTypeFlags)Convert.ToInt32(element.InnerText);
                    }
                    else if (element.Name == "ProcessName")
                    {
                        this.ProcessName = element.InnerText;
                    }
                    else if (element.Name == "SourceProcessFlags")
                    {
                        this.SourceProcessFlags = (SourceProcessFlagsFlags)Convert.ToInt32(element.InnerText);
                    }
                    else if (element.Name == "TargetType")
                    {
                        this.TargetType = Convert.ToInt32(element.InnerText);
                    }
                    else if (element.Name == "TargetName")
                    {
                        this.TargetName = element.InnerText;
                    }
                    else if (element.Name == "TargetFlags")
                    {
                        this.TargetFlags = Convert.ToInt32(element.InnerText);
                    }
                    else if (element.Name == "RulesFlags")
                    {
                        // Assigned through the setter, but the getter still overrides bit 2 on the
                        // next read.
                        this.RulesFlags = Convert.ToInt32(element.InnerText);
                    }
                    else if (element.Name == "UID")
                    {
                        this.UID = element.InnerText;
                    }
                    else if (element.Name == "Exceptions")
                    {
                        this.Exceptions = element.InnerText;
                    }
                    else if (element.Name == "Desc")
                    {
                        // Takes the first child's text whatever its tag, so en and any other child
                        // read the same; an empty Desc leaves Description unchanged.
                        if (element.ChildNodes.Count > 0)
                        {
                            XmlNode subElement = element.FirstChild;
                            this.Description = subElement.InnerText;
                        }
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log(ex.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when any child fails to parse, so callers must check;
        /// FileWall.ReadFromStream drops such rules.
        /// </summary>
        public static FileWallRule InstantiateFromXmlElement( XmlElement rule )
        {
            FileWallRule fwr = new FileWallRule();
            if (false == fwr.ReadFromXmlElement(rule))
            {
                return null;
            }
            return fwr;
        }

        /// <summary>
        /// Casts the raw ints to the flag enums without checking them against named values, empties
        /// Version, UID and Exceptions, and fixes TargetType at 0.
        /// </summary>
        public static FileWallRule SetRule( string desc, bool enable, int protType, string procName, int srcProcFlag, string targetName, int targetFlag, int rulesFlags )
        {
            FileWallRule fwr = new FileWallRule();

            fwr.Description = desc;
            fwr.Version = "";
            fwr.Enabled = enable;
            fwr.ProtectionType = (FileWallRule.ProtectionTypeFlags)protType;
            fwr.ProcessName = procName;
            fwr.SourceProcessFlags = (FileWallRule.SourceProcessFlagsFlags)srcProcFlag;
            fwr.TargetType = 0;
            fwr.TargetName = targetName;
            fwr.TargetFlags = targetFlag;
            fwr.RulesFlags = rulesFlags;
            fwr.UID = "";
            fwr.Exceptions = "";

            return fwr;
        }

    }

    /// <summary>
    /// Versioned list of FileWallRule objects, read from and written to the FileWallRules XML form.
    /// </summary>
    public class FileWall
    {
        public string Version;

        [System.Xml.Serialization.XmlArray("Rules")]
        [System.Xml.Serialization.XmlArrayItem("Rule",typeof(FileWallRule))]
        public ArrayList Rules;

        public FileWall()
        {
        }

        /// <summary>
        /// Ignores ReadFromStream's result, so a document that fails to load still yields a
        /// FileWall, with Rules empty and Version unset.
        /// </summary>
        public static FileWall InstantiateFromStream(StreamReader sr)
        {
            FileWall fw = new FileWall();
            fw.ReadFromStream(sr);
            return fw;
        }

        /// <summary>
        /// Rules is replaced before parsing, so earlier contents are lost even when loading then
        /// fails.
        /// </summary>
        public bool ReadFromStream(StreamReader sr)
        {
            try
            {
                Rules = new ArrayList();

                XmlDocument doc = new XmlDocument();
                doc.Load(sr);
                XmlElement root = doc.DocumentElement;
                // GetAttribute returns an empty string when the attribute is absent.
                Version = root.GetAttribute("Version");


                // GetElementsByTagName matches Rule elements at any depth below the root, not only
                // direct children.
                XmlNodeList rules = root.GetElementsByTagName("Rule");
                foreach (XmlElement rule in rules)
                {
                    FileWallRule fwr = FileWallRule.InstantiateFromXmlElement( rule );
                    if (fwr != null) Rules.Add( fwr );
                }
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log(ex.ToString());
                return false;
            }
        }
        
        /// <summary>
        /// Only enabled rules are written under a FileWallRules root, so disabled rules vanish from
        /// the output. A null Rules list throws inside the try, is logged, and returns false.
        /// </summary>
        public bool WriteToStream(Stream stream)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("FileWallRules");
                doc.AppendChild(root);

                foreach(FileWallRule fwr in this.Rules)
                {
                    if (fwr.Enabled)
                    {
                        root.AppendChild(fwr.WriteToXmlElement(doc));
                    }
                }
                doc.Save(stream);
            }
            catch (Exception ex)
            {
                RollingLog.Log(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// File.Create creates or truncates the file; the result is WriteToStream's, and a failure
        /// to open the file is logged and returns false.
        /// </summary>
        public bool WriteToFile( string strPath )
        {
            bool bRetVal = false;
            try
            {
                using(Stream fs = File.Create(strPath))
                {
                    return WriteToStream(fs);
                }
            }
            catch(Exception e)
            {
                RollingLog.Log(e.ToString());
            }

            return bRetVal;
        }
    }

    public class FileFilter
    {
        /// <summary>
        /// Disabled by default; Interpreter and FileTypes start out null.
        /// </summary>
        public bool Enabled = false;
        public string Interpreter;
        public string FileTypes;
    }
}
