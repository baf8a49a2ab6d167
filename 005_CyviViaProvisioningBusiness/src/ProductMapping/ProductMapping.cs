/*
 * Maps monitored products to software distribution packages, and keeps a cache of the chosen
 * packages for each task and device in PROV_MAPPED_PACKAGES. CreateProductMappingCacheForDevice
 * resolves a machine-migration source through MachineMapping. It reads the packages mapped to that
 * source's products and, only when the cache is empty, stores them under the destination device.
 * GetMappedSoftwareXML and GetAllMappedSoftwareXML render that cache as Products XML, and
 * UpdateMappedSoftware replaces it. ProductToPackageManagement wraps the admin edits of
 * PROV_ProductMapping rows and exposes products and packages as sortable binding lists.
 */
using System;
using CyviVia.Provisioning.Data;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Xml;

using CyviVia.ManagementSuite.Data;
using System.Data.OleDb;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using Microsoft.Win32;
using CyviVia.ManagementSuite;

namespace CyviVia.Provisioning.Business.ProductMapping
{
    public class MappedSoftware
    {
        private static PRollingLog _log;
        /// <summary>
        /// Built on first use, so the path from InstallInfo.InstallPath is read only once something
        /// logs; every static method of the class writes to this one log.
        /// </summary>
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("MappedSoftware");
                    _log.LogPath = InstallInfo.InstallPath + @"\log\Provisioning\MappedSoftware.log";
                }
                return _log;
            }
        }
        /// <summary>
        /// Cache rows are written under the destination id (computerIdn as passed), but their
        /// packages come from the migration source's products. For example, device 42 migrated from
        /// 17 gets rows with COMPUTER_IDN 42 built from the products of 17. If any rows already
        /// exist for this task and device, nothing is rewritten. Each path that completes returns
        /// true, and exceptions from the write steps are not caught here.
        /// </summary>
        public static bool CreateProductMappingCacheForDevice(int computerIdn, int ldTaskIdn)
        {
            int oldCompIdn = computerIdn;
            int newComputerIdn = -1;
            //first check to see if this comp is the target of a machhine migration
            log.Log(PRollingLog.logLevel.INFO, "Checking for machine mapping entry for computerIdn: {0}", oldCompIdn.ToString());
            // A result of -1 is treated as "no migration source", so the device maps from its own
            // products.
            newComputerIdn = MachineMapping.getMachineMappingSourceForDevice(computerIdn);
            if (newComputerIdn == -1)
            {
                log.Log(PRollingLog.logLevel.INFO, "No machine mapping entry found for computerIdn: {0}, source and destination are same machine.", oldCompIdn.ToString());
                newComputerIdn = oldCompIdn;
            }
            else
                log.Log(PRollingLog.logLevel.INFO, "Machine mapping entry found for destination computerIdn: {0} from source computerIdn: {1}", oldCompIdn.ToString(), newComputerIdn.ToString());
            // The cache check uses the destination id, the same key the inserts below use, so a
            // second call for the same task and device finds the rows and skips the rebuild.
            ArrayList cachedPackages = GetCachedMappedSofwareForDevice(oldCompIdn, ldTaskIdn);
            if (cachedPackages.Count == 0)
            {
                log.Log(PRollingLog.logLevel.INFO, "Found no cached data creating new cache of mapped software.");
                ArrayList mapping = GetMappedSofwareForDevice(newComputerIdn);
                // All inserts run inside one transaction. When the mapping list is empty, the
                // transaction opens and commits with no rows, so a later call tries the rebuild
                // again.
                OleDbHelper.BeginTransaction();
                log.Log(PRollingLog.logLevel.INFO, "Found {0} records to insert into cache for task {1}, computerid {2}.", mapping.Count.ToString(), ldTaskIdn, oldCompIdn);
                foreach (ProductToPackageMapping mapped in mapping)
                {
                    bool rowInserted = OleDbHelper.InsertRow("PROV_MAPPED_PACKAGES", new OdbcParameter("LD_TASK_IDN", ldTaskIdn), new OdbcParameter("PACKAGE_IDN", mapped.Package_idn), new OdbcParameter("COMPUTER_IDN", oldCompIdn), new OdbcParameter("CRITICAL", mapped.Critical));
                }
                OleDbHelper.CommitTransaction();
            }
            // Logged on both paths, including when an existing cache was kept unchanged.
            log.Log(PRollingLog.logLevel.INFO, "Successfully updated the cache.");
            return true;
        }
        /// <summary>
        /// Reads the cache for one task and device, joined to PACKAGE, so a cached package id with
        /// no PACKAGE row is not returned; rows are sorted by package name. The arguments go in the
        /// order of the placeholders: task first, then computer. If the database throws, the error
        /// is logged and the rows read so far are returned.
        /// </summary>
        private static ArrayList GetCachedMappedSofwareForDevice(int computerIdn, int ldTaskIdn)
        {
            ArrayList retItems = new ArrayList();
            string sql = "select distinct pm.PACKAGE_IDN,pm.Critical,p.NAME from "
                + "PROV_MAPPED_PACKAGES pm, "
                + "PACKAGE p where "
                + "pm.LD_TASK_IDN = ? and pm.COMPUTER_IDN = ? AND pm.PACKAGE_IDN = p.PACKAGE_IDN ORDER BY p.NAME ";
            try
            {
                using (IDataReader reader = OleDbHelper.ExecuteReader(sql, ldTaskIdn, computerIdn))
                {
                    while (reader.Read())
                    {
                        ProductToPackageMapping m = new ProductToPackageMapping();

                        if (reader["PACKAGE_IDN"] != DBNull.Value)
                        {
                            m.Package_idn = Convert.ToInt32(reader["PACKAGE_IDN"]);
                        }
                        m.Critical = Convert.ToInt32(reader["Critical"]);
                        m.PackageName = Convert.ToString(reader["Name"]);
                        retItems.Add(m);
                    }
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.ERROR, "Exception getting cached package mapping from database: " + e.ToString());
            }
            return retItems;
        }

        /// <summary>
        /// Lists every enabled mapped package that is customizable, plus non-customizable ones only
        /// when they are cached for this task and device. For example, customizable package A that
        /// is not cached comes back with Selected false. Non-customizable B that is not cached is
        /// dropped. Non-customizable C that is cached comes back with Selected true. Critical and
        /// Customizable come from the product mapping, not from the cached row.
        /// </summary>
        private static ArrayList GetCachedMappedSofware_AndAllOther_ForDevice(int computerIdn, int ldTaskIdn)
        {
            ArrayList retItems = new ArrayList();
            // Ordering by COMPUTER_IDN descending groups the matched rows, which all carry the
            // same id, apart from the unmatched NULL rows; on SQL Server, which the NOLOCK hints
            // point to, NULLs sort lowest, so selected packages are listed first and each group is
            // sorted by name.
            string sql = "select distinct t1.Name, T1.Critical,t2.COMPUTER_IDN,t1.PackageID,t1.Customizable from (select m.PackageID, m.Critical, m.Customizable, p.Name from "
				+ "PROV_ProductMapping m (NOLOCK) , "
				+ "package p (NOLOCK) where "
				+ "m.PackageID = p.PACKAGE_IDN and m.Disabled = 0) t1 "
				+ "left join (select distinct pm.PACKAGE_IDN,pm.Critical,p.NAME,pm.COMPUTER_IDN from "
				+ "PROV_MAPPED_PACKAGES pm (NOLOCK), "
				+ "PACKAGE p (NOLOCK) where "
				+ "pm.LD_TASK_IDN = ? and pm.COMPUTER_IDN = ? AND pm.PACKAGE_IDN = p.PACKAGE_IDN) t2 on t1.PackageID = t2.PACKAGE_IDN WHERE (t1.Customizable = 1) OR (t1.Customizable = 0 AND t2.COMPUTER_IDN IS NOT NULL) order by t2.COMPUTER_IDN DESC, t1.Name ";
            try
            {
                using (IDataReader reader = OleDbHelper.ExecuteReader(sql, ldTaskIdn, computerIdn))
                {
                    while (reader.Read())
                    {
                        ProductToPackageMapping m = new ProductToPackageMapping();

                        if (reader["PackageID"] != DBNull.Value)
                        {
                            m.Package_idn = Convert.ToInt32(reader["PackageID"]);
                        }
                        // A non-null COMPUTER_IDN means the left join found a cache row, and that
                        // is the only way Selected becomes true.
                        if (reader["COMPUTER_IDN"] != DBNull.Value)
                        {
                            m.Selected = true;
                        }
                        m.Critical = Convert.ToInt32(reader["Critical"]);
                        m.Customizable = Convert.ToInt32(reader["Customizable"]);
                        m.PackageName = Convert.ToString(reader["Name"]);
                        retItems.Add(m);
                    }
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.ERROR, "Exception getting cached package mapping from database: " + e.ToString());
            }
            return retItems;
        }

        /// <summary>
        /// Finds packages mapped to products linked to the device through ProductComputer, limited
        /// to products whose Action equals 3 and to mappings with Disabled = 0. DISTINCT folds
        /// products that share a package with the same flags into one row. Errors are logged at
        /// INFO and the partial list is returned.
        /// </summary>
        private static ArrayList GetMappedSofwareForDevice(int computerIdn)
        {
            ArrayList retItems = new ArrayList();
            string sql =
				"select distinct pm.PackageID,pm.Critical,pm.Customizable,pk.Name from "
				+ "Product p,"
				+ "ProductComputer pc, "
				+ "PROV_ProductMapping pm, "
				+ "PACKAGE pk where "
				+ "p.Product_Idn = pc.Product_Idn and "
				+ "pm.PackageID = pk.Package_IDN and "
				+ "pm.ProductID = p.Product_Idn and "
				+ "p.Action = ? and pm.Disabled = 0 and PC.Computer_Idn = ?";

            try
            {
                // The literal 3 is bound to the Action placeholder, and computerIdn to the
                // ProductComputer filter.
                using (IDataReader reader = OleDbHelper.ExecuteReader(sql, 3, computerIdn))
                {
                    while (reader.Read())
                    {
                        ProductToPackageMapping m = new ProductToPackageMapping();
                        if (reader["PackageID"] != DBNull.Value)
                        {
                            m.Package_idn = Convert.ToInt32(reader["PackageID"]);
                        }
                        m.Critical = Convert.ToInt32(reader["Critical"]);
                        m.Customizable = Convert.ToInt32(reader["Customizable"]);
                        m.PackageName = Convert.ToString(reader["Name"]);
                        retItems.Add(m);
                    }
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.INFO, "Exception getting product to package mapping from database: " + e.ToString());
            }
            return retItems;
        }

        /// <summary>
        /// Renders the cached packages for the device and task, in name order, as Product elements
        /// under a Products root. An example element is: a running="false" attribute, PackageID 12,
        /// Name of the package, Critical true.
        /// </summary>
        public static string GetMappedSoftwareXML(int computerIdn, int taskIdn)
        {
            XmlDocument returnVal = new XmlDocument();
            XmlDeclaration xmldecl = returnVal.CreateXmlDeclaration("1.0", "utf-8", null);
            returnVal.InsertBefore(xmldecl, returnVal.DocumentElement);

            XmlElement softwareRoot = returnVal.CreateElement("Products");

            ArrayList products = GetCachedMappedSofwareForDevice(computerIdn, taskIdn);
            foreach (ProductToPackageMapping mapping in products)
            {
                XmlElement product = returnVal.CreateElement("Product");
                XmlElement productIdn = returnVal.CreateElement("PackageID");
                XmlElement productName = returnVal.CreateElement("Name");
                XmlElement productCritical = returnVal.CreateElement("Critical");
                XmlHelper.AddXmlAttribute(product, "running", "false");
                productIdn.InnerText = mapping.Package_idn.ToString();
                productName.InnerText = mapping.PackageName.ToString();
                // Critical is a nullable int, and only the value 1 becomes "true"; 0, null or any
                // other value renders "false".
                if (mapping.Critical == 1)
                {
                    productCritical.InnerText = "true";
                }
                else
                {
                    productCritical.InnerText = "false";
                }
                product.AppendChild(productIdn);
                product.AppendChild(productName);
                product.AppendChild(productCritical);
                softwareRoot.AppendChild(product);
            }
            return softwareRoot.OuterXml;
        }

        /// <summary>
        /// Replaces the cache for one task and device: all rows for the pair are deleted, then one
        /// row is inserted per UpdateProduct, inside a single transaction. An empty array leaves
        /// the pair with no rows, so a later CreateProductMappingCacheForDevice rebuilds the cache
        /// from the product mappings. A non-empty array keeps those rebuilds away. Duplicate
        /// PackageIDs are inserted twice; the cache reads collapse them with DISTINCT only when
        /// Critical also matches.
        /// </summary>
        public static bool UpdateMappedSoftware(int computerIdn, int taskIdn, UpdateProduct[] products)
        {
            OleDbHelper.BeginTransaction();
            //first delete any current mapping for this task
            string sql = " DELETE FROM "
                + "PROV_MAPPED_PACKAGES "
                + "WHERE "
                + "LD_TASK_IDN = ? AND COMPUTER_IDN = ? ";
            ArrayList sqlParameters = new ArrayList();
            sqlParameters.Add(taskIdn);
            sqlParameters.Add(computerIdn);
            // Parameters are positional, so task must be added before computer to match the WHERE
            // clause.
            OleDbHelper.ExecuteNonQuery(CommandType.Text, sql, sqlParameters.ToArray());

            //now add in the mapped packges
            foreach (UpdateProduct product in products)
            {
                // Critical is stored here from a bool, while the readers convert the column with
                // Convert.ToInt32 and test it against 1.
                bool rowInserted = OleDbHelper.InsertRow("PROV_MAPPED_PACKAGES", new OdbcParameter("LD_TASK_IDN", taskIdn), new OdbcParameter("PACKAGE_IDN", product.PackageID), new OdbcParameter("COMPUTER_IDN", computerIdn), new OdbcParameter("CRITICAL", product.Critical));
            }
            OleDbHelper.CommitTransaction();
            return true;
        }
        /// <summary>
        /// Same output shape as GetMappedSoftwareXML, but built from the query that also includes
        /// uncached customizable packages. It adds Selected and Customizable, in the element order
        /// PackageID, Name, Critical, Selected, Customizable.
        /// </summary>
        public static string GetAllMappedSoftwareXML(int computerIdn, int taskIdn)
        {
            XmlDocument returnVal = new XmlDocument();
            XmlDeclaration xmldecl = returnVal.CreateXmlDeclaration("1.0", "utf-8", null);
            returnVal.InsertBefore(xmldecl, returnVal.DocumentElement);

            XmlElement softwareRoot = returnVal.CreateElement("Products");

            ArrayList products = GetCachedMappedSofware_AndAllOther_ForDevice(computerIdn, taskIdn);
            foreach (ProductToPackageMapping mapping in products)
            {
                XmlElement product = returnVal.CreateElement("Product");
                XmlElement productIdn = returnVal.CreateElement("PackageID");
                XmlElement productName = returnVal.CreateElement("Name");
                XmlElement productCritical = returnVal.CreateElement("Critical");
                XmlElement productSelected = returnVal.CreateElement("Selected");
                XmlElement productCustomizable = returnVal.CreateElement("Customizable");

                XmlHelper.AddXmlAttribute(product, "running", "false");
                productIdn.InnerText = mapping.Package_idn.ToString();
                productName.InnerText = mapping.PackageName.ToString();
                if (mapping.Critical == 1)
                {
                    productCritical.InnerText = "true";
                }
                else
                {
                    productCritical.InnerText = "false";
                }
                if (mapping.Customizable == 1)
                {
                    productCustomizable.InnerText = "true";
                }
                else
                {
                    productCustomizable.InnerText = "false";
                }
                if (mapping.Selected)
                {
                    productSelected.InnerText = "true";
                }
                else
                {
                    productSelected.InnerText = "false";
                }
                product.AppendChild(productIdn);
                product.AppendChild(productName);
                product.AppendChild(productCritical);
                product.AppendChild(productSelected);
                product.AppendChild(productCustomizable);
                softwareRoot.AppendChild(product);
            }
            return softwareRoot.OuterXml;
        }
        /// <summary>
        /// Consumes the reader to its end; the caller owns and disposes it. Outer-joined columns
        /// that are NULL, for products with no mapping, are skipped, so those fields keep the
        /// constructor defaults: Package_idn null and the flags 0. ProductName joins title and
        /// version with a space, for example "Viewer" and "2.1" give "Viewer 2.1".
        /// </summary>
        private static SortableBindingList<ProductToPackageMapping> PopulateProductPackageList(IDataReader reader)
        {
            SortableBindingList<ProductToPackageMapping> retItems = new SortableBindingList<ProductToPackageMapping>();
            while (reader.Read())
            {
                ProductToPackageMapping m = new ProductToPackageMapping();
                m.Product_idn = Convert.ToInt32(reader["Product_Idn"]);
                m.ProductName = reader["Title"].ToString() + " " + reader["Version"].ToString();
                if (reader["Name"] != DBNull.Value)
                {
                    m.PackageName = reader["Name"].ToString();
                }
                if (reader["PackageID"] != DBNull.Value)
                {
                    m.Package_idn = Convert.ToInt32(reader["PackageID"]);
                }
                if (reader["Critical"] != DBNull.Value)
                {
                    m.Critical = Convert.ToInt32(reader["Critical"]);
                }
                if (reader["Disabled"] != DBNull.Value)
                {
                    m.Disabled = Convert.ToInt32(reader["Disabled"]);
                }
                if (reader["Customizable"] != DBNull.Value)
                {
                    m.Customizable = Convert.ToInt32(reader["Customizable"]);
                }
                retItems.Add(m);
            }
            return retItems;
        }
        /// <summary>
        /// Wraps the filter as a contains match, for example "Office" becomes "%Office%", and an
        /// empty filter becomes "%%". Any % or _ typed in the filter acts as a LIKE wildcard. A
        /// product is listed when its Action equals 3 or it has any mapping, including disabled
        /// ones. A product with several mapping rows appears once per distinct row.
        /// </summary>
        public static SortableBindingList<ProductToPackageMapping> GetAllMonitoredProduct_Packages(string SearchFilter)
        {
            SortableBindingList<ProductToPackageMapping> retItems = new SortableBindingList<ProductToPackageMapping>();
            SearchFilter = "%" + SearchFilter + "%";
            string sql =
				"select distinct p.Product_Idn," +
				"p.Title,p.Version, pm.PackageID, pm.Critical, pm.Disabled, pm.Customizable, pa.Name from " +
				"Product p LEFT OUTER JOIN " +
				"PROV_ProductMapping pm ON p.Product_Idn = pm.ProductID LEFT OUTER JOIN " +
				"PACKAGE pa ON pa.PACKAGE_IDN = pm.PackageID where " +
				"(Action = ? or pm.PackageID IS Not NULL) and Title like ?";
            try
            {
                using (IDataReader reader = OleDbHelper.ExecuteReader(sql, 3, SearchFilter))
                {
                    retItems = PopulateProductPackageList(reader);
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.INFO, "Exception getting product to package mapping from database: " + e.ToString());
            }
            return retItems;
        }
        /// <summary>
        /// Same listing without a title filter; the 3 is written into the SQL, so no parameters are
        /// bound, which is why a null object array is passed.
        /// </summary>
        public static SortableBindingList<ProductToPackageMapping> GetAllMonitoredProduct_Packages()
        {
            SortableBindingList<ProductToPackageMapping> retItems = new SortableBindingList<ProductToPackageMapping>();
            string sql =
				"select distinct p.Product_Idn," +
				"p.Title,p.Version, pm.PackageID, pm.Critical,pm.Disabled, pm.Customizable, pa.Name from " +
				"Product p LEFT OUTER JOIN " +
				"PROV_ProductMapping pm ON p.Product_Idn = pm.ProductID LEFT OUTER JOIN " +
				"PACKAGE pa ON pa.PACKAGE_IDN = pm.PackageID where " +
				"Action = 3 or pm.PackageID IS Not NULL";
            try
            {
                using (IDataReader reader = OleDbHelper.ExecuteReader(sql, (object[])null))
                {
                    retItems = PopulateProductPackageList(reader);
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.INFO, "Exception getting product to package mapping from database: " + e.ToString());
            }
            return retItems;
        }

        /// <summary>
        /// Lists only the products whose Action equals 3, with no mapping data; ProductName is
        /// built as title, a space, then version.
        /// </summary>
        public static SortableBindingList<Product> GetAllMonitoredProducts()
        {
            SortableBindingList<Product> retItems = new SortableBindingList<Product>();
            string sql =
                "select distinct Product_Idn," +
                "Title,Version from Product where Action = ?";
            try
            {
                // The single Action value is passed explicitly as an object array.
                using (IDataReader reader = OleDbHelper.ExecuteReader(sql, new object[] { 3 }))
                {
                    while (reader.Read())
                    {
                        Product m = new Product();
                        m.Product_idn = Convert.ToInt32(reader["Product_Idn"]);
                        m.ProductName = reader["Title"].ToString() + " " + reader["Version"].ToString();
                        retItems.Add(m);
                    }
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.INFO, "Exception getting product to package mapping from database: " + e.ToString());
            }
            return retItems;
        }
    }
    /// <summary>
    /// Input row for UpdateMappedSoftware; each instance becomes one cache row for the task and
    /// device.
    /// </summary>
    public class UpdateProduct
    {
        public int PackageID { get; set; }
        public bool Critical { get; set; }
    }

    /// <summary>
    /// Admin-facing wrapper over PROV_ProductMapping. ProductToPackageMappings and Products run a
    /// fresh query on every read, while Packages is loaded once per instance.
    /// </summary>
    public class ProductToPackageManagement
    {
        public SortableBindingList<ProductToPackageMapping> ProductToPackageMappings
        {
            get
            {
                SortableBindingList<ProductToPackageMapping> retVal = MappedSoftware.GetAllMonitoredProduct_Packages();
                return retVal;
            }
        }
        public SortableBindingList<ProductToPackageMapping> ProductToPackageMappingSearch(string SearchFilter)
        {
            return MappedSoftware.GetAllMonitoredProduct_Packages(SearchFilter);
        }
        /// <summary>
        /// Deletes every mapping row for the product, whatever package it points to.
        /// </summary>
        public static void RemoveProductToPackageMapping(int productIdn)
        {
            string sql = " DELETE FROM "
                + "PROV_ProductMapping "
                + "WHERE "
                + "ProductID = ? ";
            ArrayList sqlParameters = new ArrayList();
            sqlParameters.Add(productIdn);
            OleDbHelper.ExecuteNonQuery(CommandType.Text, sql, sqlParameters.ToArray());
        }
        /// <summary>
        /// Inserts a new mapping with Critical, Disabled and Customizable all 0, so it is active
        /// for the cache queries but neither critical nor customizable. No check is made for an
        /// existing row of the same product, and a second call adds another row.
        /// </summary>
        public static void AddProductToPackageMapping(int productIdn, int packageIdn)
        {
            string sql = " INSERT INTO "
                + "PROV_ProductMapping (ProductID, PackageID, Critical, Disabled,Customizable) VALUES ( ?, ?,?,?,? ) ";
            ArrayList sqlParameters = new ArrayList();
            sqlParameters.Add(productIdn);
            sqlParameters.Add(packageIdn);
            sqlParameters.Add(0);
            sqlParameters.Add(0);
            sqlParameters.Add(0);
            OleDbHelper.ExecuteNonQuery(CommandType.Text, sql, sqlParameters.ToArray());
        }
        /// <summary>
        /// Changes only PackageID, on every mapping row of the product; if the product has no row,
        /// nothing is changed and nothing is inserted.
        /// </summary>
        public static void UpdateProductToPackageMapping(int productIdn, int packageIdn)
        {
            string sql = " UPDATE "
                + "PROV_ProductMapping "
                + "SET PackageID = ? WHERE ProductID = ? ";
            ArrayList sqlParameters = new ArrayList();
            sqlParameters.Add(packageIdn);
            sqlParameters.Add(productIdn);
            OleDbHelper.ExecuteNonQuery(CommandType.Text, sql, sqlParameters.ToArray());
        }
        /// <summary>
        /// The value passed as Enabled is written unchanged into the Disabled column. The cache
        /// queries keep a mapping only when that column is 0, so passing 0 keeps the mapping in
        /// use.
        /// </summary>
        public static void UpdateProductToPackageMapping(int productIdn, int packageIdn, int Critical, int Enabled, int Customizable)
        {
            string sql = " UPDATE "
                + "PROV_ProductMapping "
                + "SET PackageID = ?, Critical = ?, Disabled = ?, Customizable = ? WHERE ProductID = ? ";
            ArrayList sqlParameters = new ArrayList();
            // Parameter order follows the SET list, then the WHERE clause: package, Critical,
            // Disabled, Customizable, product.
            sqlParameters.Add(packageIdn);
            sqlParameters.Add(Critical);
            sqlParameters.Add(Enabled);
            sqlParameters.Add(Customizable);
            sqlParameters.Add(productIdn);
            OleDbHelper.ExecuteNonQuery(CommandType.Text, sql, sqlParameters.ToArray());
        }
        /// <summary>
        /// Runs the query again on every get, so repeated binding reflects the current Product
        /// table.
        /// </summary>
        public SortableBindingList<Product> Products
        {
            get
            {
                return MappedSoftware.GetAllMonitoredProducts();
            }
        }
        /// <summary>
        /// Filled on the first Packages read and never refreshed for this instance.
        /// </summary>
        private SortableBindingList<Package> packages;
        /// <summary>
        /// Converts each software distribution package into the local Package type by copying its
        /// Id and Name. The full type names are needed because both namespaces define Package.
        /// </summary>
        public SortableBindingList<Package> Packages
        {
            get
            {
                if (packages == null)
                {
                    packages = new SortableBindingList<Package>();
                    CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageTypes pt = new CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageTypes();
                    CyviVia.ManagementSuite.SoftwareDistribution.Business.Package[] loadedPackages = pt.LoadAllPackages();
                    foreach (CyviVia.ManagementSuite.SoftwareDistribution.Business.Package p in loadedPackages)
                    {
                        CyviVia.Provisioning.Business.ProductMapping.Package m = new CyviVia.Provisioning.Business.ProductMapping.Package();
                        m.Package_idn = p.Id;
                        m.PackageName = p.Name;
                        packages.Add(m);
                    }
                }
                return packages;
            }
        }

    }

    /// <summary>
    /// Product_idn starts at -1 so an unset product is distinguishable from a real id.
    /// </summary>
    public class Product
    {
        public Product()
        {
            this.Product_idn = -1;
        }
        public int Product_idn { get; set; }
        public string ProductName { get; set; }
    }
    /// <summary>
    /// Package_idn starts at -1 to mark an unset package.
    /// </summary>
    public class Package
    {
        public Package()
        {
            this.Package_idn = -1;
        }
        public int Package_idn { get; set; }
        public string PackageName { get; set; }
    }

    /// <summary>
    /// Row shape shared by the cache reads, both XML builders and the admin listings. Package_idn
    /// is null when no package is mapped, which comes from the outer joins. The nullable flag
    /// fields hold the database 0 or 1 values. Selected is set only by the query that merges
    /// uncached customizable packages.
    /// </summary>
    public class ProductToPackageMapping
    {
        public ProductToPackageMapping()
        {
            this.Product_idn = -1;
            this.Package_idn = null;
            this.Disabled = 0;
            this.Critical = 0;
            this.Customizable = 0;
            this.Selected = false;
        }
        public bool Selected
        {
            get;
            set;
        }
        public int? Customizable
        {
            get;
            set;
        }
        public int Product_idn { get; set; }
        public string ProductName { get; set; }
        public int? Package_idn { get; set; }
        public int? Critical { get; set; }
        public int? Disabled { get; set; }
        public string PackageName { get; set; }
    }
}
