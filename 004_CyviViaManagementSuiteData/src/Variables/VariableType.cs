namespace CyviVia.ManagementSuite.Data.Variables
{
    public enum VariableType
    {
        /// <summary>
        /// Numeric values may be stored, so keep them fixed.
        /// </summary>
        STATIC = 0, //Static text cannot be modified
        SENSITIVE = 1, //Objects that should be encrypted in the DB
        BNF = 2 //BNF variables can be modified
    }
}
