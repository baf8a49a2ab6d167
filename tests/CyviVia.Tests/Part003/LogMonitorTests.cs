/*
 * Tests log monitor rules and monitored logs against the database in one pass. It adds two named
 * rules, watches a log file under a monitor rule, and maps both rules onto that log with their
 * alert settings. It then removes the log and both rules. Every step reads back through the same
 * HybridDictionary from Db.Dictionary(), so later asserts see what earlier calls wrote.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using CyviVia.AlertManager.Business;
using Xunit;

namespace CyviVia.Tests.Part003
{
    public class LogMonitorTests
    {
        readonly HybridDictionary dict = Db.Dictionary();

        [Fact]
        public void WatchedFileGetsARuleWithItsSettingsAndIsRemoved()
        {
            string name = Db.Unique("errors");
            LogMonitorRule.addLogMonitorRule(dict, name, "ERROR.*");
            LogMonitorRule.addLogMonitorRule(dict, name, "FATAL.*");   // same name: the rule is changed
            var rule = new LogMonitorRule(dict, name);
            Assert.Equal("FATAL.*", rule.RuleExpression);
            string warnings = Db.Unique("warnings");
            LogMonitorRule.addLogMonitorRule(dict, warnings, "WARN.*");
            var rule2 = new LogMonitorRule(dict, warnings);
            // Adding the same name twice must leave one rule with that name and not two.
            Assert.Single(LogMonitorRule.getRuleList(dict).Cast<LogMonitorRule>(), r => r.RuleName == name);

            // A random monitor rule id, so the monitored log list holds only the log added here
            // and Single() on the next line does not fail.
            int monitorRule = new Random().Next(100000, int.MaxValue);
            LogMonitor.addMonitoredLog(dict, "/var/log/app.log", "/var/log/app.log.1", monitorRule, 1);
            LogMonitor log = LogMonitor.getMonitoredLogList(dict, monitorRule).Cast<LogMonitor>().Single();
            Assert.Equal("/var/log/app.log.1", log.BackupPathName);
            Assert.True(log.MonitorWholeFile);

            log.setRule(rule.IDn);
            log.setRule(rule2.IDn);
            // Each rule's settings in turn: both rules stay.
            log.setRule(rule.IDn + "^1^1^3^web^0^");
            // After the ID, the fourth field is the severity and the fifth the instance: the
            // asserts below read 3 and "web" for the first rule and 2 for the second, whose
            // instance field is empty.
            log.setRule(rule2.IDn + "^1^0^2^^0^");
            log.update();
            LogMonitorRule[] rules = new LogMonitor(dict, log.IDn, monitorRule).Rules.Cast<LogMonitorRule>().ToArray();
            Assert.Equal(2, rules.Single(r => r.IDn == rule2.IDn).Alert_severity);
            LogMonitorRule mapped = rules.Single(r => r.IDn == rule.IDn);
            Assert.True(mapped.Send_alert);
            Assert.Equal(3, mapped.Alert_severity);
            Assert.Equal("web", mapped.Alert_instance);
            // A rule mapped to the log is no longer offered as available for that log.
            Assert.DoesNotContain(rule.IDn, LogMonitorRule.getAvailableRuleList(dict, log.IDn).Cast<LogMonitorRule>().Select(r => r.IDn));

            LogMonitor.removeMonitoredLog(dict, monitorRule, log.IDn);
            Assert.Empty(LogMonitor.getMonitoredLogList(dict, monitorRule));
            LogMonitorRule.removeLogMonitorRule(dict, name);
            LogMonitorRule.removeLogMonitorRule(dict, warnings);
            // A rule loaded by a name that no longer exists reports IDn -1.
            Assert.Equal(-1, new LogMonitorRule(dict, name).IDn);
        }
    }
}
