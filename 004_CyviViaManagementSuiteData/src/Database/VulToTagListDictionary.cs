using System.Collections.Generic;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>The tags of each vulnerability, by Vulnerability_Idn.</summary>
    public class VulToTagListDictionary : Dictionary<int, List<VulTag>>
    {
    }
}
