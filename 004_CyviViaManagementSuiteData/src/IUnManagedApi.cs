/*
 * Exposes to COM one call that maps an array of unmanaged ids to computer ids and reports success.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
    [ComVisible(true)]
    [Guid("D11EA047-6722-4404-8D80-563A04A80BEC")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUnManagedApi
    {
        bool TranslateUnManagedIds(int[] unManagedIds, out int[] computerIds);
    }
}
