/*
 * Checks that the device list merges the hosts the sensor service reports with the inventoried
 * computers, matching them by serial number. A background thread serves one fixed JSON host list
 * over HTTP on a loopback port. The test saves an endpoint and credentials that point at that
 * port. It adds an inventoried computer with the sensor, whose serial matches the first host, and
 * a managed computer without the sensor, then reads the merged list. Only the host whose serial
 * matches is tied to a computer, and the other host stays unlinked and needs action.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.CrowdStrike;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class CrowdStrikeTests
    {
        [Fact]
        public void TheServicesHostsAreMergedWithTheInventoryBySerialNumber()
        {
            Content.StartPatchBiz();
            // The service's host list, served on a local port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string serial = Content.UniqueId("SN"), onlyThere = Content.UniqueId("laptop");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/sensor/");
            listener.Start();
            // The thread answers a single request, whatever its path, and then ends. Exceptions
            // are swallowed, such as when the listener closes before any request arrives, and
            // IsBackground keeps the thread from holding the test process open.
            new Thread(() =>
            {
                try
                {
                    HttpListenerContext ctx = listener.GetContext();
                    // The second host's serial is the first serial with "-X" appended, so it
                    // matches no inventoried computer and becomes a device known only to the
                    // service.
                    byte[] hosts = Encoding.UTF8.GetBytes("[{\"hostname\":\"pc\",\"local_ip\":\"10.0.0.5\",\"serial_number\":\"" + serial + "\",\"agent_version\":\"7.10.1\",\"status\":\"normal\",\"last_seen\":\"2026-01-02T03:04:05Z\"}," +
                        "{\"hostname\":\"" + onlyThere + "\",\"local_ip\":\"10.0.0.9\",\"serial_number\":\"" + serial + "-X\",\"agent_version\":\"7.9.0\",\"status\":\"normal\",\"last_seen\":\"2026-01-01T00:00:00Z\"}]");
                    ctx.Response.OutputStream.Write(hosts, 0, hosts.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                var db = DBCache.db;
                // The id of the new endpoint row is what ties the saved credentials to this local
                // URL.
                int endpoint = db.ExecuteInsertP("CrowdStrikeEndpoint", new[] { "Code", "BaseUrl" }, "LOCAL", "http://127.0.0.1:" + port + "/sensor");
                Assert.True(CrowdStrikeConfig.SaveCredentials("client", "secret", endpoint));
                Assert.Equal("client", CrowdStrikeConfig.GetCrowdStrikeConfig().ClientId);
                // An inventoried computer with the sensor installed, known to the service by its serial number.
                int computer = Content.NewComputer();
                db.ExecuteInsertP("CompSystem", new[] { "Computer_Idn", "SerialNum" }, computer, serial);
                // The installed version, 7.10.17, differs from the 7.10.1 the service reports, yet
                // the merged device is still expected to be OK and to expose the service's
                // version.
                db.ExecuteInsertP("ProductInstance", new[] { "Computer_Idn", "Title", "Version" }, computer, "CrowdStrike Sensor Platform", "7.10.17");
                // A managed computer without the sensor, with two network addresses.
                int twoNics = Content.NewComputer();
                // Each address gets its own NetworkSoftware row, and the Assert.Single at the end
                // checks that two addresses still yield only one device.
                foreach (string address in new[] { "10.0.1.1", "10.0.2.1" })
                    db.ExecuteInsertP("TCP", new[] { "Computer_Idn", "Address", "NetworkSoftware_Idn" }, twoNics, address,
                        db.ExecuteInsertP("NetworkSoftware", new[] { "Computer_Idn" }, twoNics));

                var devices = CrowdStrikeDevice.GetCrowdStrikeDevices("");
                CrowdStrikeDevice merged = devices.Single(d => d.ComputerIdn == computer);
                Assert.Equal(CrowdStrikeDevice.DeviceStatusEnum.OK, merged.DeviceStatus);
                Assert.Equal("7.10.1", merged.VersionReportedByCrowdStrike);
                Assert.NotNull(merged.CrowdStrikeAgentLastSeen);
                // The host known only to the service has no computer id, so it is found by the
                // hostname it reported.
                CrowdStrikeDevice serviceOnly = devices.Single(d => d.DeviceName == onlyThere);
                Assert.Equal(CrowdStrikeDevice.DeviceStatusEnum.ActionNeeded, serviceOnly.DeviceStatus);
                Assert.Null(serviceOnly.ComputerIdn);
                Assert.False(Assert.Single(devices, d => d.ComputerIdn == twoNics).HasCrowdStrikeAgentInstalled);
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
