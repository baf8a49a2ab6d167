/*
 * Presents a patch action's parameter table as typed properties and resolves patch group paths to
 * group GUIDs. Scan, vulnerability-repair and group-repair modes share the "type" key, so each
 * mode setter clears the table and rewrites it. The "vulid" or "grouppath" entry tells the two
 * repair modes apart. pText edits the active mode's text, and in group mode it looks up the
 * matching GUID through getGroupGuidByName, which walks the lazily built pPatchGroups list. The
 * static GetPatchGroupTree, ProcessGroup and AddItem methods turn such a list into a nested Groups
 * XML document with a backslash-joined path on every node.
 */
using System;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Patch_system : PAction_Base
    {
        protected const string pScanRepairSetting_HashtableKey = "ScanRepairSetting";
        /// <summary>
        /// All three mode keys are the same "type" entry: "scan" marks scan mode and "repair" marks
        /// either repair mode, so only one mode value is stored at a time.
        /// </summary>
        protected const string pScan_HashtableKey = "type";
        protected const string pScanAndRemediateVulnerability_HashtableKey = "type";
        protected const string pScanAndRemediateVulnerability_TextHashtableKey = "vulid";
        protected const string pScanAndRemediateGroup_HashtableKey = "type";
        protected const string pScanAndRemediateGroup_TextHashtableKey = "grouppath";
        protected const string pScanAndRemediateGroup_GuidHashtableKey = "groupguid";
        /// <summary>
        /// Cache filled on the first read of pPatchGroups and never reloaded for the life of this
        /// object.
        /// </summary>
        protected ArrayList pPatchGroups_List;
        
        public PAction_Patch_system(IParameters action)
        {
            _action = action;
        }
        /// <summary>
        /// Puts a new action into vulnerability-repair mode with an empty "vulid" entry.
        /// </summary>
        public void InitializeDefaults()
        {
            pScanAndRemediateVulnerability = true;
        }
        public override bool Valid
        {
            get
            {
                if (_action != null && _action.ActionType == (int)ProvisioningAction.PATCH_SYSTEM) return true;
                else return false;
            }
        }
        /// <summary>
        /// Only Windows final systems accept this action; ValidForPrebootOS rejects every preboot
        /// environment.
        /// </summary>
        public override bool ValidForFinalOS(POSDef os)
        {
            if (os.Family == POSFamily.Windows) return true;
            else return false;
        }
        public override bool ValidForPrebootOS(PreBoot_Environments pe)
        {
			return false;
		}
        public string ScanRepairSetting
        {
            get
            {
                return GetStringValueByKey(pScanRepairSetting_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pScanRepairSetting_HashtableKey, value);
            }
        }
        public bool pScan
        {
            get
            {
                bool bResult = false;
                // True only when "type" holds "scan".
                if (_action != null && Valid && _action.HDParameters.Contains(pScan_HashtableKey)
                    && _action.HDParameters[pScan_HashtableKey].ToString() == "scan")
                    bResult = true;
                return bResult;
            }
            set
            {
                if (_action != null && Valid)
                {
                    // Assigning false does nothing; assigning true discards every other parameter,
                    // including ScanRepairSetting and any repair text or group GUID.
                    if (value)
                    {
                        _action.HDParameters.Clear();
                        _action.HDParameters.Add(pScan_HashtableKey, "scan");
                        _action.NeedsToCommit = true;
                    }
                }
            }
        }
        
        public bool pScanAndRemediateVulnerability
        {
            get
            {
                bool bResult = false;
                // Requires "type" = "repair" plus a "vulid" entry; a group-repair table has
                // "grouppath" instead, so after either repair setter runs only one of the two
                // repair properties reads true.
                if (_action != null && Valid && _action.HDParameters.Contains(pScanAndRemediateVulnerability_HashtableKey)
                    && _action.HDParameters[pScanAndRemediateVulnerability_HashtableKey].ToString() == "repair"
                    && _action.HDParameters.Contains(pScanAndRemediateVulnerability_TextHashtableKey))
                    bResult = true;
                return bResult;
            }
            set
            {
                if (_action != null && Valid)
                {
                    if (value)
                    {
                        // Keeps the current vulnerability ID when already in this mode, otherwise
                        // starts from an empty one; the clear then drops group keys and scan
                        // settings.
                        string sText = string.Empty;
                        if (pScanAndRemediateVulnerability) sText = _action.HDParameters[pScanAndRemediateVulnerability_TextHashtableKey].ToString();
                        _action.HDParameters.Clear();
                        _action.HDParameters.Add(pScanAndRemediateVulnerability_TextHashtableKey, sText);
                        _action.HDParameters.Add(pScanAndRemediateVulnerability_HashtableKey, "repair");
                        _action.NeedsToCommit = true;
                    }
                }
            }
        }
        public bool pScanAndRemediateGroup
        {
            get
            {
                bool bResult = false;
                if (_action != null && Valid && _action.HDParameters.Contains(pScanAndRemediateGroup_HashtableKey)
                    && _action.HDParameters[pScanAndRemediateGroup_HashtableKey].ToString() == "repair"
                    && _action.HDParameters.Contains(pScanAndRemediateGroup_TextHashtableKey))
                    bResult = true;
                return bResult;
            }
            set
            {
                if (_action != null && Valid)
                {
                    if (value)
                    {
                        // Same pattern as vulnerability mode: an existing group path survives,
                        // while the old group GUID is cleared and is not rebuilt here.
                        string sText = string.Empty;
                        if (pScanAndRemediateGroup) sText = _action.HDParameters[pScanAndRemediateGroup_TextHashtableKey].ToString();
                        _action.HDParameters.Clear();
                        _action.HDParameters.Add(pScanAndRemediateGroup_TextHashtableKey, sText);
                        _action.HDParameters.Add(pScanAndRemediateGroup_HashtableKey, "repair");
                        _action.NeedsToCommit = true;
                    }
                }
            }
        }
        public string pText
        {
            get
            {
                string sResult=string.Empty;
                // Vulnerability mode is checked first; with neither repair mode active the result
                // is empty.
                if (pScanAndRemediateVulnerability)
                    sResult = _action.HDParameters[pScanAndRemediateVulnerability_TextHashtableKey].ToString();
                else if(pScanAndRemediateGroup)
                    sResult = _action.HDParameters[pScanAndRemediateGroup_TextHashtableKey].ToString();
                return sResult;
            }
            set
            {
                // Outside both repair modes nothing is written, yet the action is still marked for
                // commit.
                if(pScanAndRemediateVulnerability)
                    _action.HDParameters[pScanAndRemediateVulnerability_TextHashtableKey]=value;
                else if(pScanAndRemediateGroup)
                {
                    _action.HDParameters[pScanAndRemediateGroup_TextHashtableKey] = value;
                    // The GUID is recomputed from the new path so the two keys stay in step.
                    _action.HDParameters[pScanAndRemediateGroup_GuidHashtableKey] = getGroupGuidByName(value);
                }
                    _action.NeedsToCommit=true;
            }
        }
        /// <summary>
        /// Walks the backslash-separated path from the top: each segment must match a group by name
        /// whose parent ID equals the previous match's ID, starting from parent "0". Example: with
        /// Root (ID 5, parent 0) and Child (ID 9, parent 5), "Root\Child" yields Child's GUID. A
        /// segment with no match is skipped and the next one is searched under the same parent; if
        /// nothing matches the result is "0".
        /// </summary>
        public string getGroupGuidByName(string groupPath)
        {
            if (pPatchGroups == null)
            {
                return string.Empty;
            }
            // The pattern is a single literal backslash, the separator ProcessGroup puts between
            // path segments.
            Regex r = new Regex(@"\\");
            String[] splitArray = r.Split(groupPath);
            string parent = "0";
            string res_guid = "0";
            foreach (string s in splitArray)
            {
                // The first element that fits wins; later groups with the same name and parent are
                // not considered.
                foreach (PListElement elem in pPatchGroups)
                {
                    if (elem.Name == s && parent == elem.parent)
                    {
                        parent = elem.s1;
                        res_guid = elem.s2;
                        break;
                    }
                }
            }
            return res_guid;
        }
        public string groupGuid
        {
            get
            {
                string sResult = string.Empty;
                // Reads the "groupguid" entry directly, with no mode or Valid check.
                sResult = _action.HDParameters[pScanAndRemediateGroup_GuidHashtableKey].ToString();
                return sResult;
            }
            set
            {
                _action.HDParameters[pScanAndRemediateGroup_GuidHashtableKey] = value;
                _action.NeedsToCommit = true;
            }
        }
        
        public ArrayList pPatchGroups
        {
            get
            {
                // Loads groups owned by the public owner first; for a non-public template it
                // appends the template owner's groups and sorts the combined list.
                if (pPatchGroups_List == null)
                {
                    pPatchGroups_List = GetPatchGroupsByUserId(PTree.PublicOwnerId);
                    if (!Template.Public)
                    {
                        ArrayList lst = GetPatchGroupsByUserId(Template.OwnerId);
                        pPatchGroups_List.AddRange(lst);
                        pPatchGroups_List.Sort();
                    }
                }
                return pPatchGroups_List;
            }
        }
        /// <summary>
        /// Flattens each custom group into a PListElement: s1 holds its numeric ID, s2 its GUID and
        /// parent the parent's ID, all as strings, which getGroupGuidByName and GetPatchGroupTree
        /// compare against.
        /// </summary>
        public ArrayList GetPatchGroupsByUserId(int userId)
        {
            ArrayList res = new ArrayList();
            ArrayList list = CustomGroup.Get(userId);
            foreach (CustomGroup grp in list)
            {
                PListElement el = new PListElement();
                el.Name = grp.Name;
                el.s1 = grp.CustomGroup_Idn.ToString();
                el.s2 = grp.CustomGroupGuid;
                el.parent = grp.ParentCustomGroup_Idn.ToString();
                res.Add(el);
            }
            return res;
        }

        /// <summary>
        /// Every element whose parent ID is zero or negative becomes a "rootgroup" node directly
        /// under Groups, and ProcessGroup nests its descendants below it; parent and ID values have
        /// to be numeric strings for Convert.ToInt32.
        /// </summary>
        public static XmlDocument GetPatchGroupTree(ArrayList groupList)
        {
            ArrayList res = new ArrayList();
            XmlDocument xmlResult = new XmlDocument();
            int rootIDN = 0;
            string rootName = string.Empty;
            XmlElement elementGroups = xmlResult.CreateElement("Groups", null);
            XmlElement el = null;
            foreach(PListElement elem in groupList)
            {
                if (System.Convert.ToInt32(elem.parent) <= 0)
                {
                    rootIDN = System.Convert.ToInt32(elem.s1);
                    rootName = elem.Name;
                    el = AddItem(xmlResult, elementGroups, elem.Name, elem.s1, elem.s2, "rootgroup", (int)0, rootName);
                    // The root's own name starts the path that its children extend.
                    ProcessGroup(xmlResult, el, rootIDN, groupList, rootName);
                }
            }
            xmlResult.AppendChild(elementGroups);
            return xmlResult;
        }
        /// <summary>
        /// Depth-first recursion: each child's path is the parent path plus a backslash and its
        /// name, e.g. "Root\Child\Leaf", the form getGroupGuidByName splits. It relies on the
        /// parent links forming a tree.
        /// </summary>
        public static void ProcessGroup(XmlDocument doc, XmlElement el, int parentIdn, ArrayList groupList, string group_path)
        {
            ArrayList childGroups = GetChildGroups(parentIdn, groupList);
            foreach (PListElement elem in childGroups)
            {
                string strPath = group_path + "\\" + elem.Name;
                XmlElement elif = AddItem(doc, el, elem.Name, elem.s1, elem.s2, "childgroup", (int)0, strPath);
                ProcessGroup(doc, elif, System.Convert.ToInt32(elem.s1), groupList, strPath);
            }
        }
        /// <summary>
        /// Scans the whole list for each parent, so building the tree takes one full pass per
        /// group.
        /// </summary>
        private static ArrayList GetChildGroups(int parentIdn, ArrayList groupList)
        {
            ArrayList res = new ArrayList();
            foreach (PListElement elem in groupList)
            {
                if (System.Convert.ToInt32(elem.parent) == parentIdn)
                    res.Add(elem);
            }
            return res;
        }

        /// <summary>
        /// Passes an empty internal value, which makes the full overload omit the "internal"
        /// attribute.
        /// </summary>
        private static XmlElement AddItem(XmlDocument doc, XmlElement el, string Name, string ID, string guid, string option, int nType, string group_path)
        {
            return AddItem(doc, el, Name, string.Empty, ID, guid, option, nType, group_path);
        }
        /// <summary>
        /// Creates a Group element carrying name, item type, ID, GUID, numeric type and path,
        /// appends it to the given parent and returns it so callers can nest children under it.
        /// </summary>
        private static XmlElement AddItem(XmlDocument doc, XmlElement el, string Name, string val, string ID, string guid, string option, int nType, string group_path)
        {
            XmlElement elem = doc.CreateElement("Group", null);
            elem.SetAttribute("Name", Name);
            elem.SetAttribute("itemType", option);
            if (val != string.Empty)
                elem.SetAttribute("internal", val);
            elem.SetAttribute("Id", ID);
            elem.SetAttribute("Guid", guid);
            elem.SetAttribute("Type", nType.ToString());
            elem.SetAttribute("path", group_path);
            el.AppendChild(elem);
            return elem;

        }
    }
}
