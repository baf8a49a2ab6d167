-- Tables the ServerInfo console (part 001) reads and writes for a device. Plainest form: only the
-- columns the pages and their classes use. Several parts read these tables, so each is made with
-- CREATE TABLE IF NOT EXISTS and its columns added with ADD COLUMN IF NOT EXISTS. No rows are
-- shipped; README ("Start the console") says how to add a device.

-- Columns the console reads on core tables.
ALTER TABLE Computer ADD COLUMN IF NOT EXISTS AMTGuid citext;
ALTER TABLE CompSystem
  ADD COLUMN IF NOT EXISTS Manufacturer citext, ADD COLUMN IF NOT EXISTS Model citext,
  ADD COLUMN IF NOT EXISTS ModelNum citext, ADD COLUMN IF NOT EXISTS SerialNum citext,
  ADD COLUMN IF NOT EXISTS ServiceTag citext, ADD COLUMN IF NOT EXISTS ChassisType citext,
  ADD COLUMN IF NOT EXISTS SalesOrderNumber citext, ADD COLUMN IF NOT EXISTS ManufactureDate citext,
  ADD COLUMN IF NOT EXISTS SystemVersion citext, ADD COLUMN IF NOT EXISTS HasBattery citext;
ALTER TABLE Operating_System ADD COLUMN IF NOT EXISTS LastStartUpTime timestamp;

-- The device's agent: Installed = 1 when it runs; Port, the port it answers on (Info.ServerPort).
CREATE TABLE IF NOT EXISTS LDSystemManager (LDSystemManager_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE LDSystemManager
  ADD COLUMN IF NOT EXISTS Installed citext, ADD COLUMN IF NOT EXISTS Version citext,
  ADD COLUMN IF NOT EXISTS Port int, ADD COLUMN IF NOT EXISTS VRootDirectory citext;

-- Server monitoring: the hardware the agent watches (ASIC, ASIC2, ASIC3, IPMI, DRAC, AMT, ...).
CREATE TABLE IF NOT EXISTS LDServerManager (LDServerManager_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE LDServerManager
  ADD COLUMN IF NOT EXISTS Installed citext, ADD COLUMN IF NOT EXISTS Monitoring citext,
  ADD COLUMN IF NOT EXISTS HWMonitoringType citext, ADD COLUMN IF NOT EXISTS HWServerType citext,
  ADD COLUMN IF NOT EXISTS RTInvMon citext;

CREATE TABLE IF NOT EXISTS CyviVia (CyviVia_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CyviVia
  ADD COLUMN IF NOT EXISTS LDSMManaged citext, ADD COLUMN IF NOT EXISTS LSMOEM citext,
  ADD COLUMN IF NOT EXISTS LSMRetail citext;

-- The device's health as the core holds it (0 unknown, 2 normal, 3 warning, 4 critical).
CREATE TABLE IF NOT EXISTS AlertHealth (AlertHealth_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE AlertHealth ADD COLUMN IF NOT EXISTS State int;

CREATE TABLE IF NOT EXISTS ServerAttribute (ServerAttribute_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE ServerAttribute ADD COLUMN IF NOT EXISTS ServerType citext;

-- Files found on the device, by product (the device's details).
CREATE TABLE IF NOT EXISTS CBA8_Files (CBA8_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CBA8_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS VULSCAN_Files (VULSCAN_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE VULSCAN_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS RC_Files (RC_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE RC_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS ESD_Files (ESD_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE ESD_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS CDF_Files (CDF_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CDF_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS BANDWIDTH_Files (BANDWIDTH_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE BANDWIDTH_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;

-- Inventory, as the pages show it.
CREATE TABLE IF NOT EXISTS BIOS (BIOS_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE BIOS
  ADD COLUMN IF NOT EXISTS Manufacturer citext, ADD COLUMN IF NOT EXISTS RomVersion citext,
  ADD COLUMN IF NOT EXISTS BiosDate citext, ADD COLUMN IF NOT EXISTS SerialNum citext;
CREATE TABLE IF NOT EXISTS Motherboard (Motherboard_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE Motherboard
  ADD COLUMN IF NOT EXISTS Manufacturer citext, ADD COLUMN IF NOT EXISTS ProductName citext,
  ADD COLUMN IF NOT EXISTS Chipset citext, ADD COLUMN IF NOT EXISTS MaxCPU citext,
  ADD COLUMN IF NOT EXISTS SerialNum citext;
CREATE TABLE IF NOT EXISTS MBSlot (MBSlot_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE MBSlot
  ADD COLUMN IF NOT EXISTS SlotNo citext, ADD COLUMN IF NOT EXISTS Description citext,
  ADD COLUMN IF NOT EXISTS Designation citext, ADD COLUMN IF NOT EXISTS Type citext,
  ADD COLUMN IF NOT EXISTS Width citext, ADD COLUMN IF NOT EXISTS Usage citext;
CREATE TABLE IF NOT EXISTS MBCache (MBCache_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE MBCache
  ADD COLUMN IF NOT EXISTS CacheNo citext, ADD COLUMN IF NOT EXISTS CLevel citext,
  ADD COLUMN IF NOT EXISTS CacheSize citext, ADD COLUMN IF NOT EXISTS WritePolicy citext,
  ADD COLUMN IF NOT EXISTS ErrorCorrection citext;
CREATE TABLE IF NOT EXISTS Memory (Memory_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS MemorySlot (MemorySlot_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE MemorySlot
  ADD COLUMN IF NOT EXISTS SlotNo citext, ADD COLUMN IF NOT EXISTS SocketDesignation citext,
  ADD COLUMN IF NOT EXISTS CurrentSpeed citext, ADD COLUMN IF NOT EXISTS InstalledSize bigint,
  ADD COLUMN IF NOT EXISTS FormFactor citext;
CREATE TABLE IF NOT EXISTS FixedDrives (FixedDrives_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE FixedDrives
  ADD COLUMN IF NOT EXISTS DiskIndex citext, ADD COLUMN IF NOT EXISTS Model citext,
  ADD COLUMN IF NOT EXISTS SerialNumber citext, ADD COLUMN IF NOT EXISTS FirmwareRev citext,
  ADD COLUMN IF NOT EXISTS Interface citext, ADD COLUMN IF NOT EXISTS StorageTotal bigint;
CREATE TABLE IF NOT EXISTS FloppyDrives (FloppyDrives_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE FloppyDrives
  ADD COLUMN IF NOT EXISTS DriveType citext, ADD COLUMN IF NOT EXISTS Heads citext,
  ADD COLUMN IF NOT EXISTS Cylinders citext, ADD COLUMN IF NOT EXISTS Sectors citext;
CREATE TABLE IF NOT EXISTS CDROMDrives (CDROMDrives_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CDROMDrives
  ADD COLUMN IF NOT EXISTS DriveLetter citext, ADD COLUMN IF NOT EXISTS Name citext,
  ADD COLUMN IF NOT EXISTS MediaType citext;
CREATE TABLE IF NOT EXISTS TapeDrives (TapeDrives_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE TapeDrives
  ADD COLUMN IF NOT EXISTS DriveNo citext, ADD COLUMN IF NOT EXISTS VendorDesc citext,
  ADD COLUMN IF NOT EXISTS MediaType citext;
CREATE TABLE IF NOT EXISTS Keyboard (Keyboard_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE Keyboard ADD COLUMN IF NOT EXISTS Type citext, ADD COLUMN IF NOT EXISTS Layout citext;
CREATE TABLE IF NOT EXISTS PointingDevices (PointingDevices_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE PointingDevices
  ADD COLUMN IF NOT EXISTS Manufacturer citext, ADD COLUMN IF NOT EXISTS Type citext,
  ADD COLUMN IF NOT EXISTS ConnectorType citext, ADD COLUMN IF NOT EXISTS NumButtons citext;
CREATE TABLE IF NOT EXISTS NetworkAdapter (NetworkAdapter_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE NetworkAdapter
  ADD COLUMN IF NOT EXISTS AdapterNo citext, ADD COLUMN IF NOT EXISTS Vendor citext,
  ADD COLUMN IF NOT EXISTS Description citext, ADD COLUMN IF NOT EXISTS ConnectorType citext,
  ADD COLUMN IF NOT EXISTS DataRate citext, ADD COLUMN IF NOT EXISTS LinkStatus citext,
  ADD COLUMN IF NOT EXISTS Active citext;
CREATE TABLE IF NOT EXISTS NetworkConfig (NetworkConfig_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE NetworkConfig
  ADD COLUMN IF NOT EXISTS AdapterNo citext, ADD COLUMN IF NOT EXISTS IPAddress citext,
  ADD COLUMN IF NOT EXISTS SubnetMask citext, ADD COLUMN IF NOT EXISTS DefaultGateway citext,
  ADD COLUMN IF NOT EXISTS DHCPEnabled citext, ADD COLUMN IF NOT EXISTS DHCPServer citext,
  ADD COLUMN IF NOT EXISTS LeaseObtained citext, ADD COLUMN IF NOT EXISTS LeaseExpires citext,
  ADD COLUMN IF NOT EXISTS PrimaryDNS citext, ADD COLUMN IF NOT EXISTS SecondaryDNS citext,
  ADD COLUMN IF NOT EXISTS PrimaryWINS citext, ADD COLUMN IF NOT EXISTS SecondaryWINS citext;
CREATE TABLE IF NOT EXISTS EnvironSettings (EnvironSettings_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE EnvironSettings ADD COLUMN IF NOT EXISTS Name citext, ADD COLUMN IF NOT EXISTS ValueString citext;
CREATE TABLE IF NOT EXISTS AppSoftwareSuites (AppSoftwareSuites_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE AppSoftwareSuites
  ADD COLUMN IF NOT EXISTS SuiteName citext, ADD COLUMN IF NOT EXISTS Version citext,
  ADD COLUMN IF NOT EXISTS Publisher citext;
-- Software packages of a UNIX device, and its release.
CREATE TABLE IF NOT EXISTS Packages (Packages_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE Packages
  ADD COLUMN IF NOT EXISTS Name citext, ADD COLUMN IF NOT EXISTS Version citext,
  ADD COLUMN IF NOT EXISTS Description citext;
CREATE TABLE IF NOT EXISTS LinuxOS (LinuxOS_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE LinuxOS ADD COLUMN IF NOT EXISTS CurrentVersion citext;
CREATE TABLE IF NOT EXISTS RemoteAccessController (RemoteAccessController_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE RemoteAccessController
  ADD COLUMN IF NOT EXISTS IPAddress citext, ADD COLUMN IF NOT EXISTS SubnetMask citext,
  ADD COLUMN IF NOT EXISTS DefaultGateway citext, ADD COLUMN IF NOT EXISTS Version citext,
  ADD COLUMN IF NOT EXISTS DHCP_Enabled citext, ADD COLUMN IF NOT EXISTS MAC_Address citext,
  ADD COLUMN IF NOT EXISTS DNS_Server1 citext, ADD COLUMN IF NOT EXISTS DNS_Server2 citext,
  ADD COLUMN IF NOT EXISTS Register_DNS citext, ADD COLUMN IF NOT EXISTS RAC_Name citext,
  ADD COLUMN IF NOT EXISTS DNS_Domain citext;
CREATE TABLE IF NOT EXISTS WUserAgent (WUserAgent_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE WUserAgent ADD COLUMN IF NOT EXISTS Status citext, ADD COLUMN IF NOT EXISTS HTMLAccess int;

-- Asset contact details (serverAsset).
CREATE TABLE IF NOT EXISTS SMAssetInfo (SMAssetInfo_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE SMAssetInfo
  ADD COLUMN IF NOT EXISTS Department citext, ADD COLUMN IF NOT EXISTS Location citext,
  ADD COLUMN IF NOT EXISTS Designation citext, ADD COLUMN IF NOT EXISTS PhoneNumber citext,
  ADD COLUMN IF NOT EXISTS Position citext, ADD COLUMN IF NOT EXISTS AssetTag citext;

-- Ping settings (PingSetup): one row, and the devices pinged.
CREATE TABLE IF NOT EXISTS DeviceMonitor (DeviceMonitor_Idn serial PRIMARY KEY);
ALTER TABLE DeviceMonitor
  ADD COLUMN IF NOT EXISTS HasChanged int, ADD COLUMN IF NOT EXISTS State int,
  ADD COLUMN IF NOT EXISTS PollTime int, ADD COLUMN IF NOT EXISTS PollDate timestamp,
  ADD COLUMN IF NOT EXISTS Retries int, ADD COLUMN IF NOT EXISTS Timeout int;
CREATE TABLE IF NOT EXISTS DeviceMonitorComputer (DeviceMonitorComputer_Idn serial PRIMARY KEY, Computer_Idn int);

-- Host credentials (VHostCred).
CREATE TABLE IF NOT EXISTS VHostCredentials (
  VHostCredentials_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  UserName citext,
  Password citext,
  CoreName citext
);

-- Alert rulesets installed on a device (the alert configuration page).
CREATE TABLE IF NOT EXISTS AlertRulesetInstalled (
  AlertRulesetInstalled_Idn serial PRIMARY KEY,
  Computer_Idn int NOT NULL,
  RulesetName citext,
  DisplayName citext
);
