/*
 * Tests for mail notifications of logged problems, the SMTP settings and their test mail, the
 * log-level switch and the support package. Each test runs against its own SmtpSink, which listens
 * on a loopback port. The tests store SMTP settings through the repository or the controller and
 * drive the logging or mail code. They then read the DATA the sink captured and check the shared
 * database or the files on disk. xUnit builds a new instance for every test and disposes it
 * afterwards, so every test gets a fresh sink and a newly saved SMTP configuration.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using log4net.Core;
using Newtonsoft.Json.Linq;
using synchronizer.Client;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Configuration.Services;
using synchronizer.Tfs4jira2.Controllers.Api;
using synchronizer.Tfs4jira2.Models;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Services.MailNotifications;
using Xunit;

namespace synchronizer.Tests.Notifications
{
    /// <summary>
    /// Mail notifications of logged problems, the SMTP configuration with its test mail, the log
    /// level and the support package.
    /// </summary>
    public class NotificationsTests : IDisposable
    {
        /// <summary>
        /// One sink per test instance; Dispose stops its listener, so no test can receive another
        /// test's mail.
        /// </summary>
        private readonly SmtpSink sink = new SmtpSink();
        private readonly SmtpConfigurationRepository smtpRepository = new SmtpConfigurationRepository();

        public NotificationsTests()
        {
            new DatabaseTests(); // the shared test database and settings service
        }

        public void Dispose() => sink.Dispose();

        /// <summary>
        /// Points the mail code at this test's sink on loopback. Only IsEnabled differs between the
        /// callers, so it alone decides whether notification mail goes out.
        /// </summary>
        private SmtpConfiguration Smtp(bool enabled) => new SmtpConfiguration
        {
            IsEnabled = enabled, HostName = "127.0.0.1", Port = sink.Port, FromEmailAddress = "sync@example.test",
            ToEmailAddress = "admin@example.test", EmailSubjectPrefix = "[test]", TimeoutInSeconds = 10
        };

        /// <summary>
        /// Only the level and the message matter here: the event has no repository and no
        /// exception.
        /// </summary>
        private static LoggingEvent Event(Level level, string message) =>
            new LoggingEvent(typeof(NotificationsTests), null, "test", level, message, null);

        /// <summary>The mail text with the quoted-printable soft line breaks and equals signs undone.</summary>
        private static string Decoded(string mail) => System.Text.RegularExpressions.Regex.Replace(mail, "=\r?\n", "").Replace("=3D", "=");

        [Fact]
        public void ASavedSmtpConfigurationSendsItsTestMail()
        {
            // Analytics is on (no setting stored) and its outside service cannot be reached: the job still succeeds.
            var analytics = new GoogleAnalyticsClient
            {
                ApplicationSettingsService = new ApplicationSettingsService { SyncProfileService = new SyncProfileService() }, HttpClientWrapper = new HttpClientWrapper()
            };
            // The controller reports to analytics through a client that cannot reach its service.
            // The assertions below hold anyway, so a failed report does not stop saving or
            // testing.
            var controller = new SmtpConfigurationController(new MailNotificationsAnalyticsService(analytics));

            // The configuration is saved disabled, yet the test mail still arrives, so Test sends
            // regardless of IsEnabled.
            var saved = controller.Save(Smtp(false));
            // Sends with what Get returns, not with the object just saved, so the mail also proves
            // the stored settings round-trip.
            controller.Test(controller.Get());

            Assert.Equal(sink.Port, saved.Port);
            Assert.Contains("Subject: [test] TFS4JIRA Mail notifications test", sink.Next());
        }

        [Fact]
        public void ALoggedWarningIsStoredListedAndMailed()
        {
            smtpRepository.Save(Smtp(true));
            var buffer = new LoggingEventsBuffer();
            var logService = new LogService(new ConfigService()) { LoggingEventsBuffer = buffer };
            // The GUID makes the text unique in the shared database, so Single below finds only
            // this run's event.
            var text = "Disk " + Guid.NewGuid().ToString("N") + " is full on volume ";
            // The second argument is the rendered text; it, and not the event message, is what the
            // mail shows.
            logService.AddLogingEventToLogsBuffer(Event(Level.Warn, text + "1"), "WARN " + text + "1");
            logService.AddLogingEventToLogsBuffer(Event(Level.Error, text + "2"), "ERROR " + text + "2");

            // Takes the buffered events and stores them merged. It mails them and marks them sent,
            // which is what the assertions below check.
            new MailNotificationService(buffer, new LoggingEventRepository(), smtpRepository).RunTask();

            // The two differ only in digits: one event, twice.
            var stored = new Tfs4jira2.Controllers.Api.LoggingEventsController(new LoggingEventRepository(), null).Get().Single(e => e.Message.Contains(text));
            // Two means both buffered events, the warning and the error, were counted into the one
            // stored entry.
            Assert.Equal(2, stored.MergedEventsCount);
            Assert.True(stored.IsSent);
            var mail = Decoded(sink.Next());
            Assert.Contains("Subject: [test] TFS4JIRA Synchronizer encountered some problems", mail);
            // Only the first event's rendered text is looked for, because both went into one
            // entry.
            Assert.Contains("WARN " + text + "1", mail);
        }

        [Fact]
        public void OnlyWarningsAreBufferedAndNothingIsKeptWhileMailIsDisabled()
        {
            // Disabled settings: the warning below is buffered but must then be thrown away
            // without storing or mailing it.
            smtpRepository.Save(Smtp(false));
            var buffer = new LoggingEventsBuffer();
            var logService = new LogService(new ConfigService()) { LoggingEventsBuffer = buffer };
            var text = "Quota " + Guid.NewGuid().ToString("N");
            logService.AddLogingEventToLogsBuffer(Event(Level.Info, text), text);
            // An Info event never reaches the buffer, so it stays empty.
            Assert.Empty(buffer.GetLoggingEvents());

            logService.AddLogingEventToLogsBuffer(Event(Level.Warn, text), text);
            new MailNotificationService(buffer, new LoggingEventRepository(), smtpRepository).RunTask();

            Assert.Empty(buffer.GetLoggingEvents());
            Assert.DoesNotContain(new LoggingEventRepository().GetLoggingEventEntities(), e => e.Message == text);
            // Looks at the sink's queue without waiting, unlike Next, which could block for ten
            // seconds.
            Assert.Null(sink.Mails.FirstOrDefault());
        }

        [Fact]
        public void AMailListsTenProblemsAndCountsTheRest()
        {
            // Twelve errors, "problem a" to "problem l", each differing in a letter, so none of
            // them merge.
            var bunches = Enumerable.Range(0, 12).Select(i => new LoggingEventsBunch(Event(Level.Error, "problem " + (char)('a' + i)), "problem " + (char)('a' + i))).ToList();

            // Calls Mail directly, bypassing the buffer and the repository; true means the send
            // succeeded.
            Assert.True(new Mail(Smtp(true)).Send(bunches));

            var mail = Decoded(sink.Next());
            // A message followed by "</td>" counts as a table row. Twelve bunches, ten rows, so 12
            // - 10 = 2 are only counted in the line below.
            Assert.Equal(10, bunches.Count(b => mail.Contains(b.Message + "</td>")));
            Assert.Contains("...and 2 other errors", mail);
        }

        [Fact]
        public void OnlyDebugAndInfoAreAcceptedAsTheLogLevel()
        {
            // The log4net file lives under the DataDirectory set up by DatabaseTests. It is
            // rewritten with a DEBUG minimum so the test has a known start.
            var file = Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "config.Release.log4net");
            File.WriteAllText(file, "<log4net><appender name=\"a\"><filter><levelMin value=\"DEBUG\" /></filter></appender></log4net>");
            var controller = new HomeController(new LogService(new ConfigService()), null);
            Func<string, JObject> set = level =>
            {
                // Each call builds a new request whose form carries the wanted level.
                controller.ControllerContext = new ControllerContext(new Context(new NameValueCollection { { "level", level } }), new RouteData(), controller);
                return JObject.FromObject(controller.SetLogLevel().Data);
            };

            // WARN is refused without writing. Otherwise the backup made by the INFO call would
            // hold WARN instead of the DEBUG checked below.
            Assert.False((bool)set("WARN")["Success"]);
            Assert.True((bool)set("INFO")["Success"]);

            Assert.Contains("<levelMin value=\"INFO\" />", File.ReadAllText(file));
            Assert.Contains("<levelMin value=\"DEBUG\" />", File.ReadAllText(file + ".bak"));
            var levels = JObject.FromObject(controller.GetLogLevel().Data);
            Assert.Equal("INFO", (string)levels["Selected"]["Name"]);
            // Only the two levels are offered, in this order.
            Assert.Equal(new[] { "DEBUG", "INFO" }, levels["Available"].Select(l => (string)l["Name"]));
        }

        [Fact]
        public void TheSupportPackageHoldsTheConfigurationAndTheLogs()
        {
            // A unique site folder with a log under App_Data/log; Context below takes it as the
            // site root.
            var site = Path.Combine(Path.GetTempPath(), "synchronizer-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "App_Data", "log"));
            File.WriteAllText(Path.Combine(site, "App_Data", "log", "synchronizer.log"), "INFO started");
            var profile = new SyncProfile(Guid.NewGuid()) { Name = "support " + Guid.NewGuid().ToString("N"), JiraUrl = "http://jira.invalid", TfsUrl = "http://tfs.invalid", SyncInterval = 5 };
            new SyncProfileService().Add(profile);
            // The log service is null because exporting the package does not use it here; only the
            // export service is wired.
            var controller = new HomeController(null, null) { ConfigurationExportService = new ConfigurationExportService { SyncProfileService = new SyncProfileService() } };
            controller.ControllerContext = new ControllerContext(new Context(new NameValueCollection(), site), new RouteData(), controller);

            // The action returns the zip as a stream.
            var result = (FileStreamResult)controller.ExportSupportPackage();

            using (var zip = new ZipArchive(result.FileStream))
            {
                // configuration.json carries the profile added above, found by its unique name.
                var configuration = new StreamReader(zip.Entries.Single(e => e.Name == "configuration.json").Open()).ReadToEnd();
                Assert.Contains(profile.Name, configuration);
                Assert.Equal("INFO started", new StreamReader(zip.Entries.Single(e => e.Name == "synchronizer.log").Open()).ReadToEnd());
            }

            // A request that reaches the action through MVC without a logged-on administrator is refused.
            Assert.True(new ControllerActionInvoker().InvokeAction(controller.ControllerContext, "ExportSupportPackage"));
            // The refusal shows as status 401 on the response, while the invoker itself still
            // reports the action as handled.
            Assert.Equal(401, controller.ControllerContext.HttpContext.Response.StatusCode);
        }
    }
}
