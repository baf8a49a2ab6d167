/*
 * Stores named encrypted data blobs received for a client and loads the blob column only when it
 * is first needed. List queries leave out the Data column, OnLoadFromDB records whether that
 * column was present, and the EncryptedData getter fetches it by ID on first use. On the core,
 * decryption runs locally with its meta-decrypt cipher. On other machines it is delegated to the
 * core through a core request. Encryption is allowed only on the core.
 */
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Data.Core_Request;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Information;
using System;
using System.Collections.Generic;
using System.Data;

namespace CyviVia.ManagementSuite.Data.ClientDataStore
{
    /// <summary>
    /// CDSClientData wrapper class for populating
    /// </summary>
    public class CDSClientData : DBSaveable
    {
        private int _id;

        [EColumn]
        public string Name;
        private byte[] _data;
        [EColumn]
        public DateTime DateReceived;
        [EColumn]
        public int CDSClient_Idn;
        /// <summary>
        /// True by default so a new in-memory record never queries the database. OnLoadFromDB or
        /// GetAndDecryptData sets it false to request a lazy fetch.
        /// </summary>
        private bool _loadedData = true;

        #region IDBSaveable Members

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        [EColumn("Data")]
        public byte[] EncryptedData
        {
            get
            {
                // Fetches only once. After that the flag stays true even if the row was missing,
                // so _data stays null without further queries. Records without a positive ID never
                // fetch.
                if (!_loadedData  && ID > 0)
                {
                    DataRow row = DBCache.db.ExecuteRowP("Select Data from CDSClientData where CDSClientData_Idn = ?", ID);
                    _loadedData = true;
                    if (row != null)
                        _data = row.GetByteArray("Data");
                    else
                        _data = null;
                }
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        public string TableName
        {
            get { return "CDSClientData"; }
        }

        public string IDColumnName
        {
            get { return "CDSClientData_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            if (rh.Row.ContainsColumn("Data"))
                _loadedData = true;
            else
                _loadedData = false;
        }

        public bool Save()
        {
            // True when DB.Save returns a positive value.
            return 0 < DB.Save(this);
        }

        public bool Delete()
        {
            if (this.ID <= 0)
                return false;

            DB.Delete(this);
            return true;
        }

        static string columnsToGet = "CDSClientData_Idn, CDSClient_Idn, Name, DateReceived"; //don't get Data, cause it'll bloat the results.
        public static List<CDSClientData> LoadAllForClient(int clientIdn)
        {
            string sql = string.Format("Select {0} from CDSClientData where CDSClient_Idn = ? order by Name", columnsToGet);
            List<CDSClientData> values = DB.Load<CDSClientData>(sql, DBLoadSaveLevel.Everything, clientIdn);
            return values;
        }

        public static List<CDSClientData> Find(int clientIdn, string dataName)
        {
            string sql = string.Format("Select {0} from CDSClientData where CDSClient_Idn = ? AND Name = ?", columnsToGet);
            List<CDSClientData> values = DB.Load<CDSClientData>(sql, DBLoadSaveLevel.Everything, clientIdn, dataName);
            return values;
        }

        #endregion

        /// <summary>
        /// Throws CanOnlyEncryptOnCoreException when not running on the core. The cipher is
        /// disposed after the single call.
        /// </summary>
        internal static byte[] Encrypt(byte[] data)
        {
            if (!DBCache.db.IsCore)
                throw new CanOnlyEncryptOnCoreException();

            using (CyviVia.Crypto.ILDCipher crypto = CyviVia.Crypto.LDCipher.GetInitializedLDMetaEncrypt())
            {
                return crypto.CryptAllInOne(data);
            }
        }

        public byte[] DecryptData()
        {
            // Null and empty data return before any core or rights check. Off the core, the core
            // is asked to decrypt by ID. Only on the core is the admin right checked before
            // decrypting locally.
            if (this.EncryptedData == null)
                return null;

            if (this.EncryptedData.Length == 0)
                return this.EncryptedData;

            if (!DBCache.db.IsCore)
            {
                return DecryptDataWithCoreRequest();
            }

            if (!PatchHelper.UserHasAdminRight())
                throw new OnlyAdministratorCanDecryptException();

            using (CyviVia.Crypto.ILDCipher crypto = CyviVia.Crypto.LDCipher.GetInitializedLDMetaDecrypt())
            {
                return crypto.CryptAllInOne(this.EncryptedData);
            }
        }

        private byte[] DecryptDataWithCoreRequest()
        {
            // Sends the record ID, not the blob, to the core named by DBCache.db.CoreName over
            // HTTPS. It uses a 300000 ms (5 minute) timeout and the session's network credentials.
            CoreRequest request = new CoreRequest();
            request.Url = string.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", DBCache.db.CoreName);
            request.Timeout = 300000;
            request.Credentials = (System.Net.ICredentials)UserSessionCache.GetNetworkCredentials();
            return request.GetAndDecryptClientData(this.ID);
        }

		/// <summary>
		/// Follows DecryptData step by step, except that on the core it decrypts without the
		/// admin-right check.
		/// </summary>
		public byte[] DecryptRecoveryKeyData()
		{
			if (this.EncryptedData == null)
				return null;

			if (this.EncryptedData.Length == 0)
				return this.EncryptedData;

			if (!DBCache.db.IsCore)
			{
				return DecryptDataWithCoreRequest();
			}

			using (CyviVia.Crypto.ILDCipher crypto = CyviVia.Crypto.LDCipher.GetInitializedLDMetaDecrypt())
			{
				return crypto.CryptAllInOne(this.EncryptedData);
			}
		}

		/// <summary>
		/// Needs only the ID. Clearing _loadedData makes DecryptData's read of EncryptedData fetch
		/// the blob first.
		/// </summary>
		public static byte[] GetAndDecryptData(int idn)
        {
            CDSClientData cds = new CDSClientData();
            cds.ID = idn;
            cds._loadedData = false;
            return cds.DecryptData();
        }
    }

    /// <summary>
    /// Thrown by Encrypt when not running on the core.
    /// </summary>
    public class CanOnlyEncryptOnCoreException : ApplicationException
    {
        public CanOnlyEncryptOnCoreException()
            : base()
        {
        }
    }

    public class CanOnlyDecryptOnCoreException : ApplicationException
    {
        public CanOnlyDecryptOnCoreException()
            : base()
        {
        }
    }

    /// <summary>
    /// Thrown by DecryptData on the core when the user lacks the admin right.
    /// </summary>
    public class OnlyAdministratorCanDecryptException : ApplicationException
    {
        public OnlyAdministratorCanDecryptException()
            : base()
        {
        }
    }

}
