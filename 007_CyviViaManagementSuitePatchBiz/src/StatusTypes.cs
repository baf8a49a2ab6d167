using System;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// Statuses of definitions in the vulnerability counts: the stored statuses (Included is
    /// Vulnerability.Statuses.Enabled, Excluded is Disabled) and the rows of the summary charts.
    /// </summary>
    public enum VulnerabilityStatus
    {
        All = Vulnerability.Statuses.All,
        Available = Vulnerability.Statuses.Available,
        Excluded = Vulnerability.Statuses.Disabled,
        Included = Vulnerability.Statuses.Enabled,
        Unassigned = Vulnerability.Statuses.Unassigned,
        EvaluateInCurrentScope = -4,
        Scanned = 10,
        Detected = 11,
        Repaired = 12,
        RepairFailures = 13,
        NotScannedCount = 14
    }

    /// <summary>Bits of the AVAlertMask setting.</summary>
    [Flags]
    public enum AvAlertTypesEnum
    {
        None = 0
    }

    /// <summary>Values of the AutofixDisabled setting (0, or unset, leaves autofix on).</summary>
    public enum AutofixSettingsEnum
    {
        ChangedPauseAffectedPatches = 2
    }

    /// <summary>Behaviour type numbers of the agent behaviours PatchBiz keeps.</summary>
    public static class AgentBehaviorType
    {
        public const int DEVICECONTROL = (int)Data.BehaviorTypeEnum.DeviceControl;
    }

    /// <summary>Scanned and detected counts of one custom group of definitions; sorts by detected count, largest first.</summary>
    public class ScanCount : IComparable
    {
        public string GroupName;
        public int ScannedCount;
        public int DetectedCount;

        public int CompareTo(object obj)
        {
            return ((ScanCount)obj).DetectedCount.CompareTo(DetectedCount);
        }
    }

    /// <summary>Where a scope condition is put into a query that lists security actions.</summary>
    public class ScopeApplier
    {
        public delegate System.Data.DataTable ApplyScope(Database.CyviViaDatabase database, string query, bool hasScopeCondition, string scopeList);
    }
}
