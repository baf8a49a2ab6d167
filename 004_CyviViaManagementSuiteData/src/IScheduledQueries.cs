using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// The GUID is the COM identity of this contract; changing it breaks existing native callers.
    /// </summary>
    [Guid("31A8C29E-AFBA-4702-BCF0-239246C99893")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IScheduledQueries
    {
	    /// <summary>
	    /// Returns whether the scheduled queries are able to connect to the database
	    /// </summary>
        [MTAThread]
        bool VerifyDatabaseConnected();
    }
}
