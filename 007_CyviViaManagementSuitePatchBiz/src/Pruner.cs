using System.Collections;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class Pruner
    {
        // Removes vulnerabilities that have "SupercededByVulID" set, where the superseding vulnerability
        // is known for the international language or for the language of the vulnerability.
        public ArrayList Prune(ArrayList vulns)
        {
            // Builds a new list; the input list is not changed and keeps its order in the result.
            ArrayList result = new ArrayList();
            foreach (Vulnerability v in vulns)
            {
                // A vulnerability is dropped only when its superseding ID is found in the cache
                // under "INTL" or under the vulnerability's own language; if the superseder is
                // unknown it is kept.
                if (string.IsNullOrEmpty(v.SupercededByVulID) || (
                    VulnerabilityCache.LookupEntry(v.SupercededByVulID, "INTL", false) == null &&
                    VulnerabilityCache.LookupEntry(v.SupercededByVulID, v.Lang, false) == null))
                {
                    // no need to prune
                    result.Add(v);
                }
            }
            return result;
        }
    }
}
