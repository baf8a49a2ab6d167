using System;
using System.IO;
using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
    /// <summary>
    /// A HashType with different members is also defined in PatchBiz, so the name is ambiguous
    /// wherever both namespaces are imported.
    /// </summary>
    public enum HashType
    {
        Unknown,
        Vulnerability,
        Product
        
    }

    public enum CustVarType
    {
        String,
        EncryptedString,
        Multistring,
        Int,
        Enum,
        Bool
    }

    public enum DownloadStatus
    {
        /// <summary>
        /// Succeeded is 0, so an unset status reads as success.
        /// </summary>
        Succeeded,
        Tryagain,
        Failed
    }

    public enum Difference
    {
        NoDifference,
        MinorDifference,
        RepairDifference,
        ScanDifference
    }

    public enum UpdaterSDK8ExitCode
    {
        // The base check exit codes
        NoError = 0,                                   // "The base check successful."
        /// <summary>
        /// Codes are explicit and have gaps at 4, 5, 7, 8, 12, 13, 16, 23 to 26 and 40, so a
        /// missing number has no member rather than the next one.
        /// </summary>
        FailedToCreateFolder = 1,                    // "Unable to create folder for crash dump."
        NotEnoughPermissions = 2,                    // "Not enough permissions. Log on as administrator or contact your system administrator."
        NoSuchFileOrDirectory = 3,                       // "No such file or directory. Profile location is incorrect."
        FileDoesNotExistOnUpdateSource = 6,            // "File does not exist on the update source. Incorrect path to updates, user rights or the update source might contain damaged files"
        URLsExhausted = 9,                             // "All URLs in server list are processed, update is unsuccessful"
        FilesUpToDate = 10,                            // "All components are up to date"
        NotAllComponentsAreUpdated = 11,                 // "Not all components were updated"
        BlackListCheckFailed = 14,                     // "This update has been blocked, since it's recognized as not stable."
        IncorrectProductConfig = 15,                   // "Incorrect product configuration."
        InvalidSignature = 17,                           // "The signature of the update packet is invalid."
        GenericFileOperationFailure = 18,                // "File operation failure"
        OperationCancelled = 19,                         // "Operation canceled by user or distribution process stopped"
        BasesLocalVersionIsNewer = 20,                   // "Local version of the Bases is newer than available on the update server."
        RollbackOperationFailed = 21,                    // "%s has been restored ..."
        IndexFileDamaged = 22,                           // "Index file Index.dat is damaged."
        InternalError = 27,                            // "Internal error"
        DownloadError = 28,                            // "Download error"
        ConnectionClosed = 29,                         // "Connection closed"
        DownloadTimeout = 30,                          // "Download timeout"
        FTPAuthorizationError = 31,                    // "FTP server authorization error"
        ProxyAuthorizationError = 32,                  // "Proxy server authorization error"
        FailedToResolveDNSName = 33,                   // "Unable to resolve DNS name"
        FailedToConnectToADMServer = 34,               // "Unable to connect to Administration server."
        RetranslationSuccessful = 35,                  // "Retranslation of updates from the Administration server has been successfully completed"
        NoOperationRequested = 36,                     // "No changes, requested operation is not required"
        UpdateSuccessfulRetranslationFailed = 37,        // "Updates had been successfully downloaded, but errors occurred during retranslation"
        FailedToConnectToSource = 38,                    // "Unable to connect to the source to download needed updates."
        BaseCheckFailed = 39,                          // "Base check has failed."
        FailedToConnectToProxy = 41,                   // "Unable to connect to proxy server"
        FailedToResolveProxy = 42,                     // "Unable to resolve proxy server"

        // --- Error codes in Administration Kit ---
        InvalidAdminKitId = 43,                        // "AKID invalid(has a letter or is more then 16 symbols"
        AdminServerBusy = 44,                          // "Administration Server is busy"
        AdminServerConnectionError = 45,               // "Administration Server connection error"
        AdminKitNetworkAgentError = 46,                // "Network Agent error"
        MasterAdminServerConnectionError = 47,         // "Master Administration Server connection error"
        AdminServerUnknownError = 48,                  // "Administration Server connection error"
        AdminServerInvalidArgs = 49,                   // "Administration Server invalid argument"
        AdminKitTransportError = 50,                   // "Transport layer error"
        AdminKitUnknownError = 51                      // "Unknown error in Administration Kit"
    }
}
