using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System;
using System.Security.Cryptography;
using System.Web.SessionState;
using System.Xml;
using System.Web;
using System.ServiceProcess;
using System.Management;
using CyviVia.ManagementSuite.Diagnostics;
using System.Runtime.Remoting.Contexts;

using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace CyviVia.ManagementSuite.Data.Core_Request
{
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetLDMainPathCompletedEventHandler(object sender, GetLDMainPathCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void VulnerabilityScanMacWithInfoCompletedEventHandler(object sender, VulnerabilityScanMacWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void VulnerabilityScanLinuxWithInfoCompletedEventHandler(object sender, VulnerabilityScanLinuxWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void VulnerabilityScanWithInfoCompletedEventHandler(object sender, VulnerabilityScanWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateGoogleCredentialsCompletedEventHandler(object sender, ValidateGoogleCredentialsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateGoogleCredentialsByIdCompletedEventHandler(object sender, ValidateGoogleCredentialsByIdCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateAllGoogleCredentialsCompletedEventHandler(object sender, ValidateAllGoogleCredentialsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void UpdateAgentWatcherConfigurationCompletedEventHandler(object sender, UpdateAgentWatcherConfigurationCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ShutdownWithInfoCompletedEventHandler(object sender, ShutdownWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void TvtBackupWithInfoCompletedEventHandler(object sender, TvtBackupWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void TvtRestoreWithInfoCompletedEventHandler(object sender, TvtRestoreWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void AVScanMacWithInfoCompletedEventHandler(object sender, AVScanMacWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void AVScanWithInfoCompletedEventHandler(object sender, AVScanWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ApproveAVPilotDefinitionsCompletedEventHandler(object sender, ApproveAVPilotDefinitionsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void InventoryScanWithInfoCompletedEventHandler(object sender, InventoryScanWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void InventoryScanWithInfoExCompletedEventHandler(object sender, InventoryScanWithInfoExCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void InventoryScanLinuxWithInfoCompletedEventHandler(object sender, InventoryScanLinuxWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void InventoryScanLinuxWithInfoExCompletedEventHandler(object sender, InventoryScanLinuxWithInfoExCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void MacintoshInventoryScanWithInfoCompletedEventHandler(object sender, MacintoshInventoryScanWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void MacintoshInventoryScanWithInfoExCompletedEventHandler(object sender, MacintoshInventoryScanWithInfoExCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void RemoteExecWithInfoCompletedEventHandler(object sender, RemoteExecWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void RemoteExecuteAsyncCompletedEventHandler(object sender, RemoteExecuteAsyncCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void RebootWithInfoCompletedEventHandler(object sender, RebootWithInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void SaveExportableContainerCompletedEventHandler(object sender, SaveExportableContainerCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void SaveExportableToDatabaseCompletedEventHandler(object sender, SaveExportableToDatabaseCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void LoadExportableByIdCompletedEventHandler(object sender, LoadExportableByIdCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void LoadPossibleExportableTypesCompletedEventHandler(object sender, LoadPossibleExportableTypesCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.6.1055.0")]
    public delegate void PkgAZBlobProtocolCompletedEventHandler(object sender, PkgAZBlobProtocolCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.6.1055.0")]
    public delegate void PkgCloudGetGUIDCompletedEventHandler(object sender, PkgCloudGetGUIDCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.6.1055.0")]
    public delegate void PkgCloudFileListCompletedEventHandler(object sender, PkgCloudFileListCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.6.1055.0")]
    public delegate void PkgCloudFileExistsCompletedEventHandler(object sender, PkgCloudFileExistsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.6.1055.0")]
    public delegate void PkgCloudDownloadUrlCompletedEventHandler(object sender, PkgCloudDownloadUrlCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.6.1055.0")]
    public delegate void PkgDownloadFileToLocalCompletedEventHandler(object sender, PkgDownloadFileToLocalCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ExecuteSecureMailActionCompletedEventHandler(object sender, ExecuteSecureMailActionCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetRevisionsCompletedEventHandler(object sender, GetRevisionsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void ExecuteMobileActionCompletedEventHandler(object sender, ExecuteMobileActionCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void UpdateMobileSettingsCompletedEventHandler(object sender, UpdateMobileSettingsCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetWakeOnLanPortCompletedEventHandler(object sender, GetWakeOnLanPortCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void EncryptStringCompletedEventHandler(object sender, EncryptStringCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetAndDecryptClientDataCompletedEventHandler(object sender, GetAndDecryptClientDataCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void SaveGoogleAppsCredentialsCompletedEventHandler(object sender, SaveGoogleAppsCredentialsCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetCredentialsSecureCompletedEventHandler(object sender, GetCredentialsSecureCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetPrinterDesignatorCompletedEventHandler(object sender, GetPrinterDesignatorCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetTargetCoreInfoCompletedEventHandler(object sender, GetTargetCoreInfoCompletedEventArgs e);
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetTargetCoreInfo2CompletedEventHandler(object sender, GetTargetCoreInfo2CompletedEventArgs e);

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3752.0")]
    [System.Xml.Serialization.XmlType(Namespace = "http://tempuri.org/")]
    public enum LMHelperCommandID
    {
        LMBlock = 0,
        LMUnblock = 1,
        LMRemove = 2,
        LMTokenLogin = 3
    }

}
