/*
 * File package kinds, with Default as zero and explicit codes.
 */
namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public enum SDFileTypeEnum
    {
        Default=0,
        RPM=1,
        MSI=2,
        Bundle=3,
    }
}
