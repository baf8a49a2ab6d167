using System.Web.Services;

using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using PDataAccess  =  CyviVia.Provisioning.Data;


namespace CyviVia.Provisioning.Business
{
    class Importer
    {
        /// <summary>
        /// Map known return errors and codes to the ImportRet enumeration
        /// </summary>
        /// <param name="bSuccess"></param>
        /// <param name="inputRequired"></param>
        /// <returns></returns>
        public static ImportRet MapImportRet(bool bSuccess, bool inputRequired)
        {
            // A failure wins over the input-required flag; the flag is only looked at once the
            // import succeeded.
            if (! bSuccess) return ImportRet.Failed;
            
            if (inputRequired)
                return ImportRet.SucceededButInputRequired;

            return ImportRet.Succeeded;
        }
    } // end class
}  // end namespace
