/*
 * Two enums label antivirus bases by platform and pilot variant, and pattern files as up to date
 * or not.
 */
namespace CyviVia.ManagementSuite.PatchBiz.Antivirus
{
    public enum BasesType
    {
        WinSDK,
        Win,
        Pilot,
        Mac,
        MacPilot,
        Linux,
        WinPre97,
        WinPre97Pilot,
        MacKES10,
        MacKES10Pilot,
        Unknown
    }

    public enum PatternFileType
    {
        UpToDate,
        OutOfDate,
        Unknown
    }
}
