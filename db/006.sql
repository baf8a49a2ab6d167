-- Part 006: a server's inventory as the console shows it, ping settings, asset information and
-- the hardware log archive. Only the columns the code reads or writes; the console (001) reads
-- these tables too, so each is made with CREATE TABLE IF NOT EXISTS and its columns added with
-- ADD COLUMN IF NOT EXISTS. Inventory tables are read whole (select a.*) by Computer_Idn: a page
-- that shows a column adds it in its own file.

CREATE TABLE IF NOT EXISTS MemorySlot (MemorySlot_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS Motherboard (Motherboard_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS Keyboard (Keyboard_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS PointingDevices (PointingDevices_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS MBSlot (MBSlot_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS Memory (Memory_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS FixedDrives (FixedDrives_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS Processor (Processor_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS FloppyDrives (FloppyDrives_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS CDROMDrives (CDROMDrives_Idn serial PRIMARY KEY, Computer_Idn int);
CREATE TABLE IF NOT EXISTS EnvironSettings (EnvironSettings_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE EnvironSettings ADD COLUMN IF NOT EXISTS Name citext;

-- What is installed on the server (SqlQueries.ComputerInfo, ProdInfo, GetIsManagedByProduct).
CREATE TABLE IF NOT EXISTS LDSystemManager (LDSystemManager_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE LDSystemManager ADD COLUMN IF NOT EXISTS Installed citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS CyviVia (CyviVia_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CyviVia ADD COLUMN IF NOT EXISTS LSMOEM citext, ADD COLUMN IF NOT EXISTS LSMRetail citext;
CREATE TABLE IF NOT EXISTS LDServerManager (LDServerManager_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE LDServerManager ADD COLUMN IF NOT EXISTS Installed citext, ADD COLUMN IF NOT EXISTS Monitoring citext;
CREATE TABLE IF NOT EXISTS AlertHealth (AlertHealth_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE AlertHealth ADD COLUMN IF NOT EXISTS State int;
CREATE TABLE IF NOT EXISTS ServerAttribute (ServerAttribute_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE ServerAttribute ADD COLUMN IF NOT EXISTS ServerType citext;
CREATE TABLE IF NOT EXISTS VULSCAN_Files (VULSCAN_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE VULSCAN_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS RC_Files (RC_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE RC_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS CBA8_Files (CBA8_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CBA8_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS ESD_Files (ESD_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE ESD_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS CDF_Files (CDF_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE CDF_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;
CREATE TABLE IF NOT EXISTS BANDWIDTH_Files (BANDWIDTH_Files_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE BANDWIDTH_Files ADD COLUMN IF NOT EXISTS FileName citext, ADD COLUMN IF NOT EXISTS Version citext;

-- Ping settings (one row) and the devices pinged.
CREATE TABLE IF NOT EXISTS DeviceMonitor (DeviceMonitor_Idn serial PRIMARY KEY);
ALTER TABLE DeviceMonitor
  ADD COLUMN IF NOT EXISTS HasChanged int, ADD COLUMN IF NOT EXISTS State int,
  ADD COLUMN IF NOT EXISTS PollTime int, ADD COLUMN IF NOT EXISTS PollDate timestamp,
  ADD COLUMN IF NOT EXISTS Retries int, ADD COLUMN IF NOT EXISTS Timeout int;
CREATE TABLE IF NOT EXISTS DeviceMonitorComputer (DeviceMonitorComputer_Idn serial PRIMARY KEY, Computer_Idn int);

-- Archived hardware (BIOS) log entries.
CREATE TABLE IF NOT EXISTS SELBackup (SELBackup_Idn serial PRIMARY KEY, Computer_Idn int);

CREATE TABLE IF NOT EXISTS SMAssetInfo (SMAssetInfo_Idn serial PRIMARY KEY, Computer_Idn int);
ALTER TABLE SMAssetInfo
  ADD COLUMN IF NOT EXISTS Department citext, ADD COLUMN IF NOT EXISTS Location citext,
  ADD COLUMN IF NOT EXISTS Designation citext, ADD COLUMN IF NOT EXISTS PhoneNumber citext,
  ADD COLUMN IF NOT EXISTS Position citext, ADD COLUMN IF NOT EXISTS AssetTag citext;
