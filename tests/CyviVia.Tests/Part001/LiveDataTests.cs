/*
 * These tests check the console's server pages against live data: readings taken from this
 * machine's /proc files, a process the test starts itself, and the fixture's agent. They also make
 * changes through the pages' own forms and check that the changes read back. Every test opens a
 * new browser from the shared ConsoleFixture and targets the fixture's device with the query in
 * _q. Some pages are read with GetGathered, or with Gathered after a postback, rather than a plain
 * Get. Tests in the "console" collection don't run in parallel, and many of them change shared
 * state such as processes, services, logs, thresholds and card users.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CyviVia.Tests.Part001
{
    /// <summary>The pages show what the agent (stand-in) reads from this machine, and the changes made through them.</summary>
    [Collection("console")]
    public class LiveDataTests
    {
        readonly ConsoleFixture _console;
        /// <summary>
        /// Query appended to most page URLs: the fixture's device id, m=web1 and isAdmin=true, with
        /// no leading separator, so callers add "?" or "&amp;" before it.
        /// </summary>
        readonly string _q;

        public LiveDataTests(ConsoleFixture console)
        {
            _console = console;
            _q = "cidn=" + console.Device + "&m=web1&isAdmin=true";
        }

        /// <summary>
        /// Returns the first whitespace-separated token after "key:" in /proc/meminfo. For example,
        /// "MemTotal:   8388608 kB" splits into ["MemTotal:", "8388608", "kB"] and yields
        /// "8388608". The ":" suffix keeps a key from matching a longer key with the same prefix,
        /// and First throws if no line matches.
        /// </summary>
        static string MemInfo(string key)
        {
            return File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(key + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
        }

        [Fact]
        public void MemoryPageShowsThisMachinesTotalMemory()
        {
            // The page shows bytes in the largest unit of 1024 below them, GB and up with two decimals.
            decimal size = long.Parse(MemInfo("MemTotal")) * 1024m;
            // Divides by 1024 while the value is above 1024, counting the steps. For example,
            // 8388608 kB is 8589934592 bytes, which goes to 8388608, then 8192, then 8, leaving
            // unit 3, which is GB.
            int unit = 0;
            while (size > 1024) { size /= 1024; unit++; }
            // Below GB, 0.5 is added before rounding to a whole number, so 1.46484375 MB becomes 2
            // MB. From GB up, the value keeps two decimals. The two &nbsp; must match the page's
            // markup exactly.
            string shown = (unit >= 3 ? decimal.Round(size, 2) : decimal.Round(size + 0.5m, 0)) + "&nbsp;&nbsp;" + new[] { "bytes", "KB", "MB", "GB", "TB" }[unit];

            string html = _console.NewBrowser().GetGathered("serverMemory.aspx?UI=usage&" + _q);
            Assert.Contains(shown, html);
        }

        [Fact]
        public void CpuPageShowsThisMachinesProcessor()
        {
            // Uses the first "model name" line only. Split with a count of 2 keeps any later
            // colons inside the model text.
            string model = File.ReadAllLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(new[] { ':' }, 2)[1].Trim();
            string html = _console.NewBrowser().GetGathered("serverCPU.aspx?UI=processor&" + _q);
            Assert.Contains(model, html);
        }

        [Fact]
        public void ProcessStartedHereIsListedAndEndedThroughTheProcessesPage()
        {
            // A 600-second sleep gives the test a known live pid. Disposing the Process object
            // releases its handle but doesn't end the process.
            using (var sleeper = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false }))
            {
                string pid = sleeper.Id.ToString();
                var browser = _console.NewBrowser();
                string page = "serverProcesses.aspx?" + _q;
                string html = browser.Get(page);
                // Wrapping the pid in > and < makes it match a whole cell, not part of a longer
                // number.
                Assert.Contains(">" + pid + "<", html);

                // The CSRF token comes from the form in the same GET response, so the post belongs
                // to that page view.
                html = browser.Post(page, new Dictionary<string, string>
                {
                    { "op", "kill" }, { "pName", "sleep" }, { "pID", pid }, { "CSRFToken", Browser.Form(html).Fields.First(f => f.Key == "CSRFToken").Value },
                });
                // The page's kill must end the process within 10 seconds.
                Assert.True(sleeper.WaitForExit(10000));
                Assert.DoesNotContain(">" + pid + "<", browser.Get(page));
            }
        }

        [Fact]
        public void PostWithoutTheRequestTokenIsRefused()
        {
            using (var sleeper = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false }))
            {
                string html = _console.NewBrowser().Post("serverProcesses.aspx?" + _q, new Dictionary<string, string>
                {
                    { "op", "kill" }, { "pName", "sleep" }, { "pID", sleeper.Id.ToString() },
                });
                Assert.Contains("The request was not authorized.", html);
                // Without the token the process must still be alive after a second. It is then
                // killed by hand so it doesn't outlive the test.
                Assert.False(sleeper.WaitForExit(1000));
                sleeper.Kill();
            }
        }

        [Fact]
        public void ThresholdSetOnTheSensorsPageReadsBackChangedOnTheFansPage()
        {
            var browser = _console.NewBrowser();
            string fans = "serverFans.aspx?ui=temps&" + _q;
            // The first itemNot cell's value on the temperatures view is taken as the sensor id,
            // still URL-escaped as the page writes it. The NotEqual check fails the test early if
            // no such cell exists.
            string sensorId = Regex.Match(browser.GetGathered(fans), "<td class=itemNot value=\"([^\"]+)\"").Groups[1].Value;
            Assert.NotEqual("", sensorId);

            string sensors = "serverSensors.aspx?" + _q;
            string html = browser.GetGathered(sensors);
            // m_inputDataTemp is itself a query-style string, so the unescaped id goes in and the
            // form encoding escapes it once. With _operation and the voltage data empty, only the
            // upper critical threshold of 87 is posted.
            browser.PostBack(sensors, html, new Dictionary<string, string>
            {
                { "_operation", "" }, { "m_inputDataTemp", "sensorid=" + Uri.UnescapeDataString(sensorId) + "&UpperCritical=87" }, { "m_inputDataVolt", "" },
            });

            html = browser.GetGathered(fans);
            Assert.Contains("87 &deg;C", html);
        }

        [Fact]
        public void SummaryShowsTheProcessorLoadAndTheRootDrive()
        {
            string html = _console.NewBrowser().GetGathered("serverSummary.aspx?" + _q);
            // Requires a whole-number percentage in the cell right after the CPU usage link.
            Assert.Matches(@"CPU usage</a>&nbsp;</td><td[^>]*>\d+%", html);
            Assert.Contains(">Drive /</a>", html);
        }

        [Fact]
        public void ServiceStoppedThroughTheServicesPageShowsStopped()
        {
            var browser = _console.NewBrowser();
            string page = "serverServices.aspx?" + _q;
            string html = browser.Get(page);
            // [^\n]* keeps the match inside the service's own line, so another row's "running"
            // can't satisfy it.
            Assert.Matches("name=\"sshd\"[^\n]*>running</td>", html);
            html = browser.Post(page, new Dictionary<string, string>
            {
                { "op", "stop" }, { "name", "sshd" }, { "CSRFToken", Browser.Form(html).Fields.First(f => f.Key == "CSRFToken").Value },
            });
            // The response to the stop post itself must show the new state, with no second read.
            Assert.Matches("name=\"sshd\"[^\n]*>stopped</td>", html);
        }

        [Fact]
        public void LogClearedThroughTheLogsPageHasNoEntries()
        {
            var browser = _console.NewBrowser();
            string page = "serverLogs.aspx?log=messages&" + _q;
            string html = browser.Get(page);
            Assert.Contains("Linux version 5.14.0 booted", html);
            // The clear targets the same log the page was opened with.
            html = browser.PostBack(page, html, new Dictionary<string, string> { { "cmd", "clear" }, { "target", "messages" } });
            Assert.DoesNotContain("Linux version 5.14.0 booted", html);
        }

        [Fact]
        public void TestAlertRaisedOnTheTestPageShowsInTheHealthPopupAndTheAlertLog()
        {
            var browser = _console.NewBrowser();
            string page = "serverTest.aspx?" + _q;
            string html = browser.Get(page);
            // Posts a test alert in state 3 for instance disk9, with one parameter pair
            // (reason=checked) and the second pair left empty.
            browser.PostBack(page, html, new Dictionary<string, string>
            {
                { "m_alertId", "internal.test.alert" }, { "m_state", "3" }, { "m_instance", "disk9" },
                { "m_pName1", "reason" }, { "m_pValue1", "checked" }, { "m_pName2", "" }, { "m_pValue2", "" },
            });
            // The popup for the storage button lists the alert as id followed by its instance in
            // parentheses.
            html = browser.GetGathered("serverInfo_healthpopup.aspx?button=internal.monitoring.button.storage&" + _q);
            Assert.Contains("internal.test.alert (disk9)", html);
            // The core logged it: the device's alert log lists it under its name.
            Assert.Contains("aid=\"internal.test.alert\" state=\"3\" instance=\"disk9\" name=\"Test+alert\">Test alert</td>", browser.Get("serverAlertLog.aspx?" + _q));
        }

        [Fact]
        public void NetworkAndCounterPagesShowWhatTheAgentReadsAndACounterIsAddedAndDeleted()
        {
            var browser = _console.NewBrowser();
            // The loopback interface must appear in the network statistics.
            Assert.Contains(">lo<", browser.GetGathered("serverNetwork.aspx?UI=stats&" + _q));
            string active = "serverPerformance.aspx?" + _q;
            Assert.Contains("Processor(_Total)\\% Processor Time", browser.Get(active));
            // The graph's data comes from the device's agent, whatever host and port the call names.
            browser.Get("serverPerfCntrActive.aspx?" + _q);
            // The expected text has backslash-escaped quotes, so the response carries the graph
            // data as JSON inside a JSON string. In the request, the counter name's doubled
            // backslash is a single escaped backslash in JSON.
            Assert.Contains("\\\"values\\\": [", browser.PostJson("serverPerfCntrActive.aspx/GetPerformanceGraphData",
                "{\"cntrName\":\"Processor(_Total)\\\\% Processor Time\",\"IPAddr\":\"127.0.0.1\",\"ServerPort\":\"1\",\"isRealTime\":false,\"timer\":\"5000\"}"));

            // The counter page: an object picked shows its counters; Add posts the counter picked
            // with its interval, history and thresholds (the page posts its counters' XML back).
            string counters = "serverPerformanceCounter.aspx?" + _q;
            // Gathers the counter page first, then posts back the Memory object so that the
            // object's counters are listed.
            string html = browser.PostBack(counters, browser.GetGathered(counters), new Dictionary<string, string> { { "_operation", "newObj" }, { "currObject", "Memory" } });
            Assert.Contains("type=\"counter\" value=\"% Used\"", html);
            // m_inputData is a query fragment starting with "&". The assertion below expects
            // intervalSeconds 60 to show as "1 minutes" and historyDays 604800 as "1 weeks".
            html = browser.PostBack(counters, html, new Dictionary<string, string>
            {
                { "_operation", "submit" }, { "currCounter", "% Used" }, { "m_validateInput", "yes" },
                { "m_inputData", "&intervalSeconds=60&historyDays=604800&loThreshold=&hiThreshold=97" },
            });
            Assert.Contains("The counters were changed.", html);

            html = browser.Get(active);
            // Without Singleline, .* can't cross a newline, so the threshold 97 must be on the
            // same line as the counter's row.
            Assert.Matches(@"Memory\\% Used</label></td><td class=listitem>1 minutes</td><td class=listitem>1 weeks</td>.*>97</td></tr>", html);
            // Delete with the counter checked, as the page's script posts it.
            html = browser.PostBack(active, html, new Dictionary<string, string>
            {
                { "m_inputData", "action=delete&keyword=" + Uri.EscapeDataString("Memory\\% Used") }, { "m_flag", "1" },
            }, "m_btnDelete");
            Assert.DoesNotContain("Memory\\% Used", html);
            // Deleting one counter must leave the processor counter monitored.
            Assert.Contains("Processor(_Total)\\% Processor Time", html);
        }

        [Fact]
        public void HealthSummaryRefreshShowsTheAgentsStates()
        {
            var browser = _console.NewBrowser();
            string page = "serverHome.aspx?" + _q;
            // The refresh response only schedules a reload through onload, so Gathered follows it
            // to get the states.
            string html = browser.PostBack(page, browser.Get(page), new Dictionary<string, string> { { "_operation", "refresh" } });
            Assert.Contains("onload=\"reloadPage();\"", html);
            html = browser.Gathered(page, html);
            // The agent's chassis intrusion sensor reads Warning.
            Assert.Contains("id=\"chassis\">Warning</td>", html);
            // The processor state must have been read from the agent, not left Unknown.
            Assert.DoesNotContain("id=\"cpu\">Unknown</td>", html);
        }

        [Fact]
        public void BiosLogClearedThroughItsPageHasNoEntries()
        {
            var browser = _console.NewBrowser();
            string page = "serverSMBIOSEventLog_listentries.aspx?" + _q;
            string html = browser.Get(page);
            Assert.Contains("Boot from hard drive", html);
            // No fields are needed: the "clear" button name alone drives the postback.
            html = browser.PostBack(page, html, new Dictionary<string, string>(), "clear");
            Assert.DoesNotContain("Boot from hard drive", html);
        }

        [Fact]
        public void RebootSentFromThePowerPageIsTakenByTheAgent()
        {
            var browser = _console.NewBrowser();
            string page = "serverShutdown.aspx?" + _q;
            // The page confirms sending; the agent's own state is then read directly from the
            // fixture's AgentUrl.
            string html = browser.PostBack(page, browser.Get(page), new Dictionary<string, string> { { "operation", "reboot" } });
            Assert.Contains("The command was sent.", html);
            // The agent's power state, and its last start (set by the reboot).
            Assert.Matches("<state>on</state><lastBoot>\\d{4}-", new WebClient().DownloadString(_console.AgentUrl + "power"));
        }

        [Fact]
        public void AdaptersViewListsTheAdaptersWithTheirDisks()
        {
            string html = _console.NewBrowser().GetGathered("serverStorage.aspx?UI=adapters&" + _q);
            // The adapter's name follows &nbsp;, and each disk's model and serial number are
            // separated by <br>.
            Assert.Contains("&nbsp;SAS 6/iR Integrated", html);
            Assert.Contains("SEAGATE ST3300657SS<br>S/N: 3SJ0A1B2", html);
        }

        [Fact]
        public void StorageApplyIsOfferedOnceGatheredAndSetsTheDriveThresholds()
        {
            var browser = _console.NewBrowser();
            string page = "serverStorage.aspx?UI=logical&" + _q;
            string html = browser.GetGathered(page);
            // The Apply button is expected only in the gathered page.
            Assert.Contains("id=\"m_btnApply\"", html);
            // Sets warning and critical limits of 90 and 98 percent on the root drive. Gathered
            // then reads the result after the postback.
            html = browser.PostBack(page, html, new Dictionary<string, string> { { "_operation", "apply" }, { "target", "/" }, { "hiwarn", "90" }, { "hicrit", "98" } });
            Assert.Contains(">90%</td><td class=\"listItem\">98%</td>", browser.Gathered(page, html));
        }

        [Fact]
        public void CardUserWithAnAmpersandInItsNameIsAddedWhole()
        {
            var browser = _console.NewBrowser();
            // Card users live on the fixture's DracDevice with m=db2, not on the device in _q.
            string add = "serverDracLogin.aspx?cidn=" + _console.DracDevice + "&m=db2&isAdmin=true&dracAction=add";
            // PostBack form-encodes the fields, so the "&" in the name arrives as part of one
            // value instead of splitting it.
            browser.PostBack(add, browser.Get(add), new Dictionary<string, string> { { "dracUserName", "R&D ops" }, { "dracPassword", "s3cret" } });
            // The list shows the whole name, HTML-encoded.
            Assert.Contains("value=\"R&amp;D ops\"", browser.GetGathered("serverDracLogin.aspx?cidn=" + _console.DracDevice + "&m=db2&isAdmin=true"));
        }

        [Fact]
        public void CardUserAddedAndDeletedThroughTheUsersPage()
        {
            var browser = _console.NewBrowser();
            string page = "serverDracLogin.aspx?cidn=" + _console.DracDevice + "&m=db2&isAdmin=true";
            // The "operator" row must be present both before the add and after the delete, so only
            // the added user changes.
            Assert.Contains("value=\"operator\">2</td>", browser.GetGathered(page));

            // Added in the window the page opens for it, its name as the page's script sends it.
            string add = page + "&dracAction=add";
            browser.PostBack(add, browser.Get(add), new Dictionary<string, string> { { "dracUserName", "backup" }, { "dracPassword", "s3cret" } });
            string html = browser.GetGathered(page);
            // The numeric id next to "backup" is the user's index. The NotEqual check stops the
            // test if the add didn't show up.
            string index = Regex.Match(html, "id=\"(\\d+)\" value=\"backup\"").Groups[1].Value;
            Assert.NotEqual("", index);

            // The delete posts both the index and the name of the user it targets.
            html = browser.PostBack(page, html, new Dictionary<string, string> { { "dracAction", "delete" }, { "dracUserId", index }, { "dracUserName", "backup" } });
            html = browser.Gathered(page, html);
            Assert.DoesNotContain("id=\"" + index + "\" value=\"backup\"", html);
            Assert.Contains("value=\"operator\">2</td>", html);
        }

        [Fact]
        public void RaidTreeLinksEachItemToItsPage()
        {
            string html = _console.NewBrowser().GetGathered("serverMS_tree.aspx?view=array&" + _q);
            // The link to controller 0 must carry controllerId=0 at the end of its query. \\?
            // matches a literal question mark.
            Assert.Matches("href=\"serverMS_RaidController.aspx\\?[^\"]*controllerId=0\">PERC 6/i Integrated", html);
        }

        [Fact]
        public void CardLogClearedThroughItsPageHasNoEntries()
        {
            var browser = _console.NewBrowser();
            string page = "serverDracLog.aspx?" + _q;
            string html = browser.GetGathered(page);
            Assert.Contains("Server power cycled", html);
            html = browser.PostBack(page, html, new Dictionary<string, string> { { "_operation", "clear" } });
            // Gathered re-reads the log after the clear postback before the entry is checked.
            Assert.DoesNotContain("Server power cycled", browser.Gathered(page, html));
        }
    }
}
