using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using CyviVia.AlertManager.Business;
using CyviVia.ManagementSuite.Data;
using Xunit;

namespace CyviVia.Tests.Part003
{
    // Writes the alert service's signal file, as the ruleset tests do: not at the same time.
    [Collection("RSMgr")]
    public class HandlerTests
    {
        readonly HybridDictionary dict = Db.Dictionary();

        /// <summary>
        /// Returns null when no configuration has that name. SingleOrDefault throws if two share
        /// it, which is why names are made unique.
        /// </summary>
        static HandlerConfiguration Config(HandlerConfiguration owner, int handler, string name)
        {
            return owner.GetConfigsList(handler).Cast<HandlerConfiguration>().SingleOrDefault(c => c.DisplayName == name);
        }

        [Fact]
        public void HandlerConfigurationIsAddedOnceUpdatedAndDeleted()
        {
            string name = Db.Unique("exec");
            int handler = Db.Insert("AlertHandlers", new[] { "Handler", "DisplayName", "ExecutablePath", "CoreHandler", "UIControlType" },
                name, "Run a program", "run.exe", 1, 1);
            var handlers = new AlertHandler(dict);
            Assert.Equal("Run a program", handlers.GetHandlerDetails(handler).HandlerName);
            Assert.Contains(handler, handlers.GetAlertHandlerInformation().Cast<AlertHandler>().Select(h => h.Id));
            // A handler with no configuration yet is not offered for rules; once one is added it
            // is.
            Assert.DoesNotContain(handler, handlers.GetAlertHandlersToRules().Cast<AlertHandler>().Select(h => h.Id));

            var config = new HandlerConfiguration(dict) { HandlerId = handler, DisplayName = name, Configuration = "/opt/a.sh" };
            Assert.True(config.AddConfiguration());
            Assert.False(config.AddConfiguration());   // same configuration again
            int id = Config(config, handler, name).ConfigId;
            Assert.Contains(handler, handlers.GetAlertHandlersToRules().Cast<AlertHandler>().Select(h => h.Id));

            // Deleting the signal file first means its presence afterwards shows the update wrote
            // it, not an earlier run.
            File.Delete(Path.Combine(DB.SetupPath, "LDLOGON", "alertrules", "alert.sig"));
            config.Configuration = "/opt/b.sh";
            config.DisplayName = name + "-b";
            Assert.True(config.UpdateConfiguration(id, name + "-b"));
            Assert.Equal("/opt/b.sh", config.GetConfiguration(id));
            Assert.Equal(name + "-b", config.GetHandlerConfigRow(id).DisplayName);
            Assert.True(File.Exists(Path.Combine(DB.SetupPath, "LDLOGON", "alertrules", "alert.sig")));
            // Keeping its own name and text is no duplicate; another configuration's name is.
            Assert.True(config.UpdateConfiguration(id, name + "-b"));
            var other = new HandlerConfiguration(dict) { HandlerId = handler, DisplayName = name + "-c", Configuration = "/opt/c.sh" };
            Assert.True(other.AddConfiguration());
            // A new object with no name or text set still checks the name against the other
            // configurations: renaming to one already taken is refused and leaves the stored name.
            Assert.False(new HandlerConfiguration(dict).UpdateConfiguration(id, name + "-c"));
            Assert.Equal(name + "-b", config.GetHandlerConfigRow(id).DisplayName);

            // Both configurations go, so the handler ends with none.
            other.DeleteConfiguration(Config(other, handler, name + "-c").ConfigId);
            config.DeleteConfiguration(id);
            Assert.Empty(config.GetConfigsList(handler));
        }

        [Fact]
        public void EmailSettingsAreAddedListedUpdatedAndDeleted()
        {
            string name = Db.Unique("mail");
            var config = new HandlerConfiguration(dict) { HandlerId = 6, DisplayName = name };
            Assert.True(config.AddConfiguration());
            // Email settings hang off a handler configuration: the configuration is added first,
            // and its id keys the email.
            int id = Config(config, 6, name).ConfigId;

            var mail = new Email(dict)
            {
                Distribution = "ops@example.test", Subject = "Alert", Sender = "core@example.test", SMTPServer = "mail.example.test",
                WeekDays = "12345", StartTime = DateTime.Today.AddHours(8), EndTime = DateTime.Today.AddHours(18)
            };
            mail.UpdateEmail(id);
            Email listed = mail.GetEmailConfigList().Cast<Email>().Single(e => e.ConfigId == id);
            Assert.Equal("ops@example.test", listed.Distribution);
            Assert.Equal(name, listed.DisplayName);
            // Only the hour is compared, so the date part stored with the window does not matter.
            Assert.Equal(8, listed.StartTime.Hour);

            // Only what is filled in changes.
            new Email(dict) { Subject = "Changed" }.UpdateEmail(id);
            Email got = mail.GetEmailConfig(id);
            Assert.Equal("Changed", got.Subject);
            Assert.Equal("ops@example.test", got.Distribution);
            Assert.Equal(18, got.EndTime.Hour);

            // A setting without a time window: its times are stored as 1900-01-01 00:00, as on SQL Server.
            var always = new HandlerConfiguration(dict) { HandlerId = 6, DisplayName = name + "-always" };
            Assert.True(always.AddConfiguration());
            int id2 = Config(always, 6, name + "-always").ConfigId;
            new Email(dict) { Distribution = "all@example.test", Subject = "Any time" }.UpdateEmail(id2);
            // Ordered by ConfigId so the hours compare in a fixed order: 8 for the windowed
            // setting, 0 for the one without.
            Email[] both = mail.GetEmailConfigList().Cast<Email>().Where(e => e.ConfigId == id || e.ConfigId == id2).OrderBy(e => e.ConfigId).ToArray();
            Assert.Equal(new[] { 8, 0 }, both.Select(e => e.StartTime.Hour).ToArray());
            // The empty window shows on the configuration row itself too.
            Assert.Equal(new DateTime(1900, 1, 1), Config(always, 6, name + "-always").EndTime);
            new Email(dict) { Subject = "Any time, changed" }.UpdateEmail(id2);
            Assert.Equal("Any time, changed", mail.GetEmailConfig(id2).Subject);
            // A partial update leaves the empty window as it was.
            Assert.Equal(new DateTime(1900, 1, 1), mail.GetEmailConfig(id2).StartTime);

            mail.DeleteEmail(id);
            mail.DeleteEmail(id2);
            Assert.DoesNotContain(id, mail.GetEmailConfigList().Cast<Email>().Select(e => e.ConfigId));
            // Deleting the email also removes its handler configuration.
            Assert.Null(Config(config, 6, name));
        }
    }
}
