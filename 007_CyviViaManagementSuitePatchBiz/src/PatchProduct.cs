/*
 * Maps one row of the PatchProduct table to an object, together with an XML blob in the
 * PatchProductXML column that holds detection rules (files, registry keys, RPMs, bundles) and an
 * advanced script. Scalar fields come from a DataRow through Fill. The blob-backed properties load
 * lazily: their first read calls GetBlobData, which queries only that column for a stored ID and
 * deserializes it through GetBlobDataFromRow. Save writes the scalars plus the serialized blob,
 * inserting or updating. Static helpers compose SQL filter fragments and turn each result row into
 * a PatchProduct, Patch, Platform or Vulnerability.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
    using Database = CyviVia.ManagementSuite.Database.Database;
	/// <summary>
	/// The object holds a product's scalar columns directly; detection data stays unloaded until a
	/// blob-backed property is first read.
	/// </summary>
	public class PatchProduct
    {
        #region internal stuff
        /// <summary>
        /// Set once a blob load has been tried, or when there is nothing to load, so GetBlobData
        /// queries at most once per object. GetBlobData clears it again only when its query throws.
        /// </summary>
        private bool _gotBlobData = false;
        #endregion

		#region public members

        /// <summary>
        /// Shape of the PatchProductXML blob. The XmlArrayItem types tell XmlSerializer which
        /// element type each ArrayList holds, so each list must contain only that type for
        /// Serialize and Deserialize to work.
        /// </summary>
        [XmlRoot("PatchProductXML")]
        public struct BlobDataContainer
        {
            public bool Custom;
            /// <summary>
            /// A null list leaves this element out of the XML, and a missing element deserializes
            /// back to null.
            /// </summary>
            [XmlArray("DetectedByFiles")]
            [XmlArrayItem("File", typeof(PatchProductFileXML))]
            public ArrayList DetectedByFileXMLs;
            [XmlArray("DetectedByRegs")]
            [XmlArrayItem("Reg", typeof(PatchProductRegXML))]
            public ArrayList DetectedByRegKeyXMLs;
            [XmlArray("DetectedByRPMs")]
            [XmlArrayItem("RPM", typeof(PatchProductRPMXML))]
            public ArrayList DetectedByRpmXMLs;
            [XmlArray("DetectedByBundles")]
            [XmlArrayItem("Bundle", typeof(PatchProductBundleXML))]
            public ArrayList DetectedByBundleXMLs;
            public XML.ScriptXML Advanced;
        }
        /// <summary>
        /// Backing store for Name and the value ToString returns.
        /// </summary>
        public string Text;
        public string Name
        {
            get { return Text; }
            set { Text = value; }
        }
        public string Vendor;
        public string Prod_ID;
        public string eolDate;

        /// <summary>
        /// -1 marks a product with no stored row. Every method here treats any ID of zero or below
        /// as unsaved.
        /// </summary>
        public int ID = -1;
        public string Hash = string.Empty;
        public string ApprovedHash = string.Empty;
        public string Version = string.Empty;
        public int Revision = 0;
        /// <summary>
        /// DateTime.MinValue means never serialized. Save then passes null for the column instead
        /// of a date.
        /// </summary>
        public DateTime LastSerialized = DateTime.MinValue;
        /// <summary>
        /// Only set by Fill from a Type column, which appears only when a query adds one (see
        /// GetPatchProducts with a specific type).
        /// </summary>
        public VulnerabilityType Type = VulnerabilityType.All;

        private bool _custom = false;
        /// <summary>
        /// Reading Custom triggers the lazy blob load. Assigning does not. On a stored product,
        /// assigning any blob-backed property before its first read is lost, because the load that
        /// read triggers overwrites every blob field with the stored values.
        /// </summary>
        public bool Custom
        {
            get
            {
                this.GetBlobData();
                return _custom;
            }

            set { _custom = value; }
        }

        ArrayList _detectedByFileXMLs = null;
        /// <summary>
        /// The getter never returns null. After loading, a missing list is replaced by a new empty
        /// list that stays attached to the object, so callers can add items to it directly.
        /// </summary>
        public ArrayList DetectedByFileXMLs
        {
            get
            {
                this.GetBlobData();
                if (_detectedByFileXMLs == null)
                {
                    _detectedByFileXMLs = new ArrayList();
                }
                return _detectedByFileXMLs;
            }
            set { _detectedByFileXMLs = value; }
        }
        ArrayList _detectedByRegKeyXMLs = null;
        /// <summary>
        /// Same lazy load and empty-list rule as DetectedByFileXMLs.
        /// </summary>
        public ArrayList DetectedByRegKeyXMLs
        {
            get
            {
                this.GetBlobData();
                if (_detectedByRegKeyXMLs == null)
                {
                    _detectedByRegKeyXMLs = new ArrayList();
                }
                return _detectedByRegKeyXMLs;
            }
            set { _detectedByRegKeyXMLs = value; }
        }
        ArrayList _detectedByRpmXMLs = null;
        /// <summary>
        /// Same lazy load and empty-list rule as DetectedByFileXMLs.
        /// </summary>
        public ArrayList DetectedByRpmXMLs
        {
            get
            {
                this.GetBlobData();
                if (_detectedByRpmXMLs == null)
                {
                    _detectedByRpmXMLs = new ArrayList();
                }
                return _detectedByRpmXMLs;
            }
            set { _detectedByRpmXMLs = value; }
        }
        ArrayList _detectedByBundleXMLs = null;
        /// <summary>
        /// Same lazy load and empty-list rule as DetectedByFileXMLs.
        /// </summary>
        public ArrayList DetectedByBundleXMLs
        {
            get
            {
                this.GetBlobData();
                if (_detectedByBundleXMLs == null)
                {
                    _detectedByBundleXMLs = new ArrayList();
                }
                return _detectedByBundleXMLs;
            }
            set { _detectedByBundleXMLs = value; }
        }

        XML.ScriptXML _advanced = null;
        /// <summary>
        /// After the blob load, a missing script is replaced by a new empty ScriptXML, so the
        /// getter never yields null.
        /// </summary>
        public ScriptXML Advanced
        {
            get
            {
                this.GetBlobData();
                if (_advanced == null)
                {
                    _advanced = new ScriptXML();
                }
                return _advanced;
            }
            set { _advanced = value; }
        }
		#endregion

        #region constructors

        /// <summary>
        /// A new product keeps ID -1, so its first blob read finds nothing to load and marks the
        /// blob as loaded.
        /// </summary>
        public PatchProduct()
        {
            this.Initialize();
        }

        /// <summary>
        /// Fill catches its own errors and returns false, so any column problem in the row surfaces
        /// here as this exception.
        /// </summary>
        public PatchProduct(DataRow row)
        {
            if (!this.Fill(row))
            {
                throw new Exception("PatchProduct constructor failed to fill from DataRow");
            }
            this.Initialize();
        }

        /// <summary>
        /// Builds an unsaved product in memory only. Nothing touches the database until Save.
        /// </summary>
        public PatchProduct(string prod_id, string name, string vendor, string version)
        {
            Prod_ID = prod_id;
            Name = name;
            Vendor = vendor;
            Version = version;
            Initialize();
        }

        /// <summary>
        /// Reads the row by primary key through DBCache.db. A Fill failure becomes an exception
        /// naming the id.
        /// </summary>
        public PatchProduct(int id)
        {
            DataRow row = DBCache.db.ExecuteRow("PatchProduct", id);
            if (!this.Fill(row))
            {
                throw new Exception("PatchProduct constructor cannot find record for id " + id.ToString());
            }
            this.Initialize();
        }

        /// <summary>
        /// Factory wrappers over the constructors. The int overload throws in the same cases as
        /// PatchProduct(int).
        /// </summary>
        public static PatchProduct GetInstance()
        {
            PatchProduct newDefinition = new PatchProduct();
            return newDefinition;
        }

        public static PatchProduct GetInstance(int id)
        {
            PatchProduct newDefinition = new PatchProduct(id);
            return newDefinition;
        }

        /// <summary>
        /// Runs last in each constructor, after the fields are set.
        /// </summary>
        protected void Initialize()
        {
        }

        #endregion

        /// <summary>
        /// Column list shared by Find and GetPatchProducts. It has neither Type nor
        /// PatchProductXML, so rows fetched with it carry no blob, and Type comes from the default
        /// that Fill passes to GetInt.
        /// </summary>
        public static string ColumnsToGet
        {
            get { return "pp.PatchProduct_Idn, pp.PROD_ID, pp.Name, pp.Vendor, pp.Version, pp.Revision, pp.LastSerialized,pp.Hash,pp.ApprovedHash"; }
        }

        #region methods
        /// <summary>
        /// Copies the row's columns into the fields and returns false, after logging, on any
        /// exception. A partly filled object may remain when it fails part-way.
        /// </summary>
        public virtual bool Fill(DataRow row)
        {
            try
            {
                RowHelper rowHelper = new RowHelper(row);
                this.Name = rowHelper.GetString("Name");
                this.Prod_ID = rowHelper.GetString("Prod_ID");
                this.Vendor = rowHelper.GetString("Vendor");
                this.Version = rowHelper.GetString("Version");
                this.ID = rowHelper.GetInt("PatchProduct_Idn");
                this.Revision = rowHelper.GetInt("Revision");
                this.LastSerialized = rowHelper.GetDateTime("LastSerialized");
                // The second argument is the fallback used when a row has no usable Type value, so
                // products read through ColumnsToGet end up as VulnerabilityType.All.
                this.Type = (VulnerabilityType)rowHelper.GetInt("Type", (int)VulnerabilityType.All);
                this.Hash = rowHelper.GetString("Hash");
                this.ApprovedHash = rowHelper.GetString("ApprovedHash");
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchProduct.Fill failed: " + e.Message);
                return false;
            }
        }
        public override string ToString()
        {
            return Text;
        }


        /// <summary>
        /// Upsert keyed on Prod_ID. An unsaved product first looks for an existing row with the
        /// same Prod_ID: if none exists it inserts and takes the new ID, otherwise it adopts that
        /// row's ID and updates it. Returns false, after logging, on an empty Prod_ID or any
        /// exception, including a null Prod_ID.
        /// </summary>
        public bool Save()
        {
            bool retVal;
            try
            {
                if (Prod_ID.Length == 0)
                {
                    RollingLog.Log("PatchProduct.Save failure: Prod_ID cannot be empty");
                    return false;
                }

                Database db = DBCache.db;
                // Serializing reads the blob-backed properties, so on a stored product whose blob
                // was never read this first loads the stored blob and writes that content back.
                byte[] blobData = this.GetBlobDataAsBytes();
                object lastSerializedObject = null;
                // Compares dates only, so any value on the MinValue day counts as never serialized
                // and is stored as null.
                if (LastSerialized.Date != DateTime.MinValue.Date)
                {
                    lastSerializedObject = LastSerialized;
                }

                //DRAGDROP HACK
                if (this.ID <= 0)
                {
                    // Looks the product up by Prod_ID so an unsaved object whose Prod_ID already
                    // exists updates that row and does not add a second one.
                    PatchProduct newProduct = Find(this.Prod_ID);
                    if (newProduct == null)
                    {
                        // The column names and the values after them are matched by position. The
                        // ID returned by the insert is kept, so later saves take the update path.
                        this.ID = db.ExecuteInsertP("PatchProduct", new string[] { "Name", "Prod_ID", "Vendor", "Version", "Revision", "LastSerialized", "PatchProductXML", "Hash", "ApprovedHash" },
                                                    this.Name, this.Prod_ID, this.Vendor, this.Version, this.Revision, lastSerializedObject, blobData, this.Hash, this.ApprovedHash);
                        return true;   
                    }
                    else
                    {
                        // Adopting the existing ID lets the update below overwrite that row with
                        // this object's values, including its blob.
                        this.ID = newProduct.ID;
                    }
                    
                }
                // Same column order as the insert. The ID comes after the values and selects the
                // row to update.
                db.ExecuteUpdateP("PatchProduct", new string[] { "Name", "Prod_ID", "Vendor", "Version", "Revision", "LastSerialized", "PatchProductXML","Hash","ApprovedHash" },
                                  this.Name, this.Prod_ID, this.Vendor, this.Version, this.Revision, lastSerializedObject, blobData, this.Hash, this.ApprovedHash, this.ID);
                retVal = true;
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchProduct.Save: " + e.ToString());
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Bulk paths write only the scalar columns, never PatchProductXML. The shown code does not
        /// copy the IDs of inserted rows back into the objects.
        /// </summary>
        public static bool BulkInsert(List<PatchProduct> prodList)
        {
            return BulkSave(prodList, true);
        }

        public static bool BulkUpdate(List<PatchProduct> prodList)
        {
            return BulkSave(prodList, false);
        }

        /// <summary>
        /// Builds the column layout first, derives the SQL text from that layout, then fills the
        /// rows, so the ? placeholders and the row values line up column by column. Database errors
        /// are logged and reported as false.
        /// </summary>
        private static bool BulkSave(List<PatchProduct> prodList, bool isInsert)
        {
            // An empty list returns success without touching the database.
            if (!prodList.Any())
            {
                return true;
            }

            DataTable table = BuildDataTable(isInsert);
            string bulkSqlCommand = BuildBulkSqlCommand(table, isInsert);

            PopulateDataTable(prodList, table, isInsert); 

            Database db = DBCache.db;
            try
            {
                if (isInsert)
                {
                    db.ExecuteBulkInsert(table, bulkSqlCommand);
                }
                else
                {
                    db.ExecuteBulkUpdate(table, bulkSqlCommand);
                }
            }
            catch (Exception e)
            {
                //Exceptions may occur during bulk save (for example, incorrect data type)
                //Record the event, but return so things don't break out of control
                RollingLog.Log("Exception on PatchProduct bulk save: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills one DataRow per product in list order. The values must follow the columns that
        /// BuildDataTable created.
        /// </summary>
        private static void PopulateDataTable(List<PatchProduct> prodList, DataTable table, bool isInsert)
        {
            foreach (PatchProduct prod in prodList)
            {
                DataRow tableRow = table.NewRow();
                if (!isInsert)
                {
                    // Only the update table has this column. Writing it during an insert would
                    // throw, because the column does not exist there.
                    tableRow["PatchProduct_Idn"] = prod.ID;
                }
                tableRow["Name"] = prod.Name;
                tableRow["Prod_ID"] = prod.Prod_ID;
                tableRow["Vendor"] = prod.Vendor;
                tableRow["Version"] = prod.Version;
                tableRow["Revision"] = prod.Revision;
                // Bulk saves stamp the current time instead of each product's own LastSerialized
                // value.
                tableRow["LastSerialized"] = DateTime.Now;
                tableRow["Hash"] = prod.Hash;
                tableRow["ApprovedHash"] = prod.ApprovedHash;
                
                //add row to the table
                table.Rows.Add(tableRow);
            }
        }

        /// <summary>
        /// Column order here fixes the order of the ? placeholders in both bulk SQL commands.
        /// </summary>
        private static DataTable BuildDataTable(bool isInsert)
        {
            DataTable table = new DataTable();

            //build rest of columns
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Prod_ID", typeof(string));
            table.Columns.Add("Vendor", typeof(string));
            table.Columns.Add("Version", typeof(string));
            table.Columns.Add("Revision", typeof(int));
            table.Columns.Add("LastSerialized", typeof(DateTime));
            table.Columns.Add("Hash", typeof(string));
            table.Columns.Add("ApprovedHash", typeof(string));

            //do not include pkey on insert - so that it will be auto-generated; on update it goes
            //last, as it fills the where clause's placeholder
            if (!isInsert)
            {
                // Added last, so on update its value fills the final ? of the WHERE clause.
                table.Columns.Add("PatchProduct_Idn", typeof(int));
            }
                        
            return table;
        }

        /// <summary>
        /// Picks the statement text that matches the table layout built for the same isInsert
        /// value.
        /// </summary>
        private static string BuildBulkSqlCommand(DataTable table, bool isInsert)
        {
            if (!isInsert)
            {
                return BuildBulkUpdateSqlCommand(table);
            }
            else
            {
                return BuildBuikInsertSqlCommand(table);
            }
        }

        /// <summary>
        /// Produces one "Column = ?" per non-key column in table order, e.g. "UPDATE PatchProduct
        /// SET Name = ?, Prod_ID = ?, Vendor = ?, Version = ?, Revision = ?, LastSerialized = ?,
        /// Hash = ?, ApprovedHash = ? WHERE PatchProduct_Idn = ?": nine placeholders for nine
        /// columns.
        /// </summary>
        private static string BuildBulkUpdateSqlCommand(DataTable table)
        {
            // The key column is left out of SET because it belongs to the WHERE placeholder.
            List<string> tableColumns = (from dc in table.Columns.Cast<DataColumn>() where dc.ColumnName != "PatchProduct_Idn" select dc.ColumnName + " = ?").ToList();
            string updateClause = string.Join(", ", tableColumns);

            //always include where clause for pkey
            return "UPDATE PatchProduct SET " + updateClause + " WHERE PatchProduct_Idn = ?";
        }

        /// <summary>
        /// Lists every table column and writes one ? per column, e.g. eight columns give "VALUES(?,
        /// ?, ?, ?, ?, ?, ?, ?)". The key is absent, so the database assigns it.
        /// </summary>
        private static string BuildBuikInsertSqlCommand(DataTable table)
        {
            List<string> tableColumns = (from dc in table.Columns.Cast<DataColumn>() select dc.ColumnName).ToList();
            string insertClause = string.Join(", ", tableColumns);

            List<string> parameters = new List<string>();
            foreach (DataColumn column in table.Columns)
            {
                parameters.Add("?");
            }
            string valuesClause = string.Join(", ", parameters);

            return "INSERT INTO PatchProduct (" + insertClause + ") VALUES(" + valuesClause + ")";
        }

        /// <summary>
        /// Deletes the product's patch links before the product row itself, so no
        /// PatchToPatchProduct row points at a removed product. Returns false, after logging, if
        /// either delete throws. The object's ID is left unchanged.
        /// </summary>
        public bool RemoveFromDB()
        {
            try
            {
                Database db = DBCache.db;
                // remove the map to RI Global first
                db.ExecuteNonQueryP("DELETE from PatchToPatchProduct WHERE PatchProduct_Idn = ?", -1, this.ID);
                // remove the row
                db.ExecuteNonQueryP("DELETE from PatchProduct  WHERE PatchProduct_Idn = ?", -1, this.ID);
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("RemoveFromDB exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds a PatchToPatchProduct link unless the same pair already exists, so repeated calls
        /// never create duplicate links. Returns true in both cases and false, after logging, on an
        /// exception.
        /// </summary>
        public bool AssociateWithPatch(int patchID)
        {
            try
            {
                Database db = DBCache.db;
                //let's see if this patchproduct is already associated with this patch...
                if (db.ExecuteRowP("SELECT Patch_Idn from PatchToPatchProduct WHERE Patch_Idn = ? AND PatchProduct_Idn = ?", patchID, this.ID) == null)
                {
                    db.ExecuteInsertP("PatchToPatchProduct", new string[] { "Patch_Idn", "PatchProduct_Idn" }, patchID, this.ID);

                }
                return true;

            }
            catch (Exception e)
            {
                RollingLog.Log("AssociateWithPatch: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Snapshots the blob-backed properties into a BlobDataContainer and serializes it to bytes
        /// with XmlSerializer. Reading the properties may trigger the lazy load first.
        /// </summary>
        public byte[] GetBlobDataAsBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BlobDataContainer blobData = new BlobDataContainer();

                blobData.Custom = this.Custom;
                blobData.DetectedByFileXMLs = this.DetectedByFileXMLs;
                // The getters never return null, so the only case this handles is an empty list.
                // Turning it to null keeps empty sections out of the XML.
                if ((blobData.DetectedByFileXMLs != null) && (blobData.DetectedByFileXMLs.Count == 0))
                {
                    blobData.DetectedByFileXMLs = null;
                }
                blobData.DetectedByRegKeyXMLs = this.DetectedByRegKeyXMLs;
                if ((blobData.DetectedByRegKeyXMLs != null) && (blobData.DetectedByRegKeyXMLs.Count == 0))
                {
                    blobData.DetectedByRegKeyXMLs = null;
                }
                blobData.DetectedByRpmXMLs = this.DetectedByRpmXMLs;
                if ((blobData.DetectedByRpmXMLs != null) && (blobData.DetectedByRpmXMLs.Count == 0))
                {
                    blobData.DetectedByRpmXMLs = null;
                }
                blobData.DetectedByBundleXMLs = this.DetectedByBundleXMLs;
                if ((blobData.DetectedByBundleXMLs != null) && (blobData.DetectedByBundleXMLs.Count == 0))
                {
                    blobData.DetectedByBundleXMLs = null;
                }

                blobData.Advanced = this.Advanced;

                // The whole stream, including the XML declaration the serializer writes, is
                // returned as the stored bytes.
                XmlSerializer dse = new XmlSerializer(typeof(BlobDataContainer));
                dse.Serialize(stream, blobData);
                return stream.ToArray();                
            }
        }

        /// <summary>
        /// Deserializes the PatchProductXML column of a row into the blob fields. A missing column
        /// or a database null returns quietly and leaves lazy loading enabled. Any other failure is
        /// logged and not rethrown.
        /// </summary>
        public void GetBlobDataFromRow(DataRow row)
        {
            try
            {
                if (!row.Table.Columns.Contains("PatchProductXML"))
                {
                    return;
                }
                if (row["PatchProductXML"] == DBNull.Value || row["PatchProductXML"] == null)
                {
                    return;
                }
                // Marked as loaded before parsing, so a corrupt blob is not read again on later
                // property reads.
                this._gotBlobData = true;
                // A value that is not a byte array gives null here, and the stream constructor
                // then throws into the outer catch.
                byte[] data = row["PatchProductXML"] as byte[];
                using (MemoryStream stream = new MemoryStream(data))
                {
                    XmlSerializer dse = new XmlSerializer(typeof(BlobDataContainer));
                    try
                    {
                        // A successful parse replaces every blob field, including lists that were
                        // assigned before the load.
                        BlobDataContainer blobData = (BlobDataContainer)dse.Deserialize(stream);

                        this.Custom = blobData.Custom;
                        this.DetectedByFileXMLs = blobData.DetectedByFileXMLs;
                        this.DetectedByRegKeyXMLs = blobData.DetectedByRegKeyXMLs;
                        this.DetectedByRpmXMLs = blobData.DetectedByRpmXMLs;
                        this.DetectedByBundleXMLs = blobData.DetectedByBundleXMLs;
                        this.Advanced = blobData.Advanced;
                    }
                    catch (Exception e)
                    {
                        // On a parse failure the fields keep their earlier values, and the raw
                        // bytes are logged as UTF-8 text to help inspect the stored XML.
                        RollingLog.Log(e.ToString());
                        string xmlstring = System.Text.Encoding.UTF8.GetString(data);
                        RollingLog.Log("{0}", xmlstring);
                    }

                }
            }
            catch (Exception e)
            {
                RollingLog.Log("GetPatchProductXMLFromRow failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Looks up one product by Prod_ID with a parameterized query. Returns null when no row
        /// matches or Fill fails. Only the scalar columns are loaded; the blob follows lazily.
        /// </summary>
        public static PatchProduct Find(string prod_ID)
        {
            PatchProduct result = new PatchProduct();
            Database db = DBCache.db;
            DataRow row = db.ExecuteRowP("Select " + PatchProduct.ColumnsToGet + " from PatchProduct pp WHERE Prod_ID = ?", prod_ID);
            if (row == null)
            {
                return null;
            }
            if (!result.Fill(row))
            {
                RollingLog.Log(String.Format("PatchProduct.Find failed to fill row with record {0}", prod_ID));
                return null;
            }
            return result;
		}


        /// <summary>
        /// Looks up by primary key. Unlike PatchProduct(int), a missing row or failed Fill gives
        /// null rather than an exception.
        /// </summary>
        public static PatchProduct Find(int id)
        {
            PatchProduct result = new PatchProduct();
            DataRow row = DBCache.db.ExecuteRow("PatchProduct", id);
            if (row == null)
            {
                return null;
            }
            if (!result.Fill(row))
            {
                RollingLog.Log(String.Format("PatchProduct.Find failed to fill row with record {0}", id));
                return null;
            }
            return result;
        }

        /// <summary>
        /// Lazy loader behind every blob-backed getter. It runs at most once per object unless the
        /// query throws, and does nothing for unsaved products.
        /// </summary>
        public void GetBlobData()
        {
            if (this._gotBlobData)
            {
                return;
            }
            // Set before the query so the property reads inside GetBlobDataFromRow do not start
            // this load again.
            this._gotBlobData = true;
            // An unsaved product has no stored blob, so it counts as loaded with all blob fields
            // at their defaults.
            if (this.ID <= 0)
            {
                return;
            }
            try
            {
                Database db = DBCache.db;
                // Selects only the blob column, because the other fields came from Fill.
                DataRow row = db.ExecuteRow(String.Format("SELECT pp.PatchProductXML FROM PatchProduct pp WHERE pp.PatchProduct_Idn = ({0})", this.ID)); 
                if (row != null)
                {
                    this.GetBlobDataFromRow(row);
                }
            }
            catch (Exception e)
            {
                // Clearing the flag lets the next property read retry the query after a failure.
                this._gotBlobData = false;
                RollingLog.Log("Get PatchProductXML failed " + e.ToString());
            }
        }

        /// <summary>
        /// Finds the distinct platforms of all patches linked to this product, joining
        /// PatchToPatchProduct, PatchToPlatform and Platform. Returns null for an unsaved product,
        /// a null table or any exception, and an empty list when no platforms match.
        /// </summary>
        public ArrayList GetAssociatedPlatforms()
        {
            if (ID <= 0)
            {
                return null;
            }
            try
            {
                ArrayList Platforms = new ArrayList();

                Database db = DBCache.db;
                DataTable myTable = db.ExecuteDataTable(String.Format(@"Select distinct f.* from PatchToPlatform ppp, PatchToPatchProduct ptp, Platform f 
																					WHERE ptp.PatchProduct_idn = {0} 
																					AND ptp.Patch_Idn = ppp.Patch_Idn AND ppp.Platform_Idn = f.Platform_Idn", this.ID));

                // Kept apart from the empty case so callers can tell a missing result from a
                // product with no platforms.
                if (myTable == null)
                {
                    return null;
                }

                foreach (DataRow row in myTable.Rows)
                {
                    Platform platform = new Platform(row);
                    Platforms.Add(platform);
                }
                return Platforms;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shortcut for every vulnerability type with no extra parameters and no association
        /// requirement. uiFilter must not be null.
        /// </summary>
        public static ArrayList GetAllPatchProducts(string uiFilter)
        {
            ArrayList result = PatchProduct.GetPatchProducts(VulnerabilityType.All, uiFilter, null, false);
            return result;
        }

        /// <summary>
        /// Builds the FROM/WHERE fragment that follows "from PatchProduct pp". At most one of the
        /// three branches runs: a specific type, then a non-empty uiFilter, then
        /// bAssociatedWithVulnerabilitiesOnly. With none of them, every product is returned.
        /// uiFilter is appended directly after complete conditions, so it must begin with its own
        /// connective such as " AND".
        /// </summary>
        public static ArrayList GetPatchProducts(VulnerabilityType type, string uiFilter, ArrayList uiFilterParameters, bool bAssociatedWithVulnerabilitiesOnly)
        {
            string filter = "";
            string moreColumns = "";
            // Needs the leading space before "platform.". Only the tables are added here; no join
            // condition for them is written in this method.
            if (uiFilter.Length > 0 && uiFilter.Contains(" platform."))
            {
                filter += ", PatchToPlatform p2p, platform ";
            }
            // E.g. for a type whose integer value is N: ", PatchToPatchProduct p2pp, Patch p,
            // Vulnerability v WHERE v.Type = N AND ..." and the extra column ", N as Type". Fill
            // then sets Type on each product from that column.
            if (type != VulnerabilityType.All)
            {
                filter += string.Format(", PatchToPatchProduct p2pp, Patch p, Vulnerability v WHERE v.Type = {0} AND v.Vulnerability_Idn = p.Vulnerability_Idn AND p2pp.Patch_Idn = p.Patch_Idn AND p2pp.PatchProduct_Idn = pp.PatchProduct_Idn", Convert.ToInt32(type));
                if (uiFilter.Length > 0)
                {
                    filter += uiFilter;
                }
                moreColumns = string.Format(", {0} as Type", Convert.ToInt32(type));
            }
            else if (uiFilter.Length > 0)
            {
                // With all types and a UI filter, the vulnerability join is still needed so the
                // filter can refer to the v and p aliases.
                filter += string.Format(", PatchToPatchProduct p2pp, Patch p, Vulnerability v WHERE pp.PatchProduct_Idn = p2pp.PatchProduct_Idn AND p2pp.Patch_Idn = p.Patch_Idn AND p.Vulnerability_Idn = v.Vulnerability_Idn " + uiFilter);
            }
            else if (bAssociatedWithVulnerabilitiesOnly)
            {
                // Keeps only products linked to at least one patch. DISTINCT in the final query
                // collapses products linked to several patches.
                filter += ", PatchToPatchProduct p2pp, Patch p WHERE pp.PatchProduct_Idn = p2pp.PatchProduct_Idn AND p2pp.Patch_Idn = p.Patch_Idn";
            }
            return GetPatchProducts(moreColumns, filter, uiFilterParameters);
        }

        /// <summary>
        /// Products that appear in at least one PatchToPatchProduct row, sorted by name.
        /// </summary>
        public static ArrayList GetReferencedPatchProducts()
        {
            return GetPatchProducts("", ", PatchToPatchProduct p2p WHERE pp.PatchProduct_Idn = p2p.PatchProduct_Idn ");
        }

        /// <summary>
        /// An empty filter returns all referenced products. Otherwise the filter becomes a LIKE
        /// pattern passed as a parameter.
        /// </summary>
        public static ArrayList GetReferencedPatchProducts(string filter)
        {
            //set if it includes a name filter
            if (filter == string.Empty)
            {
                return GetReferencedPatchProducts();
            }
            else
            {
                // Turns user wildcards into SQL ones, e.g. "Office*" becomes "Office%".
                string substFilter = filter.Replace('*', '%');
                string myFilter = ", PatchToPatchProduct p2p WHERE pp.PatchProduct_Idn = p2p.PatchProduct_Idn and pp.Name like ?";
                ArrayList filterParameters = new ArrayList();
                filterParameters.Add(substFilter);
                return GetPatchProducts("", myFilter, filterParameters);
            }
        }

        public static ArrayList GetPatchProducts(string moreColumns, string filter)
        {
            return GetPatchProducts(moreColumns, filter, null);
        }

        /// <summary>
        /// Shared query runner. The SQL is "Select DISTINCT &lt;ColumnsToGet&gt;&lt;moreColumns&gt;
        /// from PatchProduct pp &lt;filter&gt; ORDER by pp.Name". Parameters are bound only when
        /// the list is non-empty, so the filter's ? count must match them.
        /// </summary>
        public static ArrayList GetPatchProducts(string moreColumns, string filter, ArrayList filterParameters)
        {
            ArrayList PatchProducts = new ArrayList();
            Database db = DBCache.db;
            // ColumnsToGet is placed inside the format string, while filter and moreColumns are
            // passed as arguments, so braces inside those two are not treated as placeholders.
            string sql = string.Format("Select DISTINCT " + PatchProduct.ColumnsToGet + "{1} from PatchProduct pp {0} ORDER by pp.Name", filter, moreColumns);

            // A null or empty parameter list runs the plain version, so a filter containing ? then
            // has nothing bound to it.
            DataTable myTable = (filterParameters != null && filterParameters.Count > 0)
                ? db.ExecuteDataTableP(sql, filterParameters.ToArray())
                : db.ExecuteDataTable(sql);

            // A null table yields an empty list, not null.
            if (myTable == null)
            {
                return PatchProducts;
            }
            foreach (DataRow row in myTable.Rows)
            {
                // The row constructor throws when Fill fails, and nothing here catches it, so one
                // bad row aborts the whole call.
                PatchProduct PatchProduct = new PatchProduct(row);
                PatchProducts.Add(PatchProduct);
            }
            return PatchProducts;
        }

        /// <summary>
        /// True when at least one PatchToPatchProduct row names this product. Any exception is
        /// logged and reported as false, the same as having no patches.
        /// </summary>
        public bool HasAssociatedPatches()
        {
            try
            {
                Database db = DBCache.db;
                int associatedPatchCount = db.ExecuteScalar("SELECT count(*) from PatchToPatchProduct where PatchProduct_Idn = " + this.ID.ToString());
                return (associatedPatchCount > 0);
            }
            catch (Exception e)
            {
                RollingLog.Log("HasAssociatedPatches failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads the distinct patches linked to this product, each with its vulnerability and the
        /// language, autofix and status of any superseding vulnerability. Returns null for an
        /// unsaved product, a null table or any exception.
        /// </summary>
        public ArrayList GetAssociatedPatches(string currentFilterSQL)
        {
            if (ID <= 0)
            {
                return null;
            }
            try
            {
                ArrayList pathList = new ArrayList();

                // This method gets its database from CyviViaDatabase.Get(), while the other
                // methods here use DBCache.db.
                Database db = CyviViaDatabase.Get();


                // The platform tables are added whenever a filter is given; the filter text itself
                // supplies any conditions on them.
                string platformRefs = "";
                if (!string.IsNullOrEmpty(currentFilterSQL))
                {
                    platformRefs = ", platform, PatchToPlatform p2p";
                }


                // {0} is the product ID, {1} adds tables after the outer join, {2} appends the
                // caller's filter. The language test keeps a row when no superseding vulnerability
                // exists, the languages match, or either side is 'INTL'.
                String sql = String.Format(
@"SELECT distinct
									p.Patch_Idn, p.Vulnerability_Idn, p.UniqueFilename, p.URL, p.Name, p.Ignore, p.Hash, p.Sha1, p.Sha256, p.FileSize, p.CanRunSilent, p.Download, p.Reboot, p.SupercededByVulID, p.InPatchDir,
									v.Vul_ID, v.Vulnerability_idn, v.Lang, v2.Lang as SupercedingLang,
									v2.Autofix as SupercedingVulAutoFix, v2.Status as SupercedingVulStatus
									FROM patchproduct prod, patchtopatchproduct ptop, vulnerability v, patch p
									left outer join Vulnerability v2 on v2.Vul_ID = p.SupercededByVulID {1} WHERE prod.patchproduct_idn = ptop.patchproduct_idn
									AND p.patch_idn = ptop.patch_idn
									AND p.Vulnerability_idn = v.Vulnerability_idn
									AND (v2.Lang is NULL OR v2.Lang = v.Lang OR v2.Lang = 'INTL' OR v.Lang = 'INTL')
									AND prod.PatchProduct_Idn = {0} {2}", ID, platformRefs, currentFilterSQL);

                DataTable myTable = db.ExecuteDataTable(sql);

                if (myTable == null)
                {
                    return null;
                }
                foreach (DataRow row in myTable.Rows)
                {
                    Patch newPatch = new Patch(row);
                    pathList.Add(newPatch);
                }
                return pathList;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps each row of GetAssociatedVulnerabilitiesDataTable in a Vulnerability. Returns null
        /// when that table is null or anything throws, and an empty list when no rows match.
        /// </summary>
        public ArrayList GetAssociatedVulnerabilities(VulnerabilityType type, string currentFilterSQL)
        {
            try
            {
                DataTable myTable = GetAssociatedVulnerabilitiesDataTable(type, currentFilterSQL);
                if (myTable != null)
                {
                    ArrayList lst = new ArrayList();
                    foreach (DataRow row in myTable.Rows)
                    {
                        Vulnerability vul = new Vulnerability(row);
                        lst.Add(vul);
                    }
                    return lst;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public DataTable GetAssociatedVulnerabilitiesDataTable(VulnerabilityType type, string currentFilterSQL)
        {
            return GetAssociatedVulnerabilitiesDataTable(type, currentFilterSQL, "v.Vul_ID");
        }
        /// <summary>
        /// Selects the vulnerabilities of every patch linked to this product through a DISTINCT
        /// subquery on Vulnerability_Idn, so each vulnerability appears once even with several
        /// patches. The orderBy and currentFilterSQL strings are inserted as SQL text. Returns null
        /// for an unsaved product. Database exceptions are not caught here.
        /// </summary>
        public DataTable GetAssociatedVulnerabilitiesDataTable(VulnerabilityType type, string currentFilterSQL, string orderBy)
        {
            if (this.ID <= 0)
            {
                return null;
            }
            Database db = DBCache.db;
            
            string vulnTypeCriteria = "";

            // A specific type adds a condition on v.Type inside the subquery. All adds no
            // condition.
            if (type != VulnerabilityType.All)
            {
                vulnTypeCriteria = String.Format("AND v.Type = {0}", Convert.ToInt32(type));
            }

            string platformRef = "";
            // The platform check ignores case here, unlike the one in GetPatchProducts.
            if (!string.IsNullOrEmpty(currentFilterSQL) && currentFilterSQL.ToLower().IndexOf("platform.") >= 0)
            {
                platformRef = ", platform (nolock), PatchToPlatform p2p (nolock) ";
            }

            string sql =
                @"SELECT " + Vulnerability.ColumnsToGet + @" from Vulnerability v where v.Vulnerability_Idn in (Select DISTINCT v.Vulnerability_Idn  from Vulnerability v (nolock), patch p (nolock), patchtopatchproduct ptop (nolock) " + platformRef +
                @"
				WHERE  
				p.patch_idn = ptop.patch_idn AND 
				p.vulnerability_idn = v.vulnerability_idn AND
				ptop.PatchProduct_Idn = {0} {1} {2})
				ORDER BY {3}
				";

            // The nolock table hints are dropped when the database is Oracle.
            if (db.IsOracle)
            {
                sql = sql.Replace("(nolock)", "");
            }
            // Placeholders: {0} ID, {1} type condition, {2} caller filter, {3} sort expression.
            string safeSql = String.Format(
                sql, this.ID, vulnTypeCriteria, currentFilterSQL, orderBy);
            DataTable myTable = db.ExecuteDataTable(safeSql);
            return myTable;
        }

        /// <summary>
        /// Copies the ID, identity fields, Custom and the detection data, cloning each list item
        /// and the advanced script. Hash, ApprovedHash, LastSerialized and Type keep the defaults
        /// of a new instance. Returns null if any step throws, such as a list item of the wrong
        /// type.
        /// </summary>
        public object Clone()
        {
            PatchProduct clone = new PatchProduct();
            clone.ID = this.ID;
            // Marks the clone as loaded so its getters never query the database and replace the
            // copied data.
            clone._gotBlobData = true;
            try
            {
                clone.Name = this.Name;
                clone.Prod_ID = this.Prod_ID;
                clone.Revision = this.Revision;
                clone.Vendor = this.Vendor;
                clone.Version = this.Version;

                // Reading this.Custom first loads the source's blob, so the copies below use the
                // stored detection data.
                clone.Custom = this.Custom;
                // The getter never returns null, so this branch always runs and the clone gets its
                // own list, even an empty one.
                if (this.DetectedByFileXMLs != null)
                {
                    clone.DetectedByFileXMLs = new ArrayList();
                    foreach (PatchProductFileXML obj in this.DetectedByFileXMLs)
                    {
                        clone.DetectedByFileXMLs.Add(obj.Clone());
                    }
                }
                if (this.DetectedByRegKeyXMLs != null)
                {
                    clone.DetectedByRegKeyXMLs = new ArrayList();
                    foreach (PatchProductRegXML obj in this.DetectedByRegKeyXMLs)
                    {
                        clone.DetectedByRegKeyXMLs.Add(obj.Clone());
                    }
                }
                if (this.DetectedByRpmXMLs != null)
                {
                    clone.DetectedByRpmXMLs = new ArrayList();
                    foreach (PatchProductRPMXML obj in this.DetectedByRpmXMLs)
                    {
                        clone.DetectedByRpmXMLs.Add(obj.Clone());
                    }
                }
                if (this.DetectedByBundleXMLs != null)
                {
                    clone.DetectedByBundleXMLs = new ArrayList();
                    foreach (PatchProductBundleXML obj in this.DetectedByBundleXMLs)
                    {
                        clone.DetectedByBundleXMLs.Add(obj.Clone());
                    }
                }

                // Cloned through ScriptXML.Clone and cast back, so the clone's script is a
                // separate object from the source's.
                clone.Advanced = (ScriptXML)this.Advanced.Clone();
            }
            catch (Exception)
            {
                return null;
            }
            return clone;
        }

        /// <summary>
        /// Resets Revision to 0 on every PatchProduct row. Errors are logged and not rethrown.
        /// </summary>
        public static void TouchProductsSoTheyWillDownloadAgain()
        {
            try
            {
                Database db = DBCache.db;
                db.ExecuteNonQuery("update PatchProduct set revision = 0");
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
        }

        /// <summary>
        /// One more than the highest stored key, e.g. a maximum of 41 gives 42. Any exception is
        /// logged and gives 0.
        /// </summary>
        public static int GetNextID()
        {
            try
            {
                Database db = DBCache.db;
                return (1 + db.ExecuteScalar("select max(PatchProduct_Idn) from PatchProduct"));
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Returns the row count plus one, e.g. 5 rows give 6. Any exception is logged and gives 0.
        /// </summary>
        public static int GetCount()
        {
            try
            {
                Database db = DBCache.db;
                return (1 + db.ExecuteScalar("select count(PatchProduct_Idn) from PatchProduct"));
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Builds an unsaved custom product with a generated Prod_ID and name. The caller must
        /// still call Save.
        /// </summary>
        public static PatchProduct CreateCustomProduct()
        {
            PatchProduct product = new PatchProduct();
            // The ID is still -1, so this read-free assignment is not overwritten by a blob load.
            product.Custom = true;

            // E.g. a highest key of 41 gives "CP-42". If GetNextID fails, the result is "CP-0".
            product.Prod_ID = string.Format("CP-{0}", GetNextID());

            // GetCount already adds one, so 5 stored rows put 7 into the resource format string.
            product.Name = string.Format(PatchResources.GetString("RandomProductName"), GetCount() + 1);
            return product;
        }

        /// <summary>
        /// Fetches products whose Prod_ID is in the given collection, using one ? per element. A
        /// null or empty collection returns an empty list without a query. Elements must be
        /// strings, because the loop casts each one.
        /// </summary>
        internal static ArrayList GetPatchProducts(ICollection productIDs)
        {
            if (productIDs == null || productIDs.Count == 0)
            {
                return new ArrayList();
            }

            // E.g. three IDs give "WHERE pp.Prod_ID in (?,?,?)" once the trailing comma is
            // trimmed.
            string filterClause = "WHERE pp.Prod_ID in (";
            foreach (string productId in productIDs)
            {
                filterClause += "?,";
            }
            filterClause = filterClause.TrimEnd(',') + ")";

            // Copies the elements in enumeration order, so each value lines up with its ? in the
            // IN list.
            ArrayList productIdsAsArrayList = new ArrayList(productIDs);

            return GetPatchProducts("", filterClause, productIdsAsArrayList);
        }
		#endregion
    }
}
