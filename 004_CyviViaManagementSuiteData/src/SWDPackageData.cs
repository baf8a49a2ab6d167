using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Summary description for SWDPackageData.
    /// </summary>
    public class SWDPackageData
    {
        #region ConstructorsDestructors
        /// <summary>
        /// Has no members; it is only an empty type.
        /// </summary>
        public SWDPackageData()
        {
        }
        #endregion
    }
}
