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
