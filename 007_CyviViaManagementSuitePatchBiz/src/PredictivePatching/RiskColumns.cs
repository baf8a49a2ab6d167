namespace CyviVia.ManagementSuite.PatchBiz.PredictivePatching
{
    /// <summary>
    /// Ordinals of the columns RiskEngine reads: the machines query (Computer_Idn, DeviceName,
    /// LoginName) and the risk queries (MachineId, ApplicationName, FileName, UniqueFilename,
    /// FamilyId, Vulnerability_Idn, Risk).
    /// </summary>
    public enum DataColumns
    {
        COLUMN_MachineID = 0,
        COLUMN_DeviceName = 1,
        COLUMN_LoginName = 2,
        COLUMN_ApplicationName = 1,
        COLUMN_UniqueFilename = 3,
        COLUMN_VulnerabilityId = 5,
        COLUMN_Risk = 6
    }

    /// <summary>Ordinals of the scope-members query.</summary>
    public enum ScopeCols
    {
        Computer_Idn = 0
    }
}
