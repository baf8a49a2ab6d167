/*
 * Finds which of the target computers run applications that patches for a given set of
 * vulnerabilities apply to. The result is arranged as machine, then application, then patch with a
 * Critical, High or Medium label. GetMachinesAtRisk starts four database reads at once on
 * thread-pool tasks, one for the machines and one for each risk level, then consumes the readers
 * one after another into a single shared list through the two DataTableToMachines overloads. The
 * machine pass must run first, because the risk passes look machines up in that list without
 * creating them. ComputeNoOfUnpatchedMachines works on the finished list, and
 * GetComputerIdnsFromScopes turns scope IDs into computer IDs that can serve as targets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Text;
using System.Data;
using System.Threading.Tasks;
using System.Threading;
using CyviVia.ManagementSuite.Database;

using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using Task = System.Threading.Tasks.Task;

namespace CyviVia.ManagementSuite.PatchBiz.PredictivePatching
{

    /// <summary>
    /// Prepares candidates, which are machines that are at risk from known vulnerabilities:
    /// machine -> applications -> critical/high/medium risk patches
    /// </summary>
    public class RiskEngine
    {
        /// <summary>
        /// The four query tasks are created before any await, so the queries run concurrently,
        /// while the readers are drained strictly in sequence because every pass writes into
        /// machinesAtRisk, a plain List. The order also decides which row creates each patch entry:
        /// the first row naming a UniqueFilename under an application creates it with that row's
        /// label, so Critical rows are seen before High and Medium ones.
        /// </summary>
        public static async Task<List<MachineAtRisk>> GetMachinesAtRisk(List<Vulnerability> vulnerabilities, List<int> targetComputers, CancellationToken token)
        {
            List<MachineAtRisk> machinesAtRisk = new List<MachineAtRisk>();

            Task<IDataReader> machinesData = GetMachinesData(targetComputers, machinesAtRisk, token);
            Task<IDataReader> criticalRisks = GetMachinesAtCriticalRisk(vulnerabilities, targetComputers, machinesAtRisk, token);
            Task<IDataReader> hightRisks = GetMachinesAtHighRisk(vulnerabilities, targetComputers, machinesAtRisk, token);
            Task<IDataReader> mediumRisks = GetMachinesAtMediumRisk(vulnerabilities, targetComputers, machinesAtRisk, token);

            try
            {
                await DataTableToMachines(targetComputers, await machinesData, machinesAtRisk, token);
                await DataTableToMachines(vulnerabilities, targetComputers, await criticalRisks, machinesAtRisk, token);
                await DataTableToMachines(vulnerabilities, targetComputers, await hightRisks, machinesAtRisk, token);
                await DataTableToMachines(vulnerabilities, targetComputers, await mediumRisks, machinesAtRisk, token);
            }
            finally
            {
                // Readers are closed here both after all passes complete and when one of the
                // passes throws.
                if (machinesData.Result != null)
                    machinesData.Result.Close();
                if (criticalRisks.Result != null)
                    criticalRisks.Result.Close();
                if (hightRisks.Result != null)
                    hightRisks.Result.Close();
                if (mediumRisks.Result != null)
                    mediumRisks.Result.Close();
            }

            // If cancellation is noticed between rows, the list comes back partly filled; if the
            // token is already cancelled when a pass is started, awaiting that pass throws
            // instead.
            return machinesAtRisk;
        }

        /// <summary>
        /// collects all the machines that are targeted
        /// creates a list of MachineIDs and starts a thread to execute sql and return a dataset
        /// </summary>
        /// <param name="targetMachines"></param>
        /// <returns>dataset - list of machine objects are populated from the dataset</returns>
        private static async Task<IDataReader> GetMachinesData(List<int> targetMachines, List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            // ExecuteReader is synchronous, so it runs inside StartNew to keep it off the caller's
            // thread; the reader is handed back through the captured local after the await.
            IDataReader dataReader = null;
            await Task.Factory.StartNew(() =>
            {
                // IDs become a literal IN list; for example, targets 3 and 7 give Computer_Idn IN
                // (3,7).
                string machinesString = string.Join(",", targetMachines);
                // The machine overload of DataTableToMachines reads the selected columns by
                // position, so their order must match the DataColumns indexes for MachineID,
                // DeviceName and LoginName.
                string getMachinesSql = $@"SELECT Computer_Idn, DeviceName, LoginName FROM Computer WHERE Computer_Idn IN ({machinesString})";
                dataReader = ((Database.Database)(DBCache.db)).ExecuteReader(getMachinesSql);

            }, token);
            return dataReader;
        }

        /// <summary>
        /// creates query to list all machines have patches in critical risk
        /// machine -> application - > critical risk patches (kb id and title)
        /// CAVEATS: 
        /// i. loads time is dependent on the number of vulnerabilities and targeted machines
        /// ii. vulnerabilities each with different AffectedApps md5s for different machines may load duplicate data - filter duplcates
        /// iii. potenial scale and lentency issue
        /// </summary>
        /// <param name="vulnerabilities"></param>
        /// <param name="targetMachines"></param>
        /// <returns>dataset - list of machine objects are populated from the dataset</returns>
        private static async Task<IDataReader> GetMachinesAtCriticalRisk(List<Vulnerability> vulnerabilities, List<int> targetMachines, List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            IDataReader dataReader = null;
            await Task.Factory.StartNew(() =>
            {
                // Vulnerability IDs are deduplicated before being joined into the IN list, so
                // repeated entries in the caller's list do not lengthen the query.
                IEnumerable<int> vulnIdns = vulnerabilities.Select(v => v.ID).Distinct();
                string vulnIdnsString = string.Join(",", vulnIdns);
                // A Critical row needs a PatchIssueReport on the same computer as the AffectedApps
                // row, with the report's md5 equal to AffectedApps.md5_new, for a patch whose own
                // Vulnerability_Idn is in the list; that set is matched to installed files by
                // FI.MD5Hash. The outer LEFT JOINs keep every file of each target computer, and
                // the UniqueFilename IS NOT NULL filter then keeps only files that matched. The
                // seven columns must line up with the DataColumns indexes read in the risk
                // overload.
                string machinesString = string.Join(",", targetMachines);

                // SQL to return each computer with its vulnerability risk
                string getMachinesawithCriticalRisks = $@"SELECT DISTINCT C.Computer_Idn AS MachineId,
					                    FI.Title AS ApplicationName, FI.FileName,                                     
                                        UniqueFilename, FamilyId,
                                        Vulnerability_Idn,                                    
					                    Risk
                                FROM Computer C (NOLOCK)
                                LEFT JOIN FileInfoInstance FII (NOLOCK) ON FII.Computer_Idn = C.Computer_Idn
                                LEFT JOIN FileInfo FI (NOLOCK) ON FII.FileInfo_Idn = FI.FileInfo_Idn
		                        LEFT JOIN (
			                        SELECT	'Critical' AS Risk,
					                        AA.md5,
                                            V.Vulnerability_Idn,
					                        P.UniqueFilename, P.FamilyId
			                        FROM PatchIssueReport PIR (NOLOCK) 
			                        JOIN PatchIssueList PIL (NOLOCK) ON PIL.PatchIssueReport_Idn = PIR.PatchIssueReport_Idn 
			                        JOIN AffectedApps AA (NOLOCK) ON AA.PatchIdn = PIL.PatchIdn AND AA.Computer_Idn = PIR.Computer_Idn AND AA.md5_new = PIR.md5
			                        JOIN Patch P(NOLOCK) ON P.Patch_Idn = PIL.PatchIdn 
			                        JOIN Vulnerability V (NOLOCK) ON P.Vulnerability_Idn = V.Vulnerability_Idn
                                    WHERE V.Vulnerability_Idn IN ({vulnIdnsString})
                                    ) CriticalRisk ON CriticalRisk.md5 = FI.MD5Hash
                                WHERE C.Computer_Idn IN ({machinesString}) AND UniqueFilename IS NOT NULL";

                // loading
                dataReader = ((Database.Database)(DBCache.db)).ExecuteReader(getMachinesawithCriticalRisks);

            }, token);
            // The reader is returned open; GetMachinesAtRisk drains it and closes it.
            return dataReader;
        }

        /// <summary>
        /// High rows start from the same reported patches as the critical query, but without its
        /// vulnerability filter, and use them only for their FamilyId. VF then finds any patch in
        /// that family that is linked to a listed vulnerability, and that patch's UniqueFilename
        /// and Vulnerability_Idn are returned with the label 'High'. An installed file is therefore
        /// flagged here when any member of its reported patch's family carries a listed
        /// vulnerability.
        /// </summary>
        private static async Task<IDataReader> GetMachinesAtHighRisk(List<Vulnerability> vulnerabilities, List<int> targetMachines, List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            IDataReader dataReader = null;
            await Task.Factory.StartNew(() =>
            {
                IEnumerable<int> vulnIdns = vulnerabilities.Select(v => v.ID).Distinct();
                string vulnIdnsString = string.Join(",", vulnIdns);

                string machinesString = string.Join(",", targetMachines);
                // The reader only cares about column order, so this query keeps the same seven
                // positions as the critical query even though UniqueFilename and Vulnerability_Idn
                // come from VF here.
                string getMachinesswithHighRisks = $@"SELECT DISTINCT C.Computer_Idn AS MachineId,
					                    FI.Title AS ApplicationName, FI.FileName,
					                    VF.UniqueFilename, HighRisk.FamilyId,
                                        VF.Vulnerability_Idn,                                    
					                    Risk
                                FROM Computer C (NOLOCK)
                                LEFT JOIN FileInfoInstance FII (NOLOCK) ON FII.Computer_Idn = C.Computer_Idn
                                LEFT JOIN FileInfo FI (NOLOCK) ON FII.FileInfo_Idn = FI.FileInfo_Idn
		                        LEFT JOIN (
			                        SELECT	DISTINCT 'High' AS Risk,
					                        AA.md5, AA.Computer_Idn,
					                        P.UniqueFilename, P.FamilyId
			                        FROM PatchIssueReport PIR (NOLOCK) 
			                        JOIN PatchIssueList PIL (NOLOCK) ON PIL.PatchIssueReport_Idn = PIR.PatchIssueReport_Idn 
			                        JOIN AffectedApps AA (NOLOCK) ON AA.PatchIdn = PIL.PatchIdn AND AA.Computer_Idn = PIR.Computer_Idn AND AA.md5_new = PIR.md5
			                        JOIN Patch P (NOLOCK) ON P.Patch_Idn = PIL.PatchIdn 
			                        JOIN Patch P2 (NOLOCK) ON P2.FamilyId = P.FamilyId                                
                                    ) HighRisk ON HighRisk.md5 = FI.MD5Hash
                                LEFT JOIN (
                                    SELECT DISTINCT V.Vulnerability_Idn, 
                                        P.FamilyId, P.UniqueFilename  
                                    FROM Vulnerability V (NOLOCK) 
                                    JOIN Patch P (NOLOCK) ON V.Vulnerability_Idn = P.Vulnerability_Idn
                                    WHERE V.Vulnerability_Idn IN ({vulnIdnsString})
                                    ) VF ON VF.FamilyId = HighRisk.FamilyId
                                WHERE C.Computer_Idn IN ({machinesString}) AND VF.UniqueFilename IS NOT NULL";

                dataReader = ((Database.Database)(DBCache.db)).ExecuteReader(getMachinesswithHighRisks);

            }, token);
            return dataReader;
        }

        /// <summary>
        /// Medium rows widen the starting set further: every AffectedApps row joined to its patch
        /// counts, with no PatchIssueReport requirement. As in the high query, the FamilyId is used
        /// to reach patches of the listed vulnerabilities through VF, and the same seven column
        /// positions are kept.
        /// </summary>
        private static async Task<IDataReader> GetMachinesAtMediumRisk(List<Vulnerability> vulnerabilities, List<int> targetMachines, List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            IDataReader dataReader = null;
            await Task.Factory.StartNew(() =>
            {
                IEnumerable<int> vulnIdns = vulnerabilities.Select(v => v.ID).Distinct();
                string vulnIdnsString = string.Join(",", vulnIdns);

                string machinesString = string.Join(",", targetMachines);

                string getMachinesawithMediumRisks = $@"SELECT DISTINCT C.Computer_Idn AS MachineId,
					                    FI.Title AS ApplicationName, FI.[FileName],
					                    VF.UniqueFilename, MediumRisk.FamilyId,
                                        VF.Vulnerability_Idn,                                    
					                    Risk
                                FROM Computer C (NOLOCK)
                                LEFT JOIN FileInfoInstance FII (NOLOCK) ON FII.Computer_Idn = C.Computer_Idn
                                LEFT JOIN FileInfo FI (NOLOCK) ON FII.FileInfo_Idn = FI.FileInfo_Idn
		                        LEFT JOIN (
			                        SELECT	DISTINCT 'Medium' AS Risk,
					                        AA.md5, AA.Computer_Idn,
					                        P.UniqueFilename, P.FamilyId
			                        FROM AffectedApps AA (NOLOCK) 	
			                        JOIN Patch P (NOLOCK) ON AA.PatchIdn = P.Patch_Idn 
			                        JOIN Patch P2 (NOLOCK) ON P2.FamilyId = P.FamilyId                                
                                    ) MediumRisk ON MediumRisk.md5 = FI.MD5Hash
                                LEFT JOIN (
                                    SELECT DISTINCT V.Vulnerability_Idn,
                                        P.FamilyId, P.UniqueFilename  
                                    FROM Vulnerability V (NOLOCK) 
                                    JOIN Patch P (NOLOCK) ON V.Vulnerability_Idn = P.Vulnerability_Idn
                                    WHERE V.Vulnerability_Idn IN ({vulnIdnsString})
                                    ) VF ON VF.FamilyId = MediumRisk.FamilyId
                                WHERE C.Computer_Idn IN ({machinesString}) AND VF.UniqueFilename IS NOT NULL";

                // As in the other queries, the reader is returned open and is closed by
                // GetMachinesAtRisk.
                dataReader = ((Database.Database)(DBCache.db)).ExecuteReader(getMachinesawithMediumRisks);

            }, token);
            return dataReader;
        }

        /// <summary>
        /// poulates list of machines @
        /// machine -> applications -> critical/high/medium risk patches
        /// </summary>
        /// <param name="vulnerabilities"></param>
        /// <param name="targetComputers"></param>
        /// <param name="dataReader"></param>
        /// <returns></returns>
        private static async Task DataTableToMachines(List<Vulnerability> vulnerabilities, List<int> targetComputers, IDataReader dataReader, List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            // A reader is forward-only, so each one can be drained by a single pass; the pass runs
            // on the pool and ends once every row is read or cancellation is seen.
            await Task.Factory.StartNew(() =>
            {
                // A null reader adds nothing.
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        // Returning here leaves the applications and patches already added in
                        // place.
                        if (token.IsCancellationRequested)
                            return;

                        int machineId = dataReader.GetInt32((int)DataColumns.COLUMN_MachineID);
                        // This overload does not create machines. It relies on the machine pass
                        // having added an entry for every MachineId the risk queries return, which
                        // holds because all four queries select from Computer with the same target
                        // ID list.
                        MachineAtRisk machine = machinesAtRisk.FirstOrDefault(m => m.MachineId == machineId);

                        string applicationName = dataReader.IsDBNull((int)DataColumns.COLUMN_ApplicationName) ? null : dataReader.GetString((int)DataColumns.COLUMN_ApplicationName);
                        // Rows without an application title are skipped entirely. Applications are
                        // keyed by title per machine, so two installed files sharing a Title
                        // collect their patches under one ApplicationAtRisk.
                        if (!string.IsNullOrWhiteSpace(applicationName))
                        {
                            ApplicationAtRisk application = machine.AppsAtRisk.FirstOrDefault(a => a.ApplicationName == applicationName);
                            if (application == null)
                            {
                                // The constructor receives the reader positioned on the current
                                // row, so it can read that row only during this iteration.
                                application = new ApplicationAtRisk(dataReader, machine, applicationName);
                                machine.AppsAtRisk.Add(application);
                            }

                            string uniqueFilename = dataReader.IsDBNull((int)DataColumns.COLUMN_UniqueFilename) ? null : dataReader.GetString((int)DataColumns.COLUMN_UniqueFilename);
                            if (!string.IsNullOrWhiteSpace(uniqueFilename))
                            {
                                // Patches are keyed per application by UniqueFilename, so the same
                                // patch returned for several files, vulnerabilities or risk levels
                                // is created only once.
                                ApplicationPatch patch = application.Patches.FirstOrDefault(p => p.PatchName == uniqueFilename);
                                if (patch == null) // exclude duplicates
                                {
                                    int vulnerabilityId = dataReader.GetInt32((int)DataColumns.COLUMN_VulnerabilityId);
                                    // Vul_ID and Title come from the caller's list entry with this
                                    // ID; each query restricts Vulnerability_Idn to IDs drawn from
                                    // that list.
                                    string vulID = vulnerabilities.FirstOrDefault(v => v.ID == vulnerabilityId).Vul_ID;
                                    string title = vulnerabilities.FirstOrDefault(v => v.ID == vulnerabilityId).Title;
                                    patch = new ApplicationPatch(dataReader, application, vulnerabilityId, uniqueFilename, vulID, title);
                                    application.Patches.Add(patch);

                                    ApplicationAtRisk.RiskProbabilityFactor factor = ApplicationAtRisk.RiskProbabilityFactor.Unknown;
                                    string patchFactor = dataReader.IsDBNull((int)DataColumns.COLUMN_Risk) ? null : dataReader.GetString((int)DataColumns.COLUMN_Risk);
                                    // The row's label, 'Critical', 'High' or 'Medium', is parsed
                                    // by name into RiskProbabilityFactor.
                                    System.Enum.TryParse(System.Convert.ToString(patchFactor), out factor);
                                    patch.RiskFactor = factor;
                                }
                                else // we've seen this patch multiple times - incorrect mapping of patches with vulnerabilities
                                {
                                    ApplicationAtRisk.RiskProbabilityFactor factor = ApplicationAtRisk.RiskProbabilityFactor.Unknown;
                                    string patchFactor = dataReader.IsDBNull((int)DataColumns.COLUMN_Risk) ? null : dataReader.GetString((int)DataColumns.COLUMN_Risk);
                                    System.Enum.TryParse(System.Convert.ToString(patchFactor), out factor);

                                    // For a patch that already exists, the later row's label is
                                    // compared with the application's RiskFactor, and the patch's
                                    // value is replaced only when the parsed label orders above it
                                    // in the enum.
                                    if (application.RiskFactor < factor)
                                        patch.RiskFactor = factor;
                                }
                            }
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Creates one MachineAtRisk per distinct Computer_Idn with its device and login names,
        /// turning a NULL name into null. An ID already in the list is left as it is. A target ID
        /// with no Computer row gets no entry, and no risk rows can name it either.
        /// </summary>
        private static async Task DataTableToMachines(List<int> targetComputers, IDataReader dataReader, List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            await Task.Factory.StartNew(() =>
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        // Stopping here keeps the machines added so far.
                        if (token.IsCancellationRequested)
                            return;

                        int machineId = dataReader.GetInt32((int)DataColumns.COLUMN_MachineID);
                        MachineAtRisk machine = machinesAtRisk.FirstOrDefault(m => m.MachineId == machineId);
                        if (machine == null)
                        {
                            string deviceName = dataReader.IsDBNull((int)DataColumns.COLUMN_DeviceName) ? null : dataReader.GetString((int)DataColumns.COLUMN_DeviceName);
                            string loginName = dataReader.IsDBNull((int)DataColumns.COLUMN_LoginName) ? null : dataReader.GetString((int)DataColumns.COLUMN_LoginName);
                            machine = new MachineAtRisk(machineId, deviceName, loginName);
                            machinesAtRisk.Add(machine);
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Meant to run after GetMachinesAtRisk has filled the list. Each application object gets
        /// the number of machines holding an application of the same name with at least one patch.
        /// For example, if three machines list an app and only two of them have patches for it,
        /// each of those objects receives 2.
        /// </summary>
        public static async Task ComputeNoOfUnpatchedMachines(List<MachineAtRisk> machinesAtRisk, CancellationToken token)
        {
            await Task.Factory.StartNew(() =>
            {
                // group by application by name
                List<ApplicationAtRisk> apps = machinesAtRisk.SelectMany(m => m.AppsAtRisk).Distinct().ToList();
                foreach (ApplicationAtRisk app in apps)
                {
                    // On cancellation the loop stops: applications already visited keep their new
                    // counts, and the rest keep whatever value they had.
                    if (token.IsCancellationRequested)
                        return;

                    // count of machines with unpatched instances of each application
                    app.NoOfUnpatchedMachines = machinesAtRisk.Where(
                        m => m.AppsAtRisk.Any(a => a.ApplicationName == app.ApplicationName && a.Patches.Any())).Count();
                }
            }, token);
        }


        /// <summary>
        /// converts list of scopes to list of computers
        /// </summary>
        /// <param name="scopeIdns"></param>
        /// <returns>a list of computers</returns>
        public static List<int> GetComputerIdnsFromScopes(List<int> scopeIdns)
        {
            // A null or empty scope list returns an empty list without querying.
            List<int> targetComputers = new System.Collections.Generic.List<int>();
            if (scopeIdns != null && scopeIdns.Any())
            {
                string scopeIdnsString = string.Join(",", scopeIdns);
                // The query has no DISTINCT, so a computer that belongs to two of the scopes is
                // added twice.
                string scopeSql = $@"SELECT Computer_Idn FROM ScopeComputer WHERE Scope_Idn in ({scopeIdnsString})";
                IDataReader computerIdns = null;
                try
                {
                    computerIdns = ((Database.Database)(DBCache.db)).ExecuteReader(scopeSql);
                    while (computerIdns.Read())
                    {
                        // Computer_Idn is the only selected column, so the ScopeCols index used
                        // here must point at that first column.
                        targetComputers.Add((int)computerIdns.GetInt32((int)ScopeCols.Computer_Idn));
                    }
                }
                finally
                {
                    // The reader is closed even when reading a row throws.
                    if (computerIdns != null)
                        computerIdns.Close();
                }
            }
            return targetComputers;
        }
    }

    /// <summary>
    /// Holds a computer's ID, name and owner; all three are set once by the constructor and are
    /// read-only afterwards.
    /// </summary>
    public class TargetComputer
    {
        public int ComputerId { get; }
        public string MachineName { get; }
        public string Owner { get; }

        public TargetComputer(int computerId, string machineName, string owner)
        {
            ComputerId = computerId;
            MachineName = machineName;
            Owner = owner;
        }
    }
}
