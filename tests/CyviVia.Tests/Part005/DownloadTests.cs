/*
 * Checks two content-download operations against a fresh install folder. SetupProxy stores the
 * proxy with the patch sources and writes the proxy line into ldpclient.conf. createProvConfFile
 * writes prov.conf under the cache download directory. The folder gets a GUID name so runs share
 * no files. The conf file starts with a commented-out proxy line and an unrelated setting, so the
 * test can check that the other lines survive.
 */
using System;
using System.IO;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.Provisioning.Business;
using Xunit;

namespace CyviVia.Tests.Part005
{
    // Content download settings: the proxy kept with the patch sources and in ldpclient.conf, and
    // the list of content to download (prov.conf).
    [Collection("Part005")]
    public class DownloadTests
    {
        [Fact]
        public void ProxyIsSavedWithTheSourcesAndInTheClientConfAndTheContentListIsWritten()
        {
            string ldmain = Path.Combine(Path.GetTempPath(), "ldmain-" + Guid.NewGuid().ToString("N")) + "/";
            // Makes the cache download directory up front, since prov.conf is read back from
            // there.
            Directory.CreateDirectory(ldmain + "cache/" + InstallInfo.ProvisioningContentServerAndCoreDownloadDirectory);
            File.WriteAllText(ldmain + "ldpclient.conf", "#PROXY_HOST=proxyhost.mydomain.com\nOTHER=1\n");
            var err = new PError();

            PDownloadContent.SetupProxy(PatchSources.Deserialize(), ldmain, true, "10.1.2.3", "", false, true, "proxyuser1", "pw", ref err);

            PatchSources saved = PatchSources.Deserialize();
            Assert.Equal("10.1.2.3", saved.ProxyServerAddress);
            Assert.Equal("8080", saved.ProxyServerPort);   // a blank port is 8080
            string conf = File.ReadAllText(ldmain + "ldpclient.conf");
            Assert.Contains("PROXY_HOST=10.1.2.3:8080", conf);
            Assert.Contains("OTHER=1", conf);

            // Platform, language and site are passed as DisplayClass pairs, and the checks expect
            // the second value of each, such as win10 and site1, to appear in prov.conf.
            PDownloadContent.createProvConfFile(new[] { new PDownloadContent.DisplayClass("Windows 10", "win10") },
                new[] { new PDownloadContent.DisplayClass("English", "en") }, new PDownloadContent.DisplayClass("Site", "site1"), ldmain);
            string provConf = File.ReadAllText(Path.Combine(ldmain, "cache", InstallInfo.ProvisioningContentServerAndCoreDownloadDirectory, "prov.conf"));
            Assert.Contains("<platform>win10</platform>", provConf);
            Assert.Contains("<site>site1</site>", provConf);
        }
    }
}
