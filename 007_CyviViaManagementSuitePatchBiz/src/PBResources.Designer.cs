namespace CyviVia.ManagementSuite.PatchBiz {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class PBResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal PBResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CyviVia.ManagementSuite.PatchBiz.PBResources", typeof(PBResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AccessDenied {
            get {
                return ResourceManager.GetString("AccessDenied", resourceCulture);
            }
        }
        
        public static string AddingToWorkflows {
            get {
                return ResourceManager.GetString("AddingToWorkflows", resourceCulture);
            }
        }

        // localized resources

        public static string AppendedFilterName {
            get {
                return ResourceManager.GetString("AppendedFilterName", resourceCulture);
            }
        }

        public static string AppendedScopeName {
            get {
                return ResourceManager.GetString("AppendedScopeName", resourceCulture);
            }
        }
        
        public static string CantAutofixNonRepairableDefinition {
            get {
                return ResourceManager.GetString("CantAutofixNonRepairableDefinition", resourceCulture);
            }
        }
        
        public static string ChangesMustBeSaved {
            get {
                return ResourceManager.GetString("ChangesMustBeSaved", resourceCulture);
            }
        }
        
        public static string ColumnHeader_Detected {
            get {
                return ResourceManager.GetString("ColumnHeader_Detected", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScanned {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScanned", resourceCulture);
            }
        }

        public static string ColumnHeader_NotScannedSev0 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev0", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScannedSev1 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev1", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScannedSev2 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev2", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScannedSev3 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev3", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScannedSev4 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev4", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScannedSev5 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev5", resourceCulture);
            }
        }
        
        public static string ColumnHeader_NotScannedSev6 {
            get {
                return ResourceManager.GetString("ColumnHeader_NotScannedSev6", resourceCulture);
            }
        }
        
        public static string ColumnHeader_Scanned {
            get {
                return ResourceManager.GetString("ColumnHeader_Scanned", resourceCulture);
            }
        }
        
        public static string ColumnHeader_Today {
            get {
                return ResourceManager.GetString("ColumnHeader_Today", resourceCulture);
            }
        }
        
        public static string DalQuery_ChartName_VulType_SegmentName_Scope {
            get {
                return ResourceManager.GetString("DalQuery_ChartName_VulType_SegmentName_Scope", resourceCulture);
            }
        }
        
        public static string DalQuery_ChartName_VulType_Severity_Scope_Filter {
            get {
                return ResourceManager.GetString("DalQuery_ChartName_VulType_Severity_Scope_Filter", resourceCulture);
            }
        }
        
        public static string DateColumn {
            get {
                return ResourceManager.GetString("DateColumn", resourceCulture);
            }
        }
        
        public static string DownloadShavlikDataUnauthorizedSource {
            get {
                return ResourceManager.GetString("DownloadShavlikDataUnauthorizedSource", resourceCulture);
            }
        }
        
        public static string EPSRuleDangerousFile {
            get {
                return ResourceManager.GetString("EPSRuleDangerousFile", resourceCulture);
            }
        }
        
        public static string EPSRuleDNSHostFilesProtection {
            get {
                return ResourceManager.GetString("EPSRuleDNSHostFilesProtection", resourceCulture);
            }
        }
        
        public static string EPSRuleFakeWindowsProcesses {
            get {
                return ResourceManager.GetString("EPSRuleFakeWindowsProcesses", resourceCulture);
            }
        }
        
        public static string EPSRuleIsolationScriptMailer {
            get {
                return ResourceManager.GetString("EPSRuleIsolationScriptMailer", resourceCulture);
            }
        }
        
        public static string EPSRuleMaliciousUseFTP1 {
            get {
                return ResourceManager.GetString("EPSRuleMaliciousUseFTP1", resourceCulture);
            }
        }
        
        public static string EPSRuleMaliciousUseFTP2 {
            get {
                return ResourceManager.GetString("EPSRuleMaliciousUseFTP2", resourceCulture);
            }
        }
        
        public static string EPSRulePreventAccessToDownloadedScripts {
            get {
                return ResourceManager.GetString("EPSRulePreventAccessToDownloadedScripts", resourceCulture);
            }
        }
        
        public static string EPSRulePreventBrowserMailerScriptExecution {
            get {
                return ResourceManager.GetString("EPSRulePreventBrowserMailerScriptExecution", resourceCulture);
            }
        }
        
        public static string EPSRulePreventOfficeScriptExecution {
            get {
                return ResourceManager.GetString("EPSRulePreventOfficeScriptExecution", resourceCulture);
            }
        }
        
        public static string EPSRuleProtectOffice1 {
            get {
                return ResourceManager.GetString("EPSRuleProtectOffice1", resourceCulture);
            }
        }
        
        public static string EPSRuleProtectOffice2 {
            get {
                return ResourceManager.GetString("EPSRuleProtectOffice2", resourceCulture);
            }
        }
        
        public static string EPSRuleProtectRemoteControl {
            get {
                return ResourceManager.GetString("EPSRuleProtectRemoteControl", resourceCulture);
            }
        }
        
        public static string EPSRuleScriptsWriteProtection {
            get {
                return ResourceManager.GetString("EPSRuleScriptsWriteProtection", resourceCulture);
            }
        }
        
        public static string Event_BuildingReputationGoodDb {
            get {
                return ResourceManager.GetString("Event_BuildingReputationGoodDb", resourceCulture);
            }
        }
        
        public static string Event_CreatingFile {
            get {
                return ResourceManager.GetString("Event_CreatingFile", resourceCulture);
            }
        }
        
        public static string Event_FailedToCalculateHashForQuery {
            get {
                return ResourceManager.GetString("Event_FailedToCalculateHashForQuery", resourceCulture);
            }
        }
        
        public static string Event_FailedToCreateSqlite3Db {
            get {
                return ResourceManager.GetString("Event_FailedToCreateSqlite3Db", resourceCulture);
            }
        }
        
        public static string Event_FailedToWriteASBehaviorSetting {
            get {
                return ResourceManager.GetString("Event_FailedToWriteASBehaviorSetting", resourceCulture);
            }
        }
        
        public static string Event_HaventAgreedToSubmitFileInfo {
            get {
                return ResourceManager.GetString("Event_HaventAgreedToSubmitFileInfo", resourceCulture);
            }
        }
        
        public static string Event_RegettingReputationData {
            get {
                return ResourceManager.GetString("Event_RegettingReputationData", resourceCulture);
            }
        }
        
        public static string Event_ReputationGoodDbUpdated {
            get {
                return ResourceManager.GetString("Event_ReputationGoodDbUpdated", resourceCulture);
            }
        }
        
        public static string Event_SavingTrustedFileEntries {
            get {
                return ResourceManager.GetString("Event_SavingTrustedFileEntries", resourceCulture);
            }
        }
        
        public static string FilterDefinition_DefaultName {
            get {
                return ResourceManager.GetString("FilterDefinition_DefaultName", resourceCulture);
            }
        }
        
        public static string IAVA_Divider {
            get {
                return ResourceManager.GetString("IAVA_Divider", resourceCulture);
            }
        }
        
        public static string IAVA_FormatString {
            get {
                return ResourceManager.GetString("IAVA_FormatString", resourceCulture);
            }
        }
        
        public static string IAVA_IAVM {
            get {
                return ResourceManager.GetString("IAVA_IAVM", resourceCulture);
            }
        }
        
        public static string IAVA_ReleaseDate {
            get {
                return ResourceManager.GetString("IAVA_ReleaseDate", resourceCulture);
            }
        }
        
        public static string IAVA_ReportTitle {
            get {
                return ResourceManager.GetString("IAVA_ReportTitle", resourceCulture);
            }
        }
        
        public static string IAVA_Severity {
            get {
                return ResourceManager.GetString("IAVA_Severity", resourceCulture);
            }
        }
        
        public static string IAVA_Title {
            get {
                return ResourceManager.GetString("IAVA_Title", resourceCulture);
            }
        }
        
        public static string LastInventoryScanDate {
            get {
                return ResourceManager.GetString("LastInventoryScanDate", resourceCulture);
            }
        }
        
        public static string LastVulnerabilityScanDate {
            get {
                return ResourceManager.GetString("LastVulnerabilityScanDate", resourceCulture);
            }
        }
        
        public static string MonthAndYear {
            get {
                return ResourceManager.GetString("MonthAndYear", resourceCulture);
            }
        }
        
        public static string NotTrustedCertificate {
            get {
                return ResourceManager.GetString("NotTrustedCertificate", resourceCulture);
            }
        }
        
        public static string NumberPublished {
            get {
                return ResourceManager.GetString("NumberPublished", resourceCulture);
            }
        }
        
        public static string Office365DownloadingPatches {
            get {
                return ResourceManager.GetString("Office365DownloadingPatches", resourceCulture);
            }
        }
        
        public static string Office365FailedDownload {
            get {
                return ResourceManager.GetString("Office365FailedDownload", resourceCulture);
            }
        }
        
        public static string Office365Waiting {
            get {
                return ResourceManager.GetString("Office365Waiting", resourceCulture);
            }
        }
        
        public static string OSType {
            get {
                return ResourceManager.GetString("OSType", resourceCulture);
            }
        }
        
        public static string OtherSecurityBehavior_DefaultName {
            get {
                return ResourceManager.GetString("OtherSecurityBehavior_DefaultName", resourceCulture);
            }
        }
        
        public static string PatchAndComplianceQueries {
            get {
                return ResourceManager.GetString("PatchAndComplianceQueries", resourceCulture);
            }
        }
        
        public static string PatchSiteConnectionError {
            get {
                return ResourceManager.GetString("PatchSiteConnectionError", resourceCulture);
            }
        }
        
        public static string Published_Type_Severity_Filter {
            get {
                return ResourceManager.GetString("Published_Type_Severity_Filter", resourceCulture);
            }
        }
        
        public static string PublishedWeekOf_Type_Severity_Filter {
            get {
                return ResourceManager.GetString("PublishedWeekOf_Type_Severity_Filter", resourceCulture);
            }
        }
        
        public static string RebootBehavior_DefaultName {
            get {
                return ResourceManager.GetString("RebootBehavior_DefaultName", resourceCulture);
            }
        }
        
        public static string SettingVulToDoNotScan {
            get {
                return ResourceManager.GetString("SettingVulToDoNotScan", resourceCulture);
            }
        }
        
        public static string ThisMonth {
            get {
                return ResourceManager.GetString("ThisMonth", resourceCulture);
            }
        }
        
        public static string TypeDetectedByComputer_Filter {
            get {
                return ResourceManager.GetString("TypeDetectedByComputer_Filter", resourceCulture);
            }
        }
        
        public static string UpgradedCyviviaAgentHealth {
            get {
                return ResourceManager.GetString("UpgradedCyviviaAgentHealth", resourceCulture);
            }
        }
        
        public static string UpgradedCyviviaSoftwareUpdates {
            get {
                return ResourceManager.GetString("UpgradedCyviviaSoftwareUpdates", resourceCulture);
            }
        }
        
        public static string VariablesBehavior_DefaultName {
            get {
                return ResourceManager.GetString("VariablesBehavior_DefaultName", resourceCulture);
            }
        }
    }
}
