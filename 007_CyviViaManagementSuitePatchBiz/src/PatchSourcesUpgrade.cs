/*
 * Upgrades patch-source configuration held in two forms: an XML tree of PatchSource nodes passed
 * as a serialized string, and a flat PatchSourcesSettings list changed in place. For the tree,
 * each PSUpgradeInfo names a path of node URLs from a top-level source down to a parent node, plus
 * the URL of a child under it. The public methods deserialize the tree, find the top node and walk
 * the path. Each path entry is one call to a private helper, which narrows a child list and a
 * match count passed by ref. A changed tree is serialized back; an unchanged tree or any exception
 * returns the original string. Node URLs are matched without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
    #region PSUpgradeInfo  

    /// <summary>
    /// Describes one upgrade: the URL path to the parent node, and the URL, description resource
    /// and license of the child under it.
    /// </summary>
    public class PSUpgradeInfo
    {
        /// <summary>
        /// The first entry is a top-level source URL and each later entry goes one level down.
        /// Entries equal (case-sensitively) to the first are skipped by the walks.
        /// </summary>
        internal string[] childSourcesPaths ;
        internal String newURL;
        internal String newDescription;
        internal String newLicense;

        public PSUpgradeInfo()
        {
        }
    }

    #endregion

    #region PatchSourcesUpgrade

    public class PatchSourcesUpgrade
    {
        /// <summary>
        /// Returns the Enabled flag of the newURL child under the node at the end of the path. For
        /// path A, B, C and child D: the first entry sets count to 1, B under A makes 2, and C
        /// under B makes 3, which equals the length, so D's flag under C is returned. It returns
        /// false if the path or child is missing, the path holds only the top node, or anything
        /// throws.
        /// </summary>
        public static bool NodeEnabled(string patchsources, PSUpgradeInfo info)
        {
            bool enabled = false;
            try
            {
                PatchSources ps = PatchSources.DeserializeFromString(patchsources);

                foreach (PatchSource topPS in ps.VulnerabilityInfoRelativePathsPreLicenseCheck)
                {
                    if (string.Compare(topPS.URL, info.childSourcesPaths[0], true) == 0)
                    {
                        // top node found
                        List<PatchSource> childSources = topPS.ChildSources;
                        int count = 0;
                        for (int i = 0; i < info.childSourcesPaths.Length; i++)
                        {
                            // The top node is counted through this branch, so count equals the
                            // path length once the last entry has matched.
                            if (info.childSourcesPaths[i] == info.childSourcesPaths[0])
                            {
                                count++;    // skip same top node
                                continue;
                            }
                            // A segment that is not found leaves count and childSources unchanged,
                            // so the next segment is searched at the same level.
                            enabled = NodeEnabledInternal(ref childSources, info.childSourcesPaths[i], ref count, info.childSourcesPaths.Length, info);
                            if (count == info.childSourcesPaths.Length)
                                return enabled;
                        }
                    }
                }
            }
            catch
            {

            }
            return enabled;
        }

        /// <summary>
        /// Looks for cspath among childSources; on a match it increments count and moves
        /// childSources down to that node's children. At the last path node it instead looks for
        /// newURL among those children and returns that child's Enabled flag.
        /// </summary>
        private static bool NodeEnabledInternal(ref List<PatchSource> childSources, string cspath, ref int count, int expectedCount, PSUpgradeInfo info )
        {
            foreach (PatchSource ps in childSources)
            {
                if (string.Compare(cspath, ps.URL, true) == 0)          // ok, found a node in our node list matching the node marked for enabling
                {
                    count++;
                    if (count == expectedCount)                         // is this the last node?
                    {
                        childSources = ps.ChildSources;
                        foreach (PatchSource ps2 in childSources)
                        {
                            if (string.Compare(info.newURL, ps2.URL, true) == 0)
                            {
                                return ps2.Enabled;         // already present
                            }
                        }
                        break;
                    }
                    childSources = ps.ChildSources;
                    break;
                }
            }
            return false;
        }

		/// <summary>
		/// Flat lookup of newURL in the settings list; returns false when it is absent or on an
		/// exception.
		/// </summary>
		public static bool NodeEnabled(PatchSourcesSettings settings, PSUpgradeInfo info)
		{
			try
			{
				foreach (PatchSourceSetting node in settings.Sources)
				{
					if (string.Compare(node.URL, info.newURL, true) == 0)
					{
						return node.Enabled;
					}
				}
			}
			catch
			{

			}
			return false;
		}

		/// <summary>
		/// For each info, sets the target child's Enabled to bEnable. When enabling, it also turns
		/// on disabled ancestors along the path, including the top node; when disabling, ancestors
		/// stay as they are. Returns reserialized XML if a flag changed, otherwise the input
		/// string.
		/// </summary>
		public static string EnableNodes(string patchsources, PSUpgradeInfo[] infoList, bool bEnable)
        {
            try
            {
                PatchSources ps = PatchSources.DeserializeFromString(patchsources);

                int updated = 0;
                foreach(PSUpgradeInfo info in infoList)
                {
                    foreach (PatchSource topPS in ps.VulnerabilityInfoRelativePathsPreLicenseCheck)
                    {
                        if (string.Compare(topPS.URL, info.childSourcesPaths[0], true) == 0)
                        {
                            // The nested test passes only when bEnable is true and the node is
                            // disabled, so ancestors are never turned off.
                            if (topPS.Enabled != bEnable)
                            {
                                if (!topPS.Enabled)
                                {
                                    topPS.Enabled = true;
                                    updated++;
                                }
                            }
                            // top node found
                            List<PatchSource> childSources = topPS.ChildSources;
                            int count = 0;
                            for (int i = 0; i < info.childSourcesPaths.Length; i++)
                            {
                                if (info.childSourcesPaths[i] == info.childSourcesPaths[0])
                                {
                                    count++;    // skip same top node
                                    continue;
                                }
                                if (EnableNodesInternal(ref childSources, info.childSourcesPaths[i], ref count, info.childSourcesPaths.Length, info, bEnable))
                                {
                                    updated++;
                                }
                            }
                        }
                    }
                }
                // Serialization happens only when something counted as a change; otherwise the
                // method falls through and returns the original string.
                if (updated > 0)
                {
                    RollingLog.Log("{0} items changed, updating patchsources", updated);
                    XmlSerializer s = new XmlSerializer(typeof(PatchSources));
                    using (var stringWriter = new PatchSources.UTF8StringWriter()) 
                    {
                        s.Serialize(stringWriter, ps);
                        return stringWriter.GetStringBuilder().ToString();
       		        }
                }
            }
            catch
            {

            }
            return patchsources;
        }

        /// <summary>
        /// Same walk as NodeEnabledInternal, except that each matched ancestor is switched on when
        /// bEnable is true and the ancestor is off. At the last node, the newURL child loses its
        /// ChildSources and takes bEnable. Returns true if any node's flag changed.
        /// </summary>
        private static bool EnableNodesInternal(ref List<PatchSource> childSources, string cspath, 
                                                ref int count, int expectedCount, PSUpgradeInfo info, bool bEnable )
        {
            bool updated = false;
            foreach (PatchSource ps in childSources)
            {
                if (string.Compare(cspath, ps.URL, true) == 0)          // ok, found a node in our node list matching the node marked for enabling
                {
                    count++;
                    if (ps.Enabled != bEnable)
                    {
                        if (!ps.Enabled)
                        {
                            ps.Enabled = true;
                            updated = true;
                        }
                    }
                    if (count == expectedCount)                         // is this the last node?
                    {
                        childSources = ps.ChildSources;
                        foreach (PatchSource ps2 in childSources)
                        {
                            if (string.Compare(info.newURL, ps2.URL, true) == 0)
                            {
                                // Dropping the children does not count as a change by itself, so
                                // it reaches the output only if some flag changed during the same
                                // EnableNodes call.
                                ps2.ChildSources = null;
                                if (ps2.Enabled == bEnable)
                                {
                                    return updated;         // already set
                                }
                                ps2.Enabled = bEnable;      // different, need to change the state of this node
                                return true;                // and we're done
                            }
                        }
                        break;
                    }
                    childSources = ps.ChildSources;
                    break;
                }
            }
            return updated;
        }

        /// <summary>
        /// Makes sure each info's child exists under the node at the end of its path and adds it
        /// when missing. Returns reserialized XML if any node was added, otherwise the input
        /// string.
        /// </summary>
        public static string AddNodes(string patchsources, PSUpgradeInfo[] infoList)
        {
            try
            {
                PatchSources ps = PatchSources.DeserializeFromString(patchsources);

                int updated = 0;
                foreach (PSUpgradeInfo info in infoList)
                {
                    foreach (PatchSource topPS in ps.VulnerabilityInfoRelativePathsPreLicenseCheck)
                    {
                        if (string.Compare(topPS.URL, info.childSourcesPaths[0], true) == 0)
                        {
                            // top node found
                            List<PatchSource> childSources = topPS.ChildSources;
                            int count = 0;
                            for (int i = 0; i < info.childSourcesPaths.Length; i++)
                            {
                                if (info.childSourcesPaths[i] == info.childSourcesPaths[0])
                                {
                                    count++;    // skip same top node
                                    continue;
                                }
                                if (AddNodesInternal(ref childSources, info.childSourcesPaths[i], ref count, info.childSourcesPaths.Length, info))
                                {
                                    updated++;
                                }
                            }
                        }
                    }
                }
                if (updated > 0)
                {
                    RollingLog.Log("{0} items added, updating patchsources", updated);
                    XmlSerializer s = new XmlSerializer(typeof(PatchSources));
                    using (var stringWriter = new PatchSources.UTF8StringWriter()) 
                    {
                        s.Serialize(stringWriter, ps);
                        return stringWriter.GetStringBuilder().ToString();
       		        }
                }
            }
            catch
            {

            }
            return patchsources;
        }

        /// <summary>
        /// At the last path node, an existing newURL child has its ChildSources cleared and is
        /// otherwise left alone. A missing child is created with the parent's Enabled and ShowIn
        /// flags. Returns true only when a node was added.
        /// </summary>
        private static bool AddNodesInternal(ref List<PatchSource> childSources, string cspath, ref int count, int expectedCount, PSUpgradeInfo info)
        {
            bool updated = false;
            foreach (PatchSource ps in childSources)
            {
                if (string.Compare(cspath, ps.URL, true) == 0)          // ok, found a node in our node list matching the node marked for insertion
                {
                    count++;
                    if (count == expectedCount)                         // is this the last node?
                    {
                        // A node without children (a found node's are dropped above) gets a list for the new one.
                        if (ps.ChildSources == null)
                            ps.ChildSources = new List<PatchSource>();
                        childSources = ps.ChildSources;
                        bool bEnabled = ps.Enabled;
                        bool found = false;
                        foreach (PatchSource ps2 in childSources)
                        {
                            if (string.Compare(info.newURL, ps2.URL, true) == 0)
                            {
                                found = true;
                                ps2.ChildSources = null;
                                RollingLog.Log("Found '{0}', no need to add", info.newURL);
                                break;
                            }
                        }
                        if (found)
                        {
                            // Leaves the outer loop, so the step down below is skipped and nothing
                            // counts as added.
                            break;
                        }
                        else        // no matching node, add new one
                        {
                            PatchSource newPS = new PatchSource();
                            newPS.URL = info.newURL;
                            newPS.DescriptionResourceID = info.newDescription;
                            newPS.License = info.newLicense;
                            newPS.Enabled = bEnabled;  // use parent node enabled state for new node
                            newPS.ShowInLDSM = ps.ShowInLDSM;       // and use parent node visibility settings for new node
                            newPS.ShowInLSM = ps.ShowInLSM;
                            newPS.ShowInRollup = ps.ShowInRollup;
                            newPS.ChildSources = null;
                            childSources.Add(newPS);
                            updated = true;
                            RollingLog.Log("Added '{0}', {1}, {2}, ({3})", newPS.URL, newPS.DescriptionResourceID, newPS.License, newPS.Enabled ? "Enabled" : "Disabled");
                            break;
                        }
                    }
                    // Reached only for path nodes before the last one: it steps down so the next
                    // entry is searched one level lower.
                    childSources = ps.ChildSources;
                    break;
                }
            }
            return updated;
        }

		/// <summary>
		/// Appends a settings entry, enabled according to bEnable, for each newURL not already
		/// listed, and returns how many were added. On an exception it returns the count so far,
		/// and earlier additions stay in settings.
		/// </summary>
		public static int AddNodes(PatchSourcesSettings settings, PSUpgradeInfo[] infoList, bool bEnable)
		{
			int added = 0;
			try
			{
				foreach (PSUpgradeInfo info in infoList)
				{
					bool found = false;
					foreach (PatchSourceSetting node in settings.Sources)
					{
						if (string.Compare(node.URL, info.newURL, true) == 0)
						{
							found = true;
							break;
						}
					}
					if (!found)
					{
						// add a new node
						PatchSourceSetting newNode = new PatchSourceSetting();
						newNode.URL = info.newURL;
						newNode.Description = info.newDescription;
						newNode.Enabled = bEnable;
						settings.Sources.Add(newNode);
						added++;
						RollingLog.Log("Added '{0}', {1}, ({2})", newNode.URL, newNode.Description, newNode.Enabled ? "Enabled" : "Disabled");
					}
				}
				if (added > 0)
				{
					RollingLog.Log("{0} items added", added);
				}
			}
			catch
			{

			}
			return added;
		}
		/// <summary>
		/// Overwrites the description of each settings entry whose URL matches an info's newURL.
		/// The first matching info wins, and the return value counts the entries changed.
		/// </summary>
		public static int UpdateNodes(PatchSourcesSettings settings, PSUpgradeInfo[] infoList)
		{
			int updated = 0;
			try
			{
				foreach (PatchSourceSetting ps in settings.Sources)
				{
					foreach (PSUpgradeInfo info in infoList)
					{
						if (string.Compare(ps.URL, info.newURL, true) == 0)
						{
							// do some updating
							ps.Description = info.newDescription;
							updated++;
							RollingLog.Log("updated '{0}', {1}, ({2})", ps.URL, ps.Description, ps.Enabled ? "Enabled" : "Disabled");
							break;
						}
					}
				}
				if (updated > 0)
				{
					RollingLog.Log("{0} items updated", updated);
				}
			}
			catch
			{

			}
			return updated;
		}

	}
    #endregion
}
