-- Tables of part 004 (CyviVia.ManagementSuite.Data): tasks, targets, queries, groups, behaviours,
-- scopes, workflows, dashboards, scripts, reports, core sync, export/import and the inventory
-- metadata the query translator (stubs/IDALLib) reads. Plainest form: only the columns the code
-- reads or writes. Tables another part may also create use IF NOT EXISTS.

-- Console users: the columns DBConsoleUser keeps.
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS ADRights int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS DisplayName citext;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS Email citext;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS Groups citext;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS LastLogin timestamp;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS ObjectSid citext;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnFriday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnMonday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnSaturday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnSunday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnThursday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnTuesday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS OnWednesday int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS Rights int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS StartHour timestamp;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS StopHour timestamp;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS UserType int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS UseTimeFilter int;
ALTER TABLE ConsoleUser ADD COLUMN IF NOT EXISTS Zoned int;

CREATE TABLE IF NOT EXISTS AgentBehavior (
  AgentBehavior_Idn serial PRIMARY KEY,
  BehaviorType int,
  BehaviorXML citext,
  ConsoleUser_Idn int,
  Guid citext,
  IsDefault int,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  Revision int,
  SourceCore citext,
  SyncEnabled int
);
CREATE TABLE IF NOT EXISTS ApmCommandLines (
  ApmCommandLines_Idn serial PRIMARY KEY,
  CmdLine citext,
  LD_TASK_IDN int,
  Version int
);
CREATE TABLE IF NOT EXISTS APM_LDAP_Server (
  APM_LDAP_Server_Idn serial PRIMARY KEY,
  LDAP_Password citext,
  LDAP_Security int,
  LDAP_Server_URL citext,
  LDAP_Username citext
);
CREATE TABLE IF NOT EXISTS APM_POLICY_QUERY (
  APM_POLICY_QUERY_IDN serial PRIMARY KEY,
  LDAP_Server_DBID int,
  QueryAttr citext,
  QueryCmd citext,
  QueryFlags int,
  QueryRoot citext,
  Query_Name citext,
  Query_Type int
);
CREATE TABLE IF NOT EXISTS APM_POLICY_USERS (
  APM_POLICY_USERS_IDN serial PRIMARY KEY,
  CANONICAL_NAME citext,
  OBJECT_TYPE int,
  USER_NAME citext
);
CREATE TABLE IF NOT EXISTS BehaviorType (
  BehaviorType_Idn serial PRIMARY KEY,
  BehaviorType int,
  CanBeAdaptive int,
  ExportableClass citext,
  Name citext,
  ParentBehaviorType int,
  ParentCustomGroupTypeEnumType int,
  Prefix citext,
  ProviderAssembly citext,
  ProviderClass citext,
  RequiredByClient int
);
CREATE TABLE IF NOT EXISTS BootstrapTokenData (
  BootstrapTokenData_Idn serial PRIMARY KEY,
  DeviceID citext,
  TokenData bytea
);
CREATE TABLE IF NOT EXISTS CDSClient (
  CDSClient_Idn serial PRIMARY KEY,
  DeviceID citext,
  DisplayName citext,
  FirstContact timestamp,
  SerialNumber citext
);
CREATE TABLE IF NOT EXISTS CDSClientData (
  CDSClientData_Idn serial PRIMARY KEY,
  CDSClient_Idn int,
  Data bytea,
  DateReceived timestamp,
  Name citext
);
CREATE TABLE IF NOT EXISTS ClientAuthStatus (
  ClientAuthStatus_Idn serial PRIMARY KEY,
  AuthDate timestamp,
  AuthRequired int,
  AuthSucceeded int,
  CertResult_ID int,
  Computer_Idn int
);
-- The names of the client certificate results (IISClientCertResult).
CREATE TABLE IF NOT EXISTS ClientAuthStatusEnum (CertResult_ID int PRIMARY KEY, DisplayName citext);
INSERT INTO ClientAuthStatusEnum (CertResult_ID, DisplayName) VALUES
  (1, 'Certificate valid'), (2, 'Certificate not needed, client is local'), (-9999, 'Certificate status unknown'),
  (-1, 'Certificate blocked'), (-2, 'Certificate pending approval'), (-3, 'Certificate does not match'),
  (-4, 'Certificate not valid'), (-5, 'Certificate not provided');
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS SerialNum citext;
CREATE TABLE IF NOT EXISTS ClientDecryptStatus (
  ClientDecryptStatus_Idn serial PRIMARY KEY,
  Computer_Idn int,
  DecryptDate timestamp,
  DecryptResult_ID int,
  DecryptSucceeded int,
  DeviceID citext,
  Keyname citext
);
CREATE TABLE IF NOT EXISTS ComputerNotScannedCounts (
  ComputerNotScannedCounts_Idn serial PRIMARY KEY,
  Computer_Idn int,
  LogDate timestamp,
  NotScannedCount0 int,
  NotScannedCount1 int,
  NotScannedCount2 int,
  NotScannedCount3 int,
  NotScannedCount4 int,
  NotScannedCount5 int,
  NotScannedCount6 int,
  Type int
);

CREATE TABLE IF NOT EXISTS CoreSyncHistory (
  CoreSyncHistory_Idn serial PRIMARY KEY,
  CompletionDate timestamp,
  DisplayName citext,
  ExportableGuid citext,
  Message citext,
  RequestDate timestamp,
  RequestedAction int,
  Revision int,
  Status int,
  Target_Idn int,
  TryCount int,
  Type_Idn int
);
CREATE TABLE IF NOT EXISTS CoreSyncRequest (
  CoreSyncRequest_Idn serial PRIMARY KEY,
  DisplayName citext,
  ExportableGuid citext,
  RequestDate timestamp,
  RequestedAction int,
  Revision int,
  Target_Idn int,
  Type_Idn int
);
CREATE TABLE IF NOT EXISTS CoreSyncTarget (
  CoreSyncTarget_Idn serial PRIMARY KEY,
  CoreName citext,
  Enabled int
);
CREATE TABLE IF NOT EXISTS CoreSyncType (
  CoreSyncType_Idn serial PRIMARY KEY,
  AssemblyName citext,
  ClassName citext,
  GroupKey citext,
  SyncEnabled int
);
CREATE TABLE IF NOT EXISTS CustomGroup (
  CustomGroup_Idn serial PRIMARY KEY,
  ConsoleUser_Idn int,
  Guid citext,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  ParentCustomGroup_Idn int,
  ReadOnly int,
  Revision int,
  SourceCore citext,
  SyncEnabled int,
  Type int
);
CREATE TABLE IF NOT EXISTS Dashboard (
  Dashboard_Idn serial PRIMARY KEY,
  ChartDataXML citext,
  ConsoleUser_Idn int,
  DefaultTool int,
  Guid citext,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  Revision int,
  Scope_Idn int,
  SourceCore citext,
  SyncEnabled int,
  ViewFilter_Idn int,
  VulType int
);
CREATE TABLE IF NOT EXISTS DeviceCounts (
  DeviceCounts_Idn serial PRIMARY KEY,
  LogDate timestamp,
  Scope_Idn int,
  total int,
  totalInv int,
  totalInvUpToDate int,
  totalVulscan int,
  totalVulscanUpToDate int
);
CREATE TABLE IF NOT EXISTS Exportable (
  Exportable_Idn serial PRIMARY KEY,
  Assembly citext,
  ClassName citext,
  ConsoleUser_Idn int,
  Data text,
  Guid citext,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  Revision int,
  SourceCore citext,
  SyncEnabled int
);
CREATE TABLE IF NOT EXISTS LD_SCHEDULE_EXE (
  LD_SCHEDULE_EXE_IDN serial PRIMARY KEY,
  EXE_CLSID citext,
  EXE_NAME citext,
  EXE_UNC citext,
  IGSCLIENT_ASSEMBLY citext,
  IGSCLIENT_CLASS citext,
  IGSSERVER_ASSEMBLY citext,
  IGSSERVER_CLASS citext,
  STHClientAssembly citext,
  STHClientClass citext,
  STHServerClassId citext
);
CREATE TABLE IF NOT EXISTS LD_TARGETS (
  LD_TARGETS_Idn serial PRIMARY KEY,
  ConsoleUser_Idn int,
  Guid citext,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  Revision int,
  SourceCore citext,
  SyncEnabled int,
  TargetBlob citext
);
CREATE TABLE IF NOT EXISTS LD_TASK (
  LD_TASK_Idn serial PRIMARY KEY,
  ALWAYS_RUN int,
  AutoStart int,
  COMMON_CUSTOMGROUP_IDN int,
  ConsoleUser_Idn int,
  DAY_MONTH_FLAGS bigint,
  DAY_WEEK_FLAGS bigint,
  DELIVERYMETHOD_IDN int,
  GroupTag citext,
  Guid citext,
  INITIAL_START timestamp,
  ISPUBLIC int,
  LastSavedBy citext,
  LastSavedDate timestamp,
  LAST_END timestamp,
  LAST_MODIFIED timestamp,
  LAST_RESCHEDULE_TIMET int,
  LAST_START timestamp,
  LAST_STATUS int,
  LD_TASK_CONFIG_IDN int,
  MAX_RETRIES int,
  NEXT_START timestamp,
  Overrides citext,
  PACKAGE_IDN int,
  QUERY_IDN int,
  QUERY_TYPE int,
  RepeatInterval int,
  RESCHEDULE_TYPE int,
  RESCHEDULE_TYPE_GUI int,
  Revision int,
  ScopeUser_Idn int,
  SourceCore citext,
  SyncEnabled int,
  TargetAllUsers int,
  TaskType int,
  TASK_NAME citext,
  TASK_REBOOT_MACHINES int,
  TASK_STATUS int,
  TASK_WAKE_MACHINES int,
  TIMES_TRIED int,
  TIMEZONE_AWARE citext,
  USER_CUSTOMGROUP_IDN int
);
CREATE TABLE IF NOT EXISTS LD_TASK_CONFIG (
  LD_TASK_CONFIG_IDN serial PRIMARY KEY,
  Cfg_Name citext,
  Cfg_Params bytea,
  LD_Schedule_Exe_Idn int
);
CREATE TABLE IF NOT EXISTS LD_TASK_TEMPLATE (
  LD_TASK_IDN serial PRIMARY KEY,
  ALWAYS_RUN int,
  AutoStart int,
  COMMON_CUSTOMGROUP_IDN int,
  ConsoleUser_Idn int,
  DAY_MONTH_FLAGS bigint,
  DAY_WEEK_FLAGS bigint,
  DELIVERYMETHOD_IDN int,
  GroupTag citext,
  Guid citext,
  INITIAL_START timestamp,
  ISPUBLIC int,
  LastSavedBy citext,
  LastSavedDate timestamp,
  LAST_END timestamp,
  LAST_MODIFIED timestamp,
  LAST_RESCHEDULE_TIMET int,
  LAST_START timestamp,
  LAST_STATUS int,
  LD_TARGETS_IDN int,
  LD_TASK_CONFIG_IDN int,
  MAX_RETRIES int,
  NEXT_START timestamp,
  Overrides citext,
  PACKAGE_IDN int,
  QUERY_IDN int,
  QUERY_TYPE int,
  RepeatInterval int,
  RESCHEDULE_TYPE int,
  RESCHEDULE_TYPE_GUI int,
  Revision int,
  ScopeUser_Idn int,
  SourceCore citext,
  SyncEnabled int,
  TargetAllUsers int,
  TaskType int,
  TASK_NAME citext,
  TASK_REBOOT_MACHINES int,
  TASK_STATUS int,
  TASK_WAKE_MACHINES int,
  TemplateType int,
  TIMES_TRIED int,
  TIMEZONE_AWARE citext,
  USER_CUSTOMGROUP_IDN int
);
CREATE TABLE IF NOT EXISTS PackageToWorkflow (
  PackageToWorkflow_Idn serial PRIMARY KEY,
  AppliedDate timestamp,
  ApprovedDate timestamp,
  BaggageXML citext,
  DeviceCountTotal int,
  LastProcessedDate timestamp,
  MetDateTimeWindow timestamp,
  MetMinimumDuration timestamp,
  MetPostDuration timestamp,
  MetSuccessCriteria timestamp,
  MinimumAdvanceDate timestamp,
  Package_Idn int,
  PercentComplete int,
  ReasonDidntExit citext,
  SampleSize int,
  Stopped int,
  TaskIdn int,
  WorkflowStep_Idn int
);
CREATE TABLE IF NOT EXISTS PackageWorkflowAction (
  PackageWorkflowAction_Idn serial PRIMARY KEY,
  Action int,
  ConsoleUser_Idn int,
  ContentToWorkflow_Idn int,
  Detail citext,
  Package_Idn int,
  StartDate timestamp,
  TaskIdn int,
  WorkflowStep_Idn int,
  Workflow_Idn int
);
CREATE TABLE IF NOT EXISTS PatchHistory (
  PatchHistory_Idn serial PRIMARY KEY,
  ActionCode int,
  ActionDate timestamp,
  Computer_Idn int,
  CurrentUser citext,
  Message citext,
  Patch citext,
  Type int,
  WorkflowStatusId int
);
CREATE TABLE IF NOT EXISTS PatchIssueList (
  PatchIssueList_Idn serial PRIMARY KEY,
  CoreTaskID citext,
  Impact int,
  PatchFilename citext,
  PatchIdn int,
  PatchIssueReport_Idn int,
  PatchVulId citext
);
CREATE TABLE IF NOT EXISTS Query (
  Query_Idn serial PRIMARY KEY,
  ConsoleUser_Idn int,
  Filter citext,
  Guid citext,
  LastResolvedDate timestamp,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  QuerySQL citext,
  QueryType int,
  Revision int,
  SourceCore citext,
  SyncEnabled int
);
CREATE TABLE IF NOT EXISTS Report (
  Report_Idn serial PRIMARY KEY,
  ChartField citext,
  ChartType citext,
  ConsoleUser_Idn int,
  Description citext,
  Guid citext,
  IsCanned int,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Layout bytea,
  Name citext,
  ReportType int,
  Revision int,
  SourceCore citext,
  SyncEnabled int,
  Title citext,
  Type int
);
CREATE TABLE IF NOT EXISTS ReturnCodeMapping (
  ReturnCodeMapping_Idn serial PRIMARY KEY,
  ChsDescription citext,
  ChtDescription citext,
  DeuDescription citext,
  EnuDescription citext,
  EspDescription citext,
  FraDescription citext,
  JpnDescription citext,
  KorDescription citext,
  MapToCode int,
  PtbDescription citext,
  ReturnCode citext,
  ReturnCodeTemplate_Idn int,
  RusDescription citext
);
CREATE TABLE IF NOT EXISTS ReturnCodeTemplate (
  ReturnCodeTemplate_Idn serial PRIMARY KEY,
  ChsDescription citext,
  ChsName citext,
  ChtDescription citext,
  ChtName citext,
  ConsoleUser_Idn int,
  DeuDescription citext,
  DeuName citext,
  EnuDescription citext,
  EnuName citext,
  EspDescription citext,
  EspName citext,
  FraDescription citext,
  FraName citext,
  Guid citext,
  IsDefault int,
  JpnDescription citext,
  JpnName citext,
  KorDescription citext,
  KorName citext,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  PtbDescription citext,
  PtbName citext,
  Revision int,
  RusDescription citext,
  RusName citext,
  SourceCore citext,
  SyncEnabled int,
  Type int
);
CREATE TABLE IF NOT EXISTS ScheduledQueries (
  ScheduledQueries_Idn serial PRIMARY KEY,
  LD_TASK_IDN int,
  Query_Idn int,
  Query_Type int
);
CREATE TABLE IF NOT EXISTS Scope (
  Scope_Idn serial PRIMARY KEY,
  BNF citext,
  Description citext,
  Directory_Idn int,
  LastResolution timestamp,
  Name citext,
  ParentScope_Idn int,
  ScopeType int
);
CREATE TABLE IF NOT EXISTS Script (
  Script_Idn serial PRIMARY KEY,
  ConsoleUser_Idn int,
  Description citext,
  FileName citext,
  Guid citext,
  IsMBCSScript int,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Revision int,
  ScriptType int,
  SourceCore citext,
  SyncEnabled int
);
CREATE TABLE IF NOT EXISTS TaskContent (
  TaskContent_Idn serial PRIMARY KEY,
  ContentIdn int,
  ContentOrder int,
  ContentType citext,
  LD_Task_Idn int
);
CREATE TABLE IF NOT EXISTS TrustedToken (
  TrustedToken_Idn serial PRIMARY KEY,
  Rights int,
  Token citext
);
CREATE TABLE IF NOT EXISTS VulToWorkflow (
  VulToWorkflow_Idn serial PRIMARY KEY,
  AppliedDate timestamp,
  ApprovedDate timestamp,
  BaggageXML citext,
  DeviceCountTotal int,
  LastProcessedDate timestamp,
  MetDateTimeWindow timestamp,
  MetMinimumDuration timestamp,
  MetPostDuration timestamp,
  MetSuccessCriteria timestamp,
  MinimumAdvanceDate timestamp,
  PercentComplete int,
  ReasonDidntExit citext,
  SampleSize int,
  Stopped int,
  TaskIdn int,
  Vulnerability_Idn int,
  WorkflowStep_Idn int
);
CREATE TABLE IF NOT EXISTS VulWorkflowAction (
  VulWorkflowAction_Idn serial PRIMARY KEY,
  Action int,
  ConsoleUser_Idn int,
  ContentToWorkflow_Idn int,
  Detail citext,
  StartDate timestamp,
  TaskIdn int,
  Vulnerability_Idn int,
  WorkflowStep_Idn int,
  Workflow_Idn int
);
CREATE TABLE IF NOT EXISTS Workflow (
  Workflow_Idn serial PRIMARY KEY,
  BaggageXML citext,
  ConsoleUser_Idn int,
  Guid citext,
  LastProcessedDate timestamp,
  LastSavedBy citext,
  LastSavedDate timestamp,
  Name citext,
  Revision int,
  ScopeUser_Idn int,
  SourceCore citext,
  Stopped int,
  SyncEnabled int,
  Type int
);
CREATE TABLE IF NOT EXISTS WorkflowStep (
  WorkflowStep_Idn serial PRIMARY KEY,
  Actions citext,
  ExitCriteria citext,
  Name citext,
  RunOrder int,
  Workflow_Idn int
);

-- Group membership: one table per kind of member (ECustomGroup.MemberTable).
CREATE TABLE IF NOT EXISTS CustomGroupComputer (CustomGroupComputer_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupQuery (CustomGroupQuery_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupColumnSet (CustomGroupColumnSet_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupDynamic (CustomGroupDynamic_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupScript (CustomGroupScript_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupReport (CustomGroupReport_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupPackage (CustomGroupPackage_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupProduct (CustomGroupProduct_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupTask (CustomGroupTask_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupDashboard (CustomGroupDashboard_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupWorkflow (CustomGroupWorkflow_Idn serial PRIMARY KEY, CustomGroup_Idn int NOT NULL, Member_Idn int NOT NULL);

-- A query's columns and sort order (EQuery).
CREATE TABLE IF NOT EXISTS QueryFields (QueryFields_Idn serial PRIMARY KEY, Query_Idn int NOT NULL, DispName citext, BNFFields citext, Qualifier citext);
CREATE TABLE IF NOT EXISTS QuerySort (QuerySort_Idn serial PRIMARY KEY, Query_Idn int NOT NULL, BNFSort citext);

-- A task's targets: machines and LDAP objects, and the query results the scheduler resolved.
CREATE TABLE IF NOT EXISTS LD_TASK_MACHINE (
  LD_TASK_MACHINE_IDN serial PRIMARY KEY,
  LD_TASK_IDN int NOT NULL, COMPUTER_IDN int NOT NULL,
  MAC_STATUS int, MAC_RETCODE int, MAC_WOKE_UP int, STATUS_TIME timestamp,
  RETCODE_MESSAGE citext, CUSTOM_MESSAGE citext,
  APM_POLICY_USERS_IDN int, SOURCE_TYPE int, SOURCE_IDN int, PACKAGE_IDN int, STAGE int
);
CREATE TABLE IF NOT EXISTS LD_LDAP_TARGETS (
  LD_LDAP_TARGETS_IDN serial PRIMARY KEY,
  APM_POLICY_USERS_IDN int, LD_TASK_IDN int, COMPUTER_IDN int, LDAP_SOURCE_TYPE int, LDAP_SOURCE_IDN int
);
CREATE TABLE IF NOT EXISTS ScheduledQueriesTemp (ScheduledQueriesTemp_Idn serial PRIMARY KEY, Target_Idn int, Query_Type int, Query_Idn int);

-- Scopes: the devices each scope holds and the scopes of users and groups.
CREATE TABLE IF NOT EXISTS ScopeComputer (ScopeComputer_Idn serial PRIMARY KEY, Scope_Idn int NOT NULL, Computer_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS ConsoleUserScope (ConsoleUserScope_Idn serial PRIMARY KEY, ConsoleUser_Idn int NOT NULL, Scope_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS ConsoleUserGroup (ConsoleUserGroup_Idn serial PRIMARY KEY, Group_Idn int NOT NULL, User_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS TeamConsoleUser (TeamConsoleUser_Idn serial PRIMARY KEY, ParentConsoleUser_Idn int NOT NULL, ConsoleUser_Idn int NOT NULL);

-- Inventory tables the tasks and the query translator read.
CREATE TABLE IF NOT EXISTS NetworkSoftware (NetworkSoftware_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, NicAddress citext);
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS LoginName citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS InventoryServer citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS NetwareAddr citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS HWMonitoringType citext;
-- Management agent, web user agent and agent state of each device (columns every query shows).
CREATE TABLE IF NOT EXISTS CyviVia (CyviVia_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL);
ALTER TABLE CyviVia ADD COLUMN IF NOT EXISTS LDMSManaged citext, ADD COLUMN IF NOT EXISTS InventoryScannerVersion citext;
CREATE TABLE IF NOT EXISTS WUserAgent (WUserAgent_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE WUserAgent ADD COLUMN IF NOT EXISTS Installed citext;
CREATE TABLE IF NOT EXISTS AgentState (Computer_Idn int PRIMARY KEY, Available int, RC_Enabled int, HTML5_Enabled int);
CREATE OR REPLACE VIEW AgentState_V AS SELECT Computer_Idn, Available, RC_Enabled, HTML5_Enabled FROM AgentState;
ALTER TABLE TCP ADD COLUMN IF NOT EXISTS SubnetMask citext;
ALTER TABLE TCP ADD COLUMN IF NOT EXISTS NetworkSoftware_Idn int;
CREATE TABLE IF NOT EXISTS UnmodeledData (UnmodeledData_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, MetaObjAttrRelations_Idn int NOT NULL, DataString citext);

-- The inventory's metadata, read by the query translator (stubs/IDALLib): the table of each class
-- of the query language's tree, the column of each attribute, and names in other languages.
CREATE TABLE IF NOT EXISTS MetaObjects (MetaObjects_Idn serial PRIMARY KEY, Bnf citext NOT NULL, TableName citext NOT NULL, JoinColumn citext);
CREATE TABLE IF NOT EXISTS MetaObjAttrRelations (
  MetaObjAttrRelations_Idn serial PRIMARY KEY, MetaObjects_Idn int NOT NULL, Name citext NOT NULL, ColumnName citext NOT NULL,
  DataType citext, DisplayMask citext, PrimaryKey int, UserDefined int
);
CREATE TABLE IF NOT EXISTS MetaTranslation (MetaTranslation_Idn serial PRIMARY KEY, Lang citext NOT NULL, Name citext NOT NULL, LangName citext NOT NULL);

INSERT INTO MetaObjects (Bnf, TableName, JoinColumn) VALUES
  ('"Computer"', 'Computer', 'Computer_Idn'),
  ('"Computer"."Network"', 'NetworkSoftware', 'Computer_Idn'),
  ('"Computer"."Network"."TCPIP"', 'TCP', 'Computer_Idn'),
  ('"Computer"."OS"', 'Operating_System', 'Computer_Idn'),
  ('"Computer"."Group"', 'CustomGroupComputer', 'Member_Idn'),
  ('"Computer"."CyviVia Management"', 'CyviVia', 'Computer_Idn'),
  ('"Computer"."CyviVia Management"."Web User Agent"', 'WUserAgent', 'Computer_Idn'),
  ('"Computer"."Agent State"', 'AgentState_V', 'Computer_Idn'),
  ('"Computer"."Scope"', 'ScopeComputer', 'Computer_Idn'),
  ('"Computer"."Software"."Suites"', 'AppSoftwareSuites', 'Computer_Idn'),
  ('"Computer"."Software"."Applications"', 'AppSoftware', 'Computer_Idn'),
  ('"Computer"."Software"."Fonts"', 'Font', 'Computer_Idn'),
  ('"Computer"."Software"."SQL Server"', 'SQLServer', 'Computer_Idn'),
  ('"Computer"."Software"."SQL Server Databases"', 'SQLServer_DB', 'Computer_Idn'),
  ('"Computer"."Software"."Package Managers"', 'SWPkgManager', 'Computer_Idn'),
  ('"Computer"."Software"."Data Files"', 'Data_Files', 'Computer_Idn'),
  ('"Computer"."Software"."Desk Accessories"', 'DeskAccessory', 'Computer_Idn'),
  ('"Computer"."Software"."Extensions"', 'Extension', 'Computer_Idn'),
  ('"Computer"."Software"."Products"', 'ProductInstance', 'Computer_Idn'),
  ('"Computer"."Software"."Files"', 'FileInfoInstance', 'Computer_Idn');
INSERT INTO MetaObjAttrRelations (MetaObjects_Idn, Name, ColumnName, DataType, DisplayMask, PrimaryKey, UserDefined)
SELECT o.MetaObjects_Idn, a.Name, a.ColumnName, a.DataType, '', a.PrimaryKey, 0
FROM MetaObjects o JOIN (VALUES
  ('"Computer"', 'ID', 'Computer_Idn', 'INT', 1),
  ('"Computer"', 'Device ID', 'DeviceID', 'VARCHAR', 0),
  ('"Computer"', 'Device Name', 'DeviceName', 'VARCHAR', 0),
  ('"Computer"', 'Display Name', 'DisplayName', 'VARCHAR', 0),
  ('"Computer"', 'Type', 'Type', 'VARCHAR', 0),
  ('"Computer"', 'Login Name', 'LoginName', 'VARCHAR', 0),
  ('"Computer"', 'Inventory Server', 'InventoryServer', 'VARCHAR', 0),
  ('"Computer"', 'Last Hardware Scan Date', 'HWLastScanDate', 'DATETIME', 0),
  ('"Computer"', 'Last Vulnerability Scan Date', 'VALastScanDate', 'DATETIME', 0),
  ('"Computer"."Scope"', 'ID', 'Scope_Idn', 'INT', 0),
  ('"Computer"."Network"', 'NIC Address', 'NicAddress', 'VARCHAR', 0),
  ('"Computer"."Network"."TCPIP"', 'Address', 'Address', 'VARCHAR', 0),
  ('"Computer"."Network"."TCPIP"', 'Subnet Mask', 'SubnetMask', 'VARCHAR', 0),
  ('"Computer"."Network"."TCPIP"', 'Host Name', 'HostName', 'VARCHAR', 0),
  ('"Computer"."OS"', 'Name', 'OSType', 'VARCHAR', 0),
  ('"Computer"."OS"', 'Version', 'Version', 'VARCHAR', 0),
  ('"Computer"."Group"', 'ID', 'CustomGroup_Idn', 'INT', 0),
  ('"Computer"', 'HW Monitoring Type', 'HWMonitoringType', 'VARCHAR', 0),
  ('"Computer"."CyviVia Management"', 'LDMS Managed', 'LDMSManaged', 'VARCHAR', 0),
  ('"Computer"."CyviVia Management"', 'Inventory Scanner Version', 'InventoryScannerVersion', 'VARCHAR', 0),
  ('"Computer"."CyviVia Management"."Web User Agent"', 'Installed', 'Installed', 'VARCHAR', 0),
  ('"Computer"."Agent State"', 'Available', 'Available', 'INT', 0),
  ('"Computer"."Agent State"', 'Legacy HTML5 Remote Control Enabled', 'HTML5_Enabled', 'INT', 0),
  ('"Computer"."Agent State"', 'Legacy Remote Control Enabled', 'RC_Enabled', 'INT', 0),
  ('"Computer"."Software"."Suites"', 'Name', 'SuiteName', 'VARCHAR', 1),
  ('"Computer"."Software"."Suites"', 'Version', 'Version', 'VARCHAR', 0),
  ('"Computer"."Software"."Suites"', 'Publisher', 'Publisher', 'VARCHAR', 0),
  ('"Computer"."Software"."Applications"', 'File Name', 'FileName', 'VARCHAR', 0),
  ('"Computer"."Software"."Applications"', 'Vendor', 'Vendor', 'VARCHAR', 0),
  ('"Computer"."Software"."Applications"', 'Version', 'Version', 'VARCHAR', 0),
  ('"Computer"."Software"."Fonts"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."SQL Server"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."SQL Server Databases"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."Package Managers"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."Data Files"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."Desk Accessories"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."Extensions"', 'Name', 'Name', 'VARCHAR', 1),
  ('"Computer"."Software"."Products"', 'Title', 'Title', 'VARCHAR', 1),
  ('"Computer"."Software"."Products"', 'Version', 'Version', 'VARCHAR', 0),
  ('"Computer"."Software"."Files"', 'Path', 'Path', 'VARCHAR', 1)
) AS a(Bnf, Name, ColumnName, DataType, PrimaryKey) ON a.Bnf = o.Bnf;

-- The exportable classes of this part that core sync and exports know (ExportableContainer).
INSERT INTO CoreSyncType (AssemblyName, ClassName, GroupKey, SyncEnabled) VALUES
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EQuery', 'Query', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.ETask', 'Task', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.ETaskTemplate', 'Task', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.ETargets', 'Task', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EScript', 'Script', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EReport', 'Report', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EReturnCodeTemplate', 'ReturnCodeTemplate', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EAgentBehavior', 'AgentBehavior', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.ChartData.EDashboard', 'Dashboard', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.Workflow.EWorkflow', 'Workflow', 1),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.ExportableContainer', 'Container', 0),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EFile', 'File', 0),
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.EBinaryFile', 'File', 0);

-- Assemblies the console may load (AssemblyHelper): this build's assemblies carry no strong name,
-- so loading rests on the "*" entry.
INSERT INTO TrustedToken (Token, Rights) VALUES ('*', 1);

-- Rows that hang on a task (deleted with it).
CREATE TABLE IF NOT EXISTS LD_TASK_USER (LD_TASK_USER_IDN serial PRIMARY KEY, LD_TASK_IDN int NOT NULL, ConsoleUser_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS LD_TASK_SMTP (LD_TASK_SMTP_IDN serial PRIMARY KEY, LD_TASK_IDN int NOT NULL);
CREATE TABLE IF NOT EXISTS TaskBnfMacros (TaskBnfMacros_Idn serial PRIMARY KEY, LD_TASK_IDN int NOT NULL, BnfMacros text);
CREATE TABLE IF NOT EXISTS LD_ASYNC_REPLY (LD_ASYNC_REPLY_IDN serial PRIMARY KEY, LD_TASK_IDN int NOT NULL, INSTANCEID citext, ORIGINATOR citext);
CREATE TABLE IF NOT EXISTS TaskAllowedMachines (TaskAllowedMachines_Idn serial PRIMARY KEY, LD_TASK_IDN int NOT NULL, Computer_Idn int);
CREATE TABLE IF NOT EXISTS ApmTaskObjects (ApmTaskObjects_Idn serial PRIMARY KEY, LD_TASK_IDN int NOT NULL);
CREATE TABLE IF NOT EXISTS TaskFiles (TaskFiles_Idn serial PRIMARY KEY, LD_TASK_IDN int NOT NULL);
CREATE TABLE IF NOT EXISTS PROV_MAPPED_PACKAGES (PROV_MAPPED_PACKAGES_IDN serial PRIMARY KEY, LD_TASK_IDN int);
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS PROCESSING_CHECKPOINT timestamp;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS ClientPolicyFile citext;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS ClientPolicyHash citext;

-- Delegated tasks (a task another core runs for this one) and their machines' status.
CREATE TABLE IF NOT EXISTS DelegatedTask (
  DelegatedTask_Idn serial PRIMARY KEY, DelegatingTask_IDN int, DelegatingCoreName citext, TaskStatus int,
  SkeletonComplete int, ProcessingCheckpoint timestamp
);
CREATE TABLE IF NOT EXISTS DelegatedStatus (DelegatedStatus_Idn serial PRIMARY KEY, DelegatedTask_Idn int, Computer_Idn int, MachineStatus int, MachineRetcode int);
CREATE TABLE IF NOT EXISTS DelegatedBnfMacros (DelegatedBnfMacros_Idn serial PRIMARY KEY, DelegatedTask_Idn int NOT NULL, BnfMacros text);

-- The global scheduler's tasks.
CREATE TABLE IF NOT EXISTS GlobalTask (GlobalTask_Idn serial PRIMARY KEY, TaskState int, TaskStatus int);

-- Packages, as far as this part reads them.
CREATE TABLE IF NOT EXISTS Package (
  Package_Idn serial PRIMARY KEY, Name citext, Description citext, Type int, Category_Idn int, Package_Files_Hash_Idn int,
  Pre_Req_Query_Idn int, ReturnCodeTemplate_Idn int, DiscardPeriodHours int, Guid citext, Revision int, SyncEnabled int,
  ConsoleUser_Idn int, LastSavedDate timestamp
);
CREATE TABLE IF NOT EXISTS PACKAGE_FILES_HASH (PACKAGE_FILES_HASH_IDN serial PRIMARY KEY, FULL_PATH citext, HASH citext, SHA256HASH citext);

-- Script settings, state-definition links, variables, vulnerability tags, group type names.
CREATE TABLE IF NOT EXISTS OSDSettings (OSDSettings_Idn serial PRIMARY KEY, Script_Idn int NOT NULL, Settings bytea);
CREATE TABLE IF NOT EXISTS StateDefAssoc (
  StateDefAssoc_Idn serial PRIMARY KEY, Content_Idn int, ContentType int, SubType int, Target_Idn int, TargetType int, ActionType int
);
CREATE TABLE IF NOT EXISTS LDAPObjTargets (LDAPObjTargets_Idn serial PRIMARY KEY, Path citext, Type int);
CREATE TABLE IF NOT EXISTS Variables (Variables_Idn serial PRIMARY KEY, Name citext NOT NULL, Description citext, Type int, DefaultValue citext, IsReadOnly int);
CREATE TABLE IF NOT EXISTS VulTag (VulTag_Idn serial PRIMARY KEY, Name citext NOT NULL);
CREATE TABLE IF NOT EXISTS VulToTag (VulToTag_Idn serial PRIMARY KEY, Vulnerability_Idn int NOT NULL, VulTag_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS CustomGroupTypeEnum (CustomGroupTypeEnum_Idn serial PRIMARY KEY, Type int NOT NULL, Name citext);
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS REMOTE_OBJECT_HASH citext;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS REMOTE_OBJECT_NAME citext;
ALTER TABLE LD_TASK_TEMPLATE ADD COLUMN IF NOT EXISTS REMOTE_OBJECT_HASH citext;
ALTER TABLE LD_TASK_TEMPLATE ADD COLUMN IF NOT EXISTS REMOTE_OBJECT_NAME citext;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS Notes citext;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS ISIPV6 int;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS TARGETED_IPV6 citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS PrimaryOwner citext;
CREATE TABLE IF NOT EXISTS LDAPUserAttr (LDAPUserAttr_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, EmailAddr citext);

-- Policy delivery (APMAPI): policy configurations, their targets and the users, machines and
-- queries on them, and each object's policy status.
CREATE TABLE IF NOT EXISTS APM_POLICY_CFG (
  APM_POLICY_CFG_IDN serial PRIMARY KEY, POLICY_GUID citext, POLICY_NAME citext, POLICY_INFO citext,
  POLICY_PKG_TYPE citext, POLICY_CAT citext, POLICY_CMD_LINE citext
);
CREATE TABLE IF NOT EXISTS APM_TG_POLICIES (
  APM_TG_POLICIES_IDN serial PRIMARY KEY, APM_POLICY_CFG_IDN int, POLICY_TG_NAME citext, POLICY_TG_DATE_CREATED timestamp,
  POLICY_TG_TYPE int, POLICY_TG_FREQUENCY int, POLICY_TG_INTERVAL int, TARGET_TYPE int,
  LDAP_QUERY_DBID int, MACH_QUERY_DBID int, DEVICE_GROUP_DBID int, CONSOLEUSER_IDN int
);
CREATE TABLE IF NOT EXISTS APM_POL_TG_USERS (APM_POL_TG_USERS_IDN serial PRIMARY KEY, APM_TG_POLICIES_IDN int NOT NULL, APM_POLICY_USERS_IDN int NOT NULL);
CREATE TABLE IF NOT EXISTS APM_POL_TG_MACHS (APM_POL_TG_MACHS_IDN serial PRIMARY KEY, APM_TG_POLICIES_IDN int NOT NULL, OBJECT_ROOT_IDN int NOT NULL);
CREATE TABLE IF NOT EXISTS APM_POLICY_STATUS (
  APM_POLICY_STATUS_IDN serial PRIMARY KEY, APM_POLICY_CFG_IDN int, OBJECT_ROOT_IDN int, APM_POLICY_USERS_IDN int,
  POLICY_STATUS int, STATUS_DATE timestamp
);
-- The SQL Server insert fills it by position, skipping the identity column: here the id comes last.
CREATE TABLE IF NOT EXISTS APM_POLICY_MACH_NAMES (COMPUTER_IDN int, COMPUTERLOCATION citext, DEVICENAME citext, CANONICAL_NAME citext, APM_POLICY_MACH_NAMES_IDN serial PRIMARY KEY);
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS PolicyHash citext;

-- Behaviour types this part's AgentBehavior class serves, and that class for core sync and exports.
INSERT INTO BehaviorType (Name, BehaviorType, ExportableClass, Prefix, RequiredByClient, CanBeAdaptive) VALUES
  ('Agent', 0, 'CyviVia.ManagementSuite.Data.AgentBehavior', 'agent', 1, 0),
  ('CV', 2, 'CyviVia.ManagementSuite.Data.AgentBehavior', 'scan', 0, 0),
  ('Compliance', 3, 'CyviVia.ManagementSuite.Data.AgentBehavior', 'compliance', 0, 0);
INSERT INTO CoreSyncType (AssemblyName, ClassName, GroupKey, SyncEnabled) VALUES
  ('CyviVia.ManagementSuite.Data', 'CyviVia.ManagementSuite.Data.AgentBehavior', 'AgentBehavior', 1);
CREATE TABLE IF NOT EXISTS SLM_COMPUTERGROUP (SLM_COMPUTERGROUP_IDN serial PRIMARY KEY, GROUPNAME citext, QUERYID int);
CREATE TABLE IF NOT EXISTS PatchSettings (PatchSettings_Idn serial PRIMARY KEY, Name citext NOT NULL, Value citext);

-- Applications reported broken after a patch, and those confirmed working with their patches.
CREATE TABLE IF NOT EXISTS PatchIssueReport (
  PatchIssueReport_Idn serial PRIMARY KEY, Computer_Idn int, ReportDate timestamp, UserName citext,
  Crashed int, AppName citext, ImageName citext, FileSize int, ProductName citext, CompanyName citext,
  Description citext, Version citext, sha1 citext, sha256 citext, md5 citext, PatchAssociated int,
  Reason int, Notes citext, DisplayUI int
);
CREATE TABLE IF NOT EXISTS ReportedGoodApps (
  ReportedGoodApps_Idn serial PRIMARY KEY, FileSize int, ProductName citext, CompanyName citext,
  Description citext, Version citext, sha1 citext, sha256 citext, md5 citext
);
CREATE TABLE IF NOT EXISTS PatchesRelatedToGoodApps (
  PatchesRelatedToGoodApps_Idn serial PRIMARY KEY, PatchVulId citext, PatchFilename citext, PatchIdn int
);
CREATE TABLE IF NOT EXISTS GoodAppsToGoodPatchesToComputers (
  GoodAppsToGoodPatchesToComputers_Idn serial PRIMARY KEY, ReportedGoodApps_Idn int,
  PatchesRelatedToGoodApps_Idn int, Computer_Idn int, ReportDate timestamp, CoreTaskID citext
);

-- Server roles and features found on devices (charts of them).
CREATE TABLE IF NOT EXISTS ServerRoles (ServerRoles_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext, Type citext);

-- Directory groups of each device and of its users (inventory), and the groups under each OU.
CREATE TABLE IF NOT EXISTS LDAPMachineGroups (LDAPMachineGroups_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS LDAPUserGroups (LDAPUserGroups_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS LDAPGroups (LDAPGroups_Idn serial PRIMARY KEY, Name citext);
CREATE TABLE IF NOT EXISTS LDAPOUGroupLookup (LDAPOUGroupLookup_Idn serial PRIMARY KEY, Name citext, LDAPGroups_Idn int);

-- Device columns the tasks, target resolution and agent versions read: how a device was found
-- (ScanType, "Unmanaged Device" for one a task found), its directory location, agentless devices,
-- each address's NetBIOS resolution, the agent's version and PXE state, and the last inventory scan
-- (device counts).
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS ScanType citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS ComputerLocation citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS LDAPLocation citext;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS Agentless int;
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS HWLastScanDate timestamp;
ALTER TABLE TCP ADD COLUMN IF NOT EXISTS NetBIOSRes citext;
ALTER TABLE CyviVia ADD COLUMN IF NOT EXISTS AgentVersion citext;
ALTER TABLE CyviVia ADD COLUMN IF NOT EXISTS PXEStatus citext;
-- The TaskApi's scripts (a private flag, scripts held in the database until written to disk),
-- PXE holding queue, self-healing packages and their events, a task's policy rows (deleted with
-- it) and the clients' time zones.
ALTER TABLE Script ADD COLUMN IF NOT EXISTS Private int;
CREATE TABLE IF NOT EXISTS Custom_Script (Custom_Script_Idn serial PRIMARY KEY, Script_FileName citext, Script_Contents text);
CREATE TABLE IF NOT EXISTS PXEHoldingQueue (PXEHoldingQueue_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL);
CREATE TABLE IF NOT EXISTS ESWD_Packages (ESWD_Packages_Idn serial PRIMARY KEY, Name citext, Source citext);
CREATE TABLE IF NOT EXISTS ESWD_HEAL_EVENTS (
  ESWD_HEAL_EVENTS_Idn serial PRIMARY KEY, Object_Idn int, ESWD_Package_Id int, Event_Code int, Event_Time timestamp,
  Command_Line citext, System_Error int
);
CREATE TABLE IF NOT EXISTS TaskPolicy (TaskPolicy_Idn serial PRIMARY KEY, LD_TASK_IDN int NOT NULL);
CREATE TABLE IF NOT EXISTS PWM_CLIENT_INFO (PWM_CLIENT_INFO_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Time_Zone citext, Daylight_Saving int);

-- Query-language classes over those tables: a device's bound adapters, and the definitions its
-- scans detected (007's CVDetected, in db/007.sql's view; both classes name the same rows).
INSERT INTO MetaObjects (Bnf, TableName, JoinColumn) VALUES
  ('"Computer"."Network"."TCPIP"."Bound Adapter"', 'BoundAdapter', 'Computer_Idn'),
  ('"Computer"."Security and Patch Definitions"', 'CVDetected_V', 'Computer_Idn'),
  ('"Computer"."Detected Patch and Compliance Definitions"', 'CVDetected_V', 'Computer_Idn');
INSERT INTO MetaObjAttrRelations (MetaObjects_Idn, Name, ColumnName, DataType, DisplayMask, PrimaryKey, UserDefined)
SELECT o.MetaObjects_Idn, a.Name, a.ColumnName, a.DataType, '', 0, 0
FROM MetaObjects o JOIN (VALUES
  ('"Computer"."Network"."TCPIP"."Bound Adapter"', 'Physical Address', 'PhysAddress', 'VARCHAR'),
  ('"Computer"."Security and Patch Definitions"', 'Vulnerability ID', 'Vul_ID', 'VARCHAR'),
  ('"Computer"."Security and Patch Definitions"', 'Detected', 'Detected', 'INT'),
  ('"Computer"."Detected Patch and Compliance Definitions"', 'Idn', 'Vulnerability_Idn', 'INT'),
  ('"Computer"."Detected Patch and Compliance Definitions"', 'Patch Required', 'Patch', 'VARCHAR'),
  ('"Computer"."Detected Patch and Compliance Definitions"', 'Reason', 'Reason', 'VARCHAR'),
  ('"Computer"."Detected Patch and Compliance Definitions"', 'Expected', 'Expected', 'VARCHAR'),
  ('"Computer"."Detected Patch and Compliance Definitions"', 'Found', 'Found', 'VARCHAR')
) AS a(Bnf, Name, ColumnName, DataType) ON a.Bnf = o.Bnf;

-- A device's software (the software tables of ComputerToPropetyDictionary; Product and FileInfo
-- are catalogues, a device's rows are in their instance tables). Their query-language classes are
-- with the others above: each row an entry named by its primary key, but Applications, which the
-- code names itself.
CREATE TABLE IF NOT EXISTS AppSoftware (AppSoftware_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Vendor citext, Version citext);
CREATE TABLE IF NOT EXISTS Font (Font_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS SQLServer (SQLServer_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS SQLServer_DB (SQLServer_DB_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS SWPkgManager (SWPkgManager_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS Data_Files (Data_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS DeskAccessory (DeskAccessory_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
CREATE TABLE IF NOT EXISTS Extension (Extension_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Name citext);
