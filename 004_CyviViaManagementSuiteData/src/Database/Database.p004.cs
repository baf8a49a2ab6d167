namespace CyviVia.ManagementSuite.Database
{
    public partial class Database
    {
        /// <summary>Mono's registry gives null to readers on several threads at once, so reads take turns.</summary>
        internal static readonly object RegistryLock = new object();
    }
}
