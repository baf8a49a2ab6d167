/*
 * Hash algorithms numbered implicitly from zero, so reordering them changes values.
 */
namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public enum SDHashType
    {
        MD5,
        SHA1,
        SHA256
    }
}
