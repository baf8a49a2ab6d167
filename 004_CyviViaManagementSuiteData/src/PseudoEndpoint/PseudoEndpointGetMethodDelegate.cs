using System.Data;
using System.Web;
using System.Web.SessionState;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.PseudoEndpoint
{
    /// <summary>
    /// Retrieves a datatable from the pseudoendpoint
    /// </summary>
    public delegate DataTable PseudoEndpointGetMethodDelegate(NameValueList parameters);
}
