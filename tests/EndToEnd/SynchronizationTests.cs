using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using Unity;
using Xunit;

namespace synchronizer.Tests.EndToEnd
{
    /// <summary>
    /// Synchronization end to end (issue 8): the periodic cycle as the scheduler runs it behind the
    /// licence check, on a two-way profile with type, state, field and user mappings.
    /// </summary>
    [Collection("StandIns")]
    public class SynchronizationTests
    {
        private readonly StandIns standIns;
        private readonly IJiraService jira;

        public SynchronizationTests(StandIns standIns)
        {
            this.standIns = standIns;
            jira = standIns.Container.Resolve<IJiraService>();
        }

        /// <summary>A profile between DEMO and Alpha: priorities mapped High 1, Medium 2, Low 3 into TFS, assignees by the user mapping.</summary>
        private SyncProfile Profile()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            profile = standIns.Map(profile, "priority", "Microsoft.VSTS.Common.Priority", 2, 2, "High", "1", "Medium", "2", "Low", "3");
            return standIns.Map(profile, "assignee", "System.AssignedTo", 3, 3);
        }

        /// <summary>One pass of the periodic synchronizer the scheduler holds, with a context made as the scheduler makes it.</summary>
        private void Synchronize(SyncProfile profile, DateTime? lastSuccessfulScan = null)
        {
            var scheduler = standIns.Container.Resolve<ISchedulerService>();
            var periodic = (IPeriodicSynchronizer)typeof(SchedulerService).GetField("periodicSynchronizer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler);
            using (var context = standIns.Context(standIns.Profiles.Get(profile.Guid)))
            {
                context.SyncProfile.LastSuccessfulScan = lastSuccessfulScan ?? context.SyncProfile.LastSuccessfulScan;
                periodic.Synchronize(context, CancellationToken.None);
            }
        }

        private Connectors.Generic.Models.IItem WorkItem(SyncProfile profile, string issueKey)
        {
            var id = jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(issueKey, profile), profile);
            Assert.NotNull(id);
            using (var context = standIns.Context(profile))
            {
                return context.TfsConnector.GetItemsSource().GetItem(int.Parse(id), CancellationToken.None).Result;
            }
        }

        [Fact]
        public void IssuesAndWorkItemsFollowEachOtherInATwoWayProfile()
        {
            var profile = Profile();
            var key = standIns.NewIssue("DEMO", "Bug", "Checkout times out", "High");
            standIns.Jira(HttpMethod.Put, "issue/" + key, new { fields = new { assignee = new { name = "jdoe" } } });

            Synchronize(profile);
            var item = WorkItem(profile, key);
            Assert.Equal(("Bug", "Checkout times out", 1, "John Doe", "New", key),
                (item.TypeName, (string)item.Fields["System.Title"], Convert.ToInt32(item.Fields["Microsoft.VSTS.Common.Priority"]),
                 (string)item.Fields["System.AssignedTo"], item.State, (string)item.Fields["Custom.JiraIssue"]));

            standIns.Jira(HttpMethod.Post, $"issue/{key}/comment", new { body = "Happens at peak hours" });
            standIns.Attach(key, "trace.log", "timeout after 30 s");
            Synchronize(profile);
            item = WorkItem(profile, key);
            Assert.Contains(item.CommentCollection, c => c.Text.Contains("Happens at peak hours"));
            Assert.Equal("trace.log", item.AttachmentCollection.Single().Name);

            using (var context = standIns.Context(profile))
            {
                item.Fields["System.Title"] = "Checkout times out at peak hours";
                context.TfsConnector.GetItemsSink().Save(item, CancellationToken.None, null).Wait();
            }
            Synchronize(profile);
            Assert.Equal("Checkout times out at peak hours", (string)jira.GetIssue(key, profile)["fields"]["summary"]);
        }

        [Fact]
        public void AValueThatCannotBeMappedIsListedAsAnErrorAndCanBeForcedAgain()
        {
            var profile = Profile();
            var key = standIns.NewIssue("DEMO", "Bug", "Refund is not sent", "Lowest");

            Synchronize(profile);
            Assert.Null(jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(key, profile), profile));
            var error = SyncErrors(profile).Single(e => (string)e["JiraIssueKey"] == key);
            Assert.Contains("Lowest", (string)error["ErrorSummary"] + (string)error["ErrorDetails"]);

            var mapping = profile.FieldMappings.Single(m => m.JiraField == "priority");
            standIns.Profiles.AddValueMappingToMapping(profile, mapping, "Lowest", "4");
            Assert.True((bool)JObject.FromObject(Controller(profile, ("issueKey", key)).MarkForForcedSynchronization(profile.Guid.ToString()).Data)["Success"]);
            Assert.True((bool)SyncErrors(profile).Single(e => (string)e["JiraIssueKey"] == key)["ForceSynchronization"]);

            // Only the forced mark brings the issue in: the scan window lies after its last change.
            Synchronize(profile, DateTime.Now.AddMinutes(5));
            Assert.Equal(4, Convert.ToInt32(WorkItem(profile, key).Fields["Microsoft.VSTS.Common.Priority"]));
            Assert.DoesNotContain(SyncErrors(profile), e => (string)e["JiraIssueKey"] == key);
        }

        [Fact]
        public void TheSchedulerSkipsAProfileWhoseLicenceIsRefused()
        {
            var profile = Profile();
            standIns.Profiles.SetEnabled(profile, true);
            var key = standIns.NewIssue("DEMO", "Bug", "Licence check comes first", "High");
            standIns.Log.Clear();
            try
            {
                ((SchedulerService)standIns.Container.Resolve<ISchedulerService>()).ScheduleSynchronizerHandler(null, null);
            }
            finally
            {
                standIns.Profiles.SetEnabled(profile, false);
            }

            Assert.Contains(standIns.Log.GetEvents(), e => e.Level == log4net.Core.Level.Warn
                && e.RenderedMessage.Contains($"Synchronizing with Jira server {standIns.JiraUrl} not allowed - invalid license"));
            Assert.Null(jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(key, profile), profile));
            var saved = standIns.Profiles.Get(profile.Guid);
            Assert.True(saved.LastAttemptedScan > profile.LastAttemptedScan);
            Assert.Equal(profile.LastSuccessfulScan, saved.LastSuccessfulScan);
        }

        private SyncErrorController Controller(SyncProfile profile, params (string Name, string Value)[] parameters)
        {
            var controller = new SyncErrorController(standIns.Profiles, standIns.Container.Resolve<ITfsService>(), standIns.Container.Resolve<IApplicationSettingsService>());
            var values = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                values[parameter.Name] = parameter.Value;
            }
            controller.ControllerContext = new ControllerContext(new Http(values), new RouteData(), controller);
            return controller;
        }

        /// <summary>The errors as SyncErrorController.GetSyncErrors lists them.</summary>
        private JArray SyncErrors(SyncProfile profile)
        {
            var result = JObject.FromObject(Controller(profile).GetSyncErrors(profile.Guid.ToString()).Data,
                JsonSerializer.Create(new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            Assert.True((bool)result["Success"], (string)result["ErrorMessage"]);
            return (JArray)result["Data"];
        }

        private class Http : HttpContextBase
        {
            private readonly Request request;

            public Http(NameValueCollection parameters)
            {
                request = new Request(parameters);
            }

            public override HttpRequestBase Request => request;
        }

        private class Request : HttpRequestBase
        {
            private readonly NameValueCollection parameters;

            public Request(NameValueCollection parameters)
            {
                this.parameters = parameters;
            }

            public override NameValueCollection Params => parameters;
        }
    }
}
