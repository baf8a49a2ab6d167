-- Part 007 (PatchBiz): patch and endpoint security. Plainest form: only the tables and columns
-- that the code reads or writes. Flags are int, strings citext, dates timestamp.

-- Definitions (vulnerabilities, spyware, updates, custom definitions ...) and their patches.
CREATE TABLE Vulnerability (
  Vulnerability_Idn serial PRIMARY KEY,
  Vul_ID citext NOT NULL,
  Lang citext NOT NULL DEFAULT 'INTL',
  Title citext, Description text, Summary text, MoreInfoURL citext, FAQURL citext,
  Vendor citext, Category citext, CVE_ID citext, CVSS citext, Notes text, SourceCore citext,
  Hash citext, ApprovedHash citext, SupercededByVulID citext, DateDetected citext,
  Severity int DEFAULT 6, OrigSeverity int, OverrideSeverity int DEFAULT 0, SeverityType int DEFAULT 0,
  Status int DEFAULT 2, Type int DEFAULT 0, AutoFix int DEFAULT 0, MaxAutoFixTries int DEFAULT 0,
  Fixable int DEFAULT 2, CanRunSilent int DEFAULT 2, Compliance int DEFAULT 0, Alert int DEFAULT 0,
  HasCustomVars int DEFAULT 0, CacheRetainPatch int DEFAULT 0, SupercededState int DEFAULT 0,
  PublishDate timestamp, LastSerialized timestamp, CyviviaRevision int DEFAULT 0, Revision int DEFAULT 0,
  SyncEnabled int DEFAULT 0, Guid citext, XML text, Downloaded int DEFAULT 0,
  Scanned int DEFAULT 0, Detected int DEFAULT 0, NotScannedCount int DEFAULT 0, Repaired int DEFAULT 0, RepairFailures int DEFAULT 0,
  UNIQUE (Vul_ID, Lang)
);

-- The definitions a definition depends on (by Vul_ID).
CREATE TABLE VulnerabilityDependsOn (
  VulnerabilityDependsOn_Idn serial PRIMARY KEY,
  Vulnerability_Idn int NOT NULL,
  DependsOnVul_ID citext NOT NULL
);

CREATE TABLE Patch (
  Patch_Idn serial PRIMARY KEY,
  Vulnerability_Idn int,
  UniqueFilename citext, Name citext, URL citext, Comments text, Commands bytea,
  Ignore int DEFAULT 0, Hash citext, Sha1 citext, Sha256 citext, FileSize bigint,
  CanRunSilent int, Uninstallable int, Download int, Reboot int,
  SupercededByVulID citext, InPatchDir int, DiscardPeriodHours int DEFAULT 0,
  Guid citext, FamilyId bigint, FamilyName citext, DetectedCount int DEFAULT 0, VulDownloadedState int DEFAULT 0
);

CREATE TABLE PatchProduct (
  PatchProduct_Idn serial PRIMARY KEY,
  Prod_ID citext, Name citext, Vendor citext, Version citext, Revision int DEFAULT 0,
  LastSerialized timestamp, PatchProductXML bytea, Hash citext, ApprovedHash citext
);

CREATE TABLE PatchToPatchProduct (
  PatchToPatchProduct_Idn serial PRIMARY KEY,
  Patch_Idn int NOT NULL,
  PatchProduct_Idn int NOT NULL
);

CREATE TABLE Platform (
  Platform_Idn serial PRIMARY KEY,
  Name citext,
  FilePrefix citext
);

CREATE TABLE PatchToPlatform (
  PatchToPlatform_Idn serial PRIMARY KEY,
  Patch_Idn int NOT NULL,
  Platform_Idn int NOT NULL
);

-- Scan results: what each computer has (CVDetected) and the report copy (ComputerVulnerability).
CREATE TABLE CVDetected (
  CVDetected_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL, Vulnerability_Idn int NOT NULL,
  Reason citext, Expected citext, Found citext, Patch citext, DateDetected timestamp,
  PatchDetected int DEFAULT 2, PatchInstallSucceeded int DEFAULT 0, NumInstallTries int DEFAULT 0
);

CREATE TABLE ComputerVulnerability (
  ComputerVulnerability_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL, Vul_ID citext, Lang citext, Patch citext, Detected int DEFAULT 0,
  Reason citext, Expected citext, Found citext, PatchDetected int DEFAULT 2,
  DateDetected timestamp, LastScanDate timestamp, PatchInstallDate timestamp,
  PatchInstallStatus citext, PatchInstallSucceeded int DEFAULT 0, NumInstallTries int DEFAULT 0
);

-- A definition's settings and counts per scope.
CREATE TABLE VulCountsScoped (
  VulCountsScoped_Idn serial PRIMARY KEY,
  Vulnerability_Idn int NOT NULL, Scope_Idn int NOT NULL,
  Scan int DEFAULT 0, Autofix int DEFAULT 0,
  Scanned int DEFAULT 0, Detected int DEFAULT 0, NotScannedCount int DEFAULT 0, Repaired int DEFAULT 0, RepairFailures int DEFAULT 0
);

-- Console view filters of the definitions.
CREATE TABLE ViewFilter (
  ViewFilter_Idn serial PRIMARY KEY,
  Name citext, Severities citext, Platforms citext
);

-- The members of custom groups of definitions (scopes are 004's).
CREATE TABLE IF NOT EXISTS CustomGroupVuln (
  CustomGroupVuln_Idn serial PRIMARY KEY,
  CustomGroup_Idn int NOT NULL,
  Member_Idn int NOT NULL,
  InstallOrder int
);

-- Requests to forget stored scan results, applied to each computer's results (PatchTask).
CREATE TABLE PatchTask (
  PatchTask_Idn serial PRIMARY KEY,
  TaskType int NOT NULL, Param1 citext, Param2 citext, Param3 citext, RequestDate timestamp NOT NULL
);

-- Definition filters (autofix, scan status ... settings applied to new definitions), kept as XML.
CREATE TABLE FilterDefinition (
  FilterDefinition_Idn serial PRIMARY KEY,
  value text
);

-- Each computer's latest scan results (serialized, compressed), its platform and the last scan
-- date of each kind of definition on the computer row.
CREATE TABLE CVResults (
  CVResults_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  LastScanDate timestamp,
  Platform_Idn int,
  results bytea
);
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS SpywareLastScanDate timestamp, ADD COLUMN IF NOT EXISTS SecurityLastScanDate timestamp,
  ADD COLUMN IF NOT EXISTS UpdateLastScanDate timestamp, ADD COLUMN IF NOT EXISTS UserDefinedLastScanDate timestamp,
  ADD COLUMN IF NOT EXISTS BlockedLastScanDate timestamp, ADD COLUMN IF NOT EXISTS PatchSWLastScanDate timestamp,
  ADD COLUMN IF NOT EXISTS PatchDriversLastScanDate timestamp, ADD COLUMN IF NOT EXISTS PatchAVLastScanDate timestamp,
  ADD COLUMN IF NOT EXISTS ComplianceLastScanDate timestamp, ADD COLUMN IF NOT EXISTS SWPackageLastScanDate timestamp;

-- Whether each computer needs a reboot (the core's per-computer CyviVia row).
CREATE TABLE IF NOT EXISTS CyviVia (CyviVia_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CyviVia ADD COLUMN IF NOT EXISTS RebootNeeded int, ADD COLUMN IF NOT EXISTS RebootNeededOn timestamp;

-- Behaviour types PatchBiz's classes serve, and those classes for core sync and exports.
INSERT INTO BehaviorType (Name, BehaviorType, ExportableClass, Prefix, RequiredByClient, CanBeAdaptive) VALUES
  ('Hips', 4, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.HipsState', 'hips', 0, 0),
  ('Lta8021x', 6, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.Lta8021xBehavior', 'lta8021x', 0, 0),
  ('EPS', 7, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.EndpointSecurity', 'eps', 0, 1),
  ('DCM', 8, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.DeviceControl', 'dcm', 0, 0),
  ('LDF', 13, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.CyviViaFirewall', 'ldf', 0, 0),
  ('TrustedFileList', 15, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.TrustedFileList', 'tfl', 0, 0),
  ('RebootAgent', 29, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.RebootBehavior', 'reboot', 0, 1),
  ('OSS', 31, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.OtherSecurityBehavior', 'oss', 0, 1),
  ('AppSense', 32, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.AppSenseBehavior', 'appsense', 0, 0),
  ('CustomVariables', 46, 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.VariablesBehavior', 'custvar', 0, 1);
INSERT INTO CoreSyncType (AssemblyName, ClassName, GroupKey, SyncEnabled) VALUES
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.HipsState', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.Lta8021xBehavior', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.EndpointSecurity', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.DeviceControl', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.CyviViaFirewall', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.TrustedFileList', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.RebootBehavior', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.OtherSecurityBehavior', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.AppSenseBehavior', 'AgentBehavior', 1),
  ('PatchBiz', 'CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.VariablesBehavior', 'AgentBehavior', 1);

-- Trends: daily copies of the definitions' counts, whole and per scope, and the worst per severity and type.
CREATE TABLE PatchTrend (
  PatchTrend_Idn serial PRIMARY KEY, Vulnerability_Idn int NOT NULL,
  Detected int DEFAULT 0, Scanned int DEFAULT 0, NotScannedCount int DEFAULT 0, Repaired int DEFAULT 0, RepairFailures int DEFAULT 0,
  LogDate timestamp
);
CREATE TABLE PatchTrendScoped (
  PatchTrendScoped_Idn serial PRIMARY KEY, Vulnerability_Idn int NOT NULL, Scope_Idn int NOT NULL,
  Detected int DEFAULT 0, Scanned int DEFAULT 0, NotScannedCount int DEFAULT 0, Repaired int DEFAULT 0, RepairFailures int DEFAULT 0,
  LogDate timestamp
);
CREATE TABLE PatchTrendCompCounts (
  PatchTrendCompCounts_Idn serial PRIMARY KEY, Severity int, Type int,
  DetectedCount int DEFAULT 0, ScannedCount int DEFAULT 0, NotScannedCount int DEFAULT 0, LogDate timestamp
);
CREATE TABLE PatchTrendCompCountsScoped (
  PatchTrendCompCountsScoped_Idn serial PRIMARY KEY, Scope_Idn int NOT NULL, Severity int, Type int,
  DetectedCount int DEFAULT 0, ScannedCount int DEFAULT 0, NotScannedCount int DEFAULT 0, LogDate timestamp
);

-- What agents' endpoint security did (blocked, allowed, learnt ...), with exception requests and monitored-folder changes.
CREATE TABLE SecurityAction (
  SecurityAction_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL,
  ActionTaken citext, ActionCode int, ActionDate timestamp, Application citext,
  MD5Hash citext, SHA1Hash citext, SHA256Hash citext, Type int, FileSize bigint, FileDate timestamp,
  FileVersion citext, CompanyName citext, ProductName citext, ProductVersion citext,
  UserName citext, ConfigGUID citext, LocationID citext
);
CREATE TABLE SecurityExceptionRequest (
  SecurityExceptionRequest_Idn serial PRIMARY KEY, SecurityAction_Idn int NOT NULL, Computer_Idn int,
  ExceptReqStatus int DEFAULT 0, ExceptReqDescript citext, CommentToClient citext
);
CREATE TABLE SAMonitoredDirModi (
  SAMonitoredDirModi_Idn serial PRIMARY KEY, SecurityAction_Idn int NOT NULL, Computer_Idn int,
  Directory citext, Info citext
);

-- Files the agents have seen (one row per file), where each computer has it, and the trusted-file lists holding it.
CREATE TABLE FileInfo (
  FileInfo_Idn serial PRIMARY KEY, FileName citext, FileSize bigint, Title citext, Vendor citext, Version citext,
  MD5Hash citext, SHA1Hash citext, SHA256Hash citext, CyviViaTrustValue int, OverrideTrustValue int, Reputation int,
  PatchAction int
);
CREATE TABLE FileInfoInstance (
  FileInfoInstance_Idn serial PRIMARY KEY, FileInfo_Idn int NOT NULL, Computer_Idn int NOT NULL, Path citext
);
CREATE TABLE TrustedFileInfo (
  TrustedFileInfo_Idn serial PRIMARY KEY, AgentBehavior_Idn int NOT NULL, FileInfo_Idn int NOT NULL,
  FileRights bigint, LockFileRights int DEFAULT 0, Description citext, TrustDate timestamp
);

-- Location-aware settings: triggers (a GPS area or an address range), the rules they fire with the behaviours
-- those switch to, and which behaviours hold which rules.
CREATE TABLE AdaptiveSettingsTrigger (
  AdaptiveSettingsTrigger_Idn serial PRIMARY KEY, Name citext, Type int,
  Latitude float8, Longitude float8, Radius float8, Accuracy float8, StartIP citext, EndIP citext, VerifyCore int DEFAULT 0
);
CREATE TABLE AdaptiveSettingsRule (
  AdaptiveSettingsRule_Idn serial PRIMARY KEY, Name citext, LockDeviceOnActivation int DEFAULT 0,
  ScanOnActivation int DEFAULT 0, ScanOnActivationBehaviorUID citext, DisableUSBOnReboot int DEFAULT 0, BIOSPassword citext,
  OtherSettings text, AdaptiveSettingsTrigger_Idn int
);
CREATE TABLE ASRuleSettings (
  ASRuleSettings_Idn serial PRIMARY KEY, AdaptiveSettingsRule_Idn int NOT NULL, AgentBehavior_Idn int
);
CREATE TABLE ASRuleBehaviorIndex (
  ASRuleBehaviorIndex_Idn serial PRIMARY KEY, AgentBehavior_Idn int NOT NULL, AdaptiveSettingsRule_Idn int NOT NULL
);

-- What agents' antivirus quarantined or could not clean, and the patch events kept for audit (outbreak alerts ...).
CREATE TABLE QuarantinedFiles (
  QuarantinedFiles_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Filename citext, Status int,
  Virus citext, OriginalLocation citext, GUIDFilename citext, QuarantineDate timestamp
);
CREATE TABLE InfectedFiles (
  InfectedFiles_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Path citext, Virus citext, Failure citext
);
CREATE TABLE PatchAuditTrail (
  PatchAuditTrail_Idn serial PRIMARY KEY, EventType int, Succeeded int, EventData1 int, EventData2 int,
  EventDate timestamp, Message citext, Workflow int
);

-- The task handler that pushes antivirus definitions to agents, as installed with the core.
INSERT INTO LD_SCHEDULE_EXE (EXE_NAME, EXE_UNC, EXE_CLSID) VALUES ('AV Definition Pusher', 'AVDefPusher.exe', 'NO TARGETS');

-- Information-assurance vulnerability alerts, their severities and the definitions they name.
CREATE TABLE IAVA (
  IAVA_Idn serial PRIMARY KEY, IAVM citext, Title citext, ReleaseDate timestamp, IAVASeverity_ID int
);
CREATE TABLE IAVAtoVulID (
  IAVAtoVulID_Idn serial PRIMARY KEY, IAVA_Idn int NOT NULL, Vul_ID citext NOT NULL
);
CREATE TABLE IAVASeverity (
  IAVASeverity_Idn serial PRIMARY KEY, IAVASeverity_ID int NOT NULL, DisplayName citext
);

-- Applications an installed patch changed on a computer, as agents report them (predictive patching).
CREATE TABLE AffectedApps (
  AffectedApps_Idn serial PRIMARY KEY, Computer_Idn int, Vulnerability_Idn int, Vul_ID citext, Patch_UniqueFilename citext,
  FileInfo_Idn int, FileName citext, ImageName citext, FileSize bigint, ProductName citext, CompanyName citext,
  Description citext, Version citext, sha1 citext, sha256 citext, md5 citext, md5_new citext, PatchIdn int
);

-- Software-distribution packages as state management publishes them: how the package runs, the
-- package that uninstalls it, its dependencies, additional files and what detects it installed.
ALTER TABLE Package ADD COLUMN IF NOT EXISTS CommandLine citext;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS RunAs int;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS DisableWow64Redirect int;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS UACElevation int;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS RunMsiexecDirectly int;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS Uninstall_Package_Idn int;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS Package_Guid citext;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS LegacyApmGuid citext;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS LastSavedBy citext;
ALTER TABLE Package ADD COLUMN IF NOT EXISTS SourceCore citext;
CREATE TABLE IF NOT EXISTS PACKAGE_DEPENDENCIES (
  PACKAGE_DEPENDENCIES_IDN serial PRIMARY KEY, PACKAGE_IDN int NOT NULL, CHILD_PACKAGE_IDN int NOT NULL
);
CREATE TABLE PackageAdditionalFile (
  PackageAdditionalFile_Idn serial PRIMARY KEY, Package_Idn int NOT NULL, Package_Files_Hash_Idn int NOT NULL, Flags int, CommandLine citext
);
CREATE TABLE PackageDetectableItem (
  PackageDetectableItem_Idn serial PRIMARY KEY, Package_Idn int NOT NULL, FilePath citext, MinVersion citext, SizeInBytes bigint,
  Checksum citext, MinDate bigint, Flags citext, RegPath citext, RegValueName citext, RegData citext
);

-- Query results the dashboards keep (PatchCache: a DataSet's XML by name).
CREATE TABLE PatchCache (
  PatchCache_Idn serial PRIMARY KEY, Name citext NOT NULL, CacheData bytea, LastUpdated timestamp
);

-- Files agents' antivirus backed up before cleaning them.
CREATE TABLE BackupFiles (
  BackupFiles_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Filename citext, Status int,
  Virus citext, OriginalLocation citext, GUIDFilename citext, BackupDate timestamp
);

-- The severity names (the codes of Vulnerability.Severity), as the dashboards show them.
CREATE TABLE VulSeverity (
  VulSeverity_Idn serial PRIMARY KEY, Severity_Id int NOT NULL UNIQUE, DisplayName citext
);
INSERT INTO VulSeverity (Severity_Id, DisplayName) VALUES
  (0, 'Service Pack'), (1, 'Critical'), (2, 'High'), (3, 'Medium'), (4, 'Low'), (5, 'Not Applicable'), (6, 'Unknown');
-- The severity shares the dashboard compares with, one row per severity in its order, per kind of definition.
CREATE TABLE DashboardVulsTrending (DashboardVulsTrending_Idn serial PRIMARY KEY, Percentage citext);
CREATE TABLE DashboardSpywareTrending (DashboardSpywareTrending_Idn serial PRIMARY KEY, Percentage citext);
CREATE TABLE DashboardThreatsTrending (DashboardThreatsTrending_Idn serial PRIMARY KEY, Percentage citext);

-- The endpoint-detection connector: the service's endpoints, the credentials saved for one of them, and
-- what its device list merges with: installed products, discovered devices without an agent, and the
-- last software scan of each computer.
CREATE TABLE CrowdStrikeEndpoint (
  CrowdStrikeEndpoint_Idn serial PRIMARY KEY, Code citext, BaseUrl citext
);
CREATE TABLE CrowdStrikeConfig (
  CrowdStrikeConfig_Idn serial PRIMARY KEY, ClientId citext, ClientSecret citext,
  LastTimeTested timestamp, LastConnectionStatus citext, CrowdStrikeEndpoint_Idn int
);
CREATE TABLE ProductInstance (ProductInstance_Idn serial PRIMARY KEY, Computer_Idn int, Title citext, Version citext);
CREATE TABLE UnmanagedNodes (
  UnmanagedNodes_Idn serial PRIMARY KEY, NodeName citext, IPAddress citext, OSName citext, PhysAddress citext, LastScanTime timestamp
);
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS SWLastScanDate timestamp;

-- The kinds of definition (the codes of Vulnerability.Type), by name.
CREATE TABLE VulType (
  VulType_Idn serial PRIMARY KEY, Type_ID int NOT NULL UNIQUE, DisplayName citext
);
INSERT INTO VulType (Type_ID, DisplayName) VALUES
  (0, 'Vulnerabilities'), (1, 'Spyware'), (2, 'Security checks'), (3, 'Updates'), (4, 'Custom definitions'),
  (5, 'Blocked applications'), (6, 'Software updates'), (7, 'Driver updates'), (8, 'Antivirus updates'), (9, 'Distribution packages');
-- What the query language reads of this part (its metadata: db/004.sql): the definitions each
-- device's scans detected, by Vul_ID, and each device's not-scanned counts per kind of definition
-- (named as VulType names it), severity by severity.
CREATE VIEW CVDetected_V AS SELECT d.*, 1 AS Detected,
  (SELECT v.Vul_ID FROM Vulnerability v WHERE v.Vulnerability_Idn = d.Vulnerability_Idn) AS Vul_ID FROM CVDetected d;
CREATE VIEW ComputerNotScannedCounts_V AS SELECT n.*, (SELECT t.DisplayName FROM VulType t WHERE t.Type_ID = n.Type) AS TypeName
  FROM ComputerNotScannedCounts n;
INSERT INTO MetaObjects (Bnf, TableName, JoinColumn) VALUES
  ('"Computer"."Patch and Compliance scan summary"', 'ComputerNotScannedCounts_V', 'Computer_Idn');
INSERT INTO MetaObjAttrRelations (MetaObjects_Idn, Name, ColumnName, DataType, DisplayMask, PrimaryKey, UserDefined)
SELECT o.MetaObjects_Idn, a.Name, a.ColumnName, a.DataType, '', 0, 0
FROM MetaObjects o JOIN (VALUES
  ('"Computer"."CyviVia Management"', 'Reboot Needed', 'RebootNeeded', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'Type', 'TypeName', 'VARCHAR'),
  ('"Computer"."Patch and Compliance scan summary"', 'Service packs not scanned', 'NotScannedCount0', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'Critical severity definitions not scanned', 'NotScannedCount1', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'High severity definitions not scanned', 'NotScannedCount2', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'Medium severity definitions not scanned', 'NotScannedCount3', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'Low severity definitions not scanned', 'NotScannedCount4', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'Severity N/A definitions not scanned', 'NotScannedCount5', 'INT'),
  ('"Computer"."Patch and Compliance scan summary"', 'Unknown severity definitions not scanned', 'NotScannedCount6', 'INT')
) AS a(Bnf, Name, ColumnName, DataType) ON a.Bnf = o.Bnf;
