/*
 * Holds one row of the ClientDecryptStatus table, the outcome of a client's decryption with a
 * named key, and builds, saves and logs it. Loading uses a left outer join from Computer, so a
 * known device is found even before it has a status row. GetClientDecryptStatus returns the status
 * stored in the web session or builds a new one from the result code, stores it in the session,
 * saves it and, when ClientAuthStatus asks, also writes a PatchHistory entry. Save first fills in
 * the row ID and computer number from the database.
 */
using System;
using System.Collections.Generic;
using System.Web;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class ClientDecryptStatus : DBSaveable
	{
		[EColumn]
		public int Computer_Idn = 0;
		/// <summary>
		/// Filled from the Computer table in the select and marked as a view column.
		/// </summary>
		[EColumn(isViewColumn: true)]
		public string DeviceID = null;
		[EColumn]
		public string Keyname = null;
		[EColumn]
		public bool DecryptSucceeded = false;
		[EColumn]
		public ClientDecryptStatusEnum DecryptResult_ID = ClientDecryptStatusEnum.Unknown;
		[EColumn]
		public DateTime? DecryptDate = null;

		/// <summary>
		/// Ends in WHERE so each loader appends one parameterized condition.
		/// </summary>
		const string selectStatement =
			@"Select cds.ClientDecryptStatus_Idn, cds.Keyname, cds.DecryptSucceeded, cds.DecryptDate,
				c.DeviceID, c.Computer_Idn from Computer c 
				LEFT OUTER JOIN ClientDecryptStatus cds on c.Computer_Idn = cds.Computer_Idn 
				WHERE ";

		public static ClientDecryptStatus LoadWithDeviceID(string deviceID)
		{
			// Only the first matching row is used; no match gives null.
			List<ClientDecryptStatus> statusList = DB.Load<ClientDecryptStatus>(selectStatement + "c.DeviceID = ?", DBLoadSaveLevel.Everything, deviceID);

			if (statusList == null || statusList.Count == 0)
			{
				return null;
			}
			return statusList[0];
		}

		public static ClientDecryptStatus LoadWithComputerIdn(int id)
		{
			List<ClientDecryptStatus> statusList = DB.Load<ClientDecryptStatus>(selectStatement + "c.Computer_Idn = ?", DBLoadSaveLevel.Everything, id);

			if (statusList == null || statusList.Count == 0)
			{
				return null;
			}
			return statusList[0];
		}

		/// <summary>
		/// Stays -1 until set; Save treats zero or less as not yet known.
		/// </summary>
		private int _id = -1;
		public int ID
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		public ClientDecryptStatus()
		{
		}

		public bool Save()
		{
			// At least one way to find the computer is needed.
			if (Computer_Idn <= 0 && string.IsNullOrEmpty(DeviceID))
			{
				RollingLog.Log("Cannot save ClientDecryptStatus without computer idn or device ID");
				return false;
			}

			// If either the row ID or the computer number is missing, both are taken from the row
			// found by computer number, or by device ID when there is none; a status with only
			// DeviceID set thus gets its computer's Computer_Idn and existing row ID.
			if (ID <= 0 || Computer_Idn <= 0)
			{
				ClientDecryptStatus statusInDB;
				if (Computer_Idn > 0)
				{
					statusInDB = LoadWithComputerIdn(Computer_Idn);
				}
				else
				{
					statusInDB = LoadWithDeviceID(DeviceID);
				}
				if (statusInDB == null)
				{
					RollingLog.Log("ClientDecryptStatus.Save: Unable to find computer with device id: {0}", DeviceID);
					return false;
				}

				this.ID = statusInDB.ID;
				Computer_Idn = statusInDB.Computer_Idn;
			}

			// True when DB.Save returns a positive number.
			return (DB.Save(this) > 0);
		}

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
		}

		public string TableName
		{
			get
			{
				return "ClientDecryptStatus";
			}
		}
		public string IDColumnName
		{
			get
			{
				return "ClientDecryptStatus_Idn";
			}
		}

		public static ClientDecryptStatus GetClientDecryptStatus(HttpContext context, int computerIdn, string keyname, ClientDecryptStatusEnum decryptResultId, bool cacheCredentials = true)
		{
			string deviceID = ClientAuthStatus.ComputerIdnToDeviceID(computerIdn);

			return GetClientDecryptStatus(context, ClientAuthStatus.ComputerIdnToDeviceID(computerIdn), keyname, decryptResultId, cacheCredentials);
		}
		public static ClientDecryptStatus GetClientDecryptStatus(HttpContext context, string deviceID, string keyname, ClientDecryptStatusEnum decryptResultId, bool cacheCredentials = true)
		{
			ClientDecryptStatus status;

			// With caching on, a status already in the session is returned as is, even if the key
			// name or result passed in differ; with caching off the stored one is removed and a
			// new one built.
			if (context.Session != null)
			{
				if (cacheCredentials)
				{
					status = context.Session["ClientDecryptStatus"] as ClientDecryptStatus;
					if (status != null)
					{
						return status;
					}
				}
				else
				{
					context.Session.Remove("ClientDecryptStatus");
				}
			}

			status = new ClientDecryptStatus();
			status.DeviceID = deviceID;
			status.Keyname = keyname;
			status.DecryptResult_ID = decryptResultId;
			// Any result code above zero counts as success; zero and below count as failure.
			status.DecryptSucceeded = ((ClientDecryptStatusEnum)0) < status.DecryptResult_ID;
			status.DecryptDate = DateTime.Now;
			if (context.Session != null)
			{
				context.Session.Add("ClientDecryptStatus", status);
			}
			// The status is returned whether or not Save succeeds; a successful Save fills in
			// Computer_Idn, which the history entry below uses.
			status.Save();

			status.LogDebug();

			if (ClientAuthStatus.LogEnhancedSecurityStatusInPatchHistory)
			{
				PatchHistory item = new PatchHistory();
				if (status.DecryptSucceeded)
				{
					item.ActionCode = ActionCodeEnum.IS_DECRYPT_SUCCEEDED;
				}
				else
				{
					item.ActionCode = ActionCodeEnum.IS_DECRYPT_FAILED;
				}
				item.Type = VulnerabilityType.TypeLastTypePlusOne;
				item.Computer_Idn = status.Computer_Idn;
				item.ActionDate = DateTime.Now;
				item.Message = GetMessage(status.DecryptResult_ID, status.Keyname);
				item.Save();
				RollingLog.LogDebug(item.ToString());
			}

			return status;
		}

		private static string GetMessage(ClientDecryptStatusEnum result, string keyname)
		{
			string message;

			// Only KeyNotFound gets its own text; every other result shares one message.
			if (result == ClientDecryptStatusEnum.KeyNotFound)
			{
				message = string.Format(DataStrings.Text_DecryptKeyNotFound, keyname);
			}
			else
			{
				message = string.Format(DataStrings.Text_DecryptKey, keyname);
			}

			return message;
		}

		public void LogDebug()
		{
			RollingLog.LogDebug("ClientDecryptStatus: Computer_Idn: {0}, DeviceID: {1}, Keyname: {2}, DecryptSucceeded: {3}, DecryptResult_ID: {4}({5}), DecryptDate: {6}",
				Computer_Idn, DeviceID, Keyname, DecryptSucceeded, (int)DecryptResult_ID, DecryptResult_ID.ToString(), this.DecryptDate);
		}
	}
}
