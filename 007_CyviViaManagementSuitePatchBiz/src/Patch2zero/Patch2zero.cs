/*
 * Turns the Linux vulnerabilities reported by one device scan into Vulnerability, Patch and
 * PatchProduct rows, plus PatchToPatchProduct and PatchToPlatform link rows. ProcessScanResults
 * runs one scan at a time under a static lock and delegates to ProcessScanResultsInternal. That
 * method checks each reported vulnerability against VulnerabilityCache: unknown ones get a new
 * Vulnerability and their patches, and known ones get only the patches they lack. The new objects
 * collect in instance lists and dictionaries. One database transaction then bulk-inserts them,
 * reads them back to learn their generated Idn keys, and uses those keys to build the link rows.
 * Cache entries receive their new patch file names only after the commit, and when processing
 * fails the vulnerabilities created in the run are removed from the cache.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;
using static CyviVia.ManagementSuite.PatchBiz.QueryEngine.QueryEngine;

namespace CyviVia.ManagementSuite.PatchBiz.Patch2zero
{
	public class Patch2Zero
	{
        /// <summary>
        /// Vulnerabilities created in this run. They are bulk-inserted, and if processing fails
        /// they are passed to RemoveVulsFromCache.
        /// </summary>
        private readonly List<Vulnerability> vulList = new List<Vulnerability>();
        /// <summary>
        /// Patches created in this run. Patches of new vulnerabilities keep Vulnerability_Idn 0
        /// until AssociatePatchesWithVuls fills it. Patches added to cached vulnerabilities get the
        /// cached Idn at creation.
        /// </summary>
        private List<Patch> patchList = new List<Patch>();
        /// <summary>
        /// Products queued for insertion, at most one per prod_id that neither the database nor
        /// this list already holds.
        /// </summary>
        private List<PatchProduct> patchProductList = new List<PatchProduct>();

        /// <summary>
        /// Maps UniqueFilename concatenated directly with Vul_ID to a prod_id, e.g. "a.rpm" and
        /// "V1" give the key "a.rpmV1". AssociateProductsWithPatches rebuilds the same key from
        /// database rows.
        /// </summary>
        private Dictionary<string,string> patchToPatchProductDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Maps (UniqueFilename, Vul_ID) to a platform prefix. It covers new patches and also
        /// existing patches that were seen on a platform new to their cache entry, so GetDBPatches
        /// fetches both kinds.
        /// </summary>
        private Dictionary<(string, string), string> patchToPlatforms = new Dictionary<(String, String), String>();
        /// <summary>
        /// Distinct platform prefixes met in this run, in first-seen order. FindOrAddPlatforms
        /// resolves each one to a Platform.
        /// </summary>
        private List<string> platformPrefixes = new List<string>();

        /// <summary>
        /// Static, so every instance shares it and only one scan in the process is handled at a
        /// time.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// Public bool that accepts a list of linux vulnerabilities and will insert them into the Vulnerability and Patch tables
        /// </summary>
        /// <param name="vulnerabilities">LinuxVulnerability[]</param>
        /// <returns>Bool</returns>
        public bool ProcessScanResults(int DeviceID, string platform, string lang, DateTime? date, LinuxVulnerability[] vulnerabilities, string types)
        {

			// Started before the lock, so the first log line reports how long the thread waited
			// for the lock.
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			lock (lockObj) // Ensures only one thread at a time processes linux definitions
			{
				RollingLog.Log($"{DeviceID} acquired lockObj after {stopwatch.ElapsedMilliseconds}");

                // Stays false if the internal call throws. The exception is logged and not
                // rethrown, so the caller only sees false.
                bool success = false;
                try
                {
                    success = ProcessScanResultsInternal(DeviceID, platform, lang, date, vulnerabilities, types);
                }
                catch (Exception e)
                {
                    RollingLog.Log($"Failed processing Linux definitions: {e.Message}");
                }
				if (!success)
				{
					// Drops the vulnerabilities this run added to the cache, so that a later scan
					// finds no cache entry for them and creates them again.
					VulnerabilityCache.RemoveVulsFromCache(vulList);
				}

				stopwatch.Stop();
				RollingLog.Log($"{DeviceID} finished processing after {stopwatch.ElapsedMilliseconds}");
				return success;
			}

		}

        private bool ProcessScanResultsInternal(int DeviceID, string platform, string lang, DateTime? date, LinuxVulnerability[] vulnerabilities, string types)
        {
            RollingLog.Log($"Received {vulnerabilities.Count()} vulnerabilities from {DeviceID} ");
            // Pairs of cache entry and patch file name that are added to the entries only after a
            // successful commit, so a failed run leaves existing entries unchanged.
            List<(VulnerabilityCacheEntry, string)> addedPatches = new List<(VulnerabilityCacheEntry, string)>();

            foreach (LinuxVulnerability vulnerability in vulnerabilities)
            {
                VulnerabilityCacheEntry vulEntry = VulnerabilityCache.LookupEntry(vulnerability.VulId, vulnerability.Lang, false);
                if (vulEntry == null)
                {
                    // The vulnerability doesn't exist in the cache
                    if (!CreateVulnerability(vulnerability))
                    {
                        RollingLog.Log("Failed to create vulnerability " + vulnerability.VulId);
                    }
                }
                else
                {
                    // The vulnerability does exist in cache, update any missing patch
                    List<LinuxProduct> missingPatches = new List<LinuxProduct>();
                    // A product whose UniqueFilename is not yet in the entry becomes a missing
                    // patch. A known product only has its platform recorded, when that platform is
                    // new to the entry.
                    foreach (LinuxProduct linuxProduct in vulnerability.Products)
                    {
                        if (!vulEntry.patches.Contains(linuxProduct.UniqueFilename))
                        {
                            missingPatches.Add(linuxProduct);
                        }
                        else
                        {
                            if (!platformPrefixes.Contains(linuxProduct.Platform))
                            {
                                platformPrefixes.Add(linuxProduct.Platform);
                            }
                            if (!vulEntry.ContainsPlatform(linuxProduct.Platform))
                            {
                                vulEntry.platforms.Add(linuxProduct.Platform);
                                // Records a link for an already existing patch on a newly seen
                                // platform. That key is absent from patchList, and GetDBPatches
                                // adds it to its query for that reason.
                                patchToPlatforms[(linuxProduct.UniqueFilename, vulnerability.VulId)] = linuxProduct.Platform;   
                            }
                        }

                    }
                    foreach (LinuxProduct linuxProduct in missingPatches)
                    {
                        if (!CreatePatch(vulnerability, linuxProduct))
                        {
                            RollingLog.Log("Failed to create patch " + linuxProduct.PatchName + " for " + vulnerability.VulId);
                        }
                        else
                        {
                            // CreatePatch appends to patchList, so Last() is the patch just made.
                            // It takes the cached Vulnerability_Idn directly, and
                            // AssociatePatchesWithVuls later skips it because it is no longer 0.
                            patchList.Last().Vulnerability_Idn = vulEntry.Vulnerability_Idn;
                            addedPatches.Add((vulEntry, linuxProduct.UniqueFilename));
                        }
                    }
                }
            }
           

            // We have assign vul_idns to every patch we have been removing them where needed continue to insert
            // Insert DB associations
            DBCache.db.BeginTransaction();
            // Any step that fails rolls back and returns false. An exception rolls back and is
            // rethrown to ProcessScanResults, which logs it.
            try
            {
            // Vulnerabilities go in first because patches of new vulnerabilities need their
            // generated Vulnerability_Idn.
            if (!Vulnerability.BulkInsert(vulList))
            {
                RollingLog.Log("Vulnerability bulk insert failed, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }

            // Reads the vulnerabilities back by Vul_ID to learn the Idns the insert produced.
            if (!GetDBVulnerabilities(vulList, out DataTable vulTable))
            {
                RollingLog.Log("Failed getting vulnerabilities from the database, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }
            // Copies the Idns into cache entries first. The next call then fills the patches that
            // still hold 0.
            AddVulIdnsToCacheEntries(vulTable);
            AssociatePatchesWithVuls(patchList, vulTable);


            RollingLog.Log($"Inserting {patchProductList.Count()} products into DB");
            // Products and patches must both be stored before their Idns are read back to build
            // PatchToPatchProduct rows.
            if (!PatchProduct.BulkInsert(patchProductList))
            {
                RollingLog.Log("Patch products bulk insert failed, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }

            RollingLog.Log($"Inserting {patchList.Count()} patches into DB");
            if (!Patch.BulkInsert(patchList))
            {
                RollingLog.Log("Patch bulk insert failed, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }

            // Fetches Patch_Idn for new patches and for patches that only gained a platform.
            if (!GetDBPatches(patchList, out DataTable patches))
            {
                RollingLog.Log("Could not get patches from the database, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }

            RollingLog.Log($"Extracted {patches.Rows.Count} patches from DB");
            if (!GetDBPatchProducts(patchProductList, out DataTable patchProducts))
            {
                RollingLog.Log("Could not get products from the database, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }

            RollingLog.Log($"Extracted {patchProducts.Rows.Count} patches from DB");
            RollingLog.Log($"Associating {patchToPatchProductDictionary.Count} patches with products");
            // Link rows are built only from Idns read back inside this transaction.
            if (!AssociateProductsWithPatches(patches, patchProducts, patchToPatchProductDictionary))
            {
                RollingLog.Log("Associate products with patches failed, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }

            RollingLog.Log($"Associating {patchToPlatforms.Count} patches with platforms");
            if(!AssociatePatchesWithPlatforms(patches, patchToPlatforms, platformPrefixes))
            {
                RollingLog.Log("Associate patches with platforms failed, returning false");
                DBCache.db.RollbackTransaction();
                return false;
            }
            
            DBCache.db.CommitTransaction();
            }
            catch
            {
                DBCache.db.RollbackTransaction();
                throw;
            }
            // Runs only after the commit, so the cache lists a patch file only once it is stored.
            foreach ((VulnerabilityCacheEntry, string) added in addedPatches)
            {
                added.Item1.patches.Add(added.Item2);
            }
            return true;
        }

        /// <summary>
        /// Matches each row to its cache entry by both Vul_ID and Lang. The query selected rows by
        /// Vul_ID alone, so rows of other languages look up their own entry, and rows with no entry
        /// are only logged.
        /// </summary>
        private void AddVulIdnsToCacheEntries(DataTable vulTable)
        {
            foreach (DataRow row in vulTable.Rows)
            {
                VulnerabilityCacheEntry entry = VulnerabilityCache.LookupEntry(row["Vul_ID"].ToString(), row["Lang"].ToString(), false);
                if (entry != null)
                {
                    entry.Vulnerability_Idn = Convert.ToInt32(row["Vulnerability_Idn"]);
                }
                else
                {
                    RollingLog.Log($"Could not find {row["Vul_ID"]}");
                }
            }
        }

        /// <summary>
        /// Builds a Vulnerability and adds it to vulList and to the cache, then creates a patch for
        /// each product. It returns false at the first failure, and patches created before that
        /// point stay in patchList.
        /// </summary>
        private bool CreateVulnerability(LinuxVulnerability vulnerability)
        {
            Vulnerability vul = Vulnerability.CreateCustomVulnerability();
            vul.Vendor = vulnerability.Vendor;
            vul.Lang = vulnerability.Lang;
            vul.Vul_ID = vulnerability.VulId;
            vul.Description = vulnerability.Description;
            // Stored as local time converted to a string with the current culture's format.
            vul.DateDetected = DateTime.Now.ToString();
            vul.Status = Vulnerability.Statuses.Enabled;
            vul.Title = vulnerability.Title;
            vul.SeverityType = vulnerability.SeverityType;
            vul.SeverityCode = Convert.ToInt32(vulnerability.Severity);
            vul.Type = CyviVia.ManagementSuite.Data.VulnerabilityType.Vulnerability;
            vul.Fixable = Vulnerability.FixableStatus.AllFixable;
            vul.CanRunSilent = Vulnerability.CanRunSilentEnum.Custom_Unknown;
            // CVE IDs are joined with commas, e.g. ["A", "B"] gives "A,B".
            vul.CVE_ID = String.Join(",", vulnerability.CVEIDs);
            // Create empty Vulnerability xml
            VulnerabilityLeanXML vulLeanXML = new VulnerabilityLeanXML(vul);
            vul.Vxml = vulLeanXML;
            vulList.Add(vul);
            RollingLog.Log("Adding " + vul.Vul_ID + " to cache");
            // The cache entry is built from the incoming scan record plus the new Vulnerability's
            // ID.
            if (!VulnerabilityCache.AddVulnerabilityToCache(vulnerability, vul.ID))
            {
                RollingLog.Log("Failed to process scan results. Could not save the newly created vulnerability.");
                return false;
            }

            foreach (LinuxProduct product in vulnerability.Products)
            {
                if (!CreatePatch(vulnerability, product))
                {
                    RollingLog.Log("Failed to create patch for vulnerability " + vulnerability.VulId);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a patch keyed by UniqueFilename and Vul_ID, queues its product if needed, and
        /// records its product and platform mappings.
        /// </summary>
        private bool CreatePatch(LinuxVulnerability vulnerability, LinuxProduct product)
        {
            // Create patch
            Patch patch = new Patch
            {
                CanRunSilent = CanRunSilentEnum.CRSUnknown,
                Vul_ID = vulnerability.VulId,
                UniqueFilename = product.UniqueFilename,
                Name = product.PatchName,
                State = Patch.States.Enabled,
                CanRepair = true,

            };

            // For example, product "pkg", major version "2" and vendor "vend" give "pkg_2_vend".
            string prod_id = product.ProductName + "_" + product.ProductMajorVersion + "_" + vulnerability.Vendor;

            // Find product
            if(PatchProduct.Find(prod_id) == null && !patchProductList.Any(x => x.Prod_ID == prod_id) && !CreateProduct(prod_id, vulnerability))
            {
                return false;
            }

            // Add patch to a mapping of patches to products
            patchToPatchProductDictionary[patch.UniqueFilename + patch.Vul_ID] = prod_id;

            // Add patch to a mapping of patches to platforms
            patchToPlatforms[(patch.UniqueFilename, patch.Vul_ID)] = product.Platform;

            patchList.Add(patch);

            // Add this platform to the list if it is not already there since this is the first time we encountered it
            if (!platformPrefixes.Contains(product.Platform))
            {
                platformPrefixes.Add(product.Platform);
            }


            return true;
        }

        /// <summary>
        /// Queues a product whose Name equals its Prod_ID. It is inserted later in bulk, and the
        /// method always returns true.
        /// </summary>
        private bool CreateProduct(string prodID, LinuxVulnerability vulnerability)
        {
            // We only want to create one product per Patch2Zero scan
            PatchProduct product = PatchProduct.CreateCustomProduct();
            product.Prod_ID = prodID;
            product.Vendor = vulnerability.Vendor;
            product.Name = prodID;
            patchProductList.Add(product);
            return true;
        }

        /// <summary>
        /// Returns an empty table and true when there is nothing to look up. Otherwise it queries
        /// Patch in chunks of file names and merges the results.
        /// </summary>
        private bool GetDBPatches(List<Patch> patches, out DataTable patchTable)
        {
            patchTable = new DataTable();

            // Don't waste queries if there's nothing to get
            if (!patches.Any() && !patchToPlatforms.Any())
            {
                return true;
            }
                          
            try
            {
                List<string> uniqueFileNames = patches.Select(x => x.UniqueFilename).ToList();
                List<string> vulIds = patches.Select(x => "'" + EscapeSqlString(x.Vul_ID) + "'").ToList(); // Need single quotes around def.name

                foreach (KeyValuePair<(string UniqueFilename, string Vul_ID), string> kvp in patchToPlatforms)
                {
                    // Adds keys that exist only in patchToPlatforms, i.e. existing patches on new
                    // platforms.
                    if (!patches.Any(x => x.UniqueFilename == kvp.Key.UniqueFilename && x.Vul_ID == kvp.Key.Vul_ID))
                    {
                        uniqueFileNames.Add(kvp.Key.UniqueFilename);
                        vulIds.Add("'" + EscapeSqlString(kvp.Key.Vul_ID) + "'");
                    }
                }

                // File names are de-duplicated and then split by ChunkBy(1000). Each chunk gets
                // its own query, while the whole Vul_ID list is repeated in every query.
                IEnumerable<List<string>> chunks = uniqueFileNames.Distinct().ChunkBy(1000);
                string vulIdList = String.Join(", ", vulIds);
                foreach (List<string> chunk in chunks)
                {
                    // One "?" per file name in the chunk, e.g. 3 names give "?,?,?".
                    string placeHolders = string.Join(",", Enumerable.Repeat("?", chunk.Count));
                    // The two IN lists are independent, so a row can pair the file name of one key
                    // with the Vul_ID of another. Later steps match on both columns together.
                    string sql = $"SELECT Patch_Idn, UniqueFilename, Vul_ID FROM Patch WHERE UniqueFilename IN ({placeHolders}) AND Vul_ID IN ({vulIdList})";

                    List<object> objectList = new List<object>();
                    objectList.AddRange(chunk);

                    DataTable dataTableChunk = DBCache.db.ExecuteDataTableP(sql, objectList?.ToArray());
                    // Merge accumulates the rows of every chunk into the one output table.
                    patchTable.Merge(dataTableChunk);
                }
            }
            catch (Exception e)
            {
                RollingLog.Log($"GetDBPatches could not get patches from DB: {e.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b. Null is returned as null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Reads back PatchProduct_Idn only for the products created in this run, in parameterized
        /// chunks of distinct Prod_IDs.
        /// </summary>
        private bool GetDBPatchProducts(List<PatchProduct> patchProducts, out DataTable patchProductsTable)
        {
            patchProductsTable = new DataTable();

            // Don't waste queries if there's nothing to get
            if (!patchProducts.Any())
            {
                return true;
            }

            try
            {
                string[] prodIds = patchProducts.Select(x => x.Prod_ID).Distinct().ToArray();
                IEnumerable<List<string>> chunks = prodIds.ChunkBy(1000);
                foreach (List<string> chunk in chunks)
                {
                    string sql = "SELECT PatchProduct_Idn, PROD_ID FROM PatchProduct WHERE PROD_ID IN (" + String.Join(",", Enumerable.Repeat("?", chunk.Count)) + ")";
                    List<object> objectList = new List<object>(chunk);
                    DataTable dataTableChunk = DBCache.db.ExecuteDataTableP(sql, objectList?.ToArray());
                    patchProductsTable.Merge(dataTableChunk);
                }
            }
            catch (Exception e)
            {
                RollingLog.Log($"GetDBPatchProducts could not get DB patch products: {e.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Selects by Vul_ID alone, so rows of every Lang sharing a Vul_ID come back.
        /// </summary>
        private bool GetDBVulnerabilities(List<Vulnerability> vulnerabilities, out DataTable vulnerabilitiesTable)
        {
            vulnerabilitiesTable = new DataTable();
            if (!vulnerabilities.Any())
            {
                return true;
            }

            try
            {
                List<string> vulIds = vulnerabilities.Select(x => x.Vul_ID).Distinct().ToList();
                IEnumerable<List<string>> chunks = vulIds.ChunkBy(1000);
                foreach (List<string> chunk in chunks)
                {
                    List<string> workingChunk = chunk.ToList();
                    string placeHolders = string.Join(",", Enumerable.Repeat("?", workingChunk.Count));
                    string sql = $"SELECT Vulnerability_Idn, Vul_ID, Lang FROM Vulnerability WHERE Vul_ID IN ({placeHolders})";

                    List<object> objectList = new List<object>();
                    objectList.AddRange(workingChunk);

                    DataTable dataTableChunk = DBCache.db.ExecuteDataTableP(sql, objectList?.ToArray());
                    vulnerabilitiesTable.Merge(dataTableChunk);
                }
            }
            catch (Exception e)
            {
                RollingLog.Log($"GetDBVulnerabilities could not get DB vulnerabilities: {e.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true without inserting when no product rows were read. Otherwise it pairs each
        /// patch row whose file-plus-Vul_ID key is mapped with the product row of that prod_id, and
        /// bulk-inserts the pairs.
        /// </summary>
        private bool AssociateProductsWithPatches(DataTable patchesTable, DataTable patchProductsTable, Dictionary<string, string> patchToPatchProductDictionary)
        {

            var patchProducts = patchProductsTable.AsEnumerable();
            if (!patchProducts.Any())
            {
                return true;
            }
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("Patch_Idn", typeof(int));
            dataTable.Columns.Add("PatchProduct_Idn", typeof(int));

            // For each new patch that came in fetch its db version and associate it with the correct product
            foreach (DataRow row in patchesTable.Rows)
            {
                if (patchToPatchProductDictionary.ContainsKey(row["UniqueFilename"].ToString() + row["Vul_ID"].ToString()))
                {
                    // Find the column in patchProductsTable that has the prod_id we need
                    DataRow productRow = patchProducts.FirstOrDefault(x => x["PROD_ID"].ToString() == patchToPatchProductDictionary[row["UniqueFilename"].ToString() + row["Vul_ID"].ToString()]);
                    // Patches whose prod_id was not read back in this run, such as those pointing
                    // at a product that already existed, get no row here.
                    if (productRow != null)
                    {
                        object PatchProduct_Idn = productRow["PatchProduct_Idn"];
                        DataRow dataRow = dataTable.NewRow();
                        dataRow["Patch_Idn"] = Convert.ToInt32(row["Patch_Idn"]);
                        dataRow["PatchProduct_Idn"] = Convert.ToInt32(PatchProduct_Idn);
                        dataTable.Rows.Add(dataRow);
                    }
                }
            }
            string sql = "INSERT INTO PatchToPatchProduct (Patch_Idn, PatchProduct_Idn) VALUES (?,?)";
            try
            {
                DBCache.db.ExecuteBulkInsert(dataTable, sql);
            }
            catch (Exception e)
            {
                RollingLog.Log("Could not bulk insert into PatchToPatchProduct: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves every platform prefix to a Platform, reads the existing PatchToPlatform links
        /// for those platforms, and inserts only the (patch, platform) pairs not already present.
        /// </summary>
        private bool AssociatePatchesWithPlatforms(DataTable patches, Dictionary<(string UniqueFilename, string Vul_ID), String> patchToPlatforms, List<string> platforms)
        {
            // Enumerable<DataRow> which is all the patches set, first thing we need to do is determine if every platform exists in the DB. If not add the ones that don't, then query it on every platform in the list
            var patchRows = patches.AsEnumerable();
            if (!patchRows.Any())
            {
                return true;
            }

            if (!FindOrAddPlatforms(platforms, out List<Platform> platformList))
            {
                RollingLog.Log("AssociatePatchesWithPlatforms failed to get or add platforms");
                return false;
            }

            //At this point we should reasonably be guaranteed that every platform is in the db, though we might have db platforms not in the list, which means we need to filter by platform to understand where not to insert.
            var platformStringList = platformList.Select(x => "'" + x.ID.ToString() + "'");
            string platformListString = string.Join(", ", platformStringList);
            string sql = "SELECT Patch_Idn, Platform_Idn FROM PatchToPlatform WHERE Platform_Idn IN (" + platformListString + ")";
            DataTable existingMappings = DBCache.db.ExecuteDataTable(sql);

            DataTable needsInserting = new DataTable();
            needsInserting.Columns.Add("Patch_Idn", typeof(int));
            needsInserting.Columns.Add("Platform_Idn", typeof(int));
            // For Each Patch we just created
            foreach (KeyValuePair<(string UniqueFilename, string Vul_ID), string> kvp in patchToPlatforms)
            {
                {
                    DataRow patchRow = patchRows.FirstOrDefault(x => x["UniqueFilename"].ToString() == kvp.Key.UniqueFilename && x["Vul_ID"].ToString() == kvp.Key.Vul_ID);
                    // Stays -1 when no fetched patch row matches the key.
                    int patchIdn = -1;
                    if (patchRow != null)
                    {
                        patchIdn = Convert.ToInt32(patchRow["Patch_Idn"]);
                    }
                    // Finds the Platform whose FilePrefix equals the prefix recorded for this
                    // patch.
                    int platformIdn = platformList.Find(x => x.FilePrefix == kvp.Value).ID;
                    var mapRowsThatMatch = existingMappings.AsEnumerable().Where(x => (int)x["Patch_Idn"] == patchIdn && (int)x["Platform_Idn"] == platformIdn);
                    // A pair is queued only when no existing link has both the same Patch_Idn and
                    // the same Platform_Idn.
                    if (mapRowsThatMatch.Count() == 0)
                    {
                        DataRow dataRow = needsInserting.NewRow();
                        dataRow["Patch_Idn"] = patchIdn;
                        dataRow["Platform_Idn"] = platformIdn;
                        needsInserting.Rows.Add(dataRow);
                    }
                }
            }
            sql = "INSERT INTO PatchToPlatform (Patch_Idn, Platform_Idn) VALUES (?,?)";
            try
            {
                DBCache.db.ExecuteBulkInsert(needsInserting, sql);
            }
            catch (Exception e)
            {
                RollingLog.Log("AssociatePatchesWithPlatforms could not bulk insert into PatchToPlatform: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds each prefix or creates and saves a Platform named by
        /// GetSupportedLinuxPlatformName. It stops with false at the first failed save, and the
        /// output keeps the order of the input prefixes.
        /// </summary>
        private bool FindOrAddPlatforms(List<string> platforms, out List<Platform> platformList)
        {
            platformList = new List<Platform>();
            foreach (string platform in platforms)
            {
                Platform platformPatch = Platform.Find(platform);
                if (platformPatch == null)
                {
                    platformPatch = new Platform(Platform.GetSupportedLinuxPlatformName(platform), platform);
                    if (!platformPatch.Save())
                    {
                        RollingLog.Log("Patch.AssociateWithPlatform failed to find platform " + platform);
                        return false;
                    }
                }
                platformList.Add(platformPatch);
            }
            return true;
        }

        /// <summary>
        /// Fills Vulnerability_Idn for patches still at 0, using the first row with a matching
        /// Vul_ID regardless of Lang. Patches already set from a cache entry are left alone.
        /// </summary>
        private void AssociatePatchesWithVuls(List<Patch> patchList, DataTable vulTable)
        {
            EnumerableRowCollection<DataRow> vuls = vulTable.AsEnumerable();
            if (!vuls.Any())
            {
                return;
            }

            foreach (Patch patch in patchList)
            {
                // Lets just take care of any we need to insert, they are all vul_idn 0
                if (patch.Vulnerability_Idn == 0)
                {
                    DataRow row = vuls.FirstOrDefault(x => x["Vul_ID"].ToString() == patch.Vul_ID);
                    if( row != null)
                    {
                        patch.Vulnerability_Idn = Convert.ToInt32(row["Vulnerability_Idn"]);
                    }
                }
            }
        }
    }
}
