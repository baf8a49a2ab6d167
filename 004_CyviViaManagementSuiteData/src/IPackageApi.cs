using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Dual interface, so native callers can bind through the vtable or through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [Guid("550d38aa-6191-4b90-b831-835b77fcb143")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPackageApi
    {
	    /// <summary>
	    /// Returns whether we have an empty content hash for the package
	    /// </summary>
        [MTAThread]
        bool HasUnhashedPackageFile();
    }
}
