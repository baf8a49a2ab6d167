/*
 * Contract fetching licenses and assets for a given stoken, with assets narrowed by AssetFilter
 * and optionally an app id, plus an app info lookup.
 */
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data.VPPObjects
{
    public interface IVPPLicenseService
    {
        IEnumerable<AppleVPPLicense> getLicenses(string stoken);
        IEnumerable<AppleVPPAsset> getAssets(string stoken, AssetFilter filter);
        IEnumerable<AppleVPPAsset> getAssetsEx(string stoken, AssetFilter filter, string appId);
        AppInfo getAppName(string appId);
    }
}
