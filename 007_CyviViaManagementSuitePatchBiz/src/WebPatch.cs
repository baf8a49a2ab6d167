namespace CyviVia.ManagementSuite.PatchBiz {
	using System;
	using System.Data;
	using System.Xml;
	using System.Collections.Generic;
	using System.Collections;
	using System.Text;
	using System.Xml.Serialization;
	using CyviVia.ManagementSuite.Data;
	using CyviVia.ManagementSuite.Database;
	using CyviVia.ManagementSuite.PatchBiz.XML;

	//===========================================================
	// WebPatch
	//===========================================================
	public class WebPatch {
        /// <summary>
        /// Set this if the default lookup of core server name
        /// is not working _and_ you already know the core server name.
        /// Only used if PatchSettings corename isn't set"/>
        /// </summary>
        protected static bool coreNameChanged = false;

        /// <summary>
        /// Cached after the first successful lookup; it stays null and is looked up again on every
        /// read until GetCoreServerName fills it or the setter assigns it.
        /// </summary>
        private static String _corename = null;
        /// settable (and notify when changing) so that
           // we can do it ourselves, from web console code or whatever
        public static String CoreName {
            get {
                if( _corename == null ) {
                    TaskApi api = new TaskApi();
                    api.GetCoreServerName( out _corename );
                }
                return _corename;
            }
            set {
                // Assigning null here makes the next read look the name up again, and the flag
                // still forces GetPatchesURL to rebuild its URL from CoreName.
                _corename = value; // overrides part of the default behavior
                coreNameChanged = true;
            }
        }
        // PatchesURL (need helper so we don't compute all the time)
        /// Set this if the default lookup is not working
        /// _and_ you already know the patches URL to use.
        public static string overridePatchesUrl = null;
        private static String _patchesURL = null;
        /// Computed the first time it is requested
        ///    if NOT overridden by PatchSettings
        private static DateTime _lastUpdateTime = DateTime.MinValue;

        /// Provided to allow unittests to override where patches
        /// are downloaded from.  For example, you may want to
        /// instead download them from (to cause failures)
        /// "http://username_and_pass@localhost:1/CyviViaLogon/Patches/"
        public static string GetPatchesURL() {
            // An override wins every time and skips the two minute refresh, so PatchSettings is
            // not read while it is set.
            if( overridePatchesUrl != null ) {
                // Someone set it, so just use that for debugging...
                _patchesURL = overridePatchesUrl;
            } else if (_patchesURL == null ||
                    // freshen it up too...
                    (DateTime.Now - _lastUpdateTime) > new TimeSpan(0, 0, 2, 0, 0) ) {
                // The cached URL is reread from PatchSettings at most once every two minutes; for
                // example a read 90 seconds after the last load returns the cached value.
                _lastUpdateTime = DateTime.Now;
                // Be sure it's loaded first.
                _patchesURL = PatchSettings.GetStringValue("PatchesURL");
                // If we detected a corename change, well then the url changed too...
                if (_patchesURL == null || coreNameChanged ) {
                    // The flag is cleared here, so a CoreName change forces the rebuilt URL only
                    // once; a later refresh goes back to the PatchSettings value if that is set.
                    coreNameChanged = false;
                    _patchesURL = string.Format("http://{0}/LDLogon/Patch/", CoreName);
                }
            }
            return _patchesURL;
        }

        public static String PatchesURL {
            get {
				return GetPatchesURL();
            }
        }


		public WebPatchCommand[]			Commands;

        public string UniqueFilename;
        public string URL2;
        // Don't want the overhead of using OriginalId when GMing patches.
        private string uniqueFilenameNoPath = null;
        /// <summary>
        /// Holds the Patch column; GetPatches compares it against uniqueFilenameNoPath to find rows
        /// whose names differ only in case.
        /// </summary>
        private string patch = null; // redundant with UniqueFilename except case...

		public string Hash;
        public string Sha1;
        public string Sha256;

		public int DiscardPeriodHours;

		[XmlIgnore]
		public string	Vendor;

		[XmlIgnore]
		public string	Lang;

		public string	Title;

		[XmlIgnore]
		public int		ID;

		public int		Type = -1;

		public String		Vul_ID;
		// Variables used to customize the installation/uninstall of a patch.
        private ArrayList _customVariables = null;
        /// <summary>
        /// An empty list is stored as null so the serializer leaves out the CustVars element
        /// entirely.
        /// </summary>
        [XmlArray("CustVars"), XmlArrayItem("CV", typeof(CustomVariableXML))]
        public ArrayList CustomVariables {
            get {
                return _customVariables;
            }
            // Every assignment, including the ones in the constructor and GetPatches, trims each
            // CustomVariableXML through MakeLean before it is kept.
            set {
                _customVariables = value;
                if (_customVariables != null) {
                    if (_customVariables.Count == 0) {
                        _customVariables = null;
                        return;
                    }
                    foreach (CustomVariableXML v in _customVariables) {
                        v.MakeLean();
                    }
                }
            }
        }

        private List<AdditionalFile> _additionalFiles = null;
        /// <summary>
        /// An empty list is stored as null, the same way CustomVariables does it.
        /// </summary>
        public List<AdditionalFile> AdditionalFiles {
            get { return _additionalFiles; }
            set {
                _additionalFiles = value;
                if (_additionalFiles != null && _additionalFiles.Count == 0) {
                    _additionalFiles = null;
                }
            }
        }

        private List<string> _processes = null;
        /// <summary>
        /// An empty list is stored as null, the same way CustomVariables does it.
        /// </summary>
        public List<string> Processes {
            get { return _processes; }
            set {
                _processes = value;
                if (_processes != null && _processes.Count == 0) {
                    _processes = null;
                }
            }
        }

        // Provide our own support, like we do with CustomVariables so that we can
        // remove elements we don't need.

		public WebPatch(){}

        /// <summary>
        /// Returns null, not an empty array, when commands is null or empty; every element must be
        /// a PatchCommand or the cast in the loop throws.
        /// </summary>
        public static WebPatchCommand[] GetWebPatchCommandsFromPatchCommands(System.Collections.ArrayList commands) {
            WebPatchCommand[] newCommands = null;
            if (commands != null && commands.Count > 0) {
                newCommands = new WebPatchCommand[commands.Count];
                int x = 0;
                foreach (PatchCommand pc in commands) {
                    newCommands[x++] = new WebPatchCommand(pc);
                }
            }
            return newCommands;
        }

        public enum CommandsToGet { DontGetCommands, InstallCommands, UninstallCommands };

        //=======================================================
        // WebPatch  (from a row in the DB)
        //=======================================================
        public WebPatch(DataRow row, CommandsToGet commandsToGet) {
            RowHelper rowHelper = new RowHelper(row);

            try {
                if (row == null) {
                    return;
                }

                Type = Convert.ToInt32(row["Type"]);
                Title = rowHelper.GetString("Title");
                Vul_ID = rowHelper.GetString("Vul_ID");
                Vendor = rowHelper.GetString("Vendor");
                Lang = rowHelper.GetString("Lang");
                // A missing title falls back to the vulnerability id so the patch still has a
                // label.
                if (string.IsNullOrEmpty(Title)) {
                    Title = Vul_ID;
                }

                uniqueFilenameNoPath = rowHelper.GetString("UniqueFilename");
                URL2 = rowHelper.GetString("URL");
                patch = rowHelper.GetString("Patch");

                // MSInstallPatch rows keep the bare file name; every other type gets a full
                // download address under PatchesURL.
                if (Type == (int)VulnerabilityType.MSInstallPatch) {
                    UniqueFilename = uniqueFilenameNoPath;
                } else {
                    UniqueFilename = Patch.BuildFullPath
                       (PatchesURL, Lang, Vendor, uniqueFilenameNoPath,
                       PatchSources.Sources.GroupPatchesByLangVendor);
                }
                ID = rowHelper.GetInt("Patch_Idn");
                Hash = rowHelper.GetString("Hash");
                Sha1 = rowHelper.GetString("Sha1");
                Sha256 = rowHelper.GetString("Sha256");
                DiscardPeriodHours = rowHelper.GetInt("DiscardPeriodHours");
                if (commandsToGet != CommandsToGet.DontGetCommands) {
                    Patch p = new Patch();
                    p.GetBlobDataFromRow(row);

                    // Any value other than InstallCommands, here UninstallCommands, reads
                    // p.UninstallInfo.Commands.
                    if (commandsToGet == CommandsToGet.InstallCommands) {
                        Commands = GetWebPatchCommandsFromPatchCommands(p.Commands);
                    } else {
                        Commands = GetWebPatchCommandsFromPatchCommands
                            (p.UninstallInfo.Commands);
                    }

                    CustomVariables = p.CustomVariables;  // calls MakeLean() !!
                    AdditionalFiles = p.AdditionalFiles;
                    Processes = p.Processes;
                    // When the uninstall does not need the original file, nothing is downloaded,
                    // so the file, URL and hash are dropped. Sha1 and Sha256 are left in place on
                    // this path.
                    if (commandsToGet==CommandsToGet.UninstallCommands &&
                            !p.UninstallInfo.requiresOriginalPatch) {
                        UniqueFilename = null;
                        URL2 = null;
                        Hash = null;
                    }
                }
            } catch (Exception ex) {
                RollingLog.Log("WebPatch constructor failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a comma separated list of the Patch_Idn values in the table.
        /// </summary>
        /// <param name="patches">A DataTable holding a Patch_Idn column.</param>
        /// <returns>The ids separated by commas, or an empty string.</returns>
        protected static String CreateInClauseWithPatchIDs(DataTable patches) {
            String inClause = "";
            if (patches == null) {
                return inClause;
            }
            // For an empty old-style filter, we'll get all rows because of vul=11
            foreach (DataRow row in patches.Rows) {
                int patchId;
                if (int.TryParse(Convert.ToString(row["Patch_Idn"]), out patchId)) {
                    inClause = inClause + patchId + ",";
                }
            }

            // delete the last comma
            inClause = inClause.TrimEnd(new char[] { ',' });
            return inClause;
        }

        /// <summary>
        /// Returns a table keyed by the int Patch_Idn holding the parsed Patch. For uninstalls it
        /// also stores a bool under the string key "&lt;id&gt;_requiresOriginalPatch". Returns null
        /// for empty input or a failed query.
        /// </summary>
        public static Hashtable ReGetPatchTableForOracle(DataTable patches, CommandsToGet commandsToGet) {
            if (patches == null || patches.Rows.Count == 0) {
                return null;
            }
            // inClauseIds is only built from parsed ints, so the SQL contains nothing but digits
            // and commas.
            CyviViaDatabase db = DBCache.db;

            // Since we know we're reselecting, lets execute from different strings
            string inClauseIds = CreateInClauseWithPatchIDs(patches);

            // Also, we know we could DISTINCT here...
            string sql = String.Format("SELECT p.Patch_Idn, p.Commands FROM Patch p " +
                "WHERE p.Patch_Idn in ({0})", inClauseIds);

            DataTable blobTable = db.ExecuteDataTable(sql);
            if (blobTable == null) {
                return null;
            }
            Hashtable ht = new Hashtable();
            foreach (DataRow blobrow in blobTable.Rows) {
                Patch p = new Patch();
                int id = Convert.ToInt32(blobrow["Patch_Idn"]);
                // The first row for an id wins; later rows with the same id are ignored.
                if (!ht.ContainsKey(id)) {
                    // Should only happen once per distinct patch.
                    p.GetBlobDataFromRow(blobrow); // Creates p.UninstallInfo lazily.
                    ht[id] = p; // assume only one blob for each patch id.
                    if (commandsToGet==CommandsToGet.UninstallCommands && p.UninstallInfo != null) {
                        // Save this info for the later pass....
                        ht[id + "_requiresOriginalPatch"] = p.UninstallInfo.requiresOriginalPatch;
                    }
                }
            }

            return ht;
        }

        /// <summary>
        /// True only when both names are known, are not identical, and are equal ignoring case, for
        /// example "ABC.exe" and "abc.exe".
        /// </summary>
        private bool UniqueFilenameCaseDiffers {
            get {
                if (uniqueFilenameNoPath == null || patch == null) {
                    // At least one is unknown so can't differ...
                    return false;
                }
                if (uniqueFilenameNoPath == patch) {
                    // Same means not case differing...
                    return false;
                }
                if (uniqueFilenameNoPath.ToLower() != patch.ToLower()) {
                    // Not a purely case difference, so not even same file, right?
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// SPECIAL - one time existing data fixup.  The actual Patch column
        /// is never sent back to the admin console, so we can switch which
        /// UniqueFilename we use for generating the URL.  
        /// Windows will always return the uppercase versions of files (regardless
        /// of how they were created), so we prefer the Patch case, but we need the
        /// original UF only if the patch is not found while downloading original.
        /// </summary>
        public static List<WebPatch> GetPatches(DataTable tablePatches, CommandsToGet commandsToGet) {
            // Oracle SELECT r'bles r like this b'coz Oracle does not allow multiple
            // rows to exist with LOBS blobs ( or actually concatenation of them)
            // so we have to make two passes, the second for the ones we missed...
            // for MsSQL we can include the Blob data in the initial query...
            // Thats all BEFORE they come to the rule Xml DataSet storage...
            // Generate and return a list
            bool isOracle = false;
            Hashtable blobs = new Hashtable();
            try {
                CyviViaDatabase db = DBCache.db;
                isOracle = db.IsOracle;
                // On Oracle the command blobs are read in a second query, so the constructor below
                // is told to skip them and they are attached from the blobs table.
                if (isOracle) {
                    blobs = ReGetPatchTableForOracle(tablePatches, commandsToGet);
                }
            } catch (Exception ex) {
                RollingLog.Log("GetPatches failed to get Oracle info: " + ex.Message);
                return null;
            }

            // Keep track of unique filename (path) that
            // we have visited...
            Hashtable unique_filenames = new Hashtable();

            // Type and webpatch result to pass back
            //  Webpatch = wrapper class to support non-Dataset transmition
            // Glues together rows, and has type
            List<WebPatch> webpatch_result = new List<WebPatch>();

            foreach (DataRow row in tablePatches.Rows) {
                // On other databases the constructor reads the commands straight from the row;
                // blobs stays empty, so the attach step below never runs.
                WebPatch webPatch = new WebPatch(row, isOracle?CommandsToGet.DontGetCommands:commandsToGet);

                // ONE DATA FIXUP ONLY - horrible, too, b'coz it would
                // override a personally clobbered file, but not worse than a de-dup file...
                if (webPatch.UniqueFilenameCaseDiffers) {
                    // Skip!!! because filename/patch (case diff) worked.
                    // Downloading HP-X0000001.exe, and X is strictly less than x... 
                    continue;
                }

                // Null names are exempt from de-duplication, so every row without a file is kept.
                if (webPatch.UniqueFilename != null) {
                    // Skip duplicates!!
                    if (unique_filenames.ContainsKey(webPatch.UniqueFilename)) {
                        continue;
                    }

                    // Remember this unique filename.
                    unique_filenames[webPatch.UniqueFilename] = 1;
                }

                // Two pass setup for Oracle, Lookup blob data in the
                // hashtable we created above, and attach
                if (blobs != null && blobs.ContainsKey(webPatch.ID)) {
                    // not necessarily found if the Patch content text was ""
                    Patch patch = blobs[webPatch.ID] as Patch;
                    
                    // This check runs before the result is added because the table is keyed by the
                    // int ID; a row with no blob entry keeps null Commands.
                    if (commandsToGet == CommandsToGet.InstallCommands) {
                        webPatch.Commands = GetWebPatchCommandsFromPatchCommands
                            (patch.Commands);
                    } else {
                        webPatch.Commands = GetWebPatchCommandsFromPatchCommands
                            (patch.UninstallInfo.Commands);
                    }
                    webPatch.CustomVariables = patch.CustomVariables;   // and calls MakeLean !!
                    webPatch.AdditionalFiles = patch.AdditionalFiles;
                    webPatch.Processes = patch.Processes;

                    // remove the command/UF info if the patch is NOT REQUIRED
                    // for uninstalling.
                    if (commandsToGet==CommandsToGet.UninstallCommands) {
                        // Unlike the constructor path, this one clears Sha1 and Sha256 too, but
                        // leaves URL2 in place.
                        if (patch.UninstallInfo == null
                                || !patch.UninstallInfo.requiresOriginalPatch) {
                            webPatch.UniqueFilename = null;
                            webPatch.Hash = null;
                            webPatch.Sha1 = null;
                            webPatch.Sha256 = null;
                        }
                    }
                }

                // Add this existing file to the result list.
                webpatch_result.Add(webPatch);
            }
            return webpatch_result;
        }

        public static List<WebPatch> GetClientInstallPatches()
        {
            try
            {
                CyviViaDatabase db = DBCache.db;

                DataTable patches = null;
                // Same query as GetCompliancePatches, narrowed to a single vulnerability type.
                string sql = String.Format("SELECT p.UniqueFilename, p.InPatchDir, p.URL, p.Hash, " + 
					"p.Commands, p.Patch_Idn, v.Vendor, v.Lang, v.Type, v.Title, v.Vul_ID, p.DiscardPeriodHours from Vulnerability v, Patch p WHERE \r\n\t\t\t\t\t\t\t\t\t\t\t" +
					"p.Vulnerability_Idn = v.Vulnerability_Idn AND\r\n\t\t\t\t\t\t\t\t\t\t\t" + 
					"p.Ignore = 0 AND\r\n\t\t\t\t\t\t\t\t\t\t\t" + 
					"v.Compliance > 0 AND \r\n                                            v.Type = " +
                                                   ((int)VulnerabilityType.CROWDSTRIKE).ToString() + " ORDER BY v.PublishDate, p.Patch_Idn");
                patches = db.ExecuteDataTable(sql);
                return WebPatch.GetPatches(patches, CommandsToGet.InstallCommands);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to GetCompliancePatches : {0}", ex.ToString());
                return null;
            }
        }

        public static List<WebPatch> GetCompliancePatches() {
            try {
                CyviViaDatabase db = DBCache.db;

                DataTable patches = null;
                String sql = "SELECT p.UniqueFilename, p.InPatchDir, p.URL, p.Hash, " +
					"p.Commands, p.Patch_Idn, v.Vendor, v.Lang, v.Type, v.Title, v.Vul_ID, p.DiscardPeriodHours from Vulnerability v, Patch p WHERE \r\n\t\t\t\t\t\t\t\t\t\t\t" +
					"p.Vulnerability_Idn = v.Vulnerability_Idn AND\r\n\t\t\t\t\t\t\t\t\t\t\t" +
					"p.Ignore = 0 AND\r\n\t\t\t\t\t\t\t\t\t\t\t" +
					"v.Compliance > 0\r\n\t\t\t\t\t\t\t\t\t\t\t" +
					"ORDER BY v.PublishDate, p.Patch_Idn";
                patches = db.ExecuteDataTable(sql);

                return GetPatches(patches, CommandsToGet.InstallCommands);
            } catch(Exception ex) {
                RollingLog.Log("Failed to GetCompliancePatches : {0}", ex.ToString());
                return null;
            }
        }

        //===========================================================
        // NewEmpty
        //===========================================================
        public static WebPatch NewEmpty () {
            WebPatch wb = new WebPatch();

			wb.Commands = null;
			// Empty strings, not null, so callers can compare or concatenate without a null check.
			wb.UniqueFilename="";
			wb.Hash="";

            return wb;
        }

        //=======================================================
        // CreateDummy (top level VE, patch not in DB)
        //=======================================================
        public static WebPatch CreateDummy(VulnerabilityCacheEntry ve) {
            WebPatch webPatcht = NewEmpty();

            if (ve == null) {
                webPatcht.Title = PatchResources.GetString("DummyPatchTitle.NoneScannedYet");
                webPatcht.Type = (int)VulnerabilityType.UNKNOWN;
                // The "*" prefix marks a placeholder that has no real download file.
                webPatcht.UniqueFilename = "*";
            } else {
                if ((int)ve.Type >= (int) VulnerabilityType.AND)
                    webPatcht.Title = string.Format(PatchResources.GetString("DummyPatchTitle.NotFound"), ve.Vul_ID);
                else
                    webPatcht.Title = string.Format(PatchResources.GetString("DummyPatchTitle.NotScannedYet"), ve.Vul_ID, ve.Lang);

                // Brute force conversion
                webPatcht.Type = (int)ve.Type | (int) VulnerabilityType.UNKNOWN;

                webPatcht.UniqueFilename = "*" + ve.Vul_ID;
                webPatcht.Vul_ID = ve.Vul_ID;
            }
            // Set this in case a match is attempted later on...
            webPatcht.patch = webPatcht.Title;

            return webPatcht;
        }
    } // class WebPatch


	//=======================================================
	// WebPatchCommand
	//=======================================================
	public class WebPatchCommand {

		public String		Type;
		public WebPatchCommandArg[] 	Arguments;
        // indirectly used in PatchSearch::GetHotfixSummary
        public WebPatchCommand() { }

        /// <summary>
        /// pc must not be null; Arguments stays null when there are no arguments, and each element
        /// must be a PatchCommandArg or it becomes a null argument.
        /// </summary>
        public WebPatchCommand(PatchCommand pc) {
            this.Type = pc.Type;

            if (pc.Arguments != null && pc.Arguments.Count > 0) {
                if (this.Arguments == null)
                    this.Arguments = new WebPatchCommandArg[pc.Arguments.Count];
                for (int i = 0; i < pc.Arguments.Count; i++)
                    this.Arguments[i] = new WebPatchCommandArg(pc.Arguments[i] as PatchCommandArg);
            }
        }
       
    } // class WebPatchCommand

	//=======================================================
	// Class WebPatchCommandArg
	//=======================================================
	public class WebPatchCommandArg {
        public WebPatchCommandArg() { }

        public String Name;
		public String Value;

        public WebPatchCommandArg(PatchCommandArg pca) {
            this.Name = pca.Name;
            this.Value = pca.ValueSerialized;
        }
    } // class WebPatchCommandArg

    /// <summary>
    /// A class to hold commonly used XML functions
    /// </summary>
    public class XmlFile {
        /// <summary>
        /// Need to have a reference to the xml doc so we can do operations on it.
        /// </summary>
        private XmlDocument xmlDoc;

        /// <summary>
        /// Need to have a namespace manager so that it will work with web services (only if the xml has a namespace).
        /// </summary>
        private XmlNamespaceManager nsmgr;

        /// <summary>
        /// Default constructor
        /// </summary>
        public XmlFile() {
            this.xmlDoc = new XmlDocument();
        }

        /// <summary>
        /// Load an xml file
        /// </summary>
        /// <param name="filename">path to the xml document</param>
        public void LoadFile(string filename) {
            this.xmlDoc.Load(filename);
        }
        
        /// <summary>
        /// Add <?xml version="1.0" />
        /// </summary>
        public void AddDeclaration() {
            
            XmlDeclaration declare = this.xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            this.xmlDoc.AppendChild(declare);
        }

        /// <summary>
        /// Add the root <elementName/> element
        /// </summary>
        /// <param name="elementName">element name</param>
        /// <returns>The newly created root element</returns>
        public XmlElement AddRootElement(string elementName) {
            XmlElement elem = this.xmlDoc.CreateElement(elementName);
            this.xmlDoc.AppendChild(elem);
            return elem;
        }

        /// <summary>
        /// Add an xml element
        /// </summary>
        /// <param name="baseElem">element to add the elemeent to</param>
        /// <param name="elemName">element name</param>
        /// <returns>The element that was added</returns>
        public XmlElement AddElement(XmlElement baseElem, string elemName) {
            return this.AddElement(baseElem, elemName, null);
        }

        /// <summary>
        /// Add an element to an element that was found using an xpath expression
        /// </summary>
        /// <param name="baseElemXpath">Path to the element that the element will be added to</param>
        /// <param name="elemName">Name of the element to add</param>
        /// <param name="elemText">Element text</param>
        /// <returns>The element that was added</returns>
        public XmlElement AddElement(string baseElemXpath, string elemName, string elemText) {
            // Throws if the xpath finds nothing, or finds a node that is not an element, since the
            // cast and the append need an XmlElement.
            XmlNode node = this.FindNodeByXPath(baseElemXpath);
            return this.AddElement((XmlElement)node, elemName, elemText);
        }

        /// <summary>
        /// Add an xml element
        /// </summary>
        /// <param name="baseElem">element to add the elemeent to</param>
        /// <param name="elemName">element name</param>
        /// <param name="elemText">element text</param>
        /// <returns>The element that was added</returns>
        public XmlElement AddElement(XmlElement baseElem, string elemName, string elemText) {
            XmlElement elem = this.xmlDoc.CreateElement(elemName);
            // A null or empty text leaves the element empty instead of adding an empty text node.
            if (!string.IsNullOrEmpty(elemText)) {
                XmlText text = this.xmlDoc.CreateTextNode(elemText);
                elem.AppendChild(text);
            }
            baseElem.AppendChild(elem);

            return elem;
        }

        /// <summary>
        /// Add an attribute to an element that was found by an xpath function
        /// </summary>
        /// <param name="baseElemXpath">Xpath to the element to add the attribute to</param>
        /// <param name="attrName">Name of teh attribute to add</param>
        /// <param name="attrValue">Value of the attribute</param>
        /// <returns>Attribute that was added</returns>
        public XmlAttribute AddAttribute(string baseElemXpath, string attrName, string attrValue) {
            XmlNode node = this.FindNodeByXPath(baseElemXpath);
            return this.AddAttribute((XmlElement)node, attrName, attrValue);
        }

        /// <summary>
        /// Add an attribute to an element
        /// </summary>
        /// <param name="element">Element to add the attribute to</param>
        /// <param name="attrName">Name of teh attribute to add</param>
        /// <param name="attrValue">Value of the attribute</param>
        /// <returns>Attribute that was added</returns>
        public XmlAttribute AddAttribute(XmlElement element, string attrName, string attrValue) {
            XmlAttribute attr = this.xmlDoc.CreateAttribute(attrName);
            attr.Value = attrValue;
            element.Attributes.Append(attr);

            return attr;
        }

        /// <summary>
        /// Find many nodes based on an xpath expression
        /// </summary>
        /// <param name="xpathExpression">Xpath expression</param>
        /// <returns>List of nodes found by the expression</returns>
        public XmlNodeList FindNodesByXPath(string xpathExpression) {
            // The document must already have a root element; nsmgr is never assigned in this
            // class, so it stays null here.
            XmlElement root = this.xmlDoc.DocumentElement;
            XmlNodeList list = root.SelectNodes(xpathExpression, this.nsmgr);

            return list;
        }

        /// <summary>
        /// Find an xml node using a xpath expression
        /// </summary>
        /// <param name="xpathExpression">Xpath expression</param>
        /// <returns>The found node</returns>
        public XmlNode FindNodeByXPath(string xpathExpression) {
            XmlElement root = this.xmlDoc.DocumentElement;
            XmlNode node = root.SelectSingleNode(xpathExpression, this.nsmgr);
            return node;
        }

        /// <summary>
        /// Import a node from another xml document into this document
        /// </summary>
        /// <param name="node">Node from another document</param>
        /// <param name="deep">Should sub nodes be included</param>
        /// <returns>The node that was imported</returns>
        public XmlNode ImportNode(XmlNode node, bool deep) {
            return this.xmlDoc.ImportNode(node, deep);
        }

        /// <summary>
        /// Save the document
        /// </summary>
        /// <param name="memStream">Stream to save the document to</param>
        public void Save(System.IO.Stream memStream) {
            try {
                // Any save error is discarded, so the stream may be left empty or partly written.
                this.xmlDoc.Save(memStream);
            } catch {
                // Do nothing for this right now
            }
        }
    }

    /// <summary>
    /// Since we work with XML documents a lot we need to be able to do escaping on text that is insertedi
    /// as values into our xml. Windows returns strings with \r\n instead of ascii line breaks so will break the xml. 
    /// Other lanugages also have diff ascii chars that have different meanings in xml for line breaks.
    /// Sending the XML back in a string doesn't work because it goes through too many different layers.
    /// This method properly escapes \r\n so that it isn't an issue.
    /// </summary>
    public class XmlHelper {

        public static string EscapeText(string nonXmlReadyText) {
            return nonXmlReadyText;
        }

        public static string UnescapeText(string xmlText) {
            if (xmlText == null) {
                return null;
            }

            // Always fixup on the client apps...
            if (xmlText.IndexOf("\n") >= 0 && xmlText.IndexOf("\r") < 0) {
                // Don't replace UNIX NL with MS CR-LF, only plain UNIX newlines...
                return xmlText.Replace("\n", "\r\n");
            }

            // This replace produces lo un-readable strings...
            // when you try to do on PCs...
            string escaped2Str = xmlText.Replace("[LF]", "\n").Replace
                ("[CR]", "\r").Replace("[TAB]", "\t");

            return escaped2Str;
        }
    }
}
