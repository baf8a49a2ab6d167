/*
 * Keeps one PROV_PXE_CONFIG row per device, keyed by COMPUTER_IDN, which holds the task, boot
 * image and script the device boots with. It also reads the device's MAC addresses from the
 * inventory tables. Each of these runs a single `?`-parameterised statement through OleDbHelper.
 */
using System;
using System.Collections;
using System.Data;

namespace CyviVia.Provisioning.Data
{
	/// <summary>A device set to boot from PXE for a task: its boot image and script (a row of PROV_PXE_CONFIG).</summary>
	public class PXEConfig
	{
		public int ComputerIdn { get; private set; }
		public string ComputerName { get; private set; }
		public int LdTaskIdn { get; private set; }
		public string ImageName { get; private set; }
		public string ScriptName { get; private set; }

		public static PXEConfig Get(int computerIdn)
		{
			// The LEFT JOIN still finds the config when the device has no Computer row. DEVICENAME
			// is then NULL and reads as an empty string. The result is null when the device has no
			// config.
			return ProvisioningTable.ReadOne(r => new PXEConfig
			{
				ComputerIdn = OleDbHelper.Int(r, "COMPUTER_IDN"),
				ComputerName = OleDbHelper.Str(r, "DEVICENAME"),
				LdTaskIdn = OleDbHelper.Int(r, "LD_TASK_IDN"),
				ImageName = OleDbHelper.Str(r, "IMAGE_NAME"),
				ScriptName = OleDbHelper.Str(r, "SCRIPT_NAME")
			}, "SELECT p.*, c.DeviceName AS DEVICENAME FROM PROV_PXE_CONFIG p LEFT JOIN Computer c ON c.Computer_Idn = p.COMPUTER_IDN WHERE p.COMPUTER_IDN = ?", computerIdn);
		}

		public static int[] GetAllComputerIdnValues()
		{
			return _ProvisioningBaseTable.Ints("SELECT COMPUTER_IDN FROM PROV_PXE_CONFIG ORDER BY COMPUTER_IDN");
		}

		public static bool InsertRow(int computerIdn, int ldTaskIdn, string imageName, string scriptName)
		{
			// True only when exactly one row was written.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"INSERT INTO PROV_PXE_CONFIG (COMPUTER_IDN, LD_TASK_IDN, IMAGE_NAME, SCRIPT_NAME) VALUES (?, ?, ?, ?)",
				computerIdn, ldTaskIdn, imageName, scriptName) == 1;
		}

		public static bool DeleteRow(int computerIdn)
		{
			// True when at least one row was removed. False when the device had no config.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text, "DELETE FROM PROV_PXE_CONFIG WHERE COMPUTER_IDN = ?", computerIdn) > 0;
		}

		public static bool IsConfiguredToPxeBoot(int computerIdn)
		{
			// The count comes back as an object of the provider's numeric type, so it is converted
			// before the comparison.
			return Convert.ToInt32(OleDbHelper.ExecuteScalar("SELECT count(*) FROM PROV_PXE_CONFIG WHERE COMPUTER_IDN = ?", computerIdn)) > 0;
		}
	}

	/// <summary>What the inventory knows of a device's network cards.</summary>
	public static class ComputerInfo
	{
		/// <summary>The device's MAC addresses (its bound adapters, then its network cards), without repeats.</summary>
		public static ArrayList GetMACAddresses(int computerIdn)
		{
			var list = new ArrayList();
			// The Idn is passed twice, once for each `?` in the two halves of the UNION ALL. UNION
			// ALL keeps duplicates, and the loop below drops them.
			using (IDataReader r = OleDbHelper.ExecuteReader(
				"SELECT PhysAddress FROM BoundAdapter WHERE Computer_Idn = ? AND PhysAddress IS NOT NULL UNION ALL SELECT NicAddress FROM NetworkSoftware WHERE Computer_Idn = ? AND NicAddress IS NOT NULL",
				computerIdn, computerIdn))
				while (r.Read())
				{
					// NULL reads as empty and spaces are trimmed, so blank entries are skipped.
					// Contains compares strings exactly, so "AA-BB" and "aa-bb" are both kept.
					string mac = OleDbHelper.StringHelper(r, 0).Trim();
					if (mac.Length > 0 && !list.Contains(mac))
						list.Add(mac);
				}
			return list;
		}
	}
}
