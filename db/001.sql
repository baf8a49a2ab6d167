-- Tables the ServerInfo console (part 001) reads and writes for a device. Plainest form: only the
-- columns the pages and their classes use. No rows are shipped; README ("Start the console") says
-- how to add a device.

-- Columns the console reads on core tables.
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS AMTGuid citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS Manufacturer citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS Model citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS ModelNum citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS SerialNum citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS ServiceTag citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS ChassisType citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS SalesOrderNumber citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS ManufactureDate citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS SystemVersion citext;
ALTER TABLE CompSystem ADD COLUMN IF NOT EXISTS HasBattery citext;
ALTER TABLE Operating_System ADD COLUMN IF NOT EXISTS LastStartUpTime timestamp;

-- The device's agent: Installed = 1 when it runs, Port = the port it answers on (Info.ServerPort).
CREATE TABLE IF NOT EXISTS LDSystemManager (
  LDSystemManager_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Installed int,
  Version citext,
  Port int,
  VRootDirectory citext
);

-- Server monitoring: the hardware the agent monitors (ASIC, ASIC2, ASIC3, IPMI, DRAC, AMT, ...).
CREATE TABLE IF NOT EXISTS LDServerManager (
  LDServerManager_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Installed int,
  Monitoring citext,
  HWMonitoringType citext,
  HWServerType citext,
  RTInvMon citext
);

CREATE TABLE IF NOT EXISTS CyviVia (
  CyviVia_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  LDSMManaged int,
  LSMOEM int,
  LSMRetail int
);

-- The device's health as the core holds it (0 unknown, 2 normal, 3 warning, 4 critical).
CREATE TABLE IF NOT EXISTS AlertHealth (
  AlertHealth_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  State int
);

CREATE TABLE IF NOT EXISTS ServerAttribute (
  ServerAttribute_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  ServerType citext
);

-- Files found on the device, by product (read for the device's details).
CREATE TABLE IF NOT EXISTS CBA8_Files (CBA8_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Version citext);
CREATE TABLE IF NOT EXISTS VULSCAN_Files (VULSCAN_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Version citext);
CREATE TABLE IF NOT EXISTS RC_Files (RC_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Version citext);
CREATE TABLE IF NOT EXISTS ESD_Files (ESD_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Version citext);
CREATE TABLE IF NOT EXISTS CDF_Files (CDF_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Version citext);
CREATE TABLE IF NOT EXISTS BANDWIDTH_Files (BANDWIDTH_Files_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, FileName citext, Version citext);
CREATE TABLE IF NOT EXISTS Scanner (Scanner_Idn serial PRIMARY KEY, Computer_Idn int NOT NULL, Version citext);

-- Inventory.
CREATE TABLE IF NOT EXISTS BIOS (
  BIOS_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Manufacturer citext,
  RomVersion citext,
  BiosDate citext,
  SerialNum citext
);

CREATE TABLE IF NOT EXISTS Motherboard (
  Motherboard_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Manufacturer citext,
  ProductName citext,
  Chipset citext,
  MaxCPU citext,
  SerialNum citext
);

CREATE TABLE IF NOT EXISTS MBSlot (
  MBSlot_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  SlotNo citext,
  Description citext,
  Designation citext,
  Type citext,
  Width citext,
  Usage citext
);

CREATE TABLE IF NOT EXISTS MBCache (
  MBCache_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  CacheNo citext,
  CLevel citext,
  CacheSize citext,
  WritePolicy citext,
  ErrorCorrection citext
);

CREATE TABLE IF NOT EXISTS Memory (
  Memory_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL
);

CREATE TABLE IF NOT EXISTS MemorySlot (
  MemorySlot_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  SlotNo citext,
  SocketDesignation citext,
  CurrentSpeed citext,
  InstalledSize bigint,
  FormFactor citext
);

CREATE TABLE IF NOT EXISTS FixedDrives (
  FixedDrives_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  DiskIndex citext,
  Model citext,
  SerialNumber citext,
  FirmwareRev citext,
  Interface citext,
  StorageTotal bigint
);

CREATE TABLE IF NOT EXISTS FloppyDrives (
  FloppyDrives_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  DriveType citext,
  Heads citext,
  Cylinders citext,
  Sectors citext
);

CREATE TABLE IF NOT EXISTS CDROMDrives (
  CDROMDrives_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  DriveLetter citext,
  Name citext,
  MediaType citext
);

CREATE TABLE IF NOT EXISTS TapeDrives (
  TapeDrives_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  DriveNo citext,
  VendorDesc citext,
  MediaType citext
);

CREATE TABLE IF NOT EXISTS Keyboard (
  Keyboard_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Type citext,
  Layout citext
);

CREATE TABLE IF NOT EXISTS PointingDevices (
  PointingDevices_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Manufacturer citext,
  Type citext,
  ConnectorType citext,
  NumButtons citext
);

CREATE TABLE IF NOT EXISTS NetworkAdapter (
  NetworkAdapter_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  AdapterNo citext,
  Vendor citext,
  Description citext,
  ConnectorType citext,
  DataRate citext,
  LinkStatus citext,
  Active citext
);

CREATE TABLE IF NOT EXISTS NetworkConfig (
  NetworkConfig_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  AdapterNo citext,
  IPAddress citext,
  SubnetMask citext,
  DefaultGateway citext,
  DHCPEnabled citext,
  DHCPServer citext,
  LeaseObtained citext,
  LeaseExpires citext,
  PrimaryDNS citext,
  SecondaryDNS citext,
  PrimaryWINS citext,
  SecondaryWINS citext
);

CREATE TABLE IF NOT EXISTS EnvironSettings (
  EnvironSettings_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Name citext,
  ValueString citext
);

CREATE TABLE IF NOT EXISTS AppSoftwareSuites (
  AppSoftwareSuites_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  SuiteName citext,
  Version citext,
  Publisher citext
);

-- Software packages of a UNIX device.
CREATE TABLE IF NOT EXISTS Packages (
  Packages_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Name citext,
  Version citext,
  Description citext
);

CREATE TABLE IF NOT EXISTS LinuxOS (
  LinuxOS_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  CurrentVersion citext
);

CREATE TABLE IF NOT EXISTS RemoteAccessController (
  RemoteAccessController_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  IPAddress citext,
  SubnetMask citext,
  DefaultGateway citext,
  Version citext,
  DHCP_Enabled citext,
  MAC_Address citext,
  DNS_Server1 citext,
  DNS_Server2 citext,
  Register_DNS citext,
  RAC_Name citext,
  DNS_Domain citext
);

CREATE TABLE IF NOT EXISTS WUserAgent (
  WUserAgent_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Status citext,
  HTMLAccess int
);

-- Asset contact details (serverAsset).
CREATE TABLE IF NOT EXISTS SMAssetInfo (
  SMAssetInfo_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  Designation citext,
  Position citext,
  PhoneNumber citext,
  Location citext,
  Department citext,
  AssetTag citext
);

-- Ping settings (PingSetup).
CREATE TABLE IF NOT EXISTS DeviceMonitor (
  DeviceMonitor_Idn serial PRIMARY KEY,
  HasChanged citext,
  State citext,
  PollTime citext,
  PollDate citext,
  Retries citext,
  Timeout citext
);

CREATE TABLE IF NOT EXISTS DeviceMonitorComputer (
  DeviceMonitorComputer_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL
);

-- Host credentials (VHostCred).
CREATE TABLE IF NOT EXISTS VHostCredentials (
  VHostCredentials_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  UserName citext,
  Password citext,
  CoreName citext
);

-- Alert rulesets installed on a device (alert configuration page).
CREATE TABLE IF NOT EXISTS AlertRulesetInstalled (
  AlertRulesetInstalled_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  RulesetName citext,
  DisplayName citext
);
