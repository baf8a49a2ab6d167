/*
 * Maps an agent's reported identity (device ID, MAC address, device name, hostname) to a row in
 * the COMPUTER table, and builds the patch lists sent back to that device.
 * ResolveDeviceID(DeviceIDDataEx) first tries the device-ID lookup, then MAC and hostname matches
 * against agentless or unassigned rows, then the duplicate-matching switches. It creates a new
 * record only when a setting or an attached debugger allows it, and afterwards refreshes network
 * and behavior info through UpdateComputerRecord. The switches, the max autofix tries value and
 * two static hashtables are shared state; ReadDupSwitchesFromReg loads the switches and clears
 * both caches, and until it runs every switch stays false and duplicate matching is skipped. The
 * patch queries share one column list that WebPatch.GetPatches turns into objects, and they strip
 * the (nolock) hints when the database is Oracle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;

namespace CyviVia.ManagementSuite.PatchBiz
{
	#region  Device matching

	// I read these in from the Registry, where the scanner UI changes them.
	public class ComputerManager
	{
		public ComputerManager()
		{
		}

		/// <summary>
		/// Duplicate-matching switches loaded by ReadDupSwitchesFromReg; each is true when its
		/// stored integer is nonzero. When bANDThem is true, ResolveDeviceIDex requires both name
		/// and MAC to match and ignores the other two switches.
		/// </summary>
		protected static bool bMacAddr = false;
		protected static bool bDeviceName = false;
		protected static bool bANDThem = false;
		/// <summary>
		/// Set by ReadDupSwitchesFromReg and reset to false when its value cannot be read, unlike
		/// the other switches, which keep their previous value on a failed read.
		/// </summary>
		public static bool bUseConnectionAddress = false;
		/// <summary>
		/// Maps Computer_Idn to the HIPS settings GUID string. It is filled by CacheHipsSettingsIdn
		/// on each record update and by LookupHipsSettingsGuid on a miss, and emptied by
		/// ReadDupSwitchesFromReg; access is guarded by locking the table itself.
		/// </summary>
		protected static Hashtable _hipsSettingsCache = new Hashtable(); // DeviceID.Computer_Idn, HipsSettingsGuid.Guid
		/// <summary>
		/// Maps a device ID string to its Computer_Idn. Only positive idns are stored, so a failed
		/// lookup is retried against the database the next time.
		/// </summary>
		protected static Hashtable _DeviceIDCache = new Hashtable(); // DeviceID, Computer_Idn

		/// <summary>
		/// Global retry limit read from GlobalBiz in ReadDupSwitchesFromReg. A value of -1 makes
		/// GetPatchInstallSucceededFilter drop the per-device try limit for vulnerabilities whose
		/// own limit is 0.
		/// </summary>
		protected static int MaxAutofixTries = 1;

		#region Insert new device logic

		/// <summary>
		/// Inserts a COMPUTER row, reads back its new key and then fills network and behavior data
		/// through UpdateComputerRecord. Returns the new idn, or -1 if any step fails; in that case
		/// the half-made row is deleted so no COMPUTER record is left without its details.
		/// </summary>
		internal static int CreateNewComputerRec(DeviceIDDataEx did)
		{
			int Computer_Idn = -1;
			ArrayList al = new ArrayList();

			RollingLog.Log("Creating computer record for {0} - {1}", did.deviceName, did.deviceID);

			CyviViaDatabase db = DBCache.db;

			try 
			{
				String displayName;
				// The display name is the first non-empty value of device name, hostname, MAC
				// address and device ID; for example, an empty device name with hostname "pc7"
				// gives "pc7". Each of these fields must be non-null, since Length is read
				// directly.
				if (0 < did.deviceName.Length)
				{
					displayName = did.deviceName.ToString();
				}
				else if (0 < did.hostname.Length)
				{
					displayName = did.hostname.ToString();
				}
				else if (0 < did.macAddress.Length)
				{
					displayName = did.macAddress.ToString();
				}
				else
				{
					displayName = did.deviceID.ToString();
				}
				
				// Parameter order must match the four placeholders of the INSERT: device ID, a
				// fixed scan type string, display name, and the raw device name, which may be
				// empty.
				al.Add(did.deviceID);
				al.Add("Vulscan"); // ScanType
				al.Add(displayName);
				al.Add(did.deviceName);	
				db.ExecuteNonQueryStringParameters("INSERT INTO COMPUTER(DeviceId, ScanType, DisplayName, DeviceName) VALUES(?, ?, ?, ?)", al);
			 
				// The new key is read on the same connection right after the insert: the
				// sequence's current value on Oracle, @@identity elsewhere.
				if(db.IsOracle)
					Computer_Idn = (int)db.ExecuteScalar( "SELECT ComputerSEQ.CURRVAL FROM DUAL" );  // stupid, I know, right?
				else
					Computer_Idn = (int)db.ExecuteScalar( "SELECT @@identity" );

				// The update runs with shouldUpdateInventory true, so the NIC and TCP rows are
				// created along with the behavior info.
				if(0 < Computer_Idn && !UpdateComputerRecord(Computer_Idn, did, true))
				{
					al.Clear();
					al.Add(Computer_Idn.ToString());
					db.ExecuteNonQueryStringParameters("DELETE FROM COMPUTER WHERE COMPUTER_IDN = ?", al);
					Computer_Idn = -1;
				}
			}

			catch (Exception e) 
			{
				RollingLog.Log("CreateComputerRec failed : " + e.ToString());
				// Only a positive idn means the insert succeeded, so only then is there a row to
				// remove.
				if (0 < Computer_Idn)
				{
					al.Clear();
					al.Add(Computer_Idn.ToString());
					db.ExecuteNonQueryStringParameters("DELETE FROM COMPUTER WHERE COMPUTER_IDN = ?", al);
				}
				Computer_Idn = -1;
			}
			return Computer_Idn;
		}

		internal static string PadIPAddress(string ip)
		{
			if(ip == null)
			{
				return null;
			}
			
			System.Text.StringBuilder newIP = new System.Text.StringBuilder();
			string[] octals = ip.Split(new char[]{'.'});
			foreach(string s in octals)
			{
				newIP = newIP.AppendFormat("{0}.", s.PadLeft(3, '0'));
			}
			newIP.Remove(newIP.Length - 1, 1);
			return newIP.ToString();
		}

		/// <summary>
		/// Compares a stored value with a new string, ignoring case, and trimming spaces on the
		/// stored side only; "PC1  " against "pc1" is not different. A DBNull counts as different
		/// only when the new value is non-empty. val must be non-null.
		/// </summary>
		internal static bool RowStringIsDifferent(Object rowString, string val)
		{
			if(rowString is DBNull)
			{
				return 0 < val.Length;
			}

			if(0 != val.ToUpper().CompareTo(rowString.ToString().Trim().ToUpper()))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// A DBNull column counts as equal to -1, so an unset revision compared with -1 is not a
		/// change; otherwise the stored value is converted to int and compared.
		/// </summary>
		internal static bool RowIntegerIsDifferent(Object rowInteger, int val)
		{
			if(rowInteger is DBNull)
			{
				return (-1 != val);
			}
			return (Convert.ToInt32(rowInteger) != val);
		}


		/// <summary>
		/// Returns true as soon as any behavior instance with a column prefix differs in its name,
		/// ID or revision column (prefix, prefix+"ID", prefix+"Revision"). Instances with an empty
		/// prefix are skipped. A false result makes UpdateComputerRecord touch only
		/// LastContactDate.
		/// </summary>
		internal static bool HasDataChanged(DataRow row, DeviceIDDataEx did)
		{
			foreach(BehaviorInstance bi in did.behaviorInstances)
			{
				string prefix = bi.GetColumnNamePrefix();
				if (!string.IsNullOrEmpty(prefix))
				{
					if(RowStringIsDifferent(row[prefix], bi.Name))
					{
						return true;
					}

					// The stored ID is the GUID when one is set, else the numeric ID as text,
					// matching what UpdateComputerRecord writes.
					string newGuid;
					if (!string.IsNullOrEmpty(bi.Guid))
						newGuid = bi.Guid; // The modern way to uniquely identify behavior instances
					else
						newGuid = bi.ID.ToString(); // For non-interactive behaviors only

					if (RowStringIsDifferent(row[prefix + "ID"], newGuid))
					{
						return true;
					}

					if(RowIntegerIsDifferent(row[prefix + "Revision"], bi.Revision))
					{
						return true;
					}
				}
			}
			return false;
		}

		

		/// <summary>
		/// Stores the GUID of the first behavior instance whose column prefix is "hipssettings"
		/// (case-insensitive) under the computer idn. If no instance has that prefix, the cache is
		/// left as it was.
		/// </summary>
		public static void CacheHipsSettingsIdn(int computerIdn, DeviceIDDataEx did)
		{
			foreach(BehaviorInstance bi in did.behaviorInstances)
			{
				if (0 == string.Compare(bi.GetColumnNamePrefix(), "hipssettings", true))
				{
					lock (_hipsSettingsCache)
					{
						_hipsSettingsCache[computerIdn] = bi.Guid;
					}
					return;
				}
			}
		}


		/// <summary>
		/// Reads HipsSettingsId from the computer's BehaviorInfo row and caches the trimmed text.
		/// It takes no lock of its own and is called only from GetHipsSettingsGuid, inside that
		/// method's lock. A missing row or a thrown query returns null and caches nothing, so the
		/// next call queries again.
		/// </summary>
		static string LookupHipsSettingsGuid(int computerIdn)
		{
				try
				{
					CyviViaDatabase db = DBCache.db;
					DataRow row = db.ExecuteRowP("select HipsSettingsId from BehaviorInfo where Computer_Idn = ?", -1, computerIdn);
					if (null == row)
					{
						return null;
					}
					string result = row["HipsSettingsId"].ToString().Trim();
					RollingLog.Log("LookupHipsSettingsIdn for computer {0} returned {1}", computerIdn, result);

					_hipsSettingsCache[computerIdn] = result;

					return result;
				}
				catch (Exception e)
				{
					RollingLog.Log(e.ToString());
					return null;
				}
		}

		/// <summary>
		/// Cache-first lookup: a hit returns the stored value, which may be null or empty, without
		/// touching the database; a miss falls through to LookupHipsSettingsGuid while the lock is
		/// still held.
		/// </summary>
		public static string GetHipsSettingsGuid(int computerIdn)
		{
			try
			{
				lock (_hipsSettingsCache)
				{
					if (!_hipsSettingsCache.ContainsKey(computerIdn))
					{
						// never been looked up since the last time we read _hipsSettingsCache
						return LookupHipsSettingsGuid(computerIdn);
					}
					else
					{
						return (string) _hipsSettingsCache[computerIdn];
					}
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Brings the NETWORKSOFTWARE, TCP and BehaviorInfo rows for one computer in line with the
		/// reported data. One joined query reads the current state; if HasDataChanged finds nothing
		/// new, only LastContactDate is touched and true is returned. Otherwise the writes run in
		/// one transaction that is committed at the end, and any exception goes to the catch, which
		/// rolls back and returns false.
		/// </summary>
		internal static bool UpdateComputerRecord(int idn, DeviceIDDataEx did, bool shouldUpdateInventory)
		{
			bool result = false;
			RollingLog.Log("UpdateComputerRecord {2} network info: hostname={0}.  ip address={1}", did.hostname, did.ipAddress, idn);
			
			// We save the IP as a 15 character field, zero padded with lots of zeroes (192.000.000.168)
			if(null != did.ipAddress && 0 < did.ipAddress.Length)
			{			
				// Padding happens before any comparison, so the stored 15-character ADDRESS and
				// the loopback check below both see the padded form. This changes the caller's
				// object.
				did.ipAddress = PadIPAddress(did.ipAddress);
			}

			// The HIPS cache is updated from the reported data before the database is touched, so
			// it reflects the report even if the update later fails.
			CacheHipsSettingsIdn(idn, did);

			CyviViaDatabase db = DBCache.db;
			try
			{			
				// Name of the current-time function, spliced into the SQL text for each database
				// type.
				string sysdate = db.IsOracle ? "sysdate" : "getdate()";

				int nwIdn = 0;
				DataTable dt = null;
				// Get existing info
				ArrayList al = new ArrayList();
				al.Add(idn);
				String sql;
				// Outer joins keep the COMPUTER row even when the device has no NIC, TCP,
				// BehaviorInfo or OS row yet; those columns then come back as DBNull. The Oracle
				// text uses the (+) outer-join syntax for the same query.
				if(db.IsOracle)
				{
					sql ="SELECT a.COMPUTER_IDN, a.DEVICENAME, a.DISPLAYNAME, a.DEVICEID, b.NICADDRESS, b.NETWORKSOFTWARE_IDN, c.ADDRESS, c.HOSTNAME, d.*, o.OSTYPE FROM COMPUTER a, NETWORKSOFTWARE b, TCP c, BehaviorInfo d, operating_system o WHERE a.COMPUTER_IDN = ? AND a.COMPUTER_IDN = b.COMPUTER_IDN(+) AND a.COMPUTER_IDN = c.COMPUTER_IDN(+) AND a.COMPUTER_IDN = d.COMPUTER_IDN(+) AND a.COMPUTER_IDN = o.COMPUTER_IDN(+)";
				}
				else
				{
					sql = @"SELECT a.COMPUTER_IDN, a.DEVICENAME, a.DISPLAYNAME, a.DEVICEID, b.NICADDRESS, b.NETWORKSOFTWARE_IDN, c.ADDRESS, c.HOSTNAME,
									d.*,
									o.OSTYPE
									from COMPUTER a left outer join NETWORKSOFTWARE b on a.COMPUTER_IDN = b.COMPUTER_IDN left outer join TCP c on a.COMPUTER_IDN = c.COMPUTER_IDN 
									left outer join BehaviorInfo d on a.COMPUTER_IDN = d.COMPUTER_IDN left outer join operating_system o on a.COMPUTER_IDN = o.COMPUTER_IDN
									where a.COMPUTER_IDN = ?";
				}
				// d.* supplies BehaviorInfo_Idn and the per-behavior prefix columns that
				// HasDataChanged and the writes below read. If the joins yield several rows, for
				// example for two NICs, only the first row is used.
				dt = db.ExecuteDataTableP(sql, al.ToArray());
				// Each of these cases only logs and execution continues; reading the first row
				// below then raises an exception, which the catch turns into a false result.
				if(null == dt)
				{
					RollingLog.Log("UpdateComputerRecord: table was null: {0}", sql);
				}
				else if(null == dt.Rows)
				{
					RollingLog.Log("UpdateComputerRecord: Rows was null: {0}", sql);
				}
				else if(0 == dt.Rows.Count)
				{
					RollingLog.Log("UpdateComputerRecord: Rows.Count was 0: {0}", sql);
				}

				//info in database is up todate, just return TRUE
				if (!HasDataChanged(dt.Rows[0], did))
				{
					al.Clear();
					al.Add(idn.ToString());
					db.ExecuteNonQueryStringParameters("Update BehaviorInfo set LastContactDate = "+sysdate+" WHERE Computer_Idn = ?", al);
					return true;
				}

				// Everything from here to the commit runs in one transaction.
				db.BeginTransaction();
				if (shouldUpdateInventory)
				{
					// A NIC row is inserted only when a MAC is reported and the computer has none
					// yet. nwIdn then holds the new NETWORKSOFTWARE key (from the sequence on
					// Oracle, @@identity elsewhere); otherwise it holds the existing key.
					if(!string.IsNullOrEmpty(did.macAddress))
					{
						if(!dt.Rows[0].IsNull("NETWORKSOFTWARE_IDN")) 
						{
							nwIdn = Convert.ToInt32(dt.Rows[0]["NETWORKSOFTWARE_IDN"].ToString());
						}

						if(nwIdn <= 0)
						{
							al.Clear();
							al.Add(idn.ToString());
							al.Add(did.macAddress);
							RollingLog.Log("Inserting NIC address: '{0}'", did.macAddress);
							db.ExecuteNonQueryStringParameters("INSERT INTO NETWORKSOFTWARE (Computer_Idn, NICAddress) VALUES(?, ?)", al);
							if(db.IsOracle)
								nwIdn = (int)db.ExecuteScalar( "SELECT ComputerSEQ.CURRVAL FROM DUAL" );  
							else
								nwIdn = (int)db.ExecuteScalar( "SELECT @@identity" );

						}
					}
					//don't update address and host name info if it is Loop back address or missing
					if(null == did.ipAddress || did.ipAddress.CompareTo("127.000.000.001") == 0)
					{
						RollingLog.Log("Ignoring loopback address.");
					}
					else 
					{
						if(0 < nwIdn) 
						{
							if(RowStringIsDifferent(dt.Rows[0]["HOSTNAME"], did.hostname) || 
								RowStringIsDifferent(dt.Rows[0]["ADDRESS"], did.ipAddress))
							{
								// Ignore case when inserting the network address 
								al.Clear();
								al.Add(nwIdn.ToString());
								// Finds which computer owns the TCP row for this NIC, with 0 as
								// the default when none does. A new hostname/address row is
								// inserted only when that owner is not this computer, so an
								// existing TCP row of this computer is not rewritten here.
								int compIdn = (int)db.ExecuteScalarStringParameters("SELECT Computer_Idn FROM TCP WHERE NetworkSoftware_Idn = ?", 0, al);	
								if(compIdn != idn)
								{
									// Insert a new hostname/address combo
									if(0 < did.hostname.Length || 0 < did.ipAddress.Length)
									{							
										al.Clear();
										al.Add(idn.ToString());
										al.Add(nwIdn.ToString());
										al.Add(did.ipAddress);
										al.Add(did.hostname);
										RollingLog.Log("Inserting address information: {0}, {1}", did.hostname, did.ipAddress);
										db.ExecuteNonQueryStringParameters("INSERT INTO TCP(Computer_idn, NetworkSoftware_idn, Address, HostName) VALUES(?, ?, ? , ?)", al);
									}
								}
							}
						}
					}
				}

				// BehaviorInfo_Idn from the joined row decides between updating the existing
				// BehaviorInfo row and inserting a new one.
				int bi = -1;
				if(!dt.Rows[0].IsNull("BehaviorInfo_Idn")) 
				{
					bi = Convert.ToInt32(dt.Rows[0]["BehaviorInfo_Idn"]);
				}

				// The first parameter is the computer idn, which fills the Computer_Idn
				// placeholder in both the UPDATE and the INSERT.
				al.Clear();
				al.Add(idn.ToString());

				if(0 < bi)
				{
					// Update						
					sql = "UPDATE BehaviorInfo SET Computer_Idn = ?, LastContactDate = " + sysdate;
					// Three SET clauses and three parameters are appended for each prefixed
					// instance, in the same order, so placeholders and values stay aligned. For
					// example, one instance with prefix P adds ", P=?, PID=?, PRevision=?"
					// together with its name, its GUID or ID, and its revision.
					foreach (CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.BehaviorInstance behaviorInstance in did.behaviorInstances)
					{
						string prefix = behaviorInstance.GetColumnNamePrefix();
						if (!string.IsNullOrEmpty(prefix))
						{
							sql += ", " + prefix + "=?";
							sql += ", " + prefix + "ID=?";
							sql += ", " + prefix + "Revision=?";
							al.Add(behaviorInstance.Name);
							al.Add(string.IsNullOrEmpty(behaviorInstance.Guid) ? behaviorInstance.ID.ToString() : behaviorInstance.Guid);
							al.Add(behaviorInstance.Revision.ToString());
						}
					}

					// The row key is added last because its placeholder ends the statement.
					sql += " WHERE BehaviorInfo_Idn=?";
					al.Add(bi.ToString());
				}
				else
				{
					// Insert					
					sql = "INSERT INTO BehaviorInfo (Computer_Idn, LastContactDate";
					// Column and value lists are built in parallel. The values start with the idn
					// placeholder and the time function, then get three placeholders for each
					// prefixed instance.
					string sValues = ") VALUES(?, " + sysdate;
					foreach (CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.BehaviorInstance behaviorInstance in did.behaviorInstances)
					{
						string prefix = behaviorInstance.GetColumnNamePrefix();
						if (!string.IsNullOrEmpty(prefix))
						{
							sql += ", " + prefix;
							sql += ", " + prefix + "ID";
							sql += ", " + prefix + "Revision";
							sValues += ",?,?,?";
							al.Add(behaviorInstance.Name);
							al.Add(string.IsNullOrEmpty(behaviorInstance.Guid) ? behaviorInstance.ID.ToString() : behaviorInstance.Guid);
							al.Add(behaviorInstance.Revision.ToString());
						}
					}

					sValues += ")";
					sql += sValues;
				}
				db.ExecuteNonQueryStringParameters(sql, al);
				db.CommitTransaction();
				result = true;
			}

			catch (Exception e) 
			{
				db.RollbackTransaction();
				RollingLog.Log("UpdateComputerRec failed : " + e.ToString());
			}
			return result;
		}

		#endregion

		#region Duplicate device matching

		/// <summary>
		/// Reloads the duplicate-matching switches and the max autofix tries, and empties both
		/// caches so that later lookups go back to the database. Each switch is read in its own try
		/// block. Returns false when an exception escapes the outer block, for example from
		/// GlobalBiz.GetMaxAutofixTries.
		/// </summary>
		public static bool ReadDupSwitchesFromReg()
		{
			try
			{
				lock (_DeviceIDCache)
				{
					_DeviceIDCache.Clear();
				}
				lock (_hipsSettingsCache)
				{
					_hipsSettingsCache.Clear();
				}

				MaxAutofixTries = GlobalBiz.GetMaxAutofixTries();

				KeyValue.KeyValue kv = new KeyValue.KeyValue();
				if(null != kv)
				{
					try
					{
						bMacAddr = (Convert.ToInt32(kv.GetIntValue2(DBCache.idb, "LDINV32", "Remove Duplicates On MAC Address")) != 0);
					}
					catch(Exception) {}
 
					try
					{
						bDeviceName = (Convert.ToInt32(kv.GetIntValue2(DBCache.idb, "LDINV32", "Remove Duplicates On Device Name")) != 0);
					}
					catch(Exception) {}
 
					try
					{
						bANDThem = (Convert.ToInt32(kv.GetIntValue2(DBCache.idb, "LDINV32", "Remove Duplicates AND Together")) != 0);
					}
					catch(Exception) {}

					try
					{
						bUseConnectionAddress = (Convert.ToInt32(kv.GetIntValue2(DBCache.idb, "LDINV32", "Use Connection Address")) != 0);
					}
					catch(Exception) 
					{
						bUseConnectionAddress = false;
					}

					RollingLog.Log("Remove Duplicates on MAC Address: {0}", bMacAddr);				
					RollingLog.Log("Remove Duplicates On Device Name: {0}", bDeviceName);
					RollingLog.Log("Remove Duplicates AND Together:   {0}", bANDThem);
					RollingLog.Log("Use connection Address:           {0}", bUseConnectionAddress);
					RollingLog.Log("Max autofix tries:                {0}", MaxAutofixTries);

				}
			}
			catch (Exception e) 
			{
				RollingLog.Log(e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the idn of a computer whose DEVICENAME and NIC address both match the
		/// upper-cased inputs. Returns -1 when either input is empty, nothing matches or the query
		/// fails.
		/// </summary>
		public static int FindDupeOnDevNameAndMAC(string deviceName, string macAddress)
		{
			int Computer_Idn = -1;

			// Only if we have devicename and mac address
			if(0 < deviceName.Length && 0 < macAddress.Length)
			{
				try 
				{
					CyviViaDatabase db = DBCache.db;
					ArrayList al = new ArrayList();
					al.Add( deviceName.ToUpper() );
					al.Add( macAddress.ToUpper() );
					Computer_Idn = (int) db.ExecuteScalarStringParameters("SELECT a.COMPUTER_IDN FROM COMPUTER a, NETWORKSOFTWARE b WHERE a.computer_idn = b.computer_idn AND a.DEVICENAME = ? AND b.NICADDRESS = ?", -1, al);
				}
				catch (Exception e) 
				{
					RollingLog.Log("FindDupeOnDevNameAndMAC failed : " + e.ToString());
				}
			}
			return Computer_Idn;
		}
		/// <summary>
		/// Exact match on the upper-cased device name; returns -1 for an empty name, no match or an
		/// error.
		/// </summary>
		public static int FindDupeOnDeviceName(string deviceName)
		{
			int Computer_Idn = -1;
			if(0 < deviceName.Length)
			{
				try 
				{
					CyviViaDatabase db = DBCache.db;
					ArrayList al = new ArrayList();
					al.Add( deviceName.ToUpper() );
					Computer_Idn = (int) db.ExecuteScalarStringParameters("SELECT COMPUTER_IDN FROM COMPUTER WHERE COMPUTER.DEVICENAME = ?", -1, al);
				}
				catch (Exception e) 
				{
					RollingLog.Log("FindDupeOnDeviceName failed : " + e.ToString());
				}
			}
			return Computer_Idn;
		}

		/// <summary>
		/// Matches the upper-cased MAC against NETWORKSOFTWARE.NICADDRESS, so only computers with a
		/// NIC row can be found; returns -1 otherwise.
		/// </summary>
		public static int FindDupeOnNicAddress(string macAddress)
		{
			int Computer_Idn = -1;
			if(0 < macAddress.Length)
			{
				try 
				{
					CyviViaDatabase db = DBCache.db;
					ArrayList al = new ArrayList();
					al.Add( macAddress.ToUpper() );
					Computer_Idn = (int) db.ExecuteScalarStringParameters("SELECT a.COMPUTER_IDN FROM COMPUTER a, NETWORKSOFTWARE b WHERE a.COMPUTER_IDN = b.COMPUTER_IDN AND b.NICADDRESS = ?", -1, al);					
				}
				catch (Exception e) 
				{
					RollingLog.Log("FindDupeOnNicAddress failed : " + e.ToString());
				}
			}
			return Computer_Idn;
		}

		/// <summary>
		/// Matches when either the upper-cased stored NIC address or the device name is equal to
		/// the input. The NETWORKSOFTWARE join still requires a NIC row, even for a name match. The
		/// query runs if either input is non-empty.
		/// </summary>
		public static int FindDupeOnNicAddressOrDeviceName(string macAddress, string deviceName)
		{
			int Computer_Idn = -1;
			if (0 < macAddress.Length || 0 < deviceName.Length)
			{
				try 
				{
					CyviViaDatabase db = DBCache.db;
					ArrayList al = new ArrayList();
					al.Add( macAddress.ToUpper() );
					al.Add( deviceName.ToUpper() );
					Computer_Idn = (int) db.ExecuteScalarStringParameters("SELECT a.COMPUTER_IDN FROM COMPUTER a, NETWORKSOFTWARE b WHERE a.COMPUTER_IDN = b.COMPUTER_IDN AND (UPPER(b.NICADDRESS) = ? OR a.DeviceName = ?)", -1, al);
				}
				catch (Exception e) 
				{
					RollingLog.Log("FindDupeOnNicAddressOrDeviceName failed : " + e.ToString());
				}
			}
			return Computer_Idn;
		}	

		/// <summary>
		/// Looks for an existing record by MAC (in NETWORKSOFTWARE and BOUNDADAPTER) or by hostname
		/// (in TCP), and accepts it only if its DEVICEID is UNASSIGNED or AGENTLESS, so an agent
		/// can take over a record created without one. Returns -1 for no inputs, no hit, a hit
		/// owned by another device ID, or an error.
		/// </summary>
		public static int ResolveDeviceIDStage2(DeviceIDDataEx did)
		{
			int Computer_Idn = -1;
			try 
			{
				CyviViaDatabase db = DBCache.db;
				// On SQL Server the table hint reads without taking shared locks; Oracle gets an
				// empty string because it does not accept the hint.
				string ORACLE_WITH_NOLOCK_HINT = db.IsOracle ? "" : " (nolock)";
				String sql = "";
				ArrayList al = new ArrayList();
				// The UNION ALL is assembled only from the inputs present, and parameters are
				// added in placeholder order: the MAC twice, then the hostname. With only a
				// hostname, the statement is just the TCP query with one parameter.
				if (0 < did.macAddress.Length)
				{
					al.Add(did.macAddress);
					al.Add(did.macAddress);
					sql = "SELECT COMPUTER_IDN FROM NETWORKSOFTWARE"+ORACLE_WITH_NOLOCK_HINT+" where NICADDRESS = ? "+
						" UNION ALL SELECT COMPUTER_IDN FROM BOUNDADAPTER"+ORACLE_WITH_NOLOCK_HINT+" WHERE PHYSADDRESS = ?";
				}
				if (0 < did.hostname.Length)
				{
					al.Add(did.hostname);
					if (0 < sql.Length)
					{
						sql = sql + " UNION ALL ";
					}
					sql = sql + "SELECT COMPUTER_IDN FROM TCP"+ORACLE_WITH_NOLOCK_HINT+" WHERE HOSTNAME = ?";
				}

				if (sql.Length == 0)
				{
					return Computer_Idn;
				}

				// The default 0 is returned when nothing matches, which fails the positive check
				// below.
				Computer_Idn = (int) db.ExecuteScalarStringParameters(sql, 0, al);	

				// Now check for agentless... 
				if (0 < Computer_Idn)
				{
					DataTable queryinfo = null;
					al.Clear();
					al.Add(Computer_Idn.ToString());
					sql = "SELECT DEVICEID FROM COMPUTER"+ORACLE_WITH_NOLOCK_HINT+" WHERE COMPUTER_IDN = (?)";
					queryinfo = db.ExecuteDataTableParameters(sql, al);
					string deviceIDcurrent = queryinfo.Rows[0]["DEVICEID"].ToString().TrimEnd();

					// The comparison uses the upper-cased, right-trimmed DEVICEID, so a stored
					// "agentless " still matches.
					if ((deviceIDcurrent.ToUpper().CompareTo("UNASSIGNED") != 0) && (deviceIDcurrent.ToUpper().CompareTo("AGENTLESS") != 0)) 
					{
						Computer_Idn = -1;
					}
					else
					{
						return Computer_Idn;
					}
				}
			}
			catch (Exception e) 
			{
				RollingLog.Log("ResolveDeviceIDStage2 failed : " + e.ToString());
			}
			return -1;
		}

		/// <summary>
		/// Applies the duplicate switches. With AND on, only a match on both name and MAC counts.
		/// Otherwise it tries name-or-MAC when both switches are on and both values are present,
		/// then MAC alone, then name alone, stopping at the first result that is not -1. Returns -1
		/// when all switches are off.
		/// </summary>
		public static int ResolveDeviceIDex(DeviceIDDataEx did)
		{
			int Computer_Idn = -1;
			if(false == bMacAddr && false == bDeviceName && false == bANDThem)
			{
				return Computer_Idn;
			}

			if (bANDThem)
			{
				Computer_Idn = FindDupeOnDevNameAndMAC(did.deviceName, did.macAddress);
			}
			else 
			{
				if(bMacAddr && bDeviceName && 0 < did.deviceName.Length && 0 < did.macAddress.Length)
				{
					Computer_Idn = FindDupeOnNicAddressOrDeviceName(did.macAddress, did.deviceName);
				}
				if(-1 == Computer_Idn && bMacAddr && 0 < did.macAddress.Length)
				{
					Computer_Idn = FindDupeOnNicAddress(did.macAddress);
				}
				if(-1 == Computer_Idn && bDeviceName && 0 < did.deviceName.Length)
				{
					Computer_Idn = FindDupeOnDeviceName(did.deviceName);
				}
			}
			return Computer_Idn;
		}

		/// <summary>
		/// Top-level resolution: the cached or stored device ID first, then the agentless takeover
		/// search, then switch-driven duplicate matching. Only if all three fail, and a debugger is
		/// attached or the ResolveDeviceIDCanInsert setting is nonzero, is a record created;
		/// otherwise the non-positive result is returned with no further updates.
		/// </summary>
		public static int ResolveDeviceID(DeviceIDDataEx did)
		{
			bool shouldUpdateInventory = true;

			int Computer_Idn = ResolveDeviceID(did.deviceID);
			if(0 >= Computer_Idn)
			{
				Computer_Idn = ResolveDeviceIDStage2(did);
				if(0 >= Computer_Idn)
				{
					Computer_Idn = ResolveDeviceIDex(did);
					if (0 >= Computer_Idn)
					{
						if (Debugger.IsAttached || PatchSettings.GetIntValue("ResolveDeviceIDCanInsert", 0) != 0)
						{
							Computer_Idn = CreateNewComputerRec(did);
							// A new record was already fully updated inside CreateNewComputerRec,
							// so the update below is skipped.
							shouldUpdateInventory = false;
						}
						else
							return Computer_Idn;
					}
				}
			}
			if (shouldUpdateInventory)
			{
				// Existing records are updated without inventory, so NIC and TCP rows are left
				// alone and only BehaviorInfo changes.
				UpdateComputerRecord(Computer_Idn, did, false);
			}
			// BehaviorInfo2 is refreshed for the resolved idn, using the database's current time.
			DBBehaviorInfo2.UpdateBehaviorInfo2(DBCache.db.GetDate(), Computer_Idn, did.behaviorInstances);
			return Computer_Idn;
		}

		#endregion

		#region Duplicate junk

		/// <summary>
		/// Cache-first lookup of the COMPUTER row by device ID. Positive results are cached. A miss
		/// or a non-positive cached value goes to the database, and a failed query or a result of 0
		/// is logged and returns -1. The lock is not held during the query, so two threads may both
		/// query and store the same value.
		/// </summary>
		public static int ResolveDeviceID(String DeviceID)
		{
			int Computer_Idn = -1;

			lock(_DeviceIDCache)
			{
				try
				{
					if(_DeviceIDCache.ContainsKey(DeviceID))
					{
						Computer_Idn = (int)_DeviceIDCache[DeviceID];
					}
					if(0 < Computer_Idn)
					{
						return Computer_Idn;
					}
				}
				catch
				{
				}
			}

			try 
			{
				CyviViaDatabase db = DBCache.db;
				ArrayList al = new ArrayList();
				al.Add( DeviceID );
				string ORACLE_WITH_NOLOCK_HINT = db.IsOracle ? "" : " (nolock)";	
				String sql = "SELECT Computer_Idn from Computer"+ORACLE_WITH_NOLOCK_HINT+" where DeviceId = ?";	
				Computer_Idn = (int) db.ExecuteScalarStringParameters(sql, 0, al);	
				if (0 < Computer_Idn)
				{
					lock(_DeviceIDCache)
					{
						_DeviceIDCache[DeviceID] = Computer_Idn;
					}
					return Computer_Idn;
				}
				else
				{
					RollingLog.Log("Error: Failed to resolve device id {0}", DeviceID);
				}
			}
			catch (Exception e) 
			{
				RollingLog.Log("ResolveDeviceID failed : " + e.ToString());
			}
			return -1;
		}

		/// <summary>
		/// Turns a string of single-digit type codes into a comma list for an IN clause, one entry
		/// per character: '1' becomes 9999, other digits are kept, and any non-digit is logged and
		/// dropped. For example, "13x" gives "9999,3". Null, empty or all-invalid input gives an
		/// empty string, which leaves the query unfiltered by type.
		/// </summary>
		private static string FormatTypesStringAsInClause(string types)
		{
			if(null == types || 0 == types.Length)
			{
				return "";
			}

			string ret = "";
			foreach(char c in types)
			{
				if('1' == c)
				{
					ret += "9999,";
				}
				else
				{
					try
					{
						Convert.ToInt32(c.ToString());
						ret += c + ",";
					}
					catch
					{
						RollingLog.Log("FormatTypesAsInClause found invalid type {0} specified in types list {1}", c, types);

					}
				}
			}

			ret = ret.Trim(',');
			if(0 == ret.Length)
			{
				RollingLog.Log("FormatTypesAsInClause found no valid types in list {0}", types);
			}
			return ret;
		}

		/// <summary>
		/// Builds a WHERE fragment that keeps a detection while its patch has not installed
		/// successfully, or while it may be retried. Retry is allowed when the install count is
		/// below the vulnerability's own limit, when that limit is -1, or when the limit is 0 and
		/// the global MaxAutofixTries applies. With a global value of 3, a vulnerability with limit
		/// 0 is retried while NumInstallTries &lt; 3; with -1, such vulnerabilities are never
		/// capped.
		/// </summary>
		private static string GetPatchInstallSucceededFilter()
		{
			string mayRetryDueToMaxAutofixTries;
			if (MaxAutofixTries == -1)
				mayRetryDueToMaxAutofixTries = "v.MaxAutofixTries = 0\r\n";
			else
				mayRetryDueToMaxAutofixTries = string.Format("(v.MaxAutofixTries = 0 AND cv.NumInstallTries < {0})\r\n", MaxAutofixTries); 
			
			string sql = @" AND 
			(
				cv.PatchInstallSucceeded = 0 OR 
				(
					(cv.NumInstallTries < v.MaxAutofixTries OR v.MaxAutofixTries = -1) 
					OR " + mayRetryDueToMaxAutofixTries + @")
			) ";

			return sql;
		}

		/// <summary>
		/// Lists install patches detected on the computer whose vulnerability is set to autofix,
		/// either on the vulnerability itself or through a scope the computer belongs to. The list
		/// is optionally limited to the given types and filtered by install success and tries. Both
		/// placeholders take the same idn, first for the scope subquery and then for
		/// cv.Computer_Idn. Returns null on any error.
		/// </summary>
		public static List<WebPatch> GetAllPatches(int Computer_Idn, string types)
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
				DataTable dt = null;
				string stringInClause = FormatTypesStringAsInClause(types);		
				string typesClause = "";
				if (0 < stringInClause.Length)
				{
					typesClause = string.Format("v.Type in ({0}) AND ", stringInClause);
				}
				string sql = @"SELECT p.UniqueFilename, p.URL, p.Hash, p.Sha1, p.Sha256, p.Commands, p.Patch_Idn, v.Vendor, v.Lang, v.Type, v.PublishDate, v.Title, v.Vul_ID, cv.Patch, p.DiscardPeriodHours from CVDetected cv (nolock), Vulnerability v (nolock), Patch p (nolock) where 
									p.UniqueFileName = cv.Patch AND p.Vulnerability_Idn = v.Vulnerability_Idn AND
									cv.Vulnerability_Idn = v.Vulnerability_Idn AND
									p.Ignore = 0 AND
									(v.AutoFix = 1 OR
										v.Vulnerability_Idn in (Select Vulnerability_Idn from VulCountsScoped vcs (nolock), ScopeComputer sc (nolock) 
										where vcs.Autofix = 1 AND vcs.Scope_Idn = sc.Scope_Idn AND sc.Computer_Idn = ?)) AND " + typesClause + @"cv.Computer_Idn= ? " +
									GetPatchInstallSucceededFilter() +
									@" ORDER BY v.PublishDate, p.Name";

				if(db.IsOracle)
				{
					sql = sql.Replace("(nolock)", ""); // Oracle doesn't like this
				}
				dt = db.ExecuteDataTableP(sql, Computer_Idn, Computer_Idn);

				return WebPatch.GetPatches(dt, WebPatch.CommandsToGet.InstallCommands);
			}

			catch (Exception e) 
			{
				RollingLog.Log("Failed to GetAllPatches : {0}", e.ToString());
				return null;
			}
		}

		/// <summary>
		/// Returns uninstall data for a patch only when the computer's cached scan results show it
		/// as detected (PDYes) under that exact, case-sensitive name; the vulnerability idn is
		/// looked up from the result's Vul_ID and language. An empty WebPatch means not detected or
		/// not in the database, while null means an exception occurred. When a patch is found, its
		/// title is wrapped in the localized remove-patch format.
		/// </summary>
		public static WebPatch GetPatchUninstallInfo(int computer_Idn, string patchName, string guid = null)
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
				DataTable dt = null;
				// EASILY the ugliest part of the Web SUS implementation.
				CVResults results = CVResults.Find(computer_Idn);
				if (results == null)
				{
					return WebPatch.NewEmpty();
				}

				foreach(CVResult res in results.EntriesTable.Values) // Filter results for our target
				{
					if(res.PatchDetected == Vulnerability.PatchDetectedEnum.PDYes &&
						patchName.CompareTo(res.Patch) == 0)	// We found our vendor/title info, so get our uninstall command
					{
						ArrayList al = new ArrayList();
						al.Add(patchName);
						al.Add(VulnerabilityCache.LookupIdn(res.Vul_ID, res.Lang));
						string sql = @"SELECT p.UniqueFilename, p.URL, p.Hash, p.Sha1, p.Sha256, p.Commands, p.Patch_Idn, v.Vendor, v.Lang, v.Type, v.Title, v.Vul_ID, p.DiscardPeriodHours from Vulnerability v (nolock), Patch p (nolock) where 
											p.Vulnerability_Idn = v.Vulnerability_Idn AND
											p.UniqueFilename = ? AND v.Vulnerability_Idn = ?";
						// The optional GUID narrows the match to one Patch row; its parameter is
						// added last to match the placeholder order.
						if (guid != null)
						{
							al.Add(guid);
							sql += " AND p.Guid = ?";
						}
						if(db.IsOracle)
						{
							sql = sql.Replace("(nolock)", ""); // Oracle doesn't like this
						}
						dt = db.ExecuteDataTableP(sql, al.ToArray());
						List<WebPatch> foundPatch = WebPatch.GetPatches(dt, WebPatch.CommandsToGet.UninstallCommands);
						if(foundPatch.Count == 0)					// Not found in database, send back empty
						{
							return WebPatch.NewEmpty();
						}
						else
						{
							foundPatch[0].Title = string.Format(PatchResources.GetString("Remove_patch"), foundPatch[0].Title);
							return foundPatch[0];
						}
					}
				}
				return WebPatch.NewEmpty();		// Patch not even detected on device, send back empty
			}
			catch (Exception e) 
			{
				RollingLog.Log("Failed to GetPatchUninstallInfo : {0}", e.ToString());
				return null;
			}
		}

		/// <summary>
		/// Depth-first walk that adds the group and all its descendant custom groups as strings;
		/// negative idns are added but not expanded. A query failure at one level is logged, and
		/// the groups gathered so far are kept.
		/// </summary>
		private static void RecurseGroups(int groupIdn, ref ArrayList groupIdnList)
		{
			groupIdnList.Add(groupIdn.ToString());

			if (0 > groupIdn) return; // One of our special groups
			
			RollingLog.Log("RecurseGroups, adding {0}", groupIdn);

			try 
			{
				DataTable dt = null;
				CyviViaDatabase db = DBCache.db;
				ArrayList al = new ArrayList();
				al.Add( groupIdn );

				dt = db.ExecuteDataTableP("SELECT cg.CustomGroup_Idn\r\n\t\t\t\t\t\t\t\tFROM CustomGroup cg\r\n\t\t\t\t\t\t\t\tWHERE cg.ParentCustomGroup_Idn = ?", al.ToArray());

				foreach(DataRow dr in dt.Rows)
				{
					RecurseGroups(Convert.ToInt32(dr["CustomGroup_Idn"]), ref groupIdnList);
				}

			}
			catch (Exception e) 
			{
				RollingLog.Log("Failed in RecurseGroups : {0}", e.ToString());
			}
		}

		/// <summary>
		/// Resolves a group idn or GUID, expands it with all its subgroups, and joins them into a
		/// comma list such as "5,8,12" for GetAllPatchesForGroup. A negative special id stays a
		/// single entry, such as "-1".
		/// </summary>
		public static List<WebPatch> GetPatchesForGroup(int Computer_Idn, string sGroupID, bool autofixOnly)
		{
			ArrayList arrIDs = new ArrayList();			
			int groupIdn = ECustomGroup.GetGroupIdnFromPossibleGuid(sGroupID);
			string customGroups = "";

			RecurseGroups(groupIdn, ref arrIDs);

			foreach(string ID in arrIDs)
			{
				customGroups = customGroups + ID + ",";
			}
			customGroups = customGroups.TrimEnd(new char[]{','});

			return GetAllPatchesForGroup(Computer_Idn, customGroups, autofixOnly);
		}

		// GroupID must be in the form "1,2,3,4,"
		// We have also overloaded this function to accept "-1" for the
		// vulnerability alerts, which are not in customgroupvuln
		private static List<WebPatch> GetAllPatchesForGroup(int Computer_Idn, string GroupID, bool autofixOnly)
		{
			// An empty list returns null, the same result as an error.
			if (0 == GroupID.Length)
			{
				return null;
			}

			try 
			{
				CyviViaDatabase db = DBCache.db;
				DataTable dt = null;
				string installOrderWhatToSelect = "";
				string installOrderFromWhat = "";
				string installOrderClause = "";
				string installOrderOrderBy = "";
				// With autofixOnly false there is one placeholder, the computer idn. autofixOnly
				// adds the scope subquery, whose placeholder comes after cv.Computer_Idn in the
				// SQL, so the idn is passed twice.
				object[] parameters = new object[] {Computer_Idn};

				if(autofixOnly)
				{
					parameters = new object[] {Computer_Idn, Computer_Idn};
					installOrderClause += GetPatchInstallSucceededFilter();
					// This string fills the {3} slot after cv.Computer_Idn and holds the autofix
					// scope condition, not an ORDER BY.
					installOrderOrderBy = @"AND (v.Autofix = 1 OR
							v.Vulnerability_Idn in (Select Vulnerability_Idn from VulCountsScoped vcs (nolock), ScopeComputer sc (nolock) 
							where vcs.Autofix = 1 AND vcs.Scope_Idn = sc.Scope_Idn AND sc.Computer_Idn = ?)) ";
				}

				string orderBy = "";

				// As a performance enhancement, we have two hard-coded, special groups, 
				//    one for alerts (pre-Shavano DTlResults) and one for compliance.
				//    it's a lie though, so just ignore the actual ID stuff.
				if (GroupID.StartsWith("-"))
				{
					if (GroupID == "-1")
					{
						installOrderClause += "AND v.Alert = 1";
					}
					else if (GroupID == "-2")
					{
						installOrderClause += "AND v.Compliance = 1";
					}
					else
					{
						throw (new Exception(string.Format("Unknown special group id in GetAllPatchesForGroup: {0}", GroupID)));
					}
				}
				else
				{
					// For real groups the InstallOrder column is selected, CustomGroupVuln is
					// joined, and results sort by it before publish date. The group list is placed
					// directly into the SQL text, so it has to be a comma list of numbers.
					installOrderWhatToSelect = ", cgv.InstallOrder";
					installOrderFromWhat = ", CustomGroupVuln cgv";
					installOrderClause += string.Format("AND cgv.Member_Idn = v.Vulnerability_Idn AND cgv.CustomGroup_Idn in ({0})", GroupID);
					orderBy = "cgv.InstallOrder," ;
				}

				string sql = string.Format(@"SELECT p.UniqueFilename, p.URL, p.Hash, p.Sha1, p.Sha256, p.Commands, p.Patch_Idn, v.Vendor, v.Lang, v.Type, v.PublishDate, v.Title, v.Vul_ID, cv.Patch{0}, p.DiscardPeriodHours 
											FROM CVDetected cv (nolock), Vulnerability v (nolock), Patch p (nolock) {1}
											WHERE p.UniqueFileName = cv.Patch AND p.Vulnerability_Idn = v.Vulnerability_Idn
											{2}
											AND cv.Vulnerability_Idn = v.Vulnerability_Idn
											AND p.Ignore = 0
											AND cv.Computer_Idn= ?
											{3}
											ORDER by {4}v.PublishDate,p.Name",
																		installOrderWhatToSelect,
																		installOrderFromWhat,
																		installOrderClause,
																		installOrderOrderBy,
																		orderBy);

				if(db.IsOracle)
				{
					sql = sql.Replace("(nolock)", ""); // Oracle doesn't like this
				}
				dt = db.ExecuteDataTableP(sql, parameters );

				return WebPatch.GetPatches(dt, WebPatch.CommandsToGet.InstallCommands);
			}

			catch (Exception e) 
			{
				RollingLog.Log("Failed in GetPatchesForGroup : {0}", e.ToString());
				return null;
			}
		}

		/// <summary>
		/// Lists detected install patches for the computer. If the argument is "all" (any case),
		/// every one is returned; otherwise only those whose Vul_ID or GUID appears in the list,
		/// which may be separated by ';' or ','. Each id is bound twice, once per IN list, so "A;B"
		/// gives the parameters idn, A, B, A, B. Returns null on error.
		/// </summary>
		public static List<WebPatch> GetPatchesForVulnerability(int Computer_Idn, string VulnerabilityIDs)
		{
			try 
			{
				CyviViaDatabase db = DBCache.db;
				DataTable dt = null;
				ArrayList al = new ArrayList();
				al.Add( Computer_Idn );
				string whereVuls = "";
				string[] vuls = VulnerabilityIDs.Split(new char[]{';', ','});

				if(VulnerabilityIDs.ToLower() != "all")
				{
					string qmarks = "";
					ArrayList values = new ArrayList();
					foreach (string vul in vuls)
					{
						al.Add(vul);
						values.Add(vul);
						if(0 < qmarks.Length)
						{
							qmarks += ",";
						}
						qmarks += "?";
					}
					al.AddRange(values);
					whereVuls = string.Format("AND (v.Vul_Id in ({0}) OR v.Guid in ({0}))", qmarks);
				}

				string sql = string.Format(
					@"SELECT p.UniqueFilename, p.URL, p.Hash, p.Sha1, p.Sha256, p.Commands, p.Patch_Idn, v.Vendor, v.Lang, v.Type, v.Title, v.Vul_ID, v.PublishDate, cv.Patch, p.DiscardPeriodHours from CVDetected cv (nolock), Vulnerability v (nolock), Patch p (nolock) where 
												p.UniqueFileName = cv.Patch AND p.Vulnerability_Idn = v.Vulnerability_Idn AND
												p.Ignore = 0 AND
												cv.Vulnerability_Idn = v.Vulnerability_Idn AND 
												cv.Computer_Idn= ?
												{0}
												ORDER by v.PublishDate, p.Name", whereVuls);

				if(db.IsOracle)
				{
					sql = sql.Replace("(nolock)", ""); // Oracle doesn't like this
				}
				dt = db.ExecuteDataTableP(sql, al.ToArray() );
				RollingLog.Log("GetPatchesForVulnerability for computer idn {0} had sql '{1}'", Computer_Idn, sql);
				RollingLog.Log("Parameter: {0}", al[0]);
				RollingLog.Log("Number of rows in results: {0}", dt.Rows.Count);

				List<WebPatch> ret = WebPatch.GetPatches(dt, WebPatch.CommandsToGet.InstallCommands);
				return ret;
			}

			catch (Exception e) 
			{
				RollingLog.Log("Failed to GetPatchesForVulnerability : {0}", e.ToString());
				return null;
			}
		}
		#endregion

		/// <summary>
		/// Counts detections on this computer for vulnerabilities flagged as compliance; the
		/// computer is compliant only when that count is 0 or less. Any error yields false, so a
		/// failed query reports the computer as non-compliant.
		/// </summary>
		public static bool IsCompliant(int computerIdn)
		{
			try
			{
				ArrayList parms = new ArrayList();
				parms.Add(computerIdn.ToString());
	
				CyviViaDatabase db = DBCache.db;

				string sql = @"select count(v.vulnerability_Idn) from vulnerability v (nolock), CVDetected cv (nolock)
									WHERE v.Compliance = 1 AND cv.Computer_Idn = ? AND v.Vulnerability_Idn = cv.Vulnerability_Idn";

				if(db.IsOracle)
				{
					sql = sql.Replace("(nolock)", ""); // Oracle doesn't like this
				}
				int nonComplianceCount = (int) db.ExecuteScalarStringParameters(sql, 0, parms);

				return 0 >= nonComplianceCount;
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
				return false;
			}
		}
	}
	#endregion
}
