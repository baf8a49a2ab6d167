namespace CyviVia.ManagementSuite.Database
{
    /// <summary>
    /// Given as the leading value of ExecuteNonQueryP by callers whose SQL is built from trusted
    /// parts only; the values are bound as parameters either way, so it changes nothing here.
    /// </summary>
    public enum SqlInjectionDetectionOption
    {
        Check,
        DontCheck
    }
}
