/*
 * Lists chart publish-rate units: Month is 0, Day 1, Week 2.
 */
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
    public enum PublishRateUnitEnum
    {
        Month, Day, Week
    }
}
