/*
 * Builds one device list that compares what the management database records about a sensor agent
 * with what a remote host service reports through CrowdStrikeConnector. GetCrowdStrikeDevices
 * drives the flow in a fixed order. It first loads database computers whose installed product
 * title matches the sensor, for Windows and then Mac. It then adds managed computers without that
 * product, and after that unmanaged network nodes. When a config row exists, it fetches remote
 * hosts, matches them to the combined list by serial number and reconciles each match in place.
 * Each loader logs and swallows its own exceptions and returns the list it holds at that point, so
 * a failing source contributes fewer devices instead of raising an error.
 */
using Quamenia.ManagementSuite.CrowdStrikeConnector;
using Quamenia.ManagementSuite.CrowdStrikeConnector.HostGroupMember;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace CyviVia.ManagementSuite.PatchBiz.CrowdStrike
{
    /// <summary>
    /// Represents device and its CrowdStrike-EPM relationship.
    /// </summary>
    public class CrowdStrikeDevice
    {
        /// <summary>
        /// Selects which product-title fragment the installed-product query matches; Windows is the
        /// default argument.
        /// </summary>
        private enum OS
        {
            Windows,
            Mac
        }

        /// <summary>
        /// Set only by the two Computer-table loaders; it stays null for unmanaged nodes and for
        /// remote-only hosts.
        /// </summary>
        public int? ComputerIdn { get; set; }
        public string DeviceId { get; set; }
        public DeviceStatusEnum DeviceStatus { get; set; }
        public string DeviceStatusLocalized { get; set; }
        public string Reason { get; set; }
        public string DeviceName { get; set; }
        public string VersionReportedByCrowdStrike { get; set; }
        public string VersionReportedByEpm { get; set; }
        public DateTime? CrowdStrikeAgentLastSeen { get; set; }
        public string AgentStatus { get; set; }
        public string DeviceIP { get; set; }
        public string DeviceOs { get; set; }
        public string DeviceOwner { get; set; }
        public bool HasCrowdStrikeAgentInstalled { get; set; }
        public bool HasEpmAgentInstalled { get; set; }
        /// <summary>
        /// The setter is private, so only this class's object initializers fill it, from unmanaged
        /// nodes and remote hosts; the Computer-table loaders never set it.
        /// </summary>
        public string DeviceMacAddress { get; private set; }
        public DateTime? SWLastScanDate { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Every loader starts each device as ActionNeeded, and only ReconcileDevices can raise one
        /// to OK; Unknown is never assigned here.
        /// </summary>
        public enum DeviceStatusEnum
        {
            Unknown = 0,
            OK = 1,
            ActionNeeded = 2
        }

        /// <summary>
        /// Keeps only comma-separated parts that parse as integers and re-emits them in parsed
        /// form, so " 3, x,07" becomes "3,7" and no raw text reaches the SQL IN list.
        /// </summary>
        private static string ToScopeIdList(string userScopeIDs)
        {
            List<string> ids = new List<string>();

            foreach (string part in (userScopeIDs ?? string.Empty).Split(','))
            {
                int id;
                if (int.TryParse(part.Trim(), out id))
                {
                    ids.Add(id.ToString());
                }
            }

            // With no parsable part the result is "NULL", and "IN (NULL)" matches no rows, so a
            // scope string with no valid ids yields no devices rather than unscoped ones.
            return ids.Count > 0 ? string.Join(",", ids) : "NULL";
        }
        
        /// <summary>
        /// Lists database computers with an installed product whose title contains the fragment for
        /// the given OS. Each one is marked as having both agents, with status ActionNeeded, until
        /// ReconcileDevices finds a remote host with the same serial. A blank userScopeIDs adds no
        /// scope filter, so every matching computer is returned.
        /// </summary>
        private static List<CrowdStrikeDevice> GetCrowdStrikeDevicesReportedByEpm(string userScopeIDs, OS operatingSystem = OS.Windows)
        {
            RollingLog.Log(string.Format("Get CrowdStrike devices reported by EPM for {0} operating system", operatingSystem));

            List<CrowdStrikeDevice> crowdStrikeDevices = new List<CrowdStrikeDevice>();

            try
            {
                string crowdStrikeTitle = operatingSystem == OS.Mac ? "Falcon" : "CrowdStrike Sensor";

                // The outer joins produce one row per combination of address, scope and product
                // instance, so one computer can appear many times. Sorting by name and then
                // VERSION descending puts the first-sorted version of each name first, which the
                // name check below keeps. The TITLE condition in the WHERE drops computers that
                // have no matching product row.
                string sql = "SELECT DISTINCT C.DISPLAYNAME, PI.VERSION, TCP.Address AS ADDRESS, OS.OSTYPE, C.LOGINNAME, C.COMPUTER_IDN, C.TYPE," +
                    "C.DEVICEID, TCP.HOSTNAME, C.HWMONITORINGTYPE, LD.LDMSMANAGED, UA.INSTALLED, ASV.AVAILABLE, C.SWLastScanDate, CS.SerialNum AS SerialNumber " +
                    "FROM Computer C(nolock) LEFT OUTER JOIN ScopeComputer SC ON C.Computer_Idn = SC.Computer_Idn " +
                    "LEFT OUTER JOIN ProductInstance PI(nolock) ON C.Computer_Idn = PI.Computer_Idn " +
                    "LEFT OUTER JOIN NetworkSoftware NS(nolock) ON C.Computer_Idn = NS.Computer_Idn " +
                    "LEFT OUTER JOIN TCP(nolock) ON NS.Computer_Idn = TCP.Computer_Idn AND NS.NetworkSoftware_Idn = TCP.NetworkSoftware_Idn " +
                    "LEFT OUTER JOIN Operating_System OS(nolock) ON C.Computer_Idn = OS.Computer_Idn " +
                    "LEFT OUTER JOIN CyviVia LD(nolock) ON C.Computer_Idn = LD.Computer_Idn " +
                    "LEFT OUTER JOIN WUserAgent UA(nolock) ON C.Computer_Idn = UA.Computer_Idn " +
                    "LEFT OUTER JOIN AgentState_V ASV(nolock) ON C.Computer_Idn = ASV.Computer_Idn " +
                    "LEFT OUTER JOIN CompSystem CS ON CS.Computer_Idn = C.Computer_Idn " +
                    "WHERE(PI.TITLE LIKE N'%" + crowdStrikeTitle + "%') " +
                    (string.IsNullOrWhiteSpace(userScopeIDs) ? string.Empty : "AND SC.Scope_Idn IN (" + ToScopeIdList(userScopeIDs) + ") ") +
                    "ORDER BY C.DISPLAYNAME, PI.VERSION DESC";

                DataTable dt = DBCache.db.ExecuteDataTable(sql);

                foreach (DataRow row in dt.Rows)
                {
                    var device = new CrowdStrikeDevice();
                    // ComputerIdn is always set here; GetCrowdStrikeDevices depends on that when
                    // it reads ComputerIdn.Value.
                    device.ComputerIdn = Convert.ToInt32(row["COMPUTER_IDN"]);

                    device.DeviceId = Convert.ToString(row["DEVICEID"]);
                    device.DeviceName = row.IsNull("DISPLAYNAME") ? string.Empty : Convert.ToString(row["DISPLAYNAME"]);
                    // Convert.ToString turns a DBNull address into an empty string rather than
                    // null.
                    device.DeviceIP = Convert.ToString(row["ADDRESS"]);
                    device.DeviceOs = row.IsNull("OSTYPE") ? string.Empty : Convert.ToString(row["OSTYPE"]);
                    device.VersionReportedByEpm = Convert.ToString(row["VERSION"]);
                    device.DeviceOwner = Convert.ToString(row["LOGINNAME"]);
                    device.HasEpmAgentInstalled = true;
                    device.HasCrowdStrikeAgentInstalled = true;
                    device.DeviceStatus = DeviceStatusEnum.ActionNeeded;
                    device.DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.ActionNeeded);
                    // This Reason stands until ReconcileDevices replaces it after a serial-number
                    // match.
                    device.Reason = PatchResources.GetString("CrowdStrike.EpmDetectedCrowdStrikeButCrowdStrikeNotReportedReason");
                    device.SWLastScanDate = !row.IsNull("SWLastScanDate") ? Convert.ToDateTime(row["SWLastScanDate"]) : (DateTime?)null;
                    device.SerialNumber = Convert.ToString(row["SerialNumber"]);

                    // A named row is added only if no earlier row has the same DisplayName, so the
                    // first row after sorting wins; rows without a name are all kept. The check
                    // covers only this call's list, not devices from the other OS call.
                    if (!row.IsNull("DISPLAYNAME"))
                    {
                        if (!crowdStrikeDevices.Any(x => x.DeviceName == Convert.ToString(row["DISPLAYNAME"])))
                        {
                            crowdStrikeDevices.Add(device);
                        }
                    }
                    else
                    {
                        crowdStrikeDevices.Add(device);
                    }
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to GetCrowdStrikeDevicesReportedByEpm: " + ex.Message);
            }

            return crowdStrikeDevices;
        }

        /// <summary>
        /// Loads every host the connector returns, keeps only those with a local IP, and builds a
        /// device from each one with HasCrowdStrikeAgentInstalled true and status ActionNeeded.
        /// </summary>
        private static List<CrowdStrikeDevice> GetCrowdStrikeDevicesReportedByCrowdStrike(string clientId, string clientSecret, string baseUrl)
        {
            RollingLog.Log("Get CrowdStrike devices reported by CrowdStrike");

            List<CrowdStrikeDevice> crowdStrikeDevices = new List<CrowdStrikeDevice>();

            try
            {
                var crowdStrikeConnector = new CrowdStrikeConnector(clientId, clientSecret, baseUrl);
                TaskFactory taskFactory = new TaskFactory(System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);
                // StartNew on TaskScheduler.Default starts GetHosts on the thread pool, and Unwrap
                // exposes the inner task, whose result is then waited for synchronously. After
                // this call, hosts are grouped by padded IP and each group keeps the host with the
                // latest last_seen; for example, two hosts at the same IP last seen Monday and
                // Tuesday leave only the Tuesday one.
                List<HostGroupMemberDetails> hostsReportedByCrowdStrike = taskFactory.StartNew(() => crowdStrikeConnector.GetHosts()).Unwrap().GetAwaiter().GetResult();

                // Multiple devices can report same IP. Taking just one device and discarding devices duplicates.
                crowdStrikeDevices = hostsReportedByCrowdStrike.Where(h => !string.IsNullOrWhiteSpace(h.local_ip))
                                                               .Select(h => new CrowdStrikeDevice()
                                                               {
                                                                   DeviceName = h.hostname ?? string.Empty,
                                                                   DeviceIP = IpAddressString.Pad(h.local_ip),
                                                                   SerialNumber = h.serial_number,
                                                                   DeviceMacAddress = h.mac_address,
                                                                   DeviceOs = h.os_version ?? string.Empty,
                                                                   CrowdStrikeAgentLastSeen = Convert.ToDateTime(h.last_seen),
                                                                   DeviceOwner = h.last_login_user,
                                                                   VersionReportedByCrowdStrike = h.agent_version,
                                                                   AgentStatus = h.status,
                                                                   HasCrowdStrikeAgentInstalled = true,
                                                                   DeviceStatus = DeviceStatusEnum.ActionNeeded,
                                                                   DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.ActionNeeded),
                                                                   Reason = PatchResources.GetString("CrowdStrike.EpmNotInstalledCrowdStrikeInstallledReason")
                                                               })
                                                               .GroupBy(d => d.DeviceIP)
                                                               .Select(g => g.ToList().OrderByDescending(d => d.CrowdStrikeAgentLastSeen).First()).ToList();
            }
            catch (Exception ex)
            {
                // The list is assigned only after the whole query and projection succeed, so any
                // failure returns the empty list created above.
                RollingLog.Log("Failed to GetCrowdStrikeDevicesReportedByCrowdStrike: " + ex.Message);
            }

            return crowdStrikeDevices;
        }

        /// <summary>
        /// Lists network nodes without a management agent, leaving out those named 'Unknown'.
        /// ComputerIdn stays null on these, which is why the caller adds them only after its
        /// ComputerIdn-based filtering.
        /// </summary>
        private static List<CrowdStrikeDevice> GetUnmanagedDevicesReportedByEpm()
        {
            RollingLog.Log("Get unmanaged devices reported by EPM");

            List<CrowdStrikeDevice> devices = new List<CrowdStrikeDevice>();

            try
            {
                string sql = "SELECT U.NODENAME, U.IPADDRESS, U.OSNAME, U.PHYSADDRESS, U.LASTSCANTIME FROM UNMANAGEDNODES U WHERE U.NODENAME <> 'Unknown'";

                DataTable dt = DBCache.db.ExecuteDataTable(sql);

                foreach (DataRow row in dt.Rows)
                {
                    var device = new CrowdStrikeDevice()
                    {
                        DeviceName = row.IsNull("NODENAME") ? string.Empty : Convert.ToString(row["NODENAME"]),
                        DeviceIP = Convert.ToString(row["IPADDRESS"]),
                        DeviceOs = row.IsNull("OSNAME") ? string.Empty : Convert.ToString(row["OSNAME"]),
                        DeviceMacAddress = row.IsNull("PHYSADDRESS") ? string.Empty : Convert.ToString(row["PHYSADDRESS"]),
                        HasEpmAgentInstalled = false,
                        VersionReportedByEpm = PatchResources.GetString("CrowdStrike.NoAgentDetected"),
                        DeviceStatus = DeviceStatusEnum.ActionNeeded,
                        DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.ActionNeeded),
                        Reason = PatchResources.GetString("CrowdStrike.EpmNotInstalledAndCrowdStrikeNotReportedReason")
                    };

                    devices.Add(device);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to GetUnmanagedDevicesReportedByEpm: " + ex.Message);
            }

            return devices;
        }

        /// <summary>
        /// Lists every computer in scope, with no product filter, marked as having the management
        /// agent but not the sensor. The caller removes those already returned by the product
        /// query.
        /// </summary>
        private static List<CrowdStrikeDevice> GetManagedDevicesReportedByEpm(string userScopeIDs)
        {
            RollingLog.Log("Get managed devices reported by EPM");

            List<CrowdStrikeDevice> devices = new List<CrowdStrikeDevice>();

            try
            {
                // Same joins as the product query except ProductInstance. There is no ORDER BY, so
                // which address row is kept for a computer depends on the order the database
                // returns rows.
                string sql = "SELECT DISTINCT C.DISPLAYNAME, TCP.Address AS ADDRESS, OS.OSTYPE, C.LOGINNAME, C.COMPUTER_IDN, C.TYPE," +
                                "C.DEVICEID, TCP.HOSTNAME, C.HWMONITORINGTYPE, LD.LDMSMANAGED, UA.INSTALLED, ASV.AVAILABLE, C.SWLastScanDate, CS.SerialNum as SerialNumber " +
                                "FROM Computer C(nolock) LEFT OUTER JOIN ScopeComputer SC ON C.Computer_Idn = SC.Computer_Idn " +
                                "LEFT OUTER JOIN NetworkSoftware NS(nolock) ON C.Computer_Idn = NS.Computer_Idn " +
                                "LEFT OUTER JOIN TCP(nolock) ON NS.Computer_Idn = TCP.Computer_Idn AND NS.NetworkSoftware_Idn = TCP.NetworkSoftware_Idn " +
                                "LEFT OUTER JOIN Operating_System OS(nolock) ON C.Computer_Idn = OS.Computer_Idn " +
                                "LEFT OUTER JOIN CyviVia LD(nolock) ON C.Computer_Idn = LD.Computer_Idn " +
                                "LEFT OUTER JOIN WUserAgent UA(nolock) ON C.Computer_Idn = UA.Computer_Idn " +
                                "LEFT OUTER JOIN AgentState_V ASV(nolock) ON C.Computer_Idn = ASV.Computer_Idn " +
                                "LEFT OUTER JOIN CompSystem CS ON CS.Computer_Idn = C.Computer_Idn " +
                                (string.IsNullOrWhiteSpace(userScopeIDs) ? string.Empty : "WHERE SC.Scope_Idn IN (" + ToScopeIdList(userScopeIDs) + ") ");

                DataTable dt = DBCache.db.ExecuteDataTable(sql);

                foreach (DataRow row in dt.Rows)
                {
                    // Convert.ToString on a DBNull column gives an empty string here as well, for
                    // the IP, owner and serial fields.
                    var device = new CrowdStrikeDevice();
                    device.ComputerIdn = Convert.ToInt32(row["COMPUTER_IDN"]);

                    device.DeviceId = Convert.ToString(row["DEVICEID"]);
                    device.DeviceName = row.IsNull("DISPLAYNAME") ? string.Empty : Convert.ToString(row["DISPLAYNAME"]);
                    device.DeviceIP = Convert.ToString(row["ADDRESS"]);
                    device.DeviceOs = row.IsNull("OSTYPE") ? string.Empty : Convert.ToString(row["OSTYPE"]);
                    device.DeviceOwner = Convert.ToString(row["LOGINNAME"]);
                    device.HasEpmAgentInstalled = true;
                    device.HasCrowdStrikeAgentInstalled = false;
                    device.DeviceStatus = DeviceStatusEnum.ActionNeeded;
                    device.DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.ActionNeeded);
                    // The "no agent" text is not a parsable version, so a later reconcile of this
                    // device always compares as different and leaves it at ActionNeeded.
                    device.VersionReportedByEpm = PatchResources.GetString("CrowdStrike.NoAgentDetected");
                    device.Reason = PatchResources.GetString("CrowdStrike.CrowdStrikeNotInstalledReason");
                    device.SWLastScanDate = !row.IsNull("SWLastScanDate") ? Convert.ToDateTime(row["SWLastScanDate"]) : (DateTime?)null;
                    device.SerialNumber = Convert.ToString(row["SerialNumber"]);

                    // A computer has a row per network address; it is listed once.
                    if (!devices.Any(x => x.ComputerIdn == device.ComputerIdn))
                    {
                        devices.Add(device);
                    }
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to GetManagedDevicesReportedByEpm: " + ex.Message);
            }

            return devices;
        }

        /// <summary>
        /// Returns the merged list, or an empty list if any step outside the loaders' own catches
        /// throws. The order matters: ComputerIdn filtering must run before unmanaged nodes, which
        /// have no ComputerIdn, are added.
        /// </summary>
        public static List<CrowdStrikeDevice> GetCrowdStrikeDevices(string userScopeIDs)
        {
            RollingLog.Log("Get CrowdStrike devices");

            try
            {
                // Get CrowdStrike devices reported by EPM
                var crowdStrikeDevices = GetCrowdStrikeDevicesReportedByEpm(userScopeIDs, OS.Windows);
                crowdStrikeDevices.AddRange(GetCrowdStrikeDevicesReportedByEpm(userScopeIDs, OS.Mac));

                // Get EPM managed devices without CrowdStrike agent installed
                var managedDevices = GetManagedDevicesReportedByEpm(userScopeIDs);
                // Reading .Value works because every entry at this point comes from the product
                // query, which always sets ComputerIdn.
                var devicesIdns = crowdStrikeDevices.Select(c => c.ComputerIdn.Value).ToList();
                // For example, if computer 42 was found by the product query, its managed-only
                // row, which says the sensor is not installed, is dropped and only the product row
                // remains.
                managedDevices.RemoveAll(d => devicesIdns.Contains(d.ComputerIdn.Value));
                crowdStrikeDevices.AddRange(managedDevices);

                // Get Unmanaged devices
                var unmanagedDevices = GetUnmanagedDevicesReportedByEpm();
                crowdStrikeDevices.AddRange(unmanagedDevices);

                // With no config row, the remote step is skipped and every device keeps its
                // ActionNeeded status from the database.
                var config = CrowdStrikeConfig.GetCrowdStrikeConfig();
                if (config != null)
                {
                    // The endpoint row supplies the BaseUrl passed to the connector together with
                    // the stored client credentials.
                    var crowdStrikeEndpoint = CrowdStrikeEndpoint.GetById(config.CrowdStrikeEndpoint_Idn);
                    
                    // Get devices reported by CrowdStrike
                    var devicesReportedByCrowdStrike = GetCrowdStrikeDevicesReportedByCrowdStrike(config.ClientId, config.ClientSecret, crowdStrikeEndpoint.BaseUrl);

                    List<CrowdStrikeDevice> includeDevices = new List<CrowdStrikeDevice>();

                    // Each remote host reconciles the first combined-list entry whose serial
                    // equals its own. If several hosts share a serial, each one overwrites that
                    // entry in turn, so the host seen least recently is applied last.
                    foreach (CrowdStrikeDevice deviceReportedByCrowdStrike in devicesReportedByCrowdStrike.OrderByDescending(x => x.CrowdStrikeAgentLastSeen))
                    {
                        bool hasBeenMerged = false;
                        // The search covers product rows, managed-only rows and unmanaged nodes
                        // alike, so any of them can be updated by a match.
                        foreach (CrowdStrikeDevice epmReportedDevice in crowdStrikeDevices)
                        {
                            if (deviceReportedByCrowdStrike.SerialNumber == epmReportedDevice.SerialNumber) 
                            {
                                // Device is reported by both EPM scanner and CrowdStrike import. Reconciling those two objects.
                                ReconcileDevices(epmReportedDevice, deviceReportedByCrowdStrike);
                                hasBeenMerged = true;
                                break;
                            }
                        }

                        // An unmatched host is appended only if no database-derived entry has the
                        // same DeviceName, using an exact, case-sensitive comparison.
                        // includeDevices is not checked, so two unmatched hosts with one name are
                        // both added.
                        if (!hasBeenMerged && !crowdStrikeDevices.Any(x => x.DeviceName == deviceReportedByCrowdStrike.DeviceName)) 
                        {
                            // Device is only reported by CrowdStrike import. Add it as it is.
                            deviceReportedByCrowdStrike.DeviceStatus = DeviceStatusEnum.ActionNeeded;
                            deviceReportedByCrowdStrike.DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.ActionNeeded);
                            includeDevices.Add(deviceReportedByCrowdStrike);
                        }
                    }

                    // Remote-only devices are appended after the loop, so the serial search above
                    // never sees them.
                    crowdStrikeDevices.AddRange(includeDevices);
                }

                return crowdStrikeDevices;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to get CrowdStrike devices: " + ex.Message);
                return new List<CrowdStrikeDevice>();
            }
        }

        /// <summary>
        /// Updates the database device in place from its matched remote host: status, remote
        /// version, agent status, last-seen time and reason. Status becomes OK only when the remote
        /// side reports the agent and the major and minor versions agree; for example, 6.45.1
        /// against 6.45.9 gives OK, while 6.45 against 6.46, or any text that does not parse, gives
        /// ActionNeeded.
        /// </summary>
        private static void ReconcileDevices(CrowdStrikeDevice epmReportedDevice, CrowdStrikeDevice crowdStrikeReportedDevice)
        {
            try
            {
                Version crowdStrikeVersion;
                Version epmVersion;
                // The && chain short-circuits, so epmVersion is read only after both parses have
                // succeeded.
                bool sameVersion = Version.TryParse(crowdStrikeReportedDevice.VersionReportedByCrowdStrike, out crowdStrikeVersion)
                    && Version.TryParse(epmReportedDevice.VersionReportedByEpm, out epmVersion)
                    && crowdStrikeVersion.Major == epmVersion.Major && crowdStrikeVersion.Minor == epmVersion.Minor;

                if (crowdStrikeReportedDevice.HasCrowdStrikeAgentInstalled && sameVersion)
                {
                    // Agent installed on device and the major and minor versions are the same
                    epmReportedDevice.DeviceStatus = DeviceStatusEnum.OK;
                    epmReportedDevice.DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.OK);
                }
                else
                {
                    // Device is reported by both EPM scanner and CrowdStrike import. But, agent not installed on device or versions are different.
                    epmReportedDevice.DeviceStatus = DeviceStatusEnum.ActionNeeded;
                    epmReportedDevice.DeviceStatusLocalized = GetDeviceStatusResourceString(DeviceStatusEnum.ActionNeeded);
                }
                
                epmReportedDevice.VersionReportedByCrowdStrike = crowdStrikeReportedDevice.VersionReportedByCrowdStrike;                
                epmReportedDevice.AgentStatus = crowdStrikeReportedDevice.AgentStatus;
                epmReportedDevice.CrowdStrikeAgentLastSeen = crowdStrikeReportedDevice.CrowdStrikeAgentLastSeen;
                // The reason is computed after the fields above are copied. If it throws, the
                // catch logs the error, the copied fields stay updated, and Reason keeps its
                // earlier text.
                epmReportedDevice.Reason = GetReasonResourceString(epmReportedDevice, crowdStrikeReportedDevice);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to reconcile devices: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps a status to its localized label; Unknown, and any other value not listed, falls
        /// through to the OK label.
        /// </summary>
        private static string GetDeviceStatusResourceString(DeviceStatusEnum deviceStatus)
        {
            switch (deviceStatus)
            {
                case DeviceStatusEnum.OK:
                    return PatchResources.GetString("DeviceStatus.OK");

                case DeviceStatusEnum.ActionNeeded:
                    return PatchResources.GetString("DeviceStatus.ActionNeeded");
            }

            return PatchResources.GetString("DeviceStatus.OK");
        }

        /// <summary>
        /// Picks the reason text from the database flags. If both agents are installed, major and
        /// minor versions are compared to choose the same-version or different-version text. If the
        /// management agent is present without the sensor, the reason says the database cannot
        /// detect the sensor but the remote service reports it. If there is no management agent,
        /// the not-installed reason is used.
        /// </summary>
        private static string GetReasonResourceString(CrowdStrikeDevice epmReportedDevice, CrowdStrikeDevice crowdStrikeReportedDevice)
        {
            if (epmReportedDevice.HasEpmAgentInstalled)
            {
                if (epmReportedDevice.HasCrowdStrikeAgentInstalled)
                {
                    // The Version constructor throws on text that is not a version, and
                    // ReconcileDevices' catch absorbs it.
                    var crowdStrikeVersion = new Version(crowdStrikeReportedDevice.VersionReportedByCrowdStrike);
                    var epmVersion = new Version(epmReportedDevice.VersionReportedByEpm);

                    if (crowdStrikeVersion.Major == epmVersion.Major && crowdStrikeVersion.Minor == epmVersion.Minor)
                    {
                        return PatchResources.GetString("CrowdStrike.SameVersionReason");
                    }
                    else
                    {
                        return PatchResources.GetString("CrowdStrike.DifferentVersionReason");
                    }
                }
                else
                {
                    // Device is reported by both EPM scanner and other system. Agent installed on device.
                    return PatchResources.GetString("CrowdStrike.EpmCannotDetectCrowdStrikeButCrowdStrikeReportedReason");
                }
            }
            else
            {
                // This device reported by just CrowdStrike import.
                return PatchResources.GetString("CrowdStrike.EpmNotInstalledCrowdStrikeInstallledReason");
            }
        }
    }
}
