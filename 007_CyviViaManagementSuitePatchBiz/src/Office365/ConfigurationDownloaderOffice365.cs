/*
 * Downloads the Office365Util2021.exe.config file from the preferred patch source site, under the
 * content path of the patch source whose URL contains "Windows2". An exception is thrown if there
 * is no preferred site or if that source is not authorized. Otherwise the content root is built
 * from the two URLs and handed to UpdatesList.GetWindows2ContentUpdates, which fetches the named
 * file.
 */
using CyviVia.ManagementSuite.PatchBiz.PatchSources;
using CyviVia.ManagementSuite.PatchBiz.Service.Logger;
using CyviVia.ManagementSuite.PatchBiz.XML;
using NetInstaller;
using NetSupport.Repair;
using System;
using static CyviVia.ManagementSuite.PatchBiz.CalvavexDataInteractor;

namespace CyviVia.ManagementSuite.PatchBiz.Office365
{
    public class ConfigurationDownloaderOffice365
	{
		public static void DownloadOffice365Configuration()
		{
			// Get patch source
			PatchSite preferredSite = Sources.GetPreferredSourceSite();
            if (preferredSite == null)
            {
                throw new Exception(PBResources.PatchSiteConnectionError);
            }

            var windows2 = Sources.GetPatchSourcesAsList().Find(source => source.URL.Contains("Windows2"));
            if (!windows2.IsAuthorized())
            {
                throw new Exception(PBResources.DownloadCalvavexDataUnauthorizedSource);
            }
            // Concatenates the preferred site's URL with the Windows2 source's URL and passes the
            // result through StreamHelper.AddSlash before it is used as the download root.
            string contentRoot = StreamHelper.AddSlash(preferredSite.URL + windows2.URL);

            // Downloads the data
            // Downloads the file  Updates\Microsoft\Windows2Content\Windows2Content\Office365Util2021.exe.config
            UpdatesList.GetWindows2ContentUpdates(contentRoot, "Office365Util2021.exe.config");
        }
    }
}
