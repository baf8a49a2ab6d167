/*
 * Builds saved DAL queries (EQuery) behind the patch and compliance chart drilldowns, then runs
 * them. Each public GetDataTable… or CreateDataTable… method reads its settings from a
 * NameValueList and maps scope 2 to 0, which means no scope. It then picks a title resource and
 * calls the matching CreateDALQuery… method, runs the SQL from q.GetSQL() and returns the
 * DataTable. The CreateDALQuery… methods build a segment name from the title, item and scope, plus
 * a filter that is either BNF or a raw SQL subquery on Computer_Idn. They add any extra columns
 * and hand everything to EQuery.FindOrCreateQueryWithFields under the PatchAndComplianceQueries
 * folder. The static arrays are computed during type initialization, so DBCache.db and
 * DBCache.IDAL must be usable before this class is first touched.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using IDALLib;



namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
    public class ChartDALQueries
    {
        /// <summary>
        /// Must equal the length of _BnfFilterForNotScannedBySeverity, because
        /// CreateDALQueryForNotScanned indexes that array for every value from 0 to NumSeverities -
        /// 1.
        /// </summary>
        private const int NumSeverities = 7;

        /// <summary>
        /// Indexed directly by severity id (0 service packs, 1 critical through 6 unknown); each
        /// entry is a column name under "Patch and Compliance scan summary". There is no bounds
        /// check, so a severity outside 0..6 throws IndexOutOfRangeException.
        /// </summary>
        private static string[] _BnfFilterForNotScannedBySeverity = new string[]
        {
            "Service packs not scanned",
            "Critical severity definitions not scanned",
            "High severity definitions not scanned",
            "Medium severity definitions not scanned",
            "Low severity definitions not scanned",
            "Severity N/A definitions not scanned",
            "Unknown severity definitions not scanned",
        };
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above
        /// vulnerableComputersColumnBnfs or TranslateBNF would receive null. It is read once, so
        /// later changes to CurrentLanguage are not picked up.
        /// </summary>
        private static string language = DBCache.db.CurrentLanguage;
        /// <summary>
        /// English ("ENU") BNF paths translated into the current language. They pair by index with
        /// vulnerableComputersColumnNames, and CreateDALQueryForAffectedComputers loops over this
        /// array's length while indexing the names array, so both must keep the same order and
        /// count (five).
        /// </summary>
        public static string[] vulnerableComputersColumnBnfs = new string[] 
            {
                DBCache.IDAL.TranslateBNF(DBCache.db.ConnectionString, "\"Computer\".\"CyviVia Management\".\"Reboot Needed\"","ENU", language),
                DBCache.IDAL.TranslateBNF(DBCache.db.ConnectionString, "\"Computer\".\"Detected Patch and Compliance Definitions\".\"Patch Required\"","ENU", language),
                DBCache.IDAL.TranslateBNF(DBCache.db.ConnectionString, "\"Computer\".\"Detected Patch and Compliance Definitions\".\"Reason\"","ENU", language),
                DBCache.IDAL.TranslateBNF(DBCache.db.ConnectionString, "\"Computer\".\"Detected Patch and Compliance Definitions\".\"Expected\"","ENU", language),
                DBCache.IDAL.TranslateBNF(DBCache.db.ConnectionString, "\"Computer\".\"Detected Patch and Compliance Definitions\".\"Found\"","ENU", language)
            };
        /// <summary>
        /// Localized headers for the columns above, in the same order.
        /// </summary>
        public static string[] vulnerableComputersColumnNames = new string[] 
            {
                PatchResources.GetString("ColumnHeader.RebootNeeded"),
                PatchResources.GetString("ColumnHeader.PatchRequired2"),
                PatchResources.GetString("ColumnHeader.Reason"),
                PatchResources.GetString("ColumnHeader.Expected"),
                PatchResources.GetString("ColumnHeader.Found"),
            };

        public static DataTable GetDataTableForInventoryScanDrilldown(NameValueList parameters)
        {
            // Id 0 selects "up to date" and 1 selects "not up to date"; any other value falls into
            // the default label, which shares case 0.
            int whichOne = parameters.GetSettingInt("Id", 0);
            string segName;

            switch (whichOne)
            {
                default:
                case 0:
                    segName = DataStrings.ColumnHeader_UpToDate;
                    break;
                case 1:
                    segName = DataStrings.ColumnHeader_NotUpToDate;
                    break;
            }

            // "scopeIdn" wins over "scope"; when neither is set the value is 0.
            int scopeID = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            // A zero scope makes CreateDALQueryForRecentScan skip scope filtering, because it only
            // applies a scope when scopeIdn > 0.
            if (scopeID == 2)
            {
                scopeID = 0; // this is how we start the inventoryscan views for the accesstoallitemsscopeidn
            }

            string title = PatchResources.GetString("Chart.InventoryScanRate");
            // segName is always one of the labels CreateDALQueryForRecentScan recognizes, so it
            // does not return null here.
            EQuery q = CreateDALQueryForRecentScan(title, segName, DeviceCounts.ScanTypeEnum.Inventory, scopeID);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }

        public static DataTable GetDataTableForVulscanDrilldown(NameValueList parameters)
        {
            // The vulnerability scan chart has a third segment: Id 2 maps to "not scanned".
            int whichOne = parameters.GetSettingInt("Id", 0);
            string segName;

            switch (whichOne)
            {
                default:
                case 0:
                    segName = DataStrings.ColumnHeader_UpToDate;
                    break;
                case 1:
                    segName = DataStrings.ColumnHeader_NotUpToDate;
                    break;
                case 2:
                    segName = DataStrings.ColumnHeader_NotScanned;
                    break;
            }
            int scopeID = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scopeID == 2)
            {
                scopeID = 0; // this is how we start the vulscan views for the accesstoallitemsscopeidn
            }

            string title = PatchResources.GetString("Chart.VulnerabilityScanRate");
            EQuery q = CreateDALQueryForRecentScan(title, segName, DeviceCounts.ScanTypeEnum.Vulscan, scopeID);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }

        /// <summary>
        /// Picks the scan-date column from scanType and compares it with GetDate() minus
        /// RecentScanThreshold days. A NULL date fails both comparisons, so such devices fall into
        /// neither "up to date" nor "not up to date". Returns null when itemName matches none of
        /// the three labels.
        /// </summary>
        public static EQuery CreateDALQueryForRecentScan(string chartTitle, string itemName, DeviceCounts.ScanTypeEnum scanType, int scopeIdn)
        {
            string filter;
            string scope = "";
            string andScope = "";

            string scanDateCol = DeviceCounts.GetScanDateColumnName(scanType);

            List<QueryField> additionalQueryFields = new List<QueryField>();
            // Adds the inventory or vulnerability scan date as an extra drilldown column.
            AddScanDateQueryField(additionalQueryFields, scanType);

            int cutoffDays = DeviceCounts.RecentScanThreshold;

            if (scopeIdn > 0)
            {
                // When the scope row is missing, neither the name suffix nor the scope clause is
                // added, so the query covers every device.
                DBScope dbScope = DBScope.Load(scopeIdn);
                if (dbScope != null)
                {
                    scope = string.Format(PBResources.AppendedScopeName, dbScope.Name);
                    // The clause starts with a space and AND so it can be appended directly after
                    // the cutoff number. For example, a cutoff of 30 and scope 5 give "… >=
                    // GetDate() - 30 AND computer_idn in (… scope_idn = 5))".
                    andScope = string.Format(" AND computer_idn in (select computer_idn from scopecomputer where scope_idn = {0})", scopeIdn);
                }
            }

            // The scope suffix keeps scoped and unscoped drilldowns under different segment names.
            string segmentName = string.Format(DataStrings.DalQuery_ChartName_SegmentName_Scope, chartTitle, itemName, scope);

            if (itemName == DataStrings.ColumnHeader_UpToDate)
            {
                // Up to date means a scan within the last cutoffDays days; the next branch takes
                // strictly older scans.
                filter = string.Format(@"""Computer"".""ID"" in (select Computer_Idn from Computer where {2} >= GetDate() - {0}{1})", cutoffDays, andScope, scanDateCol);
            }
            else if (itemName == DataStrings.ColumnHeader_NotUpToDate)
            {
                filter = string.Format(@"""Computer"".""ID"" in (select Computer_Idn from Computer where {2} < GetDate() - {0}{1})", cutoffDays, andScope, scanDateCol);
            }
            else if (itemName == DataStrings.ColumnHeader_NotScanned)
            {
                // Not scanned means the chosen scan date is NULL while HWLastScanDate is set,
                // which limits the result to devices that have reported inventory.
                filter = string.Format(@"""Computer"".""ID"" in (select Computer_Idn from Computer where {1} is NULL and HWLastScanDate is not NULL {0})", andScope, scanDateCol);
            }
            else
            {
                return null;
            }

            EQuery q = EQuery.FindOrCreateQueryWithFields(PBResources.PatchAndComplianceQueries, segmentName, filter, additionalQueryFields, null);

            return q;
        }

        /// <summary>
        /// Inventory maps to "Last Hardware Scan Date" and Vulscan to "Last Vulnerability Scan
        /// Date"; any other enum value adds no column.
        /// </summary>
        private static void AddScanDateQueryField(List<QueryField> additionalQueryFields, DeviceCounts.ScanTypeEnum scanType)
        {
            QueryField field = null;
            switch (scanType)
            {
                case DeviceCounts.ScanTypeEnum.Inventory:
                    field = new QueryField { BNFFieldsDef = @"""Computer"".""Last Hardware Scan Date""", DispNameDef = PBResources.LastInventoryScanDate };
                    break;
                case DeviceCounts.ScanTypeEnum.Vulscan:
                    field = new QueryField { BNFFieldsDef = @"""Computer"".""Last Vulnerability Scan Date""", DispNameDef = PBResources.LastVulnerabilityScanDate };
                    break;
            }

            if (field != null)
            {
                additionalQueryFields.Add(field);
            }
        }

        /// <summary>
        /// Adds the operating system name column ahead of any other extra column.
        /// </summary>
        private static void AddOSTypeField(List<QueryField> additionalQueryFields)
        {
            QueryField field = new QueryField { BNFFieldsDef = @"""Computer"".""OS"".""Name""", DispNameDef = PBResources.OSType };
            if (field != null)
            {
                additionalQueryFields.Add(field);
            }
        }

        public static DataTable GetDataTableForRecentInventoryScanForOSType(NameValueList parameters)
        {
            // "OSName" is preferred and "ID" is the fallback. When both are missing or empty the
            // method throws instead of building an unfiltered query.
            string osName = parameters.GetSetting("OSName", parameters.GetSetting("ID"));
            if (string.IsNullOrEmpty(osName))
            {
                throw new ApplicationException("Required parameter 'OSName' not found");
            }

            // Same scope handling as the scan-rate drilldowns: scope 2 is turned into 0.
            int scopeID = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scopeID == 2)
            {
                scopeID = 0; // this is how we start from the security device chart
            }

            string title = PatchResources.GetString("Chart.OSTypeForRecentInventoryScanChart");
            EQuery q = CreateDALQueryForOSTypeScan(title, osName, DeviceCounts.ScanTypeEnum.Inventory, scopeID);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }

        public static DataTable GetDataTableForRecentVulscanForOSType(NameValueList parameters)
        {
            string osName = parameters.GetSetting("OSName", parameters.GetSetting("ID"));
            if (string.IsNullOrEmpty(osName))
            {
                throw new ApplicationException("Required parameter 'OSName' not found");
            }

            int scopeID = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scopeID == 2)
            {
                scopeID = 0; // this is how we start from the security device chart
            }

            string title = PatchResources.GetString("Chart.OSTypeForRecentVulscanChart");
            EQuery q = CreateDALQueryForOSTypeScan(title, osName, DeviceCounts.ScanTypeEnum.Vulscan, scopeID);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }



        /// <summary>
        /// Counts only recently scanned devices whose operating_system.OSType equals OSName. The
        /// extra columns come out in a fixed order: OS name first, then the scan date.
        /// </summary>
        public static EQuery CreateDALQueryForOSTypeScan(string Title, string OSName, DeviceCounts.ScanTypeEnum scanType, int scopeIdn)
        {
            string filter;
            string scope = "";
            string andScope = "";

            string scanDateCol = DeviceCounts.GetScanDateColumnName(scanType);

            List<QueryField> additionalQueryFields = new List<QueryField>();
            AddOSTypeField(additionalQueryFields);
            AddScanDateQueryField(additionalQueryFields, scanType);

            int cutoffDays = DeviceCounts.RecentScanThreshold;

            if (scopeIdn > 0)
            {
                DBScope dbScope = DBScope.Load(scopeIdn);
                if (dbScope != null)
                {
                    scope = string.Format(PBResources.AppendedScopeName, dbScope.Name);
                    // Unlike CreateDALQueryForRecentScan, the subquery here aliases Computer as c,
                    // so the scope clause must qualify computer_idn with c.
                    andScope = string.Format(" AND c.computer_idn in (select computer_idn from scopecomputer where scope_idn = {0})", scopeIdn);
                }
            }

            string segmentName = string.Format(DataStrings.DalQuery_ChartName_SegmentName_Scope, Title, OSName, scope);

            // OSName passes through PrepToString before it is inlined, while the other inserted
            // values are integers or column names. For example, OSName X with a cutoff of 7 yields
            // "os.OSType = <prepared X> and c.<scan column> >= GetDate() - 7".
            filter = string.Format(@"""Computer"".""ID"" in (select c.Computer_Idn from Computer c, operating_system os where c.computer_idn = os.computer_idn and os.OSType = {0} and c.{3} >= GetDate() - {1}{2})", DBCache.db.PrepToString(OSName), cutoffDays, andScope, scanDateCol);

            EQuery q = EQuery.FindOrCreateQueryWithFields(PBResources.PatchAndComplianceQueries, segmentName, filter, additionalQueryFields, null);

            return q;
        }

        /// <summary>
        /// Runs a parameterized query (the ? placeholder receives severity) and throws
        /// ApplicationException when no VulSeverity row matches.
        /// </summary>
        private static string GetVulSeverityStringFromDatabase(int severity)
        {
            DataTable dt = DBCache.db.ExecuteDataTableP(@"Select DisplayName from VulSeverity where Severity_Id = ?", severity); // get the severity
            if (dt == null || dt.Rows.Count == 0)
            {
                throw new ApplicationException(string.Format("Unable to find severity string for severity id: {0}", severity));
            }
            return dt.Rows[0].GetString("DisplayName");
        }

        /// <summary>
        /// Same lookup against VulType, keyed by the enum's integer value, and it throws when no
        /// row is found.
        /// </summary>
        private static string GetVulTypeStringFromDatabase(VulnerabilityType type)
        {
            DataTable dt = DBCache.db.ExecuteDataTableP(@"Select DisplayName from VulType where Type_ID = ?", (int)type); // get the type
            if (dt == null || dt.Rows.Count == 0)
            {
                throw new ApplicationException(string.Format("Unable to find severity string for vulnerability type: {0}", (int)type));
            }
            return dt.Rows[0].GetString("DisplayName");
        }

        /// <summary>
        /// Builds a column with an alias, a BNF path and a qualifier that restricts which related
        /// rows feed that column.
        /// </summary>
        private static void AddQueryField(List<QueryField> additionalQueryFields, string alias, string bnf, string qualifier)
        {
            QueryField field = new QueryField(alias, bnf, qualifier);
            additionalQueryFields.Add(field);
        }

        public static DataTable CreateDataTableForNotScanned(NameValueList parameters)
        {
            // The defaults are the Security type and severity 1, which is the critical entry in
            // _BnfFilterForNotScannedBySeverity.
            VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", (int)VulnerabilityType.Security);
            int severity = parameters.GetSettingInt("severity", 1);
            int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));

            // Scope 2 becomes 0, so CreateDALQueryForNotScanned adds no scope clause.
            if (scopeIdn == 2)
            {
                scopeIdn = 0; // this is how we start from the patching device views
            }

            string title = PatchResources.GetString("Chart.DeviceTrendByTypeSeverityInfo"); // we're reusing this.

            EQuery q = CreateDALQueryForNotScanned(title, type, severity, scopeIdn);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }

        /// <summary>
        /// Lists devices whose scan summary row for the given type has a nonzero not-scanned count
        /// at the chosen severity. Both database lookups run first, so an unknown type or severity
        /// throws ApplicationException before any query is created.
        /// </summary>
        public static EQuery CreateDALQueryForNotScanned(string chartTitle, VulnerabilityType type, int severity, int scopeIdn)
        {

            string typeString = GetVulTypeStringFromDatabase(type);
            string severityString = GetVulSeverityStringFromDatabase(severity);


            string scopePart = "";
            string scope = "";
            string formattedFilterBnf = GetBnfFilterForNotScannedBySeverity(severity);
            if (scopeIdn > 0)
            {
                // The scope is expressed in BNF through "Computer":"Scope"."id". It is added
                // whenever scopeIdn > 0, even if the scope row cannot be loaded; in that case only
                // the name suffix is missing.
                scopePart = string.Format(" AND \"Computer\":\"Scope\".\"id\" = \"{0}\"", scopeIdn);

                // load the scope (to find the scope name)
                DBScope dbScope = DBScope.Load(scopeIdn);
                if (dbScope != null)
                {
                    scope = string.Format(PBResources.AppendedScopeName, dbScope.Name);
                }
            }

            // For a type whose display name is T and severity 2, the filter becomes "…"Type" = "T"
            // AND …"High severity definitions not scanned" > "0"" plus any scope clause.
            string queryFilter = string.Format(@"""Computer"".""Patch and Compliance scan summary"".""Type"" = ""{0}"" AND ""Computer"".""Patch and Compliance scan summary"".""{1}"" > ""0""{2}", typeString, formattedFilterBnf, scopePart);

            List<QueryField> additionalQueryFields = new List<QueryField>();
            AddScanDateQueryField(additionalQueryFields, DeviceCounts.ScanTypeEnum.Vulscan);

            // Adds one not-scanned count column per severity, 0 through 6. Each column is
            // qualified by the type, so summary rows of other types do not feed the values.
            for (int i = 0; i < NumSeverities; i++)
            {
                string sev_alias = GetNotScannedAlias(type, i);
                string sev_bnf = string.Format(@"""Computer"".""Patch and Compliance scan summary"".""{0}""", GetBnfFilterForNotScannedBySeverity(i));
                string sev_qualifier = string.Format(@"""Computer"".""Patch and Compliance scan summary"".""Type"" = ""{0}""", typeString);
                AddQueryField(additionalQueryFields, sev_alias, sev_bnf, sev_qualifier);
            }

            // The localized alias of the selected severity also serves as the item part of the
            // segment name.
            string sevAlias = GetNotScannedAlias(type, severity);
            string segmentName = string.Format(DataStrings.DalQuery_ChartName_SegmentName_Scope, chartTitle, sevAlias, scope);

            EQuery q = EQuery.FindOrCreateQueryWithFields(PBResources.PatchAndComplianceQueries,
                                                            segmentName,
                                                            queryFilter,
                                                            additionalQueryFields,
                                                            null);
            return q;
        }

        /// <summary>
        /// Direct array access: severity must lie in 0..NumSeverities - 1.
        /// </summary>
        private static string GetBnfFilterForNotScannedBySeverity(int severity)
        {
            return _BnfFilterForNotScannedBySeverity[severity];
        }

        /// <summary>
        /// Resource keys are built from the numbers. For example, severity 3 and type 1 read
        /// "NotScannedQueryColumnName.Sev3" and "NotScannedQueryColumnName.Type1", and the severity
        /// text is a format string whose {0} receives the type text.
        /// </summary>
        private static string GetNotScannedAlias(VulnerabilityType type, int severity)
        {
            string bnfSummaryString = PatchResources.GetString(@"NotScannedQueryColumnName.Sev" + severity.ToString());
            string typeString = PatchResources.GetString(@"NotScannedQueryColumnName.Type" + ((int)type).ToString());
            return string.Format(bnfSummaryString, typeString);
        }


        public static DataTable GetDataTableForVulnerableComputersBySeverity(NameValueList parameters)
        {
            // "severity" wins, then "id", then 1.
            int severity = parameters.GetSettingInt("severity", parameters.GetSettingInt("id", 1));
            VulnerabilityType selectedVulnerabilityType = (VulnerabilityType)parameters.GetSettingInt("vulType", (int)VulnerabilityType.Security);
            int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scopeIdn == 2)
            {
                scopeIdn = 0; // this is how we start from the patching device views
            }

            string title = PatchResources.GetString("ChartTitle.VulnerableDeviceCountBySeverity"); // we're reusing this.

            string severityString = Vulnerability.SeverityAsString(severity);

            // A null ViewFilter means no view filter is applied and no filter suffix appears in
            // the segment name.
            EQuery q = CreateDALQueryForVulnerableComputersBySeverity(title, severityString, selectedVulnerabilityType, severity, null, scopeIdn);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }

        /// <summary>
        /// The device set comes from ChartData.GetVulnerableDevicesForSeveritySql, which receives
        /// the type, filter, scope and severity and returns a SQL statement that selects computer
        /// idns. Here scope and filter only shape the segment name. No extra columns are added, so
        /// the query's default columns are used.
        /// </summary>
        public static EQuery CreateDALQueryForVulnerableComputersBySeverity(string chartTitle, string itemName, VulnerabilityType selectedVulnerabilityType,
                                                                                int severity, ViewFilter filter, int scopeIdn)
        {
            string queryFilter;
            string scope = "";
            string filterName = "";
            List<QueryField> additionalQueryFields = new List<QueryField>();
            string devicesInSeveritysql = ChartData.GetVulnerableDevicesForSeveritySql(selectedVulnerabilityType, filter, scopeIdn,
                                        ChartData.VulnerableDevicesSelectWhat.ComputerIdns, severity);
            if (scopeIdn > 0)
            {
                DBScope dbScope = DBScope.Load(scopeIdn);
                if (dbScope != null)
                {
                    scope = string.Format(PBResources.AppendedScopeName, dbScope.Name);
                }
            }
            if (filter != null)
            {
                filterName = string.Format(PBResources.AppendedFilterName, filter.Name);
            }
            string vulType = Vulnerability.GetVulnerabilityTypeAsString(selectedVulnerabilityType);
            string segmentName = string.Format(PBResources.DalQuery_ChartName_VulType_Severity_Scope_Filter, chartTitle, vulType, itemName, scope, filterName);
            // Wraps that SQL in "ID in (...)", so the saved query holds the subquery text as it
            // was produced when the query was built.
            queryFilter = string.Format(@"""Computer"".""ID"" in ({0})", devicesInSeveritysql);
            EQuery q = EQuery.FindOrCreateQueryWithFields(PBResources.PatchAndComplianceQueries, segmentName, queryFilter, additionalQueryFields, null);

            return q;
        }


        public static DataTable GetDataTableForAffectedComputers(NameValueList parameters)
        {
            string chartTitle = PatchResources.GetString("ChartTitle.MostDetectedDefinitions"); // we're reusing this;

            // Per the existing note, the Idn is enough on its own; vul_id is still needed for the
            // segment name.
            string vul_id = parameters.GetSetting("vulid"); // (we don't need the Idn if we have this)
            int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scopeIdn == 2)
            {
                scopeIdn = 0; // this is how we start from the patching device views
            }
            // "vulnerabilityIdn" wins and "id" is the fallback; -1 means neither was supplied.
            int vulnerability_Idn = parameters.GetSettingInt("vulnerabilityIdn", -1);
            if (vulnerability_Idn < 0)
            {
                vulnerability_Idn = parameters.GetSettingInt("id", -1);
            }
            // vul_id is used only for the segment name, while the filter matches on the Idn. When
            // vul_id is supplied and no Idn is, the Idn is looked up from vul_id.
            if (string.IsNullOrEmpty(vul_id))// if we don't have the vul_id
            {
                // Fails only when both the definition id and the Idn are absent.
                if (vulnerability_Idn == -1)
                {
                    throw new ApplicationException("Missing required parameter 'vulID' and 'vulnerabilityIdn'");
                }
                else // but have the Idn, let's look up the vul_id
                {
                    // Fills in vul_id so the segment name shows the readable definition id.
                    DataRow dr = DBCache.db.ExecuteRowP("Select Vul_ID from Vulnerability where Vulnerability_Idn = ?", vulnerability_Idn);
                    vul_id = dr.GetString("Vul_ID");
                }
            }
            else if (vulnerability_Idn == -1) // have the vul_id but not the Idn, let's look up the Idn
            {
                DataRow dr = DBCache.db.ExecuteRowP("Select Vulnerability_Idn from Vulnerability where Vul_ID = ?", vul_id);
                // Falls back to -1 when the row holds no usable Vulnerability_Idn. The filter
                // would then compare against "-1".
                vulnerability_Idn = dr.GetInt("Vulnerability_Idn", -1);
            }
            EQuery q = CreateDALQueryForAffectedComputers(chartTitle, vul_id, vulnerability_Idn, scopeIdn);
            string sql = q.GetSQL();
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            return dt;
        }

        /// <summary>
        /// Lists devices with a detected definition whose Idn equals vulnerability_Idn. Unlike
        /// CreateDALQueryForNotScanned, the BNF scope clause is added only when the scope row
        /// loads.
        /// </summary>
        public static EQuery CreateDALQueryForAffectedComputers(string chartTitle, string vul_id, int vulnerability_Idn, int scopeIdn)
        {
            string queryFilter;
            string scope = "";
            string scopePart = "";

            int cutoffDays = DeviceCounts.RecentScanThreshold;

            if (scopeIdn > 0)
            {
                DBScope dbScope = DBScope.Load(scopeIdn);
                if (dbScope != null)
                {
                    scope = string.Format(PBResources.AppendedScopeName, dbScope.Name);
                    scopePart = string.Format(" AND \"Computer\":\"Scope\".\"id\" = \"{0}\"", scopeIdn);
                }
            }

            string segmentName = string.Format(DataStrings.DalQuery_ChartName_SegmentName_Scope, chartTitle, vul_id, scope);

            // The Idn is compared as a quoted BNF value. For example, Idn 42 gives ""Detected
            // Patch and Compliance Definitions"."Idn" = "42"".
            queryFilter = string.Format(@"""Computer"".""Detected Patch and Compliance Definitions"".""Idn"" = ""{0}""", vulnerability_Idn);
            queryFilter += scopePart;

            List<QueryField> additionalQueryFields = new List<QueryField>();
            // IN THIS FUNCTION, WE ALSO ADD COLUMNS TO THE DRILL DOWN:

            for (int i = 0; i < vulnerableComputersColumnBnfs.Length; i++)
            {
                // Adds the five per-definition columns: reboot needed, patch required, reason,
                // expected and found. Each name is taken from the matching index of
                // vulnerableComputersColumnNames, with no qualifier.
                additionalQueryFields.Add(new QueryField(vulnerableComputersColumnNames[i], vulnerableComputersColumnBnfs[i], null));
            }

            EQuery q = EQuery.FindOrCreateQueryWithFields(PBResources.PatchAndComplianceQueries, segmentName, queryFilter, additionalQueryFields, null);

            return q;
        }


    }
}
