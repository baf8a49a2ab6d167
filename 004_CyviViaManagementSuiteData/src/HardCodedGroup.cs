namespace CyviVia.ManagementSuite.Data
{
    /// <summary>The built-in vulnerability groups, which have no row: their ids (and guids) are -1 and -2.</summary>
    public enum HardCodedGroup
    {
        Alert = -1,
        Compliance = -2,
    }
}
