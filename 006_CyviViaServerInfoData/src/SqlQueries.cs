/*
 * Holds the SQL text used by the server-info data classes as static properties and methods
 * returning strings. Most queries use ? markers whose values the caller passes separately.
 * PingInfoUpdate, PingInfoInsert and ComputerInfo instead carry {0} and {1} slots that callers
 * fill with string.Format before running them. The hardware-component queries all come from
 * FullRecordByServerId, which places a table name between two fixed fragments. ComputerInfo
 * returns one of two dialect forms of the same outer-join query, chosen by the Oracle flag.
 */
using System;

namespace CyviVia.ServerInfo.Data
{
	/// <summary>
	/// Summary description for SQL query constants
	/// </summary>
	public class SqlQueries
	{
        //BEGIN: New Asset Mangement Valuables
		public static string FullRecordByServerId( string tblName )
		{
			// Example: "MemorySlot" gives "select distinct a.* from MemorySlot  a where
			// a.Computer_idn = ?", with a doubled space where the fragments meet. tblName enters
			// the text unquoted, so it has to be a table name; the properties below pass only
			// fixed names.
			return String.Format( _FullRecordByServerId_0, tblName ) + _FullRecordByServerId_1;
		}

		/// <summary>
		/// This and the following component properties build a new string on each access through
		/// FullRecordByServerId.
		/// </summary>
		public static string MemoryModules
		{
			get
			{
				return FullRecordByServerId( "MemorySlot" );
			}
		}

		public static string MotherboardInfo
		{
			get
			{
				return FullRecordByServerId( "Motherboard" );
			}
		}

		public static string KeyboardInfo
		{
			get
			{
				return FullRecordByServerId( "Keyboard" );
			}
		}

		public static string PointingDeviceInfo
		{
			get
			{
				return FullRecordByServerId( "PointingDevices" );
			}
		}

		public static string MBSlotInfo
		{
			get
			{
				return FullRecordByServerId( "MBSlot" );
			}
		}

		public static string SystemInfo
		{
			get
			{
				return FullRecordByServerId( "CompSystem" );
			}
		}

		public static string MemoryInfo
		{
			get
			{
				return FullRecordByServerId( "Memory" );
			}
		}

		public static string HardDrives
		{
			get
			{
				return FullRecordByServerId( "FixedDrives" );
			}
		}

		public static string CPUInfo
		{
			get
			{
				return FullRecordByServerId( "Processor" );
			}
		}

		public static string FloppyDriveInfo
		{
			get
			{
				return FullRecordByServerId( "FloppyDrives" );
			}
		}

		public static string CDROMDriveInfo
		{
			get
			{
				return FullRecordByServerId( "CDROMDrives" );
			}
		}

		public static string ProdInfo
		{
			get
			{
				return "select * from LDSystemManager where Computer_Idn = ?";
			}
		}

		public static string ComputerIds
		{
			get
			{		
				// Distinct ids across all computers; takes no parameter.
				return "select distinct a.Computer_Idn from Computer a";
			}
		}
		//END: ASSET MANAGEMENT

		public static string DeviceMonitorInsert
		{
			get
			{		
				// The single ? takes the Computer_Idn to insert.
				return "insert into DeviceMonitorComputer (Computer_Idn) values ( ? )";
			}
		}

		public static string DeviceMonitorDelete
		{
			get
			{		
				// Has no WHERE clause, so it removes every DeviceMonitorComputer row.
				return "delete from DeviceMonitorComputer";
			}
		}

		public static string PingInfo
		{
			get
			{		
				return "select distinct a.* from DeviceMonitor a where a.HasChanged = 1";
			}
		}

		public static string PingInfoUpdate
		{
			get
			{		
				// {0} and {1} sit inside quotes, so the formatted values reach the SQL as text
				// literals; with no WHERE clause every DeviceMonitor row is updated.
				return "update DeviceMonitor set PollTime = '{0}', Retries = '{1}'";
			}
		}

		public static string PingInfoInsert
		{
			get
			{		
				// Uses the same {0} and {1} formatting as PingInfoUpdate; every other column gets
				// a fixed literal value.
				return "insert into DeviceMonitor (HasChanged, State, Polltime, Polldate, Retries, Timeout) values ('1', '1', '{0}', '06/17/2002', '{1}', '10')";
			}
		}

		public static string EnvInfo
		{
			get
			{		
				// Returns the rows for one computer, sorted by Name.
				return "select distinct a.* from EnvironSettings a where a.Computer_idn = ? order by Name asc";
			}
		}

		public static string GetAlertParameters
		{
			// The ? takes the AlertLog_Idn value.
			get { return _GetAlertParameters; }
		}

		public static string DeleteSELEntriesForDevice
		{
			// The ? takes the device's Computer_Idn.
			get { return _DeleteSELEntriesForDevice; }
		}

		public static string GetIsManagedByProduct
		{
			get
			{
				return "SELECT * FROM CyviVia WHERE Computer_Idn = ?";
			}
		}
         
		/// <summary>
		/// Both forms return the Computer row for one id plus version and state columns from
		/// outer-joined tables, so a computer missing from any of them still appears, with nulls in
		/// those columns. {0} is replaced with the id by string.Format rather than bound as a
		/// parameter.
		/// </summary>
		public static string ComputerInfo( bool IsOracle )
		{
			string ret = "";
			if (IsOracle)
			{
				// Uses the (+) outer-join syntax. The (+) on each FileName filter keeps that
				// filter part of the outer join; without it, a computer lacking a matching file
				// row would be dropped instead of getting a null version.
				ret = @"
							SELECT 
							Computer.*, 
							LDSystemManager.Installed as LSMInstalled, 
							LDSystemManager.Version as LSMMonitoringVersion,
							CyviVia.LSMOEM as LSMOemInstalled,
							CyviVia.LSMRetail as LSMRetailInstalled,
							LDServerManager.Installed as LDSMInstalled,
							LDServerManager.Monitoring as MonitoringVersion, 
							TCP.HostName, 
							TCP.Address, 
							Operating_System.OSType, 
							Operating_System.Version as OSVersion, 
							AlertHealth.State as HealthState, 
							ServerAttribute.ServerType as ServerUseType, 
							VULSCAN_Files.Version as VulScanVer, 
							RC_Files.Version as RCVer, 
							CBA8_Files.Version as CBA8Ver, 
							ESD_Files.Version as ESDVer, 
							CDF_Files.Version as CDFVer, 
							BANDWIDTH_Files.Version as BANDWIDTHVer, 
							Scanner.Version as LDISCANVer 
						FROM 
							Computer, 
							TCP,
							CyviVia, 
							LDSystemManager, 
							LDServerManager, 
							CompSystem, 
							Operating_System, 
							AlertHealth, 
							VULSCAN_Files, 
							RC_Files, 
							CBA8_Files, 
							ESD_Files, 
							CDF_Files, 
							BANDWIDTH_Files, 
							ServerAttribute, 
							Scanner 
						WHERE Computer.Computer_Idn = {0} 
						AND Computer.Computer_Idn=LDSystemManager.Computer_Idn(+) 
						AND Computer.Computer_Idn=LDServerManager.Computer_Idn(+) 
						AND Computer.Computer_Idn=CyviVia.Computer_Idn(+)
						AND Computer.Computer_Idn=TCP.Computer_Idn(+) 
						AND Computer.Computer_Idn=CompSystem.Computer_Idn(+) 
						AND Computer.Computer_Idn=Operating_System.Computer_Idn(+) 
						AND Computer.Computer_Idn=AlertHealth.Computer_Idn(+) 
						AND Computer.Computer_Idn=CBA8_Files.Computer_Idn(+) and LOWER( CBA8_Files.FileName(+) ) like '%servicehost.exe%' 
						AND Computer.Computer_Idn=VULSCAN_Files.Computer_Idn(+) and LOWER( VULSCAN_Files.FileName(+) ) like '%vulscan.exe%'  
						AND Computer.Computer_Idn=RC_Files.Computer_Idn(+) and LOWER( RC_Files.FileName(+) ) like '%issuser.exe%' 
						AND Computer.Computer_Idn=ESD_Files.Computer_Idn(+) and LOWER( ESD_Files.FileName(+) ) like '%sdclient.exe%' 
						AND Computer.Computer_Idn=CDF_Files.Computer_Idn(+) and LOWER( CDF_Files.FileName(+) ) like '%ldcstm32.exe%' 
						AND Computer.Computer_Idn=BANDWIDTH_Files.Computer_Idn(+) and LOWER( BANDWIDTH_Files.FileName(+) ) like '%ltapi.dll%' 
						AND Computer.Computer_Idn=Scanner.Computer_Idn(+) 
						AND Computer.Computer_Idn=ServerAttribute.Computer_Idn(+)";
			}
			else
			{
				// ANSI LEFT JOIN form. The FileName filters sit in the ON clauses for the same
				// reason, so they narrow the joined file rows without removing computers.
				ret = @"
					select a.*, 
						LDSystemManager.Installed as LSMInstalled,
						LDSystemManager.Version as LSMMonitoringVersion,
						CyviVia.LSMOEM as LSMOemInstalled,
						CyviVia.LSMRetail as LSMRetailInstalled,
						LDServerManager.Installed as LDSMInstalled,
						LDServerManager.Monitoring as MonitoringVersion,
						TCP.HostName,
						TCP.Address,
						Operating_System.OSType,
						Operating_System.Version as OSVersion, 
						AlertHealth.State as HealthState,
						ServerAttribute.ServerType as ServerUseType,
						VULSCAN_Files.Version as VulScanVer,
						RC_Files.Version as RCVer,
						CBA8_Files.Version as CBA8Ver,
						ESD_Files.Version as ESDVer,
						CDF_Files.Version as CDFVer,
						BANDWIDTH_Files.Version as BANDWIDTHVer,
						Scanner.Version as LDISCANVer
					from Computer a
						LEFT JOIN LDSystemManager on a.Computer_Idn = LDSystemManager.Computer_Idn
						LEFT JOIN CyviVia on a.Computer_Idn = CyviVia.Computer_Idn
						LEFT JOIN TCP on a.Computer_Idn = TCP.Computer_Idn
						LEFT JOIN LDServerManager on a.Computer_Idn = LDServerManager.Computer_Idn
						LEFT JOIN CompSystem on a.Computer_Idn = CompSystem.Computer_Idn
						LEFT JOIN Operating_System on a.Computer_Idn = Operating_System.Computer_Idn
						LEFT JOIN AlertHealth on a.Computer_Idn = AlertHealth.Computer_Idn
						LEFT JOIN ServerAttribute on a.Computer_Idn = ServerAttribute.Computer_Idn
						LEFT JOIN CBA8_Files on a.Computer_Idn = CBA8_Files.Computer_Idn and LOWER( CBA8_Files.FileName ) like '%servicehost.exe%'
						LEFT JOIN VULSCAN_Files on a.Computer_Idn = VULSCAN_Files.Computer_Idn and LOWER( VULSCAN_Files.FileName ) like '%vulscan.exe%'
						LEFT JOIN RC_Files on a.Computer_Idn = RC_Files.Computer_Idn and LOWER( RC_Files.FileName ) like '%issuser.exe%'
						LEFT JOIN ESD_Files on a.Computer_Idn = ESD_Files.Computer_Idn and LOWER( ESD_Files.FileName ) like '%sdclient.exe%'
						LEFT JOIN CDF_Files on a.Computer_Idn = CDF_Files.Computer_Idn and LOWER( CDF_Files.FileName ) like '%ldcstm32.exe%'
						LEFT JOIN BANDWIDTH_Files on a.Computer_Idn = BANDWIDTH_Files.Computer_Idn and LOWER( BANDWIDTH_Files.FileName ) like '%ltapi.dll%'
						LEFT JOIN Scanner on a.Computer_Idn = Scanner.Computer_Idn 
					where a.Computer_idn = {0} ";
			}

			return ret;
		}

        //END: New Asset Management Valuables

		private static string _FullRecordByServerId_0 = "select distinct a.* from {0} ";
		/// <summary>
		/// Second half of the FullRecordByServerId text; its leading space and the alias a are what
		/// make the a.Computer_idn reference valid after the table name.
		/// </summary>
		private static string _FullRecordByServerId_1 = " a where a.Computer_idn = ?";
		private static string _GetAlertParameters = "SELECT * FROM AlertParameters WHERE AlertLog_Idn = ?";
		private static string _DeleteSELEntriesForDevice = "DELETE FROM SELBackup WHERE Computer_Idn = ?";
    }
}
