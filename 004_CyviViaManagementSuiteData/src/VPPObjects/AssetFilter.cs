/*
 * Asset query filter with two implicit values: Osx is 0, All is 1.
 */
namespace CyviVia.ManagementSuite.Data.VPPObjects
{
    public enum AssetFilter
    {
        Osx,
        All
    }
}
