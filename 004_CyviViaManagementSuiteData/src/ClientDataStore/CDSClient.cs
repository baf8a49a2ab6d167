/*
 * Stores client records keyed by serial number in the CDSClient table, each with a list of
 * CDSClientData items that is loaded only when needed. Every query built from columnsToGet also
 * returns a per-client item count and a Computer_Idn looked up by DeviceID, so NumDataItems can
 * answer without fetching any items. OnLoadFromDB only raises a flag, and the items are fetched on
 * the first read of ClientData or during AddClientData. FindOrCreate finds a client by serial
 * number, either given or resolved from a device ID through Computer and CompSystem.
 * CreateOrUpdate then inserts the client, or saves a changed device ID or display name.
 * AddClientData encrypts each payload and refreshes the date of an identical stored item instead
 * of adding a second copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.ClientDataStore
{
    public class CDSClient : DBSaveable
    {
        private int _id;
        /// <summary>
        /// NumDataItems, Delete and AddClientData treat a value of zero or below as a client with
        /// no stored row yet.
        /// </summary>
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        [EColumn]
        public string SerialNumber;
        [EColumn]
        public string DeviceID;
        [EColumn]
        public string DisplayName;
        [EColumn]
        public DateTime FirstContact;
        [EColumn(true)]
        public int Computer_Idn; // only populated sometimes by queries

        /// <summary>
        /// Filled from the NumDataItems alias of the count subquery in columnsToGet, not from a
        /// CDSClient column.
        /// </summary>
        [EColumn("NumDataItems", true)]
        private int _numDataItems;
        public int NumDataItems
        {
            // Once the items are loaded or assigned, the live list count is returned, so items
            // added by AddClientData are included. Otherwise the stored count is returned, or 0
            // for an unsaved client. Example: a client loaded with a count of 3 returns 3 without
            // a query; after AddClientData loads the three items and adds one, it returns 4.
            get
            {
                if (!needToLoadClientData)
                {
                    if (_ClientData != null) return _ClientData.Count;
                }
                if (ID <= 0) return 0;
                return _numDataItems;
            }
        }

        public string TableName { get { return "CDSClient"; } }
        public string IDColumnName { get { return "CDSClient_Idn"; } }

        /// <summary>
        /// Two correlated subqueries run per client row: one counts that client's CDSClientData
        /// rows, the other takes Computer_Idn from the Computer row with the same DeviceID.
        /// </summary>
        static string columnsToGet = ("c.*, (select count(*) from CDSClientData d where d.CDSClient_Idn = c.CDSClient_Idn) as NumDataItems, (select Computer_Idn from Computer where computer.DeviceID = c.DeviceID) as Computer_Idn");
        /// <summary>
        /// Set by OnLoadFromDB and cleared when the list is loaded or assigned. Clients built in
        /// code keep it false, so they never query for items.
        /// </summary>
        bool needToLoadClientData = false;
        List<CDSClientData> _ClientData;
        public List<CDSClientData> ClientData
        {
            // Never returns null: a client that was never loaded from the database, or whose load
            // gave null, gets a new empty list.
            get
            {
                LoadClientDataIfNecessary();
                if (_ClientData == null) _ClientData = new List<CDSClientData>();
                return _ClientData;
            }
            set
            {
                // Clearing the flag stops a later read from replacing the assigned list with
                // database rows.
                needToLoadClientData = false;
                _ClientData = value;
            }
        }

        void LoadClientDataIfNecessary()
        {
            if (!needToLoadClientData) return;
            LoadClientData();
        }

        /// <summary>
        /// Reloads unconditionally and replaces any cached list, including items added in memory.
        /// </summary>
        public void LoadClientData()
        {
            needToLoadClientData = false;
            _ClientData = CDSClientData.LoadAllForClient(ID);
        }

        /// <summary>
        /// Only raises the flag, which defers the CDSClientData query until the items are actually
        /// read.
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            needToLoadClientData = true;
        }

        public static CDSClient FindOrCreate(string serialNumber, string deviceID, string friendlyName)
        {
            CDSClient searchResult = Find(serialNumber);

            return CreateOrUpdate(searchResult, serialNumber, deviceID, friendlyName);
        }

        /// <summary>
        /// A null searchResult creates, stamps (using the database clock for FirstContact) and
        /// saves a new client. For an existing client, Save runs only when the device ID or display
        /// name differs; SerialNumber and FirstContact are left as they were.
        /// </summary>
        public static CDSClient CreateOrUpdate(CDSClient searchResult, string serialNumber, string deviceID, string friendlyName)
        {
            if (searchResult == null)
            {
                searchResult = new CDSClient();
                searchResult.SerialNumber = serialNumber;
                searchResult.DeviceID = deviceID;
                searchResult.DisplayName = friendlyName;
                searchResult.FirstContact = DBCache.db.DatabaseDateNow;
                searchResult.Save();
                return searchResult;
            }
            if (deviceID != searchResult.DeviceID || friendlyName != searchResult.DisplayName)
            {
                searchResult.DeviceID = deviceID;
                searchResult.DisplayName = friendlyName;
                searchResult.Save();
            }
            return searchResult;
        }

        /// <summary>
        /// Throws when the device ID resolves to no serial number, so a client is never created
        /// without one.
        /// </summary>
        public static CDSClient FindOrCreate(string deviceID, string friendlyName)
        {
            string serialNumber = FindSerialNumberUsingDeviceID(deviceID);
            if (String.IsNullOrEmpty(serialNumber))
            {
                throw new Exception(string.Format("Could not find serial number for deviceId {0}", deviceID));
            }

            var searchResult = Find(serialNumber);

            return CreateOrUpdate(searchResult, serialNumber, deviceID, friendlyName);
        }

        /// <summary>
        /// Follows DeviceId to Computer_Idn, then to the CompSystem serial number; no matching row
        /// gives an empty string.
        /// </summary>
        static string FindSerialNumberUsingDeviceID(string deviceID)
        {
            var row = DBCache.db.ExecuteRowP("Select SerialNum from CompSystem where Computer_Idn = (select Computer_Idn from Computer where DeviceId = ?)", deviceID);
            if (null == row)
            {
                return string.Empty;
            }
            else
            {
                return row.GetString("SerialNum");
            }
        }

        /// <summary>
        /// Returns null when nothing matches and the first row when several share the serial
        /// number.
        /// </summary>
        public static CDSClient Find(string serialNumber)
        {
            string sql = string.Format("select {0} from CDSClient c Where SerialNumber = @1", columnsToGet);
            List<CDSClient> clients = DB.Load<CDSClient>(sql, DBLoadSaveLevel.Everything, serialNumber);

            if (clients.Count == 0) return null;
            return clients[0];
        }

        public static CDSClient FindUsingDeviceID(string deviceID)
        {
            string sql = string.Format("select {0} from CDSClient c Where DeviceID = @1", columnsToGet);
            List<CDSClient> clients = DB.Load<CDSClient>(sql, DBLoadSaveLevel.Everything, deviceID);

            if (clients.Count == 0) return null;
            return clients[0];
        }

        public static List<CDSClient> LoadAll()
        {
            string sql = string.Format("select {0} from CDSClient c order by DisplayName", columnsToGet);
            return DB.Load<CDSClient>(sql, DBLoadSaveLevel.Everything);
        }

        public bool Save()
        {
            return DB.Save(this) > 0;
        }

        /// <summary>
        /// Data rows are deleted before the client row so that no CDSClientData keeps pointing at a
        /// removed CDSClient_Idn. Returns false only for an unsaved client.
        /// </summary>
        public bool Delete()
        {
            if (ID <= 0) return false;
            DBCache.db.ExecuteNonQueryP("Delete from CDSClientData where CDSClient_Idn = ?", ID);
            DB.Delete(this);
            return true;
        }

        /// <summary>
        /// The payload is encrypted first, so the duplicate check compares stored encrypted bytes
        /// with the freshly encrypted ones. On a match, only DateReceived changes and the result of
        /// that Save is returned.
        /// </summary>
        public bool AddClientData(string name, byte[] data)
        {
            if (ID <= 0) return false;
            data = CDSClientData.Encrypt(data);
            CDSClientData clientData;

            List<CDSClientData> datas = CDSClientData.Find(ID, name);
            foreach (CDSClientData data1 in datas)
            {
                if (data1.EncryptedData.SequenceEqual(data))
                {
                    data1.DateReceived = DBCache.db.DatabaseDateNow;  // update the date received
                    return data1.Save();
                }
            }
            clientData = new CDSClientData();
            clientData.Name = name;
            clientData.EncryptedData = data;
            clientData.DateReceived = DBCache.db.DatabaseDateNow;
            clientData.CDSClient_Idn = ID;
            // Loading before the save keeps LoadAllForClient from returning the new row, which the
            // Add below would then add a second time.
            LoadClientDataIfNecessary();
            if (clientData.Save())
            {
                this.ClientData.Add(clientData);
                return true;
            }
            return false;
        }
    }
}
