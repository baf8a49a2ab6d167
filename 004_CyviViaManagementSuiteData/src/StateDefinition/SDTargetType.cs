namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public enum SDTargetType
    {
        /// <summary>
        /// Values 0 to 4 match SDBehaviorTargetType; User has no counterpart there.
        /// </summary>
        Undefined   =   -1, // used in some processing between User and Machine
        Machine     =   0,
        Query       =   1,
        LDAPQuery   =   2,
        LDAPObject  =   3,
        DeviceGroup =  4,
        User        =   5
    }
}
