/*
 * Regenerates all state management content while holding a file lock named "StateMgmt". The
 * serializers run in a fixed order, and a manifest of the content directory is built last by
 * running vulscan.exe and waiting for it to exit.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class Serializer
    {
        public static void SerializeAll()
        {
            using (FileLocker fl = new FileLocker("StateMgmt", 30))
            {
                new VulnerabilitySerializer().SerializeContent();   // vulscan
                new PackageSerializer().SerializeContent();         // package
                // Run here because QuerySerializer.SerializeContent resets the shared deleter
                // first; any files the earlier serializers left unprotected must be removed before
                // that reset.
                DefinitionSerializer.fileDeleter.DeleteUnprotectedFiles();
                new QuerySerializer().SerializeContent();           // query
                new DeviceGroupSerializer().SerializeContent();     // device group
                new DeviceContentSerializer().SerializeContent();   // device content
                CreateManifest();                                   // obviously has to be after everything else
            }
        }

        /// <summary>
        /// CreateManifest
        /// </summary>
        private static void CreateManifest()
        {
            string vulscan = Path.Combine(DB.LDLogonPath, "vulscan.exe");
            string outfile = Path.Combine(DB.LDLogonPath, "StateMgmt.manifest.xml");
           
            string cmd =  String.Format("/manifest=\"{0}\" /o=\"{1}\" /force", ContentFileSystem.ContentDir, outfile);

            Progress.Normal(PatchResources.GetString("Event.CreatingFile"), "StateMgmt.manifest.xml");
            using (Process p = Process.Start(vulscan, cmd))
            {
                // Waiting keeps the lock held until the manifest is written.
                p.WaitForExit();
            }
        }
    }
}
