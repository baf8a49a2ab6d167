-- Parts 002/003: alert and monitor rulesets, rules, handlers, e-mail settings, log-file monitor
-- rules, alert log. Only the columns the code reads or writes.
-- Tables that the console (001) also reads are made with CREATE TABLE IF NOT EXISTS and their
-- columns added with ADD COLUMN IF NOT EXISTS, so that either file may come first.

CREATE TABLE IF NOT EXISTS AlertRulesets (AlertRulesets_Idn serial PRIMARY KEY);
ALTER TABLE AlertRulesets
  ADD COLUMN IF NOT EXISTS RulesetName citext, ADD COLUMN IF NOT EXISTS RulesetDescription citext,
  ADD COLUMN IF NOT EXISTS RulesetInternalName citext, ADD COLUMN IF NOT EXISTS RulesetStatic int,
  ADD COLUMN IF NOT EXISTS RulesetDate timestamp, ADD COLUMN IF NOT EXISTS LastSavedDate timestamp,
  ADD COLUMN IF NOT EXISTS ConsoleUser_Idn int, ADD COLUMN IF NOT EXISTS SourceCore citext,
  ADD COLUMN IF NOT EXISTS Guid citext;
-- A new ruleset is not given RulesetStatic; the lists take 0 and 2, deleted ones are 4.
ALTER TABLE AlertRulesets ALTER COLUMN RulesetStatic SET DEFAULT 0;
-- Ruleset 2 is reserved: a static ruleset (RulesetStatic 2, which the list shows) that the deploy
-- list leaves out. New rulesets are numbered after it.
INSERT INTO AlertRulesets (AlertRulesets_Idn, RulesetName, RulesetStatic) VALUES (2, 'Reserved', 2)
  ON CONFLICT DO NOTHING;
SELECT setval(pg_get_serial_sequence('alertrulesets', 'alertrulesets_idn'),
  (SELECT max(AlertRulesets_Idn) FROM AlertRulesets));

-- State holds one digit per alert state, fixed width 5 (the rule's duplicate check pads to 5).
CREATE TABLE IF NOT EXISTS AlertRules (AlertRules_Idn serial PRIMARY KEY);
ALTER TABLE AlertRules
  ADD COLUMN IF NOT EXISTS AlertRulesets_Idn int, ADD COLUMN IF NOT EXISTS AlertHandlerConfigs_Idn int,
  ADD COLUMN IF NOT EXISTS AlertHandlers_Idn int, ADD COLUMN IF NOT EXISTS AlertId citext,
  ADD COLUMN IF NOT EXISTS State char(5), ADD COLUMN IF NOT EXISTS OSType citext,
  ADD COLUMN IF NOT EXISTS OSFamily citext, ADD COLUMN IF NOT EXISTS Terminal int,
  ADD COLUMN IF NOT EXISTS AlertActionFilters_Idn int;

-- The alerts there are, with the description columns of each console language (ENU here).
CREATE TABLE IF NOT EXISTS AlertNames (AlertNames_Idn serial PRIMARY KEY);
ALTER TABLE AlertNames
  ADD COLUMN IF NOT EXISTS AlertId citext, ADD COLUMN IF NOT EXISTS PossibleStates citext,
  ADD COLUMN IF NOT EXISTS ENU citext, ADD COLUMN IF NOT EXISTS InstanceDescENU citext;

CREATE TABLE IF NOT EXISTS AlertStrings (AlertStrings_Idn serial PRIMARY KEY);
ALTER TABLE AlertStrings
  ADD COLUMN IF NOT EXISTS StringId citext, ADD COLUMN IF NOT EXISTS StringValue citext,
  ADD COLUMN IF NOT EXISTS Lang citext;

CREATE TABLE IF NOT EXISTS AlertLog (AlertLog_Idn serial PRIMARY KEY);
ALTER TABLE AlertLog
  ADD COLUMN IF NOT EXISTS AlertId citext, ADD COLUMN IF NOT EXISTS GMTTime timestamp,
  ADD COLUMN IF NOT EXISTS State int, ADD COLUMN IF NOT EXISTS EffectiveState int,
  ADD COLUMN IF NOT EXISTS ClearState int, ADD COLUMN IF NOT EXISTS Instance citext,
  ADD COLUMN IF NOT EXISTS HostName citext, ADD COLUMN IF NOT EXISTS RemoteAddr citext,
  ADD COLUMN IF NOT EXISTS Purge int DEFAULT 0, ADD COLUMN IF NOT EXISTS Computer_Idn int;

CREATE TABLE IF NOT EXISTS AlertParameters (AlertParameters_Idn serial PRIMARY KEY);
ALTER TABLE AlertParameters
  ADD COLUMN IF NOT EXISTS AlertLog_Idn int, ADD COLUMN IF NOT EXISTS ParamName citext,
  ADD COLUMN IF NOT EXISTS ParamValue citext;

CREATE TABLE IF NOT EXISTS HealthString (HealthString_Idn serial PRIMARY KEY);
ALTER TABLE HealthString
  ADD COLUMN IF NOT EXISTS Severity int, ADD COLUMN IF NOT EXISTS LocalString citext;
-- Fixed data the alert log reads (AlertLogBiz joins both): the name of each health state, and
-- the name of the alert the console's test page raises (internal.test.alert).
INSERT INTO HealthString (Severity, LocalString)
  SELECT v.s, v.n FROM (VALUES (0, 'Unknown'), (1, 'Information'), (2, 'Normal'), (3, 'Warning'),
    (4, 'Critical'), (5, 'Security')) v(s, n) WHERE NOT EXISTS (SELECT 1 FROM HealthString WHERE Severity = v.s);
INSERT INTO AlertStrings (StringId, StringValue, Lang)
  SELECT 'internal.test.alert', 'Test alert', 'ENU'
  WHERE NOT EXISTS (SELECT 1 FROM AlertStrings WHERE StringId = 'internal.test.alert');

-- Installed services, by operating system (the monitor rules' service picker).
CREATE TABLE IF NOT EXISTS Services (Services_Idn serial PRIMARY KEY);
ALTER TABLE Services
  ADD COLUMN IF NOT EXISTS Name citext, ADD COLUMN IF NOT EXISTS Operating_System_Idn int;


-- Tables only parts 002/003 use.
CREATE TABLE IF NOT EXISTS MonitorRulesets (
  MonitorRulesets_Idn serial PRIMARY KEY,
  RulesetName citext, RulesetDescription citext, RulesetInternalName citext,
  RulesetStatic int DEFAULT 0, RulesetDate timestamp, LastSavedDate timestamp,
  ConsoleUser_Idn int, SourceCore citext, Guid citext
);

CREATE TABLE IF NOT EXISTS MonitorRules (
  MonitorRules_Idn serial PRIMARY KEY,
  MonitorRulesets_Idn int, MonitorId citext, Enabled int, PollingInterval int,
  WarningThreshold int, CriticalThreshold int, OSType citext, OSFamily citext,
  ConsoleUser_Idn int, LastSavedDate timestamp, SourceCore citext, Guid citext
);

-- The monitors there are: MonitorType is a string of digits, one per setting the monitor has.
CREATE TABLE IF NOT EXISTS MonitorNames (
  MonitorNames_Idn serial PRIMARY KEY,
  MonitorId citext, MonitorType citext, ENU citext
);

CREATE TABLE IF NOT EXISTS MonitorServices (
  MonitorServices_Idn serial PRIMARY KEY,
  MonitorRules_Idn int, ServiceName citext
);

CREATE TABLE IF NOT EXISTS MonitorOSLogs (
  MonitorOSLogs_Idn serial PRIMARY KEY,
  MonitorRules_Idn int, LogName citext, Severity citext
);

CREATE TABLE IF NOT EXISTS AlertActions (
  AlertActions_Idn serial PRIMARY KEY,
  AlertRules_Idn int, AlertHandlerConfigs_Idn int, AlertActionFilters_Idn int
);

CREATE TABLE IF NOT EXISTS AlertHealthContrib (
  AlertHealthContrib_Idn serial PRIMARY KEY,
  AlertRulesets_Idn int, AlertId citext, ContributeToHealth int
);

CREATE TABLE IF NOT EXISTS AlertHandlers (
  AlertHandlers_Idn serial PRIMARY KEY,
  Handler citext, DisplayName citext, ExecutablePath citext, CoreHandler int,
  ConfigURL citext, UIControlType int, UIControlFile citext
);

-- StartTime/EndTime are dates: HandlerConfiguration writes dates, ManageEmail 'HH:mm' or '' (no
-- window), which SQL Server, and the stand-in (stubs/SqlServer), store on 1900-01-01.
CREATE TABLE IF NOT EXISTS AlertHandlerConfigs (
  AlertHandlerConfigs_Idn serial PRIMARY KEY,
  AlertHandlers_Idn int, DisplayName citext, Configuration citext, WeekDays citext,
  StartTime timestamp, EndTime timestamp,
  ConsoleUser_Idn int, LastSavedDate timestamp, SourceCore citext, Guid citext
);

CREATE TABLE IF NOT EXISTS AlertEmail (
  AlertEmail_Idn serial PRIMARY KEY,
  AlertHandlerConfigs_Idn int, Subject citext, Distribution citext, Sender citext,
  SMTPServer citext, SMTPPort int, SMTPUser citext, SMTPPassword citext, Body citext,
  SetCredentials int
);

CREATE TABLE IF NOT EXISTS AlertActionFilters (
  AlertActionFilters_Idn serial PRIMARY KEY,
  DisplayName citext,
  ConsoleUser_Idn int, LastSavedDate timestamp, SourceCore citext, Guid citext
);

CREATE TABLE IF NOT EXISTS MonitorLogFileRules (
  MonitorLogFileRules_Idn serial PRIMARY KEY,
  RuleName citext, RegularExpression citext,
  ConsoleUser_Idn int, LastSavedDate timestamp, SourceCore citext, Guid citext
);

CREATE TABLE IF NOT EXISTS MonitorLogFile (
  MonitorLogFile_Idn serial PRIMARY KEY,
  FileName citext, RolledFileName citext, MonitorWholeFile int, MonitorRule_Idn int
);

CREATE TABLE IF NOT EXISTS MonitorLogFileMap (
  MonitorLogFileMap_Idn serial PRIMARY KEY,
  MonitorLogFile_Idn int, MonitorLogFileRules_Idn int, Run_scan int, Send_alert int,
  Alert_severity int, Alert_instance citext, Run_script int, Script_path citext
);
