/*
 * Works out and records how a web client authenticated with its client certificate, keyed by
 * device. GetClientAuthStatusEx is the entry point. It reuses a status held in the ASP.NET
 * session, or builds a new one. To build one, it takes the device ID from the certificate subject
 * and classifies the certificate with GetClientCertResult or GetClientCertResultEx. It then stores
 * the result in the session, saves it through Save and, when enabled, writes a PatchHistory entry.
 * Save uses the Computer-based select to fill in a missing ID or Computer_Idn. Two static caches
 * live for the whole process: the registry IgnoreIsLocal flag and the combined text of the
 * key-folder .crt files.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Data;
using Microsoft.Win32;
using System.Web;
using System.Security.Cryptography.X509Certificates;

namespace CyviVia.ManagementSuite.Data
{
	public class ClientAuthStatus : DBSaveable
	{
		/// <summary>
		/// Save needs either this value above zero or a non-empty DeviceID; when it is zero or
		/// less, Save resolves it from DeviceID.
		/// </summary>
		[EColumn]
		public int Computer_Idn;

		/// <summary>
		/// Filled from the O= part of the client certificate subject, and used to look up
		/// BrokerCert rows.
		/// </summary>
		[EColumn(true)]
		public string DeviceID;

		/// <summary>
		/// Filled by the select through the alias on ClientAuthStatusEnum.DisplayName, not set by
		/// the check methods.
		/// </summary>
		[EColumn(true)]
		public string CertResult;

		[EColumn]
		public bool   AuthRequired;

		[EColumn]
		public bool   AuthSucceeded;

		/// <summary>
		/// Outcome of the certificate check; when logging to patch history, a negative value with
		/// AuthRequired false and AuthSucceeded true is logged as would-have-failed.
		/// </summary>
		[EColumn]
		public IISClientCertResult CertResult_ID;

		[EColumn]
		public DateTime? AuthDate;

		/// <summary>
		/// A value of -1 (or anything at or below zero) makes Save look up the existing row before
		/// writing.
		/// </summary>
		private int _id = -1;

		public ClientAuthStatus()
		{
			this.CertResult_ID = IISClientCertResult.CertStatusUnknown;
		}

		/// <summary>
		/// The query starts from Computer with LEFT OUTER JOINs, so a computer with no
		/// ClientAuthStatus row still returns a row; that lets Save learn Computer_Idn for a device
		/// seen for the first time. It ends in "WHERE " so callers append one condition with a ?
		/// parameter.
		/// </summary>
		private const string selectStatement = @"Select cas.ClientAuthStatus_Idn, cas.AuthRequired, cas.AuthSucceeded, cas.AuthDate, cas.CertResult_ID,
				c.DeviceID, c.Computer_Idn, cse.DisplayName as CertResult from Computer c 
				LEFT OUTER JOIN ClientAuthStatus cas on c.Computer_Idn = cas.Computer_Idn 
				LEFT OUTER JOIN ClientAuthStatusEnum cse on cas.CertResult_ID = cse.CertResult_ID
				WHERE ";

		/// <summary>
		/// Returns only the first matching row, and null when nothing matches.
		/// </summary>
		public static ClientAuthStatus LoadWithDeviceID(string deviceID)
		{
			var data = DB.Load<CyviVia.ManagementSuite.Data.ClientAuthStatus>(selectStatement + "c.DeviceID = ?", DBLoadSaveLevel.Everything, deviceID);

			if (data == null || data.Count == 0) return null;

			return data[0];
		}

		public static ClientAuthStatus LoadWithComputerIdn(int id)
		{
			var data = DB.Load<CyviVia.ManagementSuite.Data.ClientAuthStatus>(selectStatement + "c.Computer_Idn = ?", DBLoadSaveLevel.Everything, id);

			if (data == null || data.Count == 0) return null;

			return data[0];
		}

		public int   ID { get { return _id; } set { _id = value; } }
		public string TableName { get { return "ClientAuthStatus"; } }
		public string IDColumnName { get { return "ClientAuthStatus_Idn"; } }

		/// <summary>
		/// The value is cached under a core-data key; when the patch setting is absent it defaults
		/// to 1, so the getter returns true. The setter updates both the cache and the stored
		/// setting, so later reads agree.
		/// </summary>
		public static bool LogEnhancedSecurityStatusInInventory
		{
			get
			{
				return DBCache.GetCoreDataItem<bool>("LogEnhancedSecurityStatusInInventory", () => { return PatchSettings.GetIntValue("LogEnhancedSecurityStatusInInventory", 1) == 1; }, 2);
			}
			set
			{
				DBCache.SetCoreDataItem("LogEnhancedSecurityStatusInInventory", value, 2);
				PatchSettings.SetIntValue("LogEnhancedSecurityStatusInInventory", value ? 1 : 0);
			}
		}

		/// <summary>
		/// Gates the PatchHistory write at the end of GetClientAuthStatusEx; same caching and
		/// default-true rule as the inventory flag.
		/// </summary>
		public static bool LogEnhancedSecurityStatusInPatchHistory
		{
			get
			{
				return DBCache.GetCoreDataItem<bool>("LogEnhancedSecurityStatusInPatchHistory", () => { return PatchSettings.GetIntValue("LogEnhancedSecurityStatusInPatchHistory", 1) == 1; }, 2);
			}
			set
			{
				DBCache.SetCoreDataItem("LogEnhancedSecurityStatusInPatchHistory", value, 2);
				PatchSettings.SetIntValue("LogEnhancedSecurityStatusInPatchHistory", value ? 1 : 0);
			}
		}

		/// <summary>
		/// Returns false without writing when neither identifier is set, or when the lookup finds
		/// no computer; otherwise it reports whether DB.Save affected a row.
		/// </summary>
		public bool Save()
		{
			if (Computer_Idn <= 0 && string.IsNullOrEmpty(DeviceID))
			{
				RollingLog.Log("Cannot save ClientAuthStatus without computer idn or device ID");
				return false;
			}
			// A lookup runs even when ID is known, if Computer_Idn is missing; Computer_Idn is
			// preferred as the key, and DeviceID is used only when it is absent.
			if(ID <= 0 || Computer_Idn <= 0)
			{
                ClientAuthStatus existingEntry;
                // It's possible we are only passed in the DeviceID since that is all we have sometimes.
                // We need to get the Computer_Idn to self register with the database
                if (Computer_Idn>0)
                {
                    existingEntry = ClientAuthStatus.LoadWithComputerIdn(Computer_Idn);
                }
                else
                {
                    existingEntry = ClientAuthStatus.LoadWithDeviceID(DeviceID);
                }
				if (existingEntry == null)
				{
					RollingLog.Log("ClientAuthStatus.Save: Unable to find computer with device id: {0}", DeviceID);
					return false;
				}
				// Both values are copied from the loaded row, so the save targets that computer's
				// existing record.
				ID = existingEntry.ID;
				Computer_Idn = existingEntry.Computer_Idn;
			}

			return DB.Save(this) > 0;
		}

		#region DBSaveable Members

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
		}

		#endregion

		/// <summary>
		/// Tri-state cache: null means the registry has not been read yet; after the first call it
		/// stays true or false for the life of the process.
		/// </summary>
		private static bool? _shouldIgnoreIsLocal = null;
		/// <summary>
		/// Returns false for every request when the IgnoreIsLocal registry value is nonzero, so
		/// local callers get the full certificate check; otherwise it returns the request's own
		/// IsLocal. For example, IgnoreIsLocal = 1 gives false even for a loopback request.
		/// </summary>
		public static bool IsClientLocal(HttpContext context)
		{
			if (_shouldIgnoreIsLocal == null)
			{
				// Set before the read, so a missing key, a missing value or a read error leaves
				// local detection on, and the registry is not tried again.
				_shouldIgnoreIsLocal = false;
				try
				{
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CyviVia\ManagementSuite\ServerAuthentication", false))
					{
						if (key != null)
						{
							object val = key.GetValue("IgnoreIsLocal");
							if (val != null)
							{
								_shouldIgnoreIsLocal = (Convert.ToInt32(val)) != 0;
								if (_shouldIgnoreIsLocal.Value)
								{
									RollingLog.Log("Treating local connections as if they are remote (require SSL when in secure mode)"); 
								}
							}
						}
					}
				}
				catch { }
			}

			if (_shouldIgnoreIsLocal.Value)
			{
				return false;
			}

			return context.Request.IsLocal;
		}

		/// <summary>
		/// Turns the computer number into a device ID through the cached lookup, then delegates to
		/// the string overload.
		/// </summary>
		public static ClientAuthStatus GetClientAuthStatus(System.Web.HttpContext context, int computerIdn, bool cacheCredentials=true)
		{
			string deviceID = ComputerIdnToDeviceID(computerIdn);
			return GetClientAuthStatus(context, ComputerIdnToDeviceID(computerIdn), cacheCredentials);
		}

		/// <summary>
		/// Get the device ID from the database.
		/// </summary>
		/// <param name="computerIdn">Computer_Idn</param>
		/// <returns>the device ID or null</returns>
		public static string GetDeviceID(int computerIdn)
		{
			DataRow row = DBCache.db.ExecuteRowP("Select deviceID from computer where Computer_Idn = ?", computerIdn);
			if (row == null)
				return null;
			return row.GetString("DeviceID");
		}

		/// <summary>
		/// Helper function to convert the computer Idn to deviceID.
		/// </summary>
		/// <param name="computerIdn">computer Idn</param>
		/// <returns>the device id (or null if not found)</returns>
		public static string ComputerIdnToDeviceID(int computerIdn)
		{
			// Cache key is per computer, e.g. "computerIdnToDeviceID:42"; a null or empty result
			// is logged and returned as null.
			string deviceID = DBCache.GetCoreDataItem<string>("computerIdnToDeviceID:" + computerIdn.ToString(), () => { return GetDeviceID(computerIdn);}, 10);
			if (String.IsNullOrEmpty(deviceID))
			{
				RollingLog.Log("ComputerIdnToDeviceID - failed to resolve Computer idn {0}", computerIdn);
				return null;
			}
			return deviceID;
		}

        /// <summary>
        /// Together with certStringsCombined, this holds the one-time load of key-folder
        /// certificates made by GetCoreCertStrings.
        /// </summary>
        static bool bFirstTimeIn = true;
        static string certStringsCombined = "";

        /// <summary>
        /// Returns null when the request carries no certificate bytes, and "" when the subject has
        /// no O= part or parsing throws. For example, the subject "CN=host, O=ABC123" yields
        /// "ABC123".
        /// </summary>
        public static string GetDeviceIDFromContextCertificate(HttpContext context)
        {
            string certificate = Convert.ToBase64String(context.Request.ClientCertificate.Certificate);
            if (string.IsNullOrEmpty(certificate))
            {
                return null;
            }

            string deviceId = "";
            try
            {
                byte[] certificateBytes = System.Text.Encoding.ASCII.GetBytes(certificate);
                X509Certificate cert = new X509Certificate();
                cert.Import(certificateBytes);
                string[] vals = cert.Subject.Split(',');
                foreach (string s in vals)
                {
                    // After splitting on commas, every component but the first keeps its leading
                    // space, so both forms are checked and the first O= found wins.
                    if (s.StartsWith(" O="))
                    {
                        deviceId = s.Substring(3);
                        break;
                    }
                    else if (s.StartsWith("O="))
                    {
                        deviceId = s.Substring(2);
                        break;
                    }
                }
            }
            catch { }

            return deviceId;
        }
		/// <summary>
		/// With a session and cacheCredentials, a stored status is returned at once. The exception
		/// is when local security is required and the stored result came from the local bypass;
		/// that forces a fresh check, since the Ex path never bypasses local clients. With
		/// cacheCredentials false, the stored entry is removed so the new result replaces it.
		/// </summary>
		public static ClientAuthStatus GetClientAuthStatusEx(HttpContext context, string deviceID, bool bRequireLocalSecurity, bool cacheCredentials=true)
		{
			ClientAuthStatus status;
			if (context.Session != null)
			{
				if (cacheCredentials)
				{
					status = context.Session["ClientAuthStatus"] as ClientAuthStatus;
					if (status != null && !(bRequireLocalSecurity && status.CertResult_ID == IISClientCertResult.CertNotNeeded_ClientIsLocal)) { return status; } // Note that making changes to the DB will not be reflected until you restart IIS.
				}
				else
				{
					context.Session.Remove("ClientAuthStatus");
				}
			}
            // We should no longer use the user agent to determine device ID. As the user agent is not secure.
            // The only place where the device ID is passed in now is from client agents through the task logging web service,
            // this other device ID gets overridden here anyway.
            deviceID = null;

			// It's important to check if the device ID still needs to be populated from the client certificate incase
			// we are going through the task logging service.
			if (String.IsNullOrEmpty(deviceID))
			{
                // The device ID used from here on comes only from the client certificate subject.
                deviceID = GetDeviceIDFromContextCertificate(context);
			}
			status = new ClientAuthStatus();
			status.DeviceID = deviceID;
            // The Ex path skips the local-client shortcut and also accepts certificates found in
            // the shared key folder.
            if (bRequireLocalSecurity)
            {
                status.GetClientCertResultEx(context);
            }
            else
            {
                status.GetClientCertResult(context);
            }

            if (context.Session != null)
            {
                // Stored before Save, so later requests in this session reuse the result even if
                // the database write fails.
                context.Session.Add("ClientAuthStatus", status);
            }

			status.Save();

			if (ClientAuthStatus.LogEnhancedSecurityStatusInPatchHistory)
			{
				PatchHistory his = new PatchHistory();
				// Example: outside secure mode AuthSucceeded starts true, so a negative result
				// code there is logged as would-have-failed rather than as success.
				if (!status.AuthRequired && status.AuthSucceeded && status.CertResult_ID < 0)
				{
					his.ActionCode = ActionCodeEnum.IS_AUTH_WOULD_HAVE_FAILED;
				}
				else
				{
					his.ActionCode = (status.AuthSucceeded) ? ActionCodeEnum.IS_AUTH_SUCCEEDED : ActionCodeEnum.IS_AUTH_FAILED;
				}
				his.Type = VulnerabilityType.TypeLastTypePlusOne;
				his.Computer_Idn = status.Computer_Idn;
				his.ActionDate = DateTime.Now;
				// GetMessage throws for an unlisted result, after the status has already been
				// saved and cached.
				his.Message = GetMessage(status.CertResult_ID);
				his.Save();
			}
			return status;
		}

		/// <summary>
		/// Maps each known result to its localized text; any other value throws
		/// ApplicationException.
		/// </summary>
		private static string GetMessage(IISClientCertResult certResult)
		{
			if(certResult == IISClientCertResult.CertStatusUnknown) return DataStrings.Text_CertStatusUnknown;
			if (certResult == IISClientCertResult.CertValid) return DataStrings.Text_CertValidated;
			if (certResult == IISClientCertResult.CertBlocked) return DataStrings.Text_CertBlocked;
			if(certResult == IISClientCertResult.CertNotMatch) return DataStrings.Text_CertNotMatch;
			if(certResult == IISClientCertResult.CertNotNeeded_ClientIsLocal) return DataStrings.Text_CertNotNeeded_ClientIsLocal;
			if(certResult == IISClientCertResult.CertNotProvided) return DataStrings.Text_CertNotProvided;
			if(certResult == IISClientCertResult.CertNotValid) return DataStrings.Text_CertNotValid;
			if(certResult == IISClientCertResult.CertPendingApproval) return DataStrings.Text_CertPendingApproval;
			throw new ApplicationException(string.Format("Unexpected certificate result: {0}", certResult));
		}

		/// <summary>
		/// Non-Ex path: local clients are accepted through IsClientLocal.
		/// </summary>
		public static ClientAuthStatus GetClientAuthStatus(HttpContext context, string deviceID, bool cacheCredentials=true)
		{
            return GetClientAuthStatusEx(context, deviceID, false, cacheCredentials);
		}

		/// <summary>
		/// AuthSucceeded starts as !AuthRequired, so outside secure mode every outcome counts as
		/// success while CertResult_ID still records what the check found. The check order is:
		/// local client, missing certificate bytes, IsPresent, IsValid. Only after those is the
		/// certificate's base64 compared against the BrokerCert rows for DeviceID.
		/// </summary>
		private void GetClientCertResult(HttpContext context)
		{
			this.AuthRequired = CYVIVIA.LDCrypto.Facade.KeyXMLBase.IsSecureMode();
			this.AuthDate = DateTime.Now;
			this.AuthSucceeded = !AuthRequired;

			this.CertResult_ID = IISClientCertResult.CertStatusUnknown;
			if (IsClientLocal(context))
			{
				this.CertResult_ID = IISClientCertResult.CertNotNeeded_ClientIsLocal;
				this.AuthSucceeded = true;
				RollingLog.Log("GetClientCertResult: returning {0} for LOCAL deviceID {1}", CertResult_ID, DeviceID);
				return;
			}
			else if (context == null || context.Request == null || context.Request.ClientCertificate == null || context.Request.ClientCertificate.Certificate == null || context.Request.ClientCertificate.Certificate.Length == 0)
			{
				this.CertResult_ID = IISClientCertResult.CertNotProvided;
				RollingLog.Log("GetClientCertResult: returning {0} for deviceID {1}", CertResult_ID, DeviceID);
				return;
			}
			else if (context.Request.ClientCertificate.IsPresent == false)
			{
				RollingLog.Log("GetClientCertResult: Client with device id {0} did not provide a client certificate", DeviceID);
				this.CertResult_ID = IISClientCertResult.CertNotProvided;
				return;
			}
			else if (context.Request.ClientCertificate.IsValid == false)
			{
				RollingLog.Log("GetClientCertResult: Client cert for device id {0} was not valid", DeviceID);
				this.CertResult_ID = IISClientCertResult.CertNotValid;
				return;
			}
			else
			{
				string receivedCertificateData = Convert.ToBase64String(context.Request.ClientCertificate.Certificate);
				DataTable t = DBCache.db.ExecuteDataTableP("Select Certificate, Repudiated from BrokerCert where DeviceId = ?", false, DeviceID);
				if (t.Rows.Count == 0)
				{
					RollingLog.Log("GetClientCertResult WARNING: No BrokerCert entry was found for device id: {0}", DeviceID);
					this.CertResult_ID = IISClientCertResult.CertNotMatch;
				}
				else
				{
					// Stays NotMatch unless some row's stored text contains the received
					// certificate.
					this.CertResult_ID = IISClientCertResult.CertNotMatch;
					foreach (DataRow r in t.Rows)
					{
						// Line breaks are stripped so stored multi-line text can contain the
						// received single-line base64 as a substring.
						string savedCertStr = r.GetString("Certificate").Replace("\n", "").Replace("\r", "");
						int repudiated = r.GetInt("Repudiated");
						if (!savedCertStr.Contains(receivedCertificateData))
						{
							RollingLog.Log("GetClientCertResult WARNING: BrokerCert entry for device id: {0} does NOT contain matching certificate data", DeviceID);
						}
						else
						{
							RollingLog.Log("GetClientCertResult: BrokerCert entry for device id: {0} contains certificate data with repudiated value: {1}", DeviceID, repudiated);

							try
							{
								// 0 and 3 give CertValid with success, 1 gives CertBlocked and 2
								// gives CertPendingApproval; any other value throws and the catch
								// below turns it into CertBlocked.
								switch (repudiated)
								{
									case 0:
										// Cert Valid
										this.CertResult_ID = IISClientCertResult.CertValid;
										this.AuthSucceeded = true;
										break;
									case 1:
										// Cert NotValid
										this.CertResult_ID = IISClientCertResult.CertBlocked;
										break;
									case 2:
										// Cert PendingApproval
										this.CertResult_ID = IISClientCertResult.CertPendingApproval;
										break;
									case 3:
										// Now used by new protocols as a 'we don't know yet STATE'
										this.CertResult_ID = IISClientCertResult.CertValid;
										this.AuthSucceeded = true;
										break;
									default:
										throw new ApplicationException(string.Format("Unexpected 'repudiated' column value {0} for device id {1} in table 'BrokerCert'", repudiated, DeviceID));
								}
								// Leaves the row loop, so the first row whose certificate matches
								// decides the result.
								break;
							}
							catch
							{
								RollingLog.Log("GetClientCertResult: Error intperpreting repudiated result {0}.", repudiated);
								this.CertResult_ID = IISClientCertResult.CertBlocked;
								break;
							}
						}
					}
				}
			}
			RollingLog.Log("GetClientCertResult: returning {0} for deviceID {1}", CertResult_ID, DeviceID);
			return;
		}

		/// <summary>
		/// Loads once per process every .crt file in the shared Keys folder under Program Files,
		/// joined without line breaks. If the folder read throws, bFirstTimeIn stays true and the
		/// load is retried on the next call.
		/// </summary>
		private static void GetCoreCertStrings()
		{
            if (bFirstTimeIn)
            {
                RollingLog.Log("GetCoreCertString - first time in, geting cert info from disk");

                string certpath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\CyviVia\Shared Files\Keys\";
                var certs = System.IO.Directory.GetFiles(certpath, "*.crt");
                foreach (string cert in certs)
                {
                    string certFull = System.IO.File.ReadAllText(cert);
                    string certLine = certFull.Replace("\n", "").Replace("\r", "");
                    certStringsCombined += certLine;
                }
                bFirstTimeIn = false;
            }
		}

		/// <summary>
		/// Same checks as GetClientCertResult, without the local-client shortcut. A certificate
		/// contained in the key-folder text is accepted as valid before any BrokerCert lookup, so
		/// DeviceID is not consulted for it.
		/// </summary>
		private void GetClientCertResultEx(HttpContext context)
		{
			this.AuthRequired = CYVIVIA.LDCrypto.Facade.KeyXMLBase.IsSecureMode();
			this.AuthDate = DateTime.Now;
			this.AuthSucceeded = !AuthRequired;

			this.CertResult_ID = IISClientCertResult.CertStatusUnknown;
			if (context == null || context.Request == null || context.Request.ClientCertificate == null || context.Request.ClientCertificate.Certificate == null || context.Request.ClientCertificate.Certificate.Length == 0)
			{
				this.CertResult_ID = IISClientCertResult.CertNotProvided;
				RollingLog.Log("GetClientCertResultEx: returning {0} for deviceID {1}", CertResult_ID, DeviceID);
				return;
			}
			else if (context.Request.ClientCertificate.IsPresent == false)
			{
				RollingLog.Log("GetClientCertResultEx: Client with device id {0} did not provide a client certificate", DeviceID);
				this.CertResult_ID = IISClientCertResult.CertNotProvided;
				return;
			}
			else if (context.Request.ClientCertificate.IsValid == false)
			{
				RollingLog.Log("GetClientCertResultEx: Client cert for device id {0} was not valid", DeviceID);
				this.CertResult_ID = IISClientCertResult.CertNotValid;
				return;
			}
			else
			{
				string receivedCertificateData = Convert.ToBase64String(context.Request.ClientCertificate.Certificate);
				GetCoreCertStrings();
				if (certStringsCombined.Length > 0 && certStringsCombined.Contains(receivedCertificateData))
				{
					this.CertResult_ID = IISClientCertResult.CertValid;
					this.AuthSucceeded = true;
					return;
				}
				DataTable t = DBCache.db.ExecuteDataTableP("Select Certificate, Repudiated from BrokerCert where DeviceId = ?", false, DeviceID);
				if (t.Rows.Count == 0)
				{
					RollingLog.Log("GetClientCertResultEx WARNING: No BrokerCert entry was found for device id: {0}", DeviceID);
					this.CertResult_ID = IISClientCertResult.CertNotMatch;
				}
				else
				{
					// From here the BrokerCert matching and the repudiated mapping follow
					// GetClientCertResult exactly.
					this.CertResult_ID = IISClientCertResult.CertNotMatch;
					foreach (DataRow r in t.Rows)
					{
						string savedCertStr = r.GetString("Certificate").Replace("\n", "").Replace("\r", "");
						int repudiated = r.GetInt("Repudiated");
						if (!savedCertStr.Contains(receivedCertificateData))
						{
							RollingLog.Log("GetClientCertResultEx WARNING: BrokerCert entry for device id: {0} does NOT contain matching certificate data", DeviceID);
						}
						else
						{
							RollingLog.Log("GetClientCertResultEx: BrokerCert entry for device id: {0} contains certificate data with repudiated value: {1}", DeviceID, repudiated);

							try
							{
								switch (repudiated)
								{
									case 0:
										// Cert Valid
										this.CertResult_ID = IISClientCertResult.CertValid;
										this.AuthSucceeded = true;
										break;
									case 1:
										// Cert NotValid
										this.CertResult_ID = IISClientCertResult.CertBlocked;
										break;
									case 2:
										// Cert PendingApproval
										this.CertResult_ID = IISClientCertResult.CertPendingApproval;
										break;
									case 3:
										// Now used by new protocols as a 'we don't know yet STATE'
										this.CertResult_ID = IISClientCertResult.CertValid;
										this.AuthSucceeded = true;
										break;
									default:
										throw new ApplicationException(string.Format("Unexpected 'repudiated' column value {0} for device id {1} in table 'BrokerCert'", repudiated, DeviceID));
								}
								break;
							}
							catch
							{
								RollingLog.Log("GetClientCertResultEx: Error intperpreting repudiated result {0}.", repudiated);
								this.CertResult_ID = IISClientCertResult.CertBlocked;
								break;
							}
						}
					}
				}
			}
			RollingLog.Log("GetClientCertResultEx: returning {0} for deviceID {1}", CertResult_ID, DeviceID);
			return;
		}
	}
}
