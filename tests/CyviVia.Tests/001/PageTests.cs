using System.Collections.Generic;
using Xunit;

namespace CyviVia.Tests.Part001
{
    /// <summary>Every page opens from the console start.sh runs, for a device, with its title.</summary>
    [Collection("console")]
    public class PageTests
    {
        readonly ConsoleFixture _console;

        public PageTests(ConsoleFixture console)
        {
            _console = console;
        }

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
            string url = page + (page.Contains("?") ? "&" : "?") + "cidn=" + _console.Device + "&m=web1";
            string html = _console.NewBrowser().Get(url);
            Assert.Contains("<title>" + title + "</title>", html.Replace("\r", "").Replace("\n", ""));
            Assert.DoesNotContain("class=\"pageFailure\"", html);
        }

        [Fact]
        public void PageWithoutATargetSaysSo()
        {
            string html = _console.NewBrowser().Get("serverHome.aspx");
            Assert.Contains("No device was given", html);
        }

        [Fact]
        public void TreeShowsOnlyThePagesTheDeviceHas()
        {
            string html = _console.NewBrowser().Get("serverInfo_tree.aspx?cidn=" + _console.Device + "&m=web1");
            Assert.Contains("serverSensors.aspx", html);          // an ASIC device has sensors
            Assert.DoesNotContain("serverDracInfo.aspx", html);   // but no remote-access card
        }
    }
}
