-- Tables of part 005 (OS provisioning, CyviVia.Provisioning.Data). Plainest form: only the
-- columns the code reads or writes. Dates are kept in UTC; the "not set" date is 1970-01-01.

-- Template definitions, their inclusions and groups (folders), and the console's tree nodes.
CREATE TABLE PROV_TEMPLATE_DEF (
  PROV_TEMPLATE_DEF_IDN serial PRIMARY KEY,
  OWNER_IDN int NOT NULL,
  NAME citext NOT NULL,
  DESCRIPTION citext,
  PREBOOT_OS int NOT NULL DEFAULT 0,
  FINAL_OS int NOT NULL DEFAULT 0,
  LAST_MODIFIED_DATE timestamp,
  FROZEN_DATE timestamp,
  IN_OUBLIETTE int NOT NULL DEFAULT 0,
  LUID citext,
  FLATTENED_ID int NOT NULL DEFAULT 0
);

CREATE TABLE PROV_TEMPLATE_REL (
  PROV_TEMPLATE_REL_IDN serial PRIMARY KEY,
  PARENT_TEMPLATE_DEF_IDN int NOT NULL,
  PROV_TEMPLATE_DEF_IDN int NOT NULL
);

CREATE TABLE PROV_TEMPLATE_GROUP_DEF (
  PROV_TEMPLATE_GROUP_DEF_IDN serial PRIMARY KEY,
  OWNER_IDN int NOT NULL,
  PARENT_GROUP_IDN int NOT NULL DEFAULT 0,
  NAME citext NOT NULL,
  DESCRIPTION citext
);

CREATE TABLE PROV_TEMPLATE_GROUPING (
  PROV_TEMPLATE_GROUP_DEF_IDN int NOT NULL,
  PROV_TEMPLATE_DEF_IDN int NOT NULL
);

CREATE TABLE PROV_PRESENTATION_NODE (
  PROV_PRESENTATION_NODE_IDN serial PRIMARY KEY,
  ENTRY_TYPE int NOT NULL,
  ENTRY_IDN int NOT NULL,
  UNIQUE (ENTRY_TYPE, ENTRY_IDN)
);

-- Sections of every template, action types and which sections allow them.
CREATE TABLE PROV_SECTION_DEF (
  PROV_SECTION_DEF_IDN serial PRIMARY KEY,
  SECTION_ORDER int NOT NULL,
  NAME citext NOT NULL,
  DESCRIPTION citext,
  ENUM_VALUE int NOT NULL,
  REQUIRED_PREBOOT int NOT NULL DEFAULT 0
);

CREATE TABLE PROV_ACTION_TYPE (
  PROV_ACTION_TYPE_IDN serial PRIMARY KEY,
  NAME citext NOT NULL,
  DESCRIPTION citext,
  INTERNAL_NAME citext NOT NULL,
  ENUM_VALUE int NOT NULL,
  MIGHT_REBOOT int NOT NULL DEFAULT 0,
  PLUGIN_PATH citext
);

CREATE TABLE PROV_ACTION_SECTIONS (
  PROV_ACTION_TYPE_IDN int NOT NULL,
  PROV_SECTION_DEF_IDN int NOT NULL
);

-- Actions, the flow of each template (its actions, conditions and included templates in order),
-- conditions, large data and variables.
CREATE TABLE PROV_ACTION_DEF (
  PROV_ACTION_DEF_IDN serial PRIMARY KEY,
  NAME citext,
  DESCRIPTION citext,
  ACTION_TYPE int NOT NULL,
  PARAM_VERSION int NOT NULL DEFAULT 0,
  PARAM_STRING text,
  STATUS_ACTION int NOT NULL DEFAULT 0,
  PROV_BLOB_DEF_IDN int NOT NULL DEFAULT 0,
  FROZEN_DATE timestamp
);

CREATE TABLE PROV_ACTION_ORDER (
  PROV_ACTION_ORDER_IDN serial PRIMARY KEY,
  PROV_TEMPLATE_DEF_IDN int NOT NULL,
  PROV_SECTION_DEF_IDN int NOT NULL,
  ACTION_ORDER int NOT NULL,
  ENTRY_TYPE int NOT NULL,
  ENTRY_IDN int NOT NULL
);

CREATE TABLE PROV_CONDITION_DEF (
  PROV_CONDITION_DEF_IDN serial PRIMARY KEY,
  DESCRIPTION citext,
  PROV_ACTION_DEF_IDN int NOT NULL DEFAULT 0,
  CONDITION_TYPE int NOT NULL DEFAULT 0,
  NOT_FLAG int NOT NULL DEFAULT 0
);

CREATE TABLE PROV_BLOB_DEF (
  PROV_BLOB_DEF_IDN serial PRIMARY KEY,
  BLOB_DATA bytea
);

CREATE TABLE PROV_VARIABLE_DEF (
  PROV_VARIABLE_DEF_IDN serial PRIMARY KEY,
  ENTRY_TYPE int NOT NULL,
  ENTRY_IDN int NOT NULL,
  VAR_KEY citext NOT NULL,
  VAR_VALUE text,
  TRANSFORM_TYPE int NOT NULL DEFAULT 1
);

-- Operating systems and scripted-install scripts.
CREATE TABLE PROV_OPERATINGSYSTEM_DEF (
  PROV_OPERATINGSYSTEM_DEF_IDN serial PRIMARY KEY,
  NAME citext NOT NULL,
  FAMILY int NOT NULL,
  VENDOR int NOT NULL,
  MAJOR_VER int NOT NULL,
  MINOR_VER int NOT NULL,
  ARCHITECTURE int NOT NULL,
  OS_TYPE int NOT NULL
);

CREATE TABLE PROV_SCRIPTED_OS_DEF (
  PROV_SCRIPTED_OS_DEF_IDN serial PRIMARY KEY,
  OWNER_IDN int NOT NULL,
  NAME citext,
  DESCRIPTION citext,
  TARGET_OS_IDN int NOT NULL DEFAULT 0,
  PROV_BLOB_DEF_IDN int NOT NULL DEFAULT 0,
  LUID citext
);

-- Runs of templates on devices: the run, its entries (the actions as they ran), its variables,
-- and how a retried run treats its actions.
CREATE TABLE PROV_HISTORY_TASK (
  PROV_HISTORY_TASK_IDN serial PRIMARY KEY,
  COMPUTER_IDN int NOT NULL,
  LD_TASK_IDN int NOT NULL,
  PROV_TEMPLATE_DEF_IDN int NOT NULL,
  RETRY_NUMBER int NOT NULL DEFAULT 0,
  STATE int NOT NULL DEFAULT 0,
  PROV_HISTORY_ENTRY_IDN int NOT NULL DEFAULT 0,
  FIRST_ACTION_QUERY_DATE timestamp,
  LAST_ACTION_STATUS_DATE timestamp,
  LAST_ACCESS_DATE timestamp
);

CREATE TABLE PROV_HISTORY_ENTRY (
  PROV_HISTORY_ENTRY_IDN serial PRIMARY KEY,
  PROV_HISTORY_TASK_IDN int NOT NULL,
  PROV_SECTION_DEF_IDN int NOT NULL,
  ACTION_ORDER int NOT NULL,
  PROV_ACTION_DEF_IDN int NOT NULL DEFAULT 0,
  PROV_CONDITION_DEF_IDN int NOT NULL DEFAULT 0,
  PROV_BLOB_DEF_IDN int NOT NULL DEFAULT 0,
  ACTION_STATE int NOT NULL DEFAULT 0,
  INTERNAL_RETVAL int NOT NULL DEFAULT 0,
  EXTERNAL_RETVAL int NOT NULL DEFAULT 0,
  EXECUTION_TIMESTAMP timestamp
);

CREATE TABLE PROV_HISTORY_VARIABLE (
  PROV_HISTORY_VARIABLE_IDN serial PRIMARY KEY,
  PROV_HISTORY_TASK_IDN int NOT NULL,
  PROV_HISTORY_ENTRY_IDN int NOT NULL,
  VAR_KEY citext NOT NULL,
  VAR_VALUE text,
  TRANSFORM_TYPE int NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS PROV_RETRY_ACTION (PROV_RETRY_ACTION_IDN serial PRIMARY KEY);
ALTER TABLE PROV_RETRY_ACTION
  ADD COLUMN IF NOT EXISTS LD_TASK_IDN int NOT NULL,
  ADD COLUMN IF NOT EXISTS COMPUTER_IDN int NOT NULL,
  ADD COLUMN IF NOT EXISTS PROV_SECTION_DEF_IDN int NOT NULL,
  ADD COLUMN IF NOT EXISTS ACTION_ORDER int NOT NULL,
  ADD COLUMN IF NOT EXISTS CONDITIONAL_ACTION_ORDER int NOT NULL DEFAULT -1,
  ADD COLUMN IF NOT EXISTS ACTION_STATE_OVERRIDE int NOT NULL;

-- PXE boot of devices, product and machine mapping, software snippets and device naming.
CREATE TABLE PROV_PXE_CONFIG (
  COMPUTER_IDN int PRIMARY KEY,
  LD_TASK_IDN int NOT NULL,
  IMAGE_NAME citext,
  SCRIPT_NAME citext
);

CREATE TABLE PROV_NAMING_TEMPLATES (
  PROV_NAMING_TEMPLATES_IDN serial PRIMARY KEY,
  TEMPLATE citext NOT NULL,
  SEQUENCE int NOT NULL DEFAULT 0,
  ISDEP int NOT NULL DEFAULT 0
);

CREATE TABLE PROV_MACHINEMAPPING (
  PROV_MACHINEMAPPING_IDN serial PRIMARY KEY,
  SOURCEIDN int NOT NULL,
  DESTIDN int,
  LASTUSED timestamp
);

-- Software-distribution snippets of actions, in this column order (inserted without a column list).
CREATE TABLE PROV_SWD_SNIPPET (
  PROV_ACTION_DEF_IDN int PRIMARY KEY,
  UPDATE_TIME timestamp,
  SWD_SNIPPET bytea
);

-- Packages mapped to the products a device has, and the packages chosen for a device's task.
CREATE TABLE PROV_ProductMapping (
  PROV_ProductMapping_Idn serial PRIMARY KEY,
  ProductID int NOT NULL,
  PackageID int NOT NULL,
  Critical int NOT NULL DEFAULT 0,
  Disabled int NOT NULL DEFAULT 0,
  Customizable int NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS PROV_MAPPED_PACKAGES (PROV_MAPPED_PACKAGES_IDN serial PRIMARY KEY);
ALTER TABLE PROV_MAPPED_PACKAGES
  ADD COLUMN IF NOT EXISTS LD_TASK_IDN int,
  ADD COLUMN IF NOT EXISTS PACKAGE_IDN int,
  ADD COLUMN IF NOT EXISTS COMPUTER_IDN int,
  ADD COLUMN IF NOT EXISTS CRITICAL int NOT NULL DEFAULT 0;

-- Hardware of devices as HII reads it; the Idn columns come last, as rows are inserted without a
-- column list.
CREATE TABLE PROV_HARDWARE_INFO (
  HardwareName citext,
  HardwareHash citext,
  Prov_Hardware_Info_Idn serial PRIMARY KEY
);

CREATE TABLE PROV_HARDWARE_ID (
  HardwareId citext NOT NULL,
  Prov_Hardware_Info_Idn int NOT NULL,
  Hardware_Id_Order int NOT NULL
);

CREATE TABLE PROV_HARDWARE_INFO_TO_COMPUTER (
  Prov_Hardware_Info_Idn int NOT NULL,
  Computer_Idn int NOT NULL
);

CREATE TABLE MacNetbootImage (
  MacNetbootImage_Idn serial PRIMARY KEY,
  MacHardwareRevision citext NOT NULL,
  NetbootImageName citext
);

-- Tables of the core that provisioning reads, with the columns it needs.
CREATE TABLE IF NOT EXISTS ConsoleUserRight (
  ConsoleUserRight_Idn serial PRIMARY KEY,
  ConsoleUser_Idn int NOT NULL,
  RightId int NOT NULL
);

CREATE TABLE IF NOT EXISTS ClientConfig (
  ClientConfig_Idn serial PRIMARY KEY
);
ALTER TABLE ClientConfig ADD COLUMN IF NOT EXISTS Name citext;
ALTER TABLE ClientConfig ADD COLUMN IF NOT EXISTS ProductType int;

CREATE TABLE IF NOT EXISTS LD_TASK (
  LD_TASK_IDN serial PRIMARY KEY
);
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS TASK_NAME citext;
ALTER TABLE LD_TASK ADD COLUMN IF NOT EXISTS CONSOLEUSER_IDN int;

CREATE TABLE IF NOT EXISTS PACKAGE (
  PACKAGE_IDN serial PRIMARY KEY
);
ALTER TABLE PACKAGE ADD COLUMN IF NOT EXISTS NAME citext;

CREATE TABLE IF NOT EXISTS Product (
  Product_Idn serial PRIMARY KEY
);
ALTER TABLE Product ADD COLUMN IF NOT EXISTS Title citext;
ALTER TABLE Product ADD COLUMN IF NOT EXISTS Version citext;
ALTER TABLE Product ADD COLUMN IF NOT EXISTS Action int;

CREATE TABLE IF NOT EXISTS ProductComputer (
  ProductComputer_Idn serial PRIMARY KEY
);
ALTER TABLE ProductComputer ADD COLUMN IF NOT EXISTS Product_Idn int;
ALTER TABLE ProductComputer ADD COLUMN IF NOT EXISTS Computer_Idn int;

CREATE TABLE IF NOT EXISTS PACKAGE_SETTING (
  PACKAGE_SETTING_IDN serial PRIMARY KEY,
  PACKAGE_IDN int NOT NULL,
  NAME citext NOT NULL,
  VALUE citext
);

CREATE TABLE IF NOT EXISTS Services (
  Services_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL
);
ALTER TABLE Services ADD COLUMN IF NOT EXISTS Computer_Idn int;
ALTER TABLE Services ADD COLUMN IF NOT EXISTS Name citext;
ALTER TABLE Services ADD COLUMN IF NOT EXISTS PathName citext;

CREATE TABLE IF NOT EXISTS NetworkSoftware (
  NetworkSoftware_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL
);
ALTER TABLE NetworkSoftware ADD COLUMN IF NOT EXISTS NicAddress citext;

-- The sections every template has, in their order (SectionType values).
INSERT INTO PROV_SECTION_DEF (SECTION_ORDER, NAME, DESCRIPTION, ENUM_VALUE, REQUIRED_PREBOOT) VALUES
  (0, 'System migration', 'Capture the profile of the device', 1, 0),
  (1, 'Pre-OS installation', 'Prepare the device in the preboot environment', 2, 1),
  (2, 'OS installation', 'Install the operating system', 3, 1),
  (3, 'Post-OS installation', 'Set up the newly installed operating system', 4, 0),
  (4, 'System configuration', 'Configure the device', 5, 0);

-- The stock action types (Action_Types values), by the internal names their XML carries.
INSERT INTO PROV_ACTION_TYPE (NAME, DESCRIPTION, INTERNAL_NAME, ENUM_VALUE, MIGHT_REBOOT) VALUES
  ('Download file', 'Download a file', 'Download_file', 1, 0),
  ('Execute file', 'Run a program', 'Execute_file', 2, 0),
  ('Reboot/shutdown', 'Reboot or shut down the device', 'Reboot_shutdown', 3, 1),
  ('Scripted install', 'Install an OS from a script', 'Scripted_install', 4, 1),
  ('Capture image', 'Capture a disk image', 'Capture_image', 5, 1),
  ('Deploy image', 'Deploy a disk image', 'Deploy_image', 6, 1),
  ('Inject driver', 'Add a driver to the installed OS', 'Inject_driver', 7, 0),
  ('Configure agent', 'Install and configure the agent', 'Configure_agent', 8, 1),
  ('Patch system', 'Apply patches', 'Patch_system', 9, 1),
  ('Distribute software', 'Install a software package', 'Distribute_software', 10, 1),
  ('Update registry', 'Change the registry', 'Update_registry', 11, 0),
  ('Inject script', 'Add an install script', 'Inject_script', 12, 0),
  ('Replace text', 'Replace text in a file', 'Replace_text', 13, 0),
  ('Install service', 'Install a service', 'Install_service', 14, 0),
  ('Uninstall service', 'Remove a service', 'Uninstall_service', 15, 0),
  ('Control service', 'Start or stop a service', 'Control_service', 16, 0),
  ('Copy file', 'Copy a file', 'Copy_file', 17, 0),
  ('Delete file', 'Delete a file', 'Delete_file', 18, 0),
  ('Unzip file', 'Unpack an archive', 'Unzip_file', 19, 0),
  ('Map drive', 'Map or unmap a network drive', 'Map_drive', 20, 0),
  ('Partition', 'Partition a disk', 'Partition', 21, 0),
  ('Download from preferred server', 'Download a file from the preferred server', 'Download_fromPreferred', 22, 0),
  ('Map to preferred server', 'Map a drive on the preferred server', 'Map_toPreferred', 23, 0),
  ('Device name prompt', 'Ask for the device name', 'DeviceNamePrompt', 24, 0),
  ('Capture profile', 'Capture the user profiles', 'Capture_profile', 25, 0),
  ('Deploy profile', 'Restore the user profiles', 'Deploy_profile', 26, 0),
  ('Mapped software installer', 'Install the mapped software', 'MappedSoftwareInstaller', 27, 1),
  ('Windows refresh', 'Refresh Windows', 'WindowsRefresh', 28, 1),
  ('Hardware-independent imaging', 'Inject the drivers the hardware needs', 'HII', 29, 0),
  ('Configure target OS', 'Configure the installed OS', 'Configure_target_os', 30, 0),
  ('Join domain', 'Join a domain', 'Join_domain', 31, 1),
  ('Start template', 'Start another template', 'StartTemplate', 32, 0),
  ('Mount ISO', 'Mount an ISO image', 'Mount_Iso', 33, 0),
  ('Change agent settings', 'Change the agent settings', 'Change_Agent_Settings', 34, 0),
  ('Customize mapped software', 'Customize the mapped software', 'Customize_Mapped_Software', 35, 0),
  ('Compare variable', 'Compare a variable', 'Compare_Variable', 36, 0),
  ('Windows 10 update', 'Install a Windows 10 update', 'Windows10_Update', 37, 1),
  ('Capture image (Mac)', 'Capture a Mac image', 'Capture_Image_Mac', 38, 1),
  ('Deploy image (Mac)', 'Deploy a Mac image', 'Deploy_Image_Mac', 39, 1),
  ('Install OS (Mac)', 'Install macOS', 'Install_OS_Mac', 40, 1),
  ('Enroll in MDM', 'Enroll the device in MDM', 'Enroll_In_MDM', 41, 0),
  ('Deploy image (bootix)', 'Deploy an image from the bootix PE', 'bootix_Deploy_Image', 42, 1),
  ('Execute script (bootix)', 'Run a script in the bootix PE', 'Bootix_Execute_Script', 43, 0);

-- Every stock action type is allowed in every section.
INSERT INTO PROV_ACTION_SECTIONS (PROV_ACTION_TYPE_IDN, PROV_SECTION_DEF_IDN)
  SELECT t.PROV_ACTION_TYPE_IDN, s.PROV_SECTION_DEF_IDN FROM PROV_ACTION_TYPE t, PROV_SECTION_DEF s;

-- The operating systems (names are keys of the strings in L10n.resx; POSFamily, POSVendor, POSArchitecture, POSType flags); a major
-- version of -1 is a primary entry: a preboot environment.
INSERT INTO PROV_OPERATINGSYSTEM_DEF (NAME, FAMILY, VENDOR, MAJOR_VER, MINOR_VER, ARCHITECTURE, OS_TYPE) VALUES
  ('Provisioning.OSName.WindowsPE', 1, 1, -1, 0, 3, 63),
  ('Provisioning.OSName.Windows10', 1, 1, 10, 0, 2, 18),
  ('Provisioning.OSName.WindowsServer2019', 1, 1, 10, 0, 2, 4),
  ('Provisioning.OSName.RedHat8', 2, 2, 8, 0, 2, 4),
  ('Provisioning.OSName.SuSE15', 2, 4, 15, 0, 2, 4),
  ('Provisioning.OSName.ESX3', 2, 8, 3, 0, 1, 4),
  ('Provisioning.OSName.MacOS', 8, 16, 10, 15, 2, 1);
