/*
 * Result codes for client certificate validation and client decryption. Success values are
 * positive, failures are negative, and -9999 marks an unknown status.
 */
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Windows.Forms;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.KeyValue;
using Newtonsoft.Json;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// IIS Client Cert Validation Results
    /// </summary>
    public enum IISClientCertResult
    {
        CertValid               =  1,
        CertNotNeeded_ClientIsLocal = 2,
        CertStatusUnknown       = -9999,
        CertBlocked             = -1,
        CertPendingApproval     = -2,
        CertNotMatch            = -3,
        CertNotValid            = -4,
        CertNotProvided         = -5,
        
    }

    public enum ClientDecryptStatusEnum
    {
        Decrypted = 1,
        Unknown = -9999,
        KeyNotFound = -1,
    }
}
