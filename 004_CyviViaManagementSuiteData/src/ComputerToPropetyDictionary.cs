/*
 * Reads one computer's inventory rows from the database and reshapes them into a nested
 * PropertyDictionary. In GetComputerAttributesAsPropertyDictionary, GetAllValues queries each
 * allowed table for the computer, turns the table's BNFs into attributes and buckets them by
 * parent. AddContainersToList then files each row's populated attributes under a '%'-separated
 * tree location, and AddUserDefinedAttributes merges in user-defined attributes. Each location
 * becomes a nested path whose collections are sorted and whose dotted keys are renamed. Every
 * public entry point stores the computer id in _computerIdn before the helpers read it, so calls
 * on one instance must not overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using IDALLib;
using Newtonsoft.Json;



namespace CyviVia.ManagementSuite.Data
{
    public class ComputerToPropetyDictionary
    {
        private int _computerIdn;

        public PropertyDictionary GetComputerSummaryAttributesAsPropertyDictionary(int computerIdn)
        {
            string[] summaryTables = { "Computer", "Cyvivia", "BoundAdapter", "TCP", "NetworkAdapter", "NetworkSoftware", "operating_system", "LdapMachineGroups", "LdapUserGroups", "BIOS", "CompSystem", "Processor" };
            PropertyDictionary pd = GetComputerAttributesAsPropertyDictionary(computerIdn, summaryTables);

            // cause virtual folder details to be lazy loaded
            pd?.FindOrCreateChildPropertyDictionary("__deleted", null);

            return pd;
        }

        public PropertyDictionary GetComputerHardwareAttributesAsPropertyDictionary(int computerIdn)
        {
            var tables = new System.Collections.ArrayList();
            var idalTables = GetIdalTables();

            // The IDAL table array is two-dimensional, with row 0 holding table names one per
            // column, so the loop runs over dimension 1. Software tables are filtered out with a
            // case-insensitive match.
            for (int i = 0; i < idalTables.GetLength(1); i++)
            {
                var tableName = (string)idalTables.GetValue(0, i);

                if (Array.Find(_softwareTables, entry => String.Compare(entry, tableName, true) == 0) == null)
                {
                    tables.Add(tableName);
                }
            }

            var pd = GetComputerAttributesAsPropertyDictionary(computerIdn, tables.ToArray());

            object existing;
            // Any "Software" component that still appears is logged and dropped, so the hardware
            // view carries no software data.
            if (pd != null && pd.TryGetValue("Software", out existing))
            {
                RollingLog.Log("WARNING: GetComputerHardwareAttributesAsPropertyDictionary - didn't expect \"Software\" component. Removing it");
                pd.Remove("Software");
            }

            return pd;
        }

        public PropertyDictionary GetComputerSoftwareAttributesAsPropertyDictionary(int computerIdn)
        {
            // "Computer" is queried too, so the identity fields kept below (device id, device and
            // display names, scan date) are present.
            var allowedTables1 = new System.Collections.ArrayList(_softwareTables);
            var allowedTables = allowedTables1;
            allowedTables.Add("Computer");
            var pd = GetComputerAttributesAsPropertyDictionary(computerIdn, allowedTables.ToArray());
            if (pd == null)
            {
                return null;
            }
            var keys = new List<string>() { "Software", "Device ID", "Last Software Scan Date", "Device Name", "Display Name" };
            // Keys are copied first because entries are removed while iterating.
            var pdKeys = new List<string>(pd.Keys);
            foreach (var key in pdKeys)
            {
                if (!keys.Contains(key))
                {
                    pd.Remove(key);
                }
            }
            return pd;
        }

        public PropertyDictionary GetSoftwareUsageAsPropertyDictionary(int computerIdn)
        {
            // The left outer joins keep the computer row even when it has no usage or product
            // records, so Rows[0] still supplies the device names. Products whose DADefined is not
            // 0 are not joined.
            string sql =
                @"select c.DeviceName, c.DisplayName, c.DeviceID, p.title as TitleWithoutVersion, p.Version, p.publisher, m.Name as Manufacturer, p.ProductGUID, p.Discovered, 
pu.LaunchCount, pu.MinutesUsed, pu.LastUsed, pu.EntryDate, p.Product_Idn, pu.SLM_ProductUsageResult_Idn
From Computer c 
left outer join SLM_ProductUsageResult pu on c.Computer_Idn = pu.Computer_Idn 
left outer join product p on p.product_idn = pu.product_idn and p.DADefined = 0
left outer join SLM_Manufacturer m on p.Manufacturer_Idn = m.SLM_Manufacturer_Idn
where c.Computer_Idn = ?";

            DataTable table = DBCache.db.ExecuteDataTableP(sql, computerIdn);

            PropertyDictionary pd = new PropertyDictionary();
            _computerIdn = computerIdn;

            // No row means no computer with this id, so null is returned rather than an empty
            // dictionary.
            if (table.Rows.Count == 0)
            {
                return null;
            }

            pd["Device Name"] = table.Rows[0].GetString("DeviceName");
            pd["Display Name"] = table.Rows[0].GetString("DisplayName");
            pd["Device ID"] = table.Rows[0].GetString("DeviceID");

            foreach (DataRow row in table.Rows)
            {
                // Only rows whose product id and usage id are both positive become software
                // entries.
                if (row.GetInt("Product_Idn") > 0 && row.GetInt("SLM_ProductUsageResult_Idn") > 0)
                {
                    try
                    {
                        // A non-null pkAttrName makes each call append a new dictionary rather
                        // than reuse one. The path splits into Software, Product and dummyEntry,
                        // Software gets Product_pkAttrName = "Title", and the new entry goes into
                        // the Product collection.
                        var softwareDict = pd.FindOrCreateChildPropertyDictionary("Software%Product%dummyEntry", "Title"); // each product in its own dictionary, to be sorted by title when collections are sorted

                        var titleWithoutversion = row.GetString("TitleWithoutVersion");
                        softwareDict["Title"] = softwareDict["TitleWithoutVersion"] = titleWithoutversion;

                        var version = row.GetString("Version");
                        if (!string.IsNullOrEmpty(version))
                        {
                            // With a version the title becomes, for example, "Editor (2.1)", while
                            // TitleWithoutVersion keeps "Editor". Both stay equal when the version
                            // is empty.
                            softwareDict["Title"] = softwareDict["Title"]?.ToString() + " (" + version + ")";
                        }

                        softwareDict["Version"] = row.GetString("Version");
                        softwareDict["Publisher"] = row.GetString("Publisher");
                        softwareDict["Manufacturer"] = row.GetString("Manufacturer");
                        softwareDict["ProductGUID"] = row.GetString("ProductGUID");
                        softwareDict["Discovered"] = row.GetDateTime("Discovered");

                        softwareDict["LaunchCount"] = row.GetInt("LaunchCount");
                        softwareDict["MinutesUsed"] = row.GetInt("MinutesUsed");
                        softwareDict["LastUsed"] = row.GetDateTime("LastUsed");
                        softwareDict["EntryDate"] = row.GetDateTime("EntryDate");
                    }
                    catch (Exception ex)
                    {
                        // A failure in one row is logged and the loop moves on. Fields set before
                        // the failure remain in that row's entry.
                        RollingLog.Log("Warning: Error getting software usage for computer idn {0}.  {1}", computerIdn, ex.Message);
                    }
                }
            }

            // Product entries are ordered by Title through the Product_pkAttrName key set above.
            pd.SortCollectionsByPkAttr();
            pd.RenameKeysWithDotsInTheName();
            return pd;
        }

        
        private Array _idalTables;
        private Array GetIdalTables()
        {
            // The table array is fetched once per instance and reused by later calls.
            if (_idalTables == null)
            {
                _idalTables = DBCache.db.IDal.GetTableArray(DBCache.db.ConnectionString);
            }
            return _idalTables;
        }


        /// <summary>
        /// allowedTables may hold table names in any Array; when it is omitted, every IDAL table is
        /// read. The value returned is the "Computer" subtree, not the root.
        /// </summary>
        public PropertyDictionary GetComputerAttributesAsPropertyDictionary(int computerIdn, Array allowedTables=null)
        {
            PropertyDictionary pd = new PropertyDictionary();
            if (allowedTables == null)
            {
                allowedTables = GetIdalTables();
            }
            
            _computerIdn = computerIdn;
			Hashtable results = GetAllValues(allowedTables);
			AddUserDefinedAttributes(results);

            foreach (var key in results.Keys)
            {
                // Each key is a '%'-separated tree location. A one-to-many container yields a
                // primary-key name, so its location becomes a new entry in a collection instead of
                // a plain child dictionary.
                var attributes = results[key] as ComputerAttributeContainer;

                try
                {
                    var pkAttrName = attributes.GetPkAttrName();
                    var sectionDict = pd.FindOrCreateChildPropertyDictionary((string)key, pkAttrName);
                    

                    foreach (ComputerAttribute attribute in attributes._attributes)
                    {
                        object existing;
                        // A name that already holds a nested dictionary, built from another
                        // location's path, keeps it, and the scalar value is dropped.
                        if (sectionDict.TryGetValue(attribute.Name, out existing) && existing is PropertyDictionary)
                        {
                            RollingLog.Log("Ignoring attribute '{0}' (key '{1}') of computer idn {2} because it is already a component", attribute.Name, key, computerIdn);
                        }
                        else if (String.IsNullOrEmpty(attribute.displayMask))
                        {
                            // Attributes without a display mask keep the raw database value and
                            // its type.
                            sectionDict[attribute.Name] = attribute.RawAttributeValue;
                        }
                        else
                        {
                            // need to ensure the display mask enum values and units are included in the JSON
                            sectionDict[attribute.Name] = attribute.AttributeValue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing container is logged and skipped, so the rest of the computer still
                    // converts.
                    RollingLog.Log("Warning: Skipping key {0}.  {1}", key, ex.Message);
                }
            }

            pd.SortCollectionsByPkAttr();
            pd.RenameKeysWithDotsInTheName();
            return pd["Computer"] as PropertyDictionary;
        }


        /// <summary>
        /// Groups attributes into ArrayLists keyed by the string Bnf.PopParentClassString returns
        /// for each bnf, keeping input order within each group. An empty list gives an empty table.
        /// </summary>
        static public Hashtable GetBnfBuckets( ArrayList attributes )
        {
            Hashtable returnValue = new Hashtable();
            
            foreach( ComputerAttribute attribute in attributes )
            {
                string bnf = Bnf.PopParentClassString( attribute.bnf );
				
                if ( returnValue.ContainsKey( bnf ) )
                {
                    ((ArrayList)returnValue[bnf]).Add( attribute );
                }
                else
                {
                    ArrayList accumulator = new ArrayList();
                    accumulator.Add( attribute );
                    returnValue.Add( bnf, accumulator );
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Tables whose names match these case-insensitively make up the software view and are kept
        /// out of the hardware view.
        /// </summary>
        private readonly string[] _softwareTables = {"AppSoftwareSuites", "AppSoftware", "Font", "SQLServer", "SQLServer_DB", "SWPkgManager", "Product",
            "ProductInstance", "Data_Files", "DeskAccessory", "Extension", "FileInfo", "FileInfoInstance", "FileConnections"};

        /// <summary>
        /// GetAllValues never queries these tables, whatever view asks. FileConnections also
        /// appears in the software list, so it is skipped there too.
        /// </summary>
        private readonly string[] excludeTables = { "PATCHHISTORY", "SECURITYACTION", "ShadowCopyAction", "OSConfigFiles", "FileConnections" };


        Dictionary<string, Array> _tableBnfs
        {
            // The dictionary is stored through DBCache under a fixed key, so table BNFs are shared
            // beyond this instance and filled lazily by GetTableBnfs.
            get { return DBCache.GetConnectionDataItem("ComputerToJson_tableBnfs", () => { return new Dictionary<string, Array>(); }); }
        }

        Array GetTableBnfs(string tableName)
        {
            Array tableBnfs;
            if (!_tableBnfs.TryGetValue(tableName, out tableBnfs))
            {
                tableBnfs = DBCache.db.IDal.GetTableBnfs(DBCache.db.ConnectionString, tableName);
                _tableBnfs[tableName] = tableBnfs;
            }
            return tableBnfs;
        }

        bool ShouldExcludeTable(string table)
        {
            foreach (string excludeTable in excludeTables)
            {
                // The match is case-insensitive, so "patchhistory" is excluded just like
                // "PATCHHISTORY".
                if (String.Compare(excludeTable, table, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// This routine takes a collection of BNF's
        /// with table view names, and builds a collection
        /// of nodes so the population process can create a
        /// tree structure.
        /// </summary>
        /// <param name="allowedTables"></param>
        /// <returns></returns>
        private Hashtable GetAllValues(Array allowedTables)
        {
            var returnValue = new Hashtable();

            foreach (string table in allowedTables)
            {
                if (!String.IsNullOrEmpty(table) && !ShouldExcludeTable(table))
                {
                    // The table name is formatted into the SQL, while the computer id goes in as a
                    // parameter. WITH(NOLOCK) reads without taking shared locks, so uncommitted
                    // rows may appear.
                    string sql = String.Format("select * from {0} WITH(NOLOCK) where Computer_Idn = ?", table);
                    
                    try
                    {
                        DataTable dataTable = DBCache.db.ExecuteDataTableP( sql, _computerIdn );

                        // Tables with no rows for this computer add nothing and skip the BNF
                        // lookup.
                        if ( dataTable != null && dataTable.Rows.Count > 0 )
                        {
                            Array bnfs = GetTableBnfs(table);

                            // build a list of attribute structures
                            ArrayList attributes = ComputerAttribute.CreateAttributes( bnfs, this._computerIdn );
                            Hashtable buckets = GetBnfBuckets(attributes); // separate attributes by common parents

                            IDictionaryEnumerator it = buckets.GetEnumerator();
                            while( it.MoveNext() )
                            {
                                AddContainersToList(table, (ArrayList)it.Value, dataTable.Rows, returnValue );
                            }
                        }
                    }
					catch(Exception ex)
					{
						// Any failure on one table is logged and that table is left out; the other
						// tables are still read.
						RollingLog.Log("Table: " + table + " " + ex.Message);
					}
                }
            }

            return returnValue;
        }


        /// <summary>
        /// Pull the values for the attribute
        /// out of the row.
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        private bool GetAttributeValues( ComputerAttribute attribute, DataRow row )
        {
			try
			{
				// Stores the row's column value as the raw value and reports whether its formatted
				// form is non-empty, so blank values are not kept. A missing column raises
				// ArgumentException, which is logged and counted as no value.
				attribute.RawAttributeValue = row[attribute.column];
				return !attribute.AttributeValue.Equals( String.Empty );
			}
			catch( ArgumentException )
			{
                RollingLog.Log("Argument exception: bnf {0}, column {1} ", attribute.bnf, attribute.column);
			}

            return false;
        }


        Array _userDefinedAttributes
        {
            // Fetched from the IDAL once and cached through DBCache under a fixed key.
            get { return DBCache.GetConnectionDataItem("ComputerToJson_userDefinedAttributes", () => { return DBCache.db.IDal.ListUserDefinedAttributes(DBCache.db.ConnectionString); } ); }
        }

        void AddUserDefinedAttributes(Hashtable nodes)
		{
			Array attributes = _userDefinedAttributes;

			// Row 0 of the two-dimensional array holds each attribute's bnf in quoted form; null
			// entries are skipped.
			for(Int32 i = 0; i < attributes.GetLength(1); i++)
			{
				if(attributes.GetValue(0, i) != null )
				{
					// For example, "Computer"."Custom" becomes Computer%Custom: the quoted dot
					// turns into '%' and the outer quotes are trimmed.
					String bnf = attributes.GetValue(0, i).ToString().Replace("\".\"", "%").Trim(new char[]{'"'});
					String parent = Bnf.PopParentClassString(bnf);

					// Only locations that already hold data for this computer receive the
					// attribute, and a bnf already present is not added twice.
					if(nodes.ContainsKey(parent))
					{
						ComputerAttributeContainer c = (ComputerAttributeContainer)nodes[parent];
						if(c.HasAttribute(bnf) == false)
						{
							ArrayList attributeList = new ArrayList();

							ComputerAttribute attribute = ComputerAttribute.CreateAttribute(attributes, i, this._computerIdn);
							attribute.bnf = ComputerAttribute.ReplaceDelimiter(attribute.bnf);
							attributeList.Add(attribute);

							c.Add(attributeList);
						}
					}
				}
			}
		}



        /// <summary>
        /// Take a table, a collection of attributes and the
        /// rows read from the table.  Build the containers for
        /// the populated attributes and add them to a collection.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="attributes"></param>
        /// <param name="rows"></param>
        /// <param name="nodes"></param>
        private void AddContainersToList(string table, ArrayList attributes, DataRowCollection rows, Hashtable nodes)
        {
            bool bIsUnmodeledData = table.ToUpper().Equals( "UNMODELEDDATA" );

            // For each row we got back from the DB,
            string DisplayName = "";
            foreach( DataRow row in rows )
            {
                ArrayList accumulator = new ArrayList();
                DisplayName = "";

                if ( bIsUnmodeledData )
                {
                    /// For each attribute build a list of attributes that we actually populated with
                    /// data.
                    foreach( ComputerAttribute origAttribute in attributes )
                    {
                        ComputerAttribute attribute = origAttribute;
                        // With several rows, each row gets its own clones, because
                        // GetAttributeValues writes the value into the attribute object. With a
                        // single row the originals are filled directly.
                        if ( rows.Count > 1 )
                        {
                            attribute = origAttribute.CloneMe();
                        }

                        // UNMODELEDDATA rows only fill attributes whose metaObjAttrRelationsIdn
                        // equals the row's METAOBJATTRRELATIONS_IDN.
                        if ( attribute.metaObjAttrRelationsIdn == Convert.ToInt32( row["METAOBJATTRRELATIONS_IDN"] ) &&
                             GetAttributeValues( attribute, row ) )
                        {
                            accumulator.Add( attribute );

                            // The primary key's formatted value becomes the row's display name. If
                            // several attributes are primary keys, the last one filled wins.
                            if ( attribute.primaryKey )
                            {
                                DisplayName = attribute.AttributeValue;
                            }
                        }
                    }
                }
                else
                {
                    /// For each attribute build a list of attributes that we actually populated with
                    /// data.
                    foreach( ComputerAttribute origAttribute in attributes )
                    {
                        ComputerAttribute attribute = origAttribute;
                        if ( rows.Count > 1 )
                        {
                            attribute = origAttribute.CloneMe();
                        }

                        if ( GetAttributeValues( attribute, row ) )
                        {
                            accumulator.Add( attribute );

                            if ( attribute.primaryKey )
                            {
                                DisplayName = attribute.AttributeValue;
                            }
                        }
                    }
                }

                // We need to determine the tree location
                // differently for setting up the tree with the
                // instance data than we do for adding the
                // instance data to the tree.
                //
                // Consider:
                //   1: AppSoftware / <appsoftware display name> / FileInfo
                //   2: AppSoftware%FileInfo / <fileinfo display name>
                //
                // For this reason we will add support for treeLocation
                // to work on a number of queries.
                if ( table.ToUpper().Equals( "APPSOFTWARE" ) )
                    DisplayName = GetSoftwareDisplayName( row );

                // A row counts as an instance when it has a display name and does not come from
                // the Computer table, compared case-insensitively. Computer rows therefore stay
                // under one location.
                bool HasInstances = (DisplayName != null && DisplayName.Length > 0 && string.Compare( "COMPUTER", table, true ) != 0);

                if ( accumulator != null )
                {
                    string treeLocation = GetTreeLocation( attributes, HasInstances, DisplayName );

                    AddContainerToList( nodes, treeLocation, accumulator, table, HasInstances, DisplayName );
                }
            }
        }


        /// <summary>
        /// Builds the key from the parent of the first attribute's bnf and, for instances with a
        /// non-empty display name, appends '%' and that name. An empty list gives "" or just "%"
        /// plus the name.
        /// </summary>
        public static string GetTreeLocation(ArrayList attributes, bool hasInstances, string displayName)
        {
            string treeLocation = "";

            if (attributes.Count > 0)
            {
                treeLocation = Bnf.PopParentClassString(((ComputerAttribute)attributes[0]).bnf);
            }

            if (hasInstances && !displayName.Equals(string.Empty))
            {
                treeLocation += ("%" + displayName);
            }

            return treeLocation;
        }

        private string GetSoftwareDisplayName( DataRow row )
        {
            // The name is a combination of 
            // 1: vendor
            // 2: file name
			// 3: version
            string vendor = row["Vendor"].ToString().Trim();
            if ( !String.IsNullOrEmpty(vendor) )
            {
                vendor = vendor + " :  ";
            }
            // For vendor "Vend", file "tool.exe" and version "3.0" the result is "Vend :  tool.exe
            // (3.0)". An empty or blank vendor drops the prefix and gives "tool.exe (3.0)".
            string returnValue = vendor + row["FileName"].ToString() + " (" + row["Version"].ToString() + ")";
            
            return returnValue;


        }

        private void AddContainerToList( Hashtable nodes, string treeLocation, ArrayList attributes, string table, bool hasInstances, string displayName )
        {
            if ( nodes.ContainsKey( treeLocation ) )
            {
                // Repeated locations from other tables are merged into the existing container
                // along with this row's id, instance flag and display name.
                if ( !table.ToUpper().Equals( "APPSOFTWARE" ) )
                {
                    ((ComputerAttributeContainer)nodes[treeLocation]).Add( attributes, this._computerIdn, hasInstances, displayName );
                }
                else
                {
                    // A repeated AppSoftware location is stored under the first free name from
                    // "<location> - 0" to "<location> - 30". When all 31 are taken, the row is not
                    // stored.
                    for ( int i = 0 ; i <= 30 ; i++ )
                    {
                        string name = treeLocation + " - " + i.ToString();
                        if ( !nodes.ContainsKey( name ) )
                        {
                            if ( attributes.Count > 0 )
                            {
                                nodes.Add( name, new ComputerAttributeContainer( name, attributes, this._computerIdn, hasInstances, displayName ) );
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                // A new location with no populated attributes creates no container.
                if ( attributes.Count > 0 )
                {
                    nodes.Add( treeLocation, new ComputerAttributeContainer( treeLocation, attributes, this._computerIdn, hasInstances, displayName ) );
                }
            }
        }
    }
}
