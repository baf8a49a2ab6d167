/*
 * Serves the Mac netboot settings: which .nbi image folders exist on the netboot share and which
 * image each Mac chassis type boots. Each chassis type is stored as MacHardwareRevision, and one
 * 'Default' row holds the default image. Share listings go through FileList, using the
 * credentials, view rights and distribution client held by the instance that getInstance returns.
 * Mappings are handed out as an EditableSortedDictionary of EditableKeyValuePair objects, and
 * assigning an entry's Value writes that change to the MacNetbootImage table at once.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.SoftwareDistribution.Business.DistApi;
using CyviVia.Provisioning.Data;
using CyviVia.Provisioning.Business.PEImageConfig;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using CyviVia.ManagementSuite.KeyValue;
using Microsoft.Win32;
using System.Linq;


namespace CyviVia.Provisioning.Business.MacNetboot {
	public class MacNetbootMapping {
        /// <summary>
        /// Returns the image names stored in MacNetbootImage that are not in MacNetbootImageList.
        /// That list is rebuilt, and the share listed again, for each stored name. Because the list
        /// starts with the localized default-image label, a row holding that label is never
        /// reported.
        /// </summary>
        public ArrayList MacOrphanedImageFiles
        {
            get
            {
                ArrayList currentOrphanedImages = new ArrayList();
                try
                {
                    List<string> currentImageFiles = new List<string>();
                    using (IDataReader reader = OleDbHelper.ExecuteReader("select distinct NetbootImageName from MacNetbootImage", null))
                    {
                        while (reader.Read())
                        {
                            currentImageFiles.Add(reader.GetValue(0).ToString());
                        }
                    }

                    foreach (string theFile in currentImageFiles)
                    {
                        if (!MacNetbootImageList.Contains(theFile))
                        {
                            currentOrphanedImages.Add(theFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in MacModelList: " + e.ToString());
                }
                return currentOrphanedImages;
            }
        }

        /// <summary>
        /// Returns the distinct non-null chassis types of computers of type 'MAC'. On a database
        /// error, the rows read so far are returned and the error is logged.
        /// </summary>
        private ArrayList MacModelList
		{
			get
			{
                ArrayList modelList = new ArrayList();
                try
                {
                    using (IDataReader reader = OleDbHelper.ExecuteReader("select distinct chassistype from CompSystem where computer_idn in (select computer_idn from computer where type = 'MAC') and ChassisType IS NOT NULL", null))
                    {
                        while (reader.Read())
                        {
                            modelList.Add(reader.GetValue(0).ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in MacModelList: " + e.ToString());
                }
				return modelList;
			}
		}

        /// <summary>
        /// Lists the localized 'None' label first, then each .nbi folder on the netboot share; a
        /// listing failure is swallowed and leaves only the label. The current default is appended
        /// when missing, so a default whose folder is gone still shows up as a choice.
        /// </summary>
        public ArrayList MacNetbootDefaultImageList
        {
            get
            {
                ArrayList netbootImageList = new ArrayList();
                netbootImageList.Add(L10n.GetString("Provisiong.MacNetboot.None"));
                
                string currentNetbootImageLocation = Utilities.NetbootImageLocation;
                try
                {
                    FileList netbootFileList = new FileList(currentNetbootImageLocation, "*.nbi",
                    ((Database)DBCache.db).CoreFQDN, _credentials, _hasOSDeploymentViewRights, _distributionApiClient);
                    foreach (string folder in netbootFileList.Directories)
                    {
                        // The suffix test is exact and case-sensitive: "Lion.nbi" matches, while
                        // "Lion.NBI" and names shorter than four characters do not.
                        if (folder.Length >= 4 && ".nbi" == folder.Substring(folder.Length - 4, 4))
                        {
                            netbootImageList.Add(folder);
                        }
                    }
                }
                catch { }

                if (!netbootImageList.Contains(MacNetbootSelectedDefaultImage))
                    netbootImageList.Add(MacNetbootSelectedDefaultImage);
                return netbootImageList;
            }
        }

        /// <summary>
        /// Replaces the 'Default' row. It is always deleted, and a new row is inserted unless the
        /// 'None' label was passed, so choosing 'None' leaves no default row.
        /// </summary>
        public void MacNetbootSetDefaultImage(string netbootImage)
        {
            OleDbHelper.ExecuteNonQuery(CommandType.Text, "Delete from MacNetbootImage WHERE MacHardwareRevision = 'Default'");
            if (L10n.GetString("Provisiong.MacNetboot.None") != netbootImage)
            {
                OleDbHelper.ExecuteNonQuery(CommandType.Text, "INSERT INTO MacNetbootImage (MacHardwareRevision, NetbootImageName) VALUES ('Default', ?)", netbootImage);
            }
        }

        /// <summary>
        /// Returns the name from the first 'Default' row, or the 'None' label when there is no such
        /// row or the read fails.
        /// </summary>
        public string MacNetbootSelectedDefaultImage
        {
            get
            {
                string netbootImage = L10n.GetString("Provisiong.MacNetboot.None");
                try
                {
                    using (IDataReader reader = OleDbHelper.ExecuteReader("select NetbootImageName from MacNetbootImage WHERE MacHardwareRevision = 'Default'", null))
                    {
                        while (reader.Read())
                        {
                            netbootImage = reader.GetValue(0).ToString();
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in MacModelList: " + e.ToString());
                }
                return netbootImage;
            }
        }

        public string GetParentFolder(string path)
        {
            path = PathHelper.GetParentPath(path);
            return path;
        }

        /// <summary>
        /// Returns the folders in the share listing whose names do not end in ".nbi"; a share that
        /// cannot be listed yields an empty list.
        /// </summary>
        public ArrayList GetNonMacFoldersFromShare(string path)
        {
            ArrayList nonMacFolders = new ArrayList();

            FileList netbootFileList = null;

            try
            {
                netbootFileList = new FileList(path, "*.nbi",
                ((Database)DBCache.db).CoreFQDN, _credentials, _hasOSDeploymentViewRights, _distributionApiClient);
            }
            catch { }


            if (null != netbootFileList)
            {
                foreach (string folder in netbootFileList.Directories)
                {
                    if (folder.Length < 4 || ".nbi" != folder.Substring(folder.Length - 4, 4))
                    {
                        nonMacFolders.Add(folder);
                    }
                }
            }
            return nonMacFolders;
        }

        /// <summary>
        /// Returns the .nbi folders, the counterpart of GetNonMacFoldersFromShare; the two split
        /// the same kind of listing by the same suffix test.
        /// </summary>
        public ArrayList GetMacImageFilesFromShare(string path)
        {
            ArrayList macImageFiles = new ArrayList();
            FileList netbootFileList = null;
            try
            {
                netbootFileList = new FileList(path, "*.nbi",
                ((Database)DBCache.db).CoreFQDN, _credentials, _hasOSDeploymentViewRights, _distributionApiClient);
            }
            catch { }

            if (null != netbootFileList)
            {
                foreach (string folder in netbootFileList.Directories)
                {
                    if (folder.Length >= 4 && ".nbi" == folder.Substring(folder.Length - 4, 4))
                    {
                        macImageFiles.Add(folder);
                    }
                }
            }
            return macImageFiles;
        }

        /// <summary>
        /// Lists the image choices for a model: the localized default-image label, which
        /// ChangeMapping treats as "no mapping row", followed by the .nbi folders on the netboot
        /// share.
        /// </summary>
        public ArrayList MacNetbootImageList
        {
            get
            {
                ArrayList netbootImageList = new ArrayList();
                netbootImageList.Add(L10n.GetString("Provisioning.MacNetboot.ImageDefaultName"));

                ArrayList localFiles = GetMacImageFilesFromShare(Utilities.NetbootImageLocation);

                netbootImageList.AddRange(localFiles);
                return netbootImageList;
            }
        }

        /// <summary>
        /// Returns every non-Default row, plus each Mac chassis type from MacModelList that has no
        /// row, mapped to the default-image label. TryGetValue keeps a model that already has a row
        /// from being added twice.
        /// </summary>
        public EditableSortedDictionary<string, string> MacNetbootImageMappings
        {
            get
            {
                EditableSortedDictionary<string, string> macImageMappings = new EditableSortedDictionary<string, string>();
                try
                {
                    using (IDataReader reader = OleDbHelper.ExecuteReader("select MacHardwareRevision, NetbootImageName from MacNetbootImage WHERE MacHardwareRevision != 'Default'", null))
                    {
                        while (reader.Read())
                        {
                            macImageMappings.Add(reader.GetValue(0).ToString(), reader.GetValue(1).ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in MacNetbootImageMappings: " + e.ToString());
                }
           
                foreach (string model in MacModelList)
                {
                    string image;
                    if (!macImageMappings.TryGetValue(model, out image))
                    {
                        macImageMappings.Add(model, L10n.GetString("Provisioning.MacNetboot.ImageDefaultName"));
                    }
                }
                return macImageMappings;
            }
        }

		private PRollingLog _log;
        private const string DEFAULT = "Default";
		private System.Net.ICredentials _credentials;
		private bool _hasOSDeploymentViewRights;
        static MacNetbootMapping instance;
        private DistApi.DistributionApiClient _distributionApiClient = new DistApi.DistributionApiClient();

        /// <summary>
        /// The instance is created lazily without locking. A new instance is created whenever the
        /// credentials or rights differ from those of the current instance.
        /// </summary>
        public static MacNetbootMapping getInstance(System.Net.ICredentials credentials, bool hasOSDeploymentViewRights)
        {
            // Credentials are compared by reference, so an equal but separate credentials object
            // also replaces the instance.
            if (instance == null || instance._credentials != credentials || instance._hasOSDeploymentViewRights != hasOSDeploymentViewRights)
            {
                instance = new MacNetbootMapping(credentials, hasOSDeploymentViewRights);
            }
            return instance;
        }

        private MacNetbootMapping(System.Net.ICredentials credentials, bool hasOSDeploymentViewRights)
        {
            Initialize(credentials, hasOSDeploymentViewRights);
        }

        private bool Initialize(System.Net.ICredentials credentials, bool hasOSDeploymentViewRights)
        {
            _log = new PRollingLog("MacNetbootMapping");
            _credentials = credentials;
            _hasOSDeploymentViewRights = hasOSDeploymentViewRights;
            return true;
        }

        /// <summary>
        /// Copied from C# Dictionary<T,U> and modified for better manipulation of Get, Set, Arrange of items
        /// </summary>
        public class EditableSortedDictionary<T,U>
        {
            private List<EditableKeyValuePair<T, U>> list;
            /// <summary>
            /// Sorts on every read, so callers always see keys in order. The sort rebuilds each
            /// entry as a new EditableKeyValuePair, so references from an earlier read no longer
            /// belong to the list. A repeated key makes the sort throw, since SortedDictionary.Add
            /// rejects duplicates.
            /// </summary>
            public List<EditableKeyValuePair<T,U>> theList {
                get {
                    Sort();
                    return list;
                }
            }

            private void Sort()
            {
                SortedDictionary<T, U> sortedList = new SortedDictionary<T,U>();
                foreach (EditableKeyValuePair<T, U> kv in list)
                {
                    sortedList.Add(kv.Key, kv.Value);
                }
                list.Clear();
                foreach (KeyValuePair<T, U> kv in sortedList)
                {
                    list.Add(new EditableKeyValuePair<T, U>(kv.Key, kv.Value));
                }
            }
            
            public EditableSortedDictionary()
            {
                list = new List<EditableKeyValuePair<T,U>>();
            }

            /// <summary>
            /// Appends without checking for an existing key; ordering is applied only when theList
            /// is read.
            /// </summary>
            public void Add(T theKey, U theValue)
            {
                list.Add(new EditableKeyValuePair<T, U>(theKey, theValue));
            }

            /// <summary>
            /// Scans the list in order using Key.Equals; the first match wins.
            /// </summary>
            public bool TryGetValue(T theKey, out U theValue)
            {
                foreach (EditableKeyValuePair<T,U> kv in list)
                {
                    if (kv.Key.Equals(theKey)) {
                        theValue = kv.Value;
                        return true;
                    }
                }
                theValue = default(U);
                return false;
            }
        }

        /// <summary>
        /// Copied from C# KeyValuePair<T,U> and converted from a struct to a class to support "address" comparisons within the Grid
        /// </summary>
        public class EditableKeyValuePair<T, U>
        {
            /// <summary>
            /// KeyValuePair cannot be changed in place, so both setters replace the whole pair.
            /// </summary>
            private KeyValuePair<T, U> kvp;

            public EditableKeyValuePair(T theKey, U theValue)
            {
                kvp = new KeyValuePair<T,U>(theKey, theValue);
            }

            public T Key
            {
                get
                {
                    return kvp.Key;
                }
                // Changing the key does not touch the database; only a Value change is saved.
                set
                {
                    kvp = new KeyValuePair<T, U>(value, this.Value);
                }
            }

            public U Value
            {
                get
                {
                    return kvp.Value;
                }
                set
                {
                    kvp = new KeyValuePair<T, U>(this.Key, value);
                    ChangeMapping();
                }
            }

            /// <summary>
            /// Replaces the row for this chassis type: it deletes the row, then inserts the new
            /// image unless the value is the default-image label, so choosing that label leaves no
            /// row for the model.
            /// </summary>
            private void ChangeMapping() {
                string key = Key.ToString();
                string value = Value.ToString();
                OleDbHelper.ExecuteNonQuery(CommandType.Text, "Delete from MacNetbootImage WHERE MacHardwareRevision = ?", key);
                if (L10n.GetString("Provisioning.MacNetboot.ImageDefaultName") != value)
                {
                    OleDbHelper.ExecuteNonQuery(CommandType.Text, "INSERT INTO MacNetbootImage (MacHardwareRevision, NetbootImageName) VALUES (?, ?)", key, value);
                }
            }
        }
    }
}
