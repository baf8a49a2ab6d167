/*
 * Drives the console's web pages over HTTP through the shared ConsoleFixture. Each test asks the
 * fixture for a browser, requests a page for the fixture's device by adding cidn and m to the
 * query, and checks the HTML that comes back. Some tests first write rows with CyviViaDatabase, or
 * put a render script into the run folder, so that the page has alerts, health states or a Windows
 * device to show. The theory runs once for each row of Pages. The facts cover the tree, the health
 * frames, alert sorting and details, the refresh form's action, ping settings and remote control.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part001
{
    /// <summary>Every page opens from the console start.sh runs, for a device, with its title.</summary>
    [Collection("console")]
    public class PageTests
    {
        /// <summary>
        /// Shared by every test class in the "console" collection, whose tests xUnit runs one after
        /// another. These tests read only its device ids, URL and connection string, and ask it for
        /// browsers.
        /// </summary>
        readonly ConsoleFixture _console;

        /// <summary>
        /// xUnit injects the collection's single fixture instance here rather than building a new
        /// console for each class.
        /// </summary>
        public PageTests(ConsoleFixture console)
        {
            _console = console;
        }

        /// <summary>
        /// Feeds the theory: each row of the two-column table becomes one case of page and expected
        /// title, so a new page needs only one new pair. GetLength(0) is the number of rows. The
        /// title must match the text inside &lt;title&gt; exactly.
        /// </summary>
        public static IEnumerable<object[]> Pages()
        {
            string[,] pages =
            {
                { "serverInfo_frm.aspx", "Server Information" }, { "server_mainhdr.aspx", "Server Information" },
                { "serverInfo_tree.aspx", "Server Information Tree" }, { "serverInfo_list.aspx?itemid=HW", "Server Information List" },
                { "serverHealth.aspx", "Server Health" }, { "serverHome.aspx", "Health Summary" },
                { "serverSummary.aspx", "System Summary" }, { "serverHealthAlerts.aspx", "Health Alerts" },
                { "serverInfo_healthpopup.aspx?button=internal.monitoring.button.memory", "Health Alerts of the Component" },
                { "serverAlertLog.aspx", "Alert Log" }, { "serverInfo_alertLogPopup.aspx", "Alert Details" },
                { "serverAlertConf.aspx", "Alert Configuration" }, { "serverAsset.aspx?UI=contact", "Asset Information" },
                { "serverTest.aspx", "Test Alert" }, { "ARSC.aspx", "Remote Support Connection" },
                { "serverCPU.aspx?UI=processor", "Processors" }, { "serverMemory.aspx?UI=usage", "Memory" },
                { "serverStorage.aspx?UI=logical", "Storage" }, { "serverMS_frm.aspx?view=array", "RAID Array View" },
                { "serverMS_tree.aspx?view=array", "RAID Storage" }, { "serverMS_RaidController.aspx", "RAID Controller" },
                { "serverMS_RaidArrays.aspx", "RAID Array" }, { "serverMS_RaidDisk.aspx", "RAID Disk" },
                { "serverMS_RaidEnclosure.aspx", "RAID Enclosure" }, { "serverDracInfo.aspx", "Remote Access Card" },
                { "serverDracLog.aspx", "Remote Access Card Log" }, { "serverDracTraceLog.aspx", "Remote Access Card Trace Log" },
                { "serverDracCommandLog.aspx", "Remote Access Card Command Log" }, { "serverDracLogin.aspx", "Remote Access Card Users" },
                { "serverSensors.aspx", "Sensors" }, { "serverFans.aspx?ui=fans", "Cooling" },
                { "serverVoltage.aspx?ui=voltages", "Voltages and Currents" }, { "serverPower.aspx?ui=powersupply", "Power" },
                { "serverTwoSensors.aspx", "Sensor Readings" }, { "serverInfo_ipe.aspx", "Platform Event Status" },
                { "serverChassis.aspx", "Chassis" }, { "serverNetwork.aspx?UI=stats", "Network" },
                { "serverBIOS.aspx", "BIOS" }, { "serverMotherboard.aspx?UI=mobo", "Motherboard" },
                { "serverkbdmouse.aspx?UI=kbd", "Keyboard" }, { "serverEnv.aspx", "Environment" },
                { "serverSoftware.aspx", "Software" }, { "serverProcesses.aspx", "Processes" },
                { "serverServices.aspx", "Services" }, { "serverLogs.aspx?log=messages", "Logs" },
                { "serverSMBIOSEventLog_listentries.aspx", "BIOS Event Log" }, { "serverPerformanceCounter.aspx", "Performance Counters" },
                { "serverPerformance.aspx", "Monitored Performance Counters" }, { "serverPerfCntrActive.aspx", "Monitored Performance Counters" },
                { "serverQuickMonitor.aspx", "Counter Graph" }, { "serverShutdown.aspx", "Power Control" },
                { "Remote.aspx", "Remote Control" }, { "DPCCLI.aspx", "Remote Command Line" },
                { "PingSetup.aspx", "Ping Settings" }, { "VHostCred.aspx", "Host Credentials" },
                { "serverMonitoring.aspx", "Monitoring" }, { "serverOther.aspx", "Other" },
                { "serverConfiguration.aspx", "Configuration" }, { "serverInfo.aspx", "Server Information" },
                { "serverWaitingPage.aspx", "Gathering Data" },
            };
            for (int i = 0; i < pages.GetLength(0); i++)
                yield return new object[] { pages[i, 0], pages[i, 1] };
        }

        [Theory]
        [MemberData(nameof(Pages))]
        public void PageOpensForTheDeviceWithItsTitle(string page, string title)
        {
            // Adds the device to whatever query the page already has.
            // "serverInfo_list.aspx?itemid=HW" becomes
            // "serverInfo_list.aspx?itemid=HW&cidn=<device>&m=web1", while "serverHome.aspx"
            // becomes "serverHome.aspx?cidn=<device>&m=web1".
            string url = page + (page.Contains("?") ? "&" : "?") + "cidn=" + _console.Device + "&m=web1";
            string html = _console.NewBrowser().Get(url);
            // Line breaks are removed before the match, so a title that the page spreads over
            // several lines still equals the expected text. A page that renders its failure block
            // fails the case even when its title is right.
            Assert.Contains("<title>" + title + "</title>", html.Replace("\r", "").Replace("\n", ""));
            Assert.DoesNotContain("class=\"pageFailure\"", html);

            // Each group that collapses names a part of the page.
            html = HttpUtility.HtmlDecode(html);
            // Decoding first turns entity-escaped quotes back into characters, so every
            // toggleGroup('name') argument is found. Each one must appear as an id attribute, in
            // either quote style.
            foreach (Match m in Regex.Matches(html, "toggleGroup\\('([^']*)'"))
                Assert.Matches("id=[\"']" + Regex.Escape(m.Groups[1].Value) + "[\"']", html);
        }

        [Fact]
        public void PageWithoutATargetSaysSo()
        {
            // No cidn is given, so the page has no device to show and must say so.
            string html = _console.NewBrowser().Get("serverHome.aspx");
            Assert.Contains("No device was given", html);
        }

        [Fact]
        public void TreeShowsOnlyThePagesTheDeviceHasAndItsPlatformEventPageOpens()
        {
            var browser = _console.NewBrowser();
            // The links this tree lists for the fixture's device decide which pages it offers.
            string html = browser.Get("serverInfo_tree.aspx?cidn=" + _console.Device + "&m=web1");
            Assert.Contains("serverSensors.aspx", html);          // an ASIC device has sensors
            Assert.DoesNotContain("serverDracInfo.aspx", html);   // but no remote-access card

            // The platform-event link is taken from the tree itself and HTML-decoded, so &amp; in
            // its query becomes &. If the tree has no such link, the captured value is empty.
            string link = HttpUtility.HtmlDecode(Regex.Match(html, "href=\"(serverInfo_ipe\\.aspx[^\"]*)\"").Groups[1].Value);
            string ipe = browser.GetGathered(link);
            Assert.Contains("<title>Platform Event Status</title>", ipe);
            Assert.Contains("</td><td>31</td>", ipe);   // the agent's total power usage (%)
        }

        [Fact]
        public void SecondDevicesFirstHealthFrameShowsItsOwnHealth()
        {
            // The two devices get different health states, 2 and 4, which the page shows as Normal
            // and Critical. The same browser then opens both, so the second request must show the
            // second device's state and not the first one's.
            using (var db = CyviViaDatabase.NewOpen(_console.ConnectionString))
            {
                db.ExecuteInsert("AlertHealth", new[] { "Computer_Idn", "State" }, _console.Device, 2);
                db.ExecuteInsert("AlertHealth", new[] { "Computer_Idn", "State" }, _console.DracDevice, 4);
            }
            var browser = _console.NewBrowser();
            Assert.Contains("&nbsp;Normal", browser.Get("serverHealth.aspx?cidn=" + _console.Device + "&m=web1"));
            Assert.Contains("&nbsp;Critical", browser.Get("serverHealth.aspx?cidn=" + _console.DracDevice + "&m=db2"));
            // A page given the device as serverid, as its own code reads it, switches to it too.
            Assert.Contains("&nbsp;Normal", browser.Get("serverHealth.aspx?serverid=" + _console.Device + "&m=web1"));
        }

        [Fact]
        public void HealthAlertsOpenFromAPagesTitleAndSortByTheColumnClicked()
        {
            // Three alert rows for the device are inserted out of order (b, c, a), so only a real
            // sort by Instance can list them as a-mem, b-disk, c-cpu.
            using (var db = CyviViaDatabase.NewOpen(_console.ConnectionString))
                foreach (string instance in new[] { "b-disk", "c-cpu", "a-mem" })
                    db.ExecuteInsert("AlertLog", new[] { "AlertId", "GMTTime", "State", "EffectiveState", "Instance", "Purge", "Computer_Idn" },
                        "internal.test.alert", System.DateTime.Now, 3, 3, instance, 0, _console.Device);
            var browser = _console.NewBrowser();
            // The page title opens the health alerts in a popup; its link is read as the browser resolves it.
            string page = "serverBIOS.aspx?cidn=" + _console.Device + "&m=web1";
            // The showPopupWindow argument may be relative. Resolving it against the page's full
            // URL gives the address a browser would open, and the authority check keeps the test
            // on the console's own host and port.
            string link = Regex.Match(browser.Get(page), "showPopupWindow\\( '([^']*)'").Groups[1].Value;
            var alerts = new System.Uri(new System.Uri(_console.Url + page), link);
            Assert.Equal(new System.Uri(_console.Url).Authority, alerts.Authority);
            // The leading slash is trimmed, so Browser.Get receives a path without it.
            string html = browser.Get(alerts.PathAndQuery.TrimStart('/'));

            // A click on the Instance heading posts the list's own sort form with that column.
            var form = Browser.Form(html, "sortform_m_alertsList");
            // Only the column field of the page's own sort form is changed; its other fields are
            // posted as they came. If the field is missing, FindIndex returns -1, the indexer
            // throws and the test fails.
            int at = form.Fields.FindIndex(f => f.Key == "paginate_columnsort_m_alertsList");
            form.Fields[at] = new KeyValuePair<string, string>(form.Fields[at].Key, "instance");
            html = browser.Post(alerts.PathAndQuery.TrimStart('/'), form.Fields);
            // Newlines are stripped because . does not match them. The pattern then requires the
            // three instances in ascending order.
            Assert.Matches("a-mem<.*b-disk<.*c-cpu<", html.Replace("\n", ""));
        }

        [Fact]
        public void AlertDetailsShowARenderLargerThanThePipeHolds()
        {
            int alert;
            using (var db = CyviViaDatabase.NewOpen(_console.ConnectionString))
                alert = db.ExecuteInsert("AlertLog", new[] { "AlertId", "GMTTime", "State", "EffectiveState", "Instance", "Purge", "Computer_Idn" },
                    "internal.test.alert", System.DateTime.Now, 3, 3, "disk9", 0, _console.Device);
            // The renderer in the install folder (LdmainPath) writes 100 KB of text.
            string render = System.IO.Path.Combine(ConsoleFixture.Root, ".run", "web-test", "ldmain", "alertrender.exe");
            // The script prints 100000 x characters taken from /dev/zero, then " end of the
            // render". Finding "x end of the render" in the page shows that the output arrived
            // whole, with its last x joined to the trailing text.
            System.IO.File.WriteAllText(render, "#!/bin/sh\nhead -c 100000 /dev/zero | tr '\\000' x\necho ' end of the render'\n");
            // The script must be executable to run as the renderer. WaitForExit makes sure chmod
            // has finished before the page is requested.
            System.Diagnostics.Process.Start("chmod", "+x " + render).WaitForExit();
            try
            {
                string html = _console.NewBrowser().Get("serverInfo_alertLogPopup.aspx?cidn=" + _console.Device + "&m=web1&id=" + alert
                    + "&aid=internal.test.alert&name=Test+alert&instance=disk9");
                Assert.Contains("x end of the render", html);
            }
            finally
            {
                // Removed even when the test fails, so no later test finds this renderer in the
                // install folder.
                System.IO.File.Delete(render);
            }
        }

        [Fact]
        public void TitlesRefreshFormPostsBackToTheWholeUrl()
        {
            // A query as a client may send it, a markup character unescaped.
            string page = "/serverBIOS.aspx?cidn=" + _console.Device + "&m=web1&note=a>b";
            // A raw socket sends the request line exactly as written, whereas a URI class would
            // escape the '>' first. HTTP/1.0 has the server close the connection, which lets
            // ReadToEnd return.
            using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", new System.Uri(_console.Url).Port))
            {
                byte[] request = System.Text.Encoding.ASCII.GetBytes("GET " + page + " HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n");
                tcp.GetStream().Write(request, 0, request.Length);
                string html = new System.IO.StreamReader(tcp.GetStream()).ReadToEnd();
                // The form must post back to the path and query as they were received,
                // HTML-encoded into the attribute, so a>b appears as a&gt;b.
                Assert.Contains("name=\"refresh_page\" method=post action=\"" + HttpUtility.HtmlEncode(page) + "\"", html);
            }
        }

        [Fact]
        public void PingSettingsAppliedOnThePageAreShown()
        {
            var browser = _console.NewBrowser();
            string page = "PingSetup.aspx?cidn=" + _console.Device + "&m=web1&isAdmin=true";
            // The fields as the page's Apply script fills them.
            string html = browser.PostBack(page, browser.Get(page), new Dictionary<string, string>
            {
                { "pingPollTime", "45" }, { "pingRetries", "4" }, { "m_inputData", "45|4|all" }, { "m_flag", "1" },
            }, "m_btnApply");
            // The posted poll time and retry count, 45 and 4, must show as header cells of the
            // settings table, with one cell of any value between them.
            Assert.Matches("<th>45</th><th>[^<]*</th><th>4</th>", html);
        }

        [Fact]
        public void RemoteControlIsOfferedForAWindowsDevice()
        {
            int device;
            using (var db = CyviViaDatabase.NewOpen(_console.ConnectionString))
            {
                // A new device, given a Windows operating-system row and a running agent row, is
                // the data this test provides for the remote-control page.
                device = db.ExecuteInsert("Computer", new[] { "DeviceName", "DeviceId" }, "win3", "win3");
                db.ExecuteInsert("Operating_System", new[] { "Computer_Idn", "OSType", "Version" }, device, "Microsoft Windows Server 2019", "10");
                db.ExecuteInsert("WUserAgent", new[] { "Computer_Idn", "Status" }, device, "Running");
            }
            // The browser identifies itself as a Windows client, and m names the new device.
            string html = _console.NewBrowser("Mozilla/5.0 (Windows NT 10.0; Win64; x64)").Get("Remote.aspx?cidn=" + device + "&m=win3");
            Assert.Contains("onclick=\"rccLaunch('rc')\"", html);
        }
    }
}
