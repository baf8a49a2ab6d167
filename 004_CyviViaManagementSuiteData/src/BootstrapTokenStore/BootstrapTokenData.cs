using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.Crypto;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data.BootstrapTokenStore
{
    /// <summary>
    /// One encrypted bootstrap token per device row. The token bytes are loaded lazily so that
    /// listing rows does not pull the blob.
    /// </summary>
    public class BootstrapTokenData : DBSaveable
    {
        private byte[] _data;

        public int ID { get; set; }

        [EColumn]
        public string DeviceID { get; set; }

        [EColumn("TokenData")]
        public byte[] EncryptedTokenData
        {
            get
            {
                // The lazy load runs only for a saved row (ID > 0) whose bytes are not yet cached.
                // A missing row leaves the value null and queries again on the next read.
                if (ID > 0 && _data == null)
                {
                    DataRow row = Database.DBCache.db.ExecuteRowP("Select TokenData from BootstrapTokenData where BootstrapTokenData_Idn = ?", this.ID);
                    if (row != null)
                    {
                        _data =row.GetByteArray("TokenData");
                    }
                    else
                    {
                        _data = null;
                    }
                }
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        #region DBSaveable Members

        public string TableName
        {
            get { return "BootstrapTokenData"; }
        }

        public string IDColumnName
        {
            get { return "BootstrapTokenData_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // nothing
        }

        #endregion

        #region Public helper methods for simple saves and deletes and retrieving a token by device id

        /// <summary>
        /// True only when DB.Save reports a positive result.
        /// </summary>
        public bool Save()
        {
            return DB.Save(this) > 0;
        }

        public bool Delete()
        {
            // Rows that were never saved (ID 0 or below) cannot be deleted and report false.
            if (ID <= 0)
                return false;

            DB.Delete(this);
            return true;
        }

        /// <summary>
        /// Returns every row for the device. Callers in this class use only the first, so any
        /// duplicates are ignored.
        /// </summary>
        public static List<BootstrapTokenData> GetTokenByDeviceID(string deviceID)
        {
            string strSQL = "Select BootstrapTokenData_Idn, DeviceID, TokenData from BootstrapTokenData where DeviceID = ?";
            List<BootstrapTokenData> tokenData = DB.Load<BootstrapTokenData>(strSQL, DBLoadSaveLevel.Everything, deviceID);

            return tokenData;
        }

        /// <summary>
        /// Decrypts the EncryptedTokenData byte array using LDMetaDecrypt
        /// </summary>
        /// <returns>Unencrypted byte array</returns>
        public byte[] DecryptData()
        {
            // Null stays null, and an empty array is returned as is without running the cipher.
            if (EncryptedTokenData == null )
                return null;
            if( EncryptedTokenData.Length == 0 )
                return EncryptedTokenData;

            using (ILDCipher ldcipher = LDCipher.GetInitializedLDMetaDecrypt())
            {
                return ldcipher.CryptAllInOne(EncryptedTokenData);
            }
        }

        /// <summary>
        /// Shortcut method to get and decrypt data for a deviceID in one go
        /// </summary>
        /// <param name="deviceID">Device ID</param>
        /// <returns>Unencrypted byte array</returns>
        public static byte[] GetAndDecryptData(string deviceID)
        {
            var tokenData = GetTokenByDeviceID(deviceID).FirstOrDefault();
            return tokenData == null ? null : tokenData.DecryptData();
        }

        /// <summary>
        /// Adds or updates bootstrap token data for the given deviceID with the provided data.
        /// The data will be encrypted before storage.
        /// </summary>
        /// <param name="deviceID">Device ID</param>
        /// <param name="data">Byte array of unencrypted token data</param>
        /// <returns>True if the operation was successful</returns>
        public bool AddOrUpdateTokenData(string deviceID, byte[] data)
        {
            // Always encrypt the data - this class doesn't handle unencrypted data
            data = Encrypt(data);

            // Only the first matching row is updated, so duplicate rows for one device are left
            // unchanged.
            BootstrapTokenData tokenData = GetTokenByDeviceID(deviceID).FirstOrDefault();

            if (tokenData != null)
            {
                //If the tokenData already exists for this deviceID - overwrite the existing tokenData
                CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("Existing bootstrap token data found, updating token instead (deviceID: " + deviceID);
                tokenData.EncryptedTokenData = data;
                return tokenData.Save();
            }
            else
            {
                //Otherwise, no record was found - insert a new token data record
                var newTokenData = new BootstrapTokenData() { DeviceID = deviceID, EncryptedTokenData = data };
                return newTokenData.Save();
            }
        }

        /// <summary>
        /// Removes the token data for the given deviceID
        /// </summary>
        /// <param name="deviceID">Device ID</param>
        /// <returns>True if the token data was removed</returns>
        public static bool DeleteTokenData(string deviceID)
        {
            BootstrapTokenData storedToken = GetTokenByDeviceID(deviceID).FirstOrDefault();
            if (storedToken == null)
            {
                CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("Token to delete not found for deviceID " + deviceID);
                return false;
            }
            
            return storedToken.Delete();
        }

         /// <summary>
         /// Encrypts the given data using core encryption. This method will
         /// throw an exception if called on an agent.
         /// </summary>
         /// <param name="data">Data to encrypt.</param>
         /// <returns>Byte array of the encrypted data.</returns>
        internal static byte[] Encrypt(byte[] data)
        {
            // Encryption is allowed only where the database reports it is a core.
            if (!CyviVia.ManagementSuite.Database.DBCache.db.IsCore)
                throw new CanOnlyEncryptOnCoreException();
                
            using (ILDCipher ldcipher = LDCipher.GetInitializedLDMetaEncrypt())
            {
                return ldcipher.CryptAllInOne(data);
            }
        }

        #endregion
    }
    
    /// <summary>
    /// Thrown by Encrypt when the process is not running on a core.
    /// </summary>
    public class CanOnlyEncryptOnCoreException : ApplicationException
    {
    }
}
