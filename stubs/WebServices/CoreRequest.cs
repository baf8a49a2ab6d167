// Stand-in for the core's CoreRequest web service (core.secure/corerequest.asmx) and its generated
// SOAP proxy. The web service runs on the core's web server, which can't be had here; this proxy
// answers what this machine can answer for itself (it is the core: its registry and files) and
// throws WebException, as the proxy does when the service can't be reached, for the rest.
using System;
using System.Net;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Data.Core_Request
{
    /// <summary>The folders and files of a cloud package folder.</summary>
    public class PkgFileList
    {
        public string[] Directories;
        public string[] Files;
    }

    public class CoreRequest : IDisposable
    {
        public CoreRequest()
        {
        }

        /// <summary>The proxy of the given core's service.</summary>
        public CoreRequest(string coreName)
        {
            Url = string.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            UseDefaultCredentials = true;
        }

        public string Url { get; set; }
        public int Timeout { get; set; } = 100000;
        public ICredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }

        static WebException Unreachable(string method)
        {
            return new WebException(string.Format("CoreRequest.{0}: the core's web service can't be reached from here", method), WebExceptionStatus.ConnectFailure);
        }

        static string Setup(string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Setup"))
                return k == null ? null : k.GetValue(name) as string;
        }

        /// <summary>The core's install folder (this machine's).</summary>
        public string GetLDMainPath(string coreName)
        {
            return Setup("LdmainPath");
        }

        /// <summary>The UDP port the core sends wake-on-LAN packets to (its setting; null when unset).</summary>
        public string GetWakeOnLanPort(string coreName)
        {
            return Setup("WakeOnLanPort");
        }

        /// <summary>The printer designator the core is set up with (null when unset).</summary>
        public string GetPrinterDesignator(string coreName)
        {
            return Setup("PrinterDesignator");
        }

        public string EncryptString(string text, int keyType)
        {
            throw Unreachable("EncryptString");
        }

        public byte[] GetAndDecryptClientData(int clientDataId)
        {
            throw Unreachable("GetAndDecryptClientData");
        }

        // Package files in cloud storage, reached through the core.
        public PkgFileList PkgCloudFileList(string dir, string filter)
        {
            throw Unreachable("PkgCloudFileList");
        }

        public bool PkgCloudFileExists(string path)
        {
            throw Unreachable("PkgCloudFileExists");
        }

        public string PkgCloudDownloadUrl(string path, DateTime expires, int protocol)
        {
            throw Unreachable("PkgCloudDownloadUrl");
        }

        public int PkgAZBlobProtocol(string path)
        {
            throw Unreachable("PkgAZBlobProtocol");
        }

        public bool PkgCloudGetGUID(int packageId)
        {
            throw Unreachable("PkgCloudGetGUID");
        }

        public bool PkgDownloadFileToLocal(string path, string destPath)
        {
            throw Unreachable("PkgDownloadFileToLocal");
        }

        /// <summary>The exported XML of an exportable object of the core.</summary>
        public byte[] LoadExportableById(string classNameShort, int whatToLoad, int id)
        {
            throw Unreachable("LoadExportableById");
        }

        /// <summary>Saves an exported object in the core's database; returns its guid.</summary>
        public string SaveExportableToDatabase(byte[] exported, string assemblyName, string className, bool failIfCoresDontMatch, int whatToSave)
        {
            throw Unreachable("SaveExportableToDatabase");
        }

        public void Dispose()
        {
        }
    }
}
