namespace CyviVia.ManagementSuite.Data.VPPObjects
{
    /// <summary>A licence of Apple's volume purchase programme.</summary>
    public class AppleVPPLicense
    {
        public string LicenseId { get; set; }
        public string AdamId { get; set; }
    }

    /// <summary>An app the programme holds licences for.</summary>
    public class AppleVPPAsset
    {
        public string AdamId { get; set; }
    }

    /// <summary>Details of an app by its id.</summary>
    public class AppInfo
    {
        public string AppId { get; set; }
        public string Name { get; set; }
    }
}
