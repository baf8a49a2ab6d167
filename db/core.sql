-- Tables of the core that several parts use. Plainest form: only the tables and columns the code
-- reads or writes. Rows are keyed by <Table>_Idn; strings are citext, as SQL Server compares
-- them without regard to case.

-- Settings by application and key (CyviVia.ManagementSuite.KeyValue).
CREATE TABLE KeyValue (
  KeyValue_Idn serial PRIMARY KEY,
  AppName citext NOT NULL,
  KeyName citext NOT NULL,
  Value citext,
  UNIQUE (AppName, KeyName)
);

-- The audit trail (CyviVia.ManagementSuite.Diagnostics.Audit).
CREATE TABLE Audit (
  Audit_Idn serial PRIMARY KEY,
  UserName citext, MachineName citext, Feature citext, EventName citext, ItemName citext,
  OldValue citext, NewValue citext, Data text, CoreName citext,
  AuditDate timestamp
);

-- Console users.
CREATE TABLE ConsoleUser (
  ConsoleUser_Idn serial PRIMARY KEY,
  UserName citext NOT NULL
);

-- Devices: tables that most parts read. A part that needs more columns adds them in its own
-- db/<part>.sql with ALTER TABLE ... ADD COLUMN IF NOT EXISTS.
CREATE TABLE Computer (
  Computer_Idn serial PRIMARY KEY,
  DeviceId citext,
  DeviceName citext,
  DisplayName citext,
  Type citext,
  VALastScanDate timestamp
);

CREATE TABLE TCP (
  TCP_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Address citext,
  HostName citext
);

CREATE TABLE CompSystem (
  CompSystem_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  AgentlessInstall citext
);

CREATE TABLE Operating_System (
  Operating_System_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  OSType citext,
  Version citext
);

CREATE TABLE Scanner (
  Scanner_Idn serial PRIMARY KEY,
  Computer_Idn int,
  Version citext
);

CREATE TABLE BoundAdapter (
  BoundAdapter_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  NetworkSoftware_Idn int,
  AdapterNo int,
  PhysAddress citext,
  IPAddress citext,
  SubnetMask citext
);
