/*
 * Reports, through a COM-visible class exposed only via the IPackageApi interface, whether any
 * package file row still lacks a hash. One scalar query counts the distinct matching rows, and the
 * method returns true when that count is above zero.
 */
using System;
using System.Runtime.InteropServices;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    [ComVisible(true)]
    [Guid("de35afaa-e68d-4409-b29e-ca2f18c3101f")]
    [ClassInterface(ClassInterfaceType.None)]
    public class PackageApi : IPackageApi
    {
        [System.MTAThread]
        public bool HasUnhashedPackageFile()
        {
            String query = "select count(distinct PFH.PACKAGE_FILES_HASH_IDN) from PACKAGE_FILES_HASH PFH where "
                + "PFH.FULL_PATH <> 'http://localhost/cyvivia/files/' and (PFH.FULL_PATH <> null or PFH.FULL_PATH <> '') "
                + "and ((PFH.HASH is null or PFH.HASH = '') or (PFH.SHA256HASH is null or PFH.SHA256HASH = ''))";
            return ((CyviVia.ManagementSuite.Database.Database)DBCache.db).ExecuteScalar(query, 0) > 0;
        }
    }
}
