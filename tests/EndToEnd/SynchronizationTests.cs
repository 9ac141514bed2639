using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.VisualStudio.Services.WebApi;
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
    /// Synchronization end to end: the periodic cycle as the scheduler runs it behind the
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

        /// <summary>A profile between DEMO and Alpha, through the object model or, hosted, REST: priorities mapped High 1, Medium 2, Low 3 into TFS, assignees by the user mapping.</summary>
        private SyncProfile Profile(bool hostedTfs = false)
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, hostedTfs);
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

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IssuesAndWorkItemsFollowEachOtherInATwoWayProfile(bool hostedTfs)
        {
            var profile = Profile(hostedTfs);
            var key = standIns.NewIssue("DEMO", "Bug", "Checkout times out", "High");
            standIns.Jira(HttpMethod.Put, "issue/" + key, new { fields = new { assignee = new { name = "jdoe" } } });

            Synchronize(profile);
            var item = WorkItem(profile, key);
            var assignee = item.Fields["System.AssignedTo"];
            Assert.Equal(("Bug", "Checkout times out", 1, "John Doe", "New", key),
                (item.TypeName, (string)item.Fields["System.Title"], Convert.ToInt32(item.Fields["Microsoft.VSTS.Common.Priority"]),
                 (assignee as IdentityRef)?.DisplayName ?? (string)assignee, item.State, (string)item.Fields["Custom.JiraIssue"]));

            standIns.Jira(HttpMethod.Post, $"issue/{key}/comment", new { body = "Happens at peak hours" });
            standIns.Attach(key, "trace.log", "timeout after 30 s");
            Synchronize(profile);
            item = WorkItem(profile, key);
            Assert.Contains(item.CommentCollection, c => c.Text.Contains("Happens at peak hours"));
            Assert.Equal("trace.log", item.AttachmentCollection.Single().Name);

            item.Fields["System.Title"] = "Checkout times out at peak hours";
            Save(profile, item);
            Synchronize(profile);
            Assert.Equal("Checkout times out at peak hours", (string)jira.GetIssue(key, profile)["fields"]["summary"]);
        }

        private void Save(SyncProfile profile, Connectors.Generic.Models.IItem item)
        {
            using (var context = standIns.Context(profile))
            {
                context.TfsConnector.GetItemsSink().Save(item, CancellationToken.None, null).Wait();
            }
        }

        /// <summary>
        /// An initial synchronization started as TfsController.StartInitialSynchronization starts it, its batches
        /// run as InitialSynchronize runs them, behind its licence check. The window ends a minute ahead (the page
        /// refuses that), because Jira compares it by the minute.
        /// </summary>
        private void InitialSynchronize(SyncProfile profile, bool jiraToTfs, InitialSynchronizationMode mode)
        {
            var service = standIns.Container.Resolve<IInitialSynchronizationService>();
            profile = standIns.Profiles.Get(profile.Guid);
            profile.InitializeInitialSyncProfile(jiraToTfs, !jiraToTfs, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), mode);
            service.SetJiraReadOnlyStatuses(profile.Guid, new System.Collections.Generic.List<string>());
            using (var context = standIns.Context(profile))
            {
                for (var batch = 0; batch < 50 && context.SyncProfile.IsInitialSyncInProgress; batch++)
                {
                    var phase = context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase
                        ? (jiraToTfs ? "RemoveCounterpartsOfJiraIssues" : "RemoveCounterpartsOfTfsWorkItems")
                        : (jiraToTfs ? "InitialSynchronizeJiraToTfs" : "InitialSynchronizeTfsToJira");
                    typeof(InitialSynchronizationService).GetMethod(phase, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { context, CancellationToken.None });
                }
            }
        }

        [Theory]
        [InlineData(true, InitialSynchronizationMode.Default)]
        [InlineData(true, InitialSynchronizationMode.ResyncUpdate)]
        [InlineData(true, InitialSynchronizationMode.ResyncCreate)]
        [InlineData(false, InitialSynchronizationMode.Default)]
        [InlineData(false, InitialSynchronizationMode.ResyncUpdate)]
        [InlineData(false, InitialSynchronizationMode.ResyncCreate)]
        public void AnInitialSynchronizationSkipsUpdatesOrRecreatesALinkedPairByItsMode(bool jiraToTfs, InitialSynchronizationMode mode)
        {
            var profile = Profile();
            var key = standIns.NewIssue("DEMO", "Bug", "Search is slow", "High");
            Synchronize(profile);
            var item = WorkItem(profile, key);
            if (jiraToTfs)
            {
                standIns.Jira(HttpMethod.Put, "issue/" + key, new { fields = new { summary = "Search is slow again" } });
            }
            else
            {
                item.Fields["System.Title"] = "Search is slow again";
                Save(profile, item);
            }

            InitialSynchronize(profile, jiraToTfs, mode);

            string title;
            bool sameLink;
            if (jiraToTfs)
            {
                var target = WorkItem(profile, key);
                (sameLink, title) = (target.Id == item.Id, (string)target.Fields["System.Title"]);
            }
            else
            {
                using (var context = standIns.Context(profile))
                {
                    var linkedKey = (string)context.TfsConnector.GetItemsSource().GetItem(item.Id, CancellationToken.None).Result.Fields["Custom.JiraIssue"];
                    (sameLink, title) = (linkedKey == key, (string)jira.GetIssue(linkedKey, profile)["fields"]["summary"]);
                }
            }
            Assert.Equal((mode != InitialSynchronizationMode.ResyncCreate, mode == InitialSynchronizationMode.Default ? "Search is slow" : "Search is slow again"), (sameLink, title));
        }

        /// <summary>A type mapping of Bug alone, with the TFS default given, and subtasks both ways by parent links.</summary>
        private SyncProfile OnlyBugs(SyncProfile profile, string tfsDefault)
        {
            var types = profile.FieldMappings.Single(m => m.IsWorkItemTypeMapping);
            standIns.Profiles.RemoveValueMappingFromMapping(profile, types, types.ValueMappings.Where(v => v.TfsValue != "Bug").Select(v => v.Id).ToArray());
            standIns.Profiles.SetMappingTfsDefault(profile, types, tfsDefault);
            profile = standIns.Profiles.Get(profile.Guid);
            profile.SubtaskSyncDirection = SubtaskSyncDirection.FromTFSToJIRA | SubtaskSyncDirection.FromJIRAToTFS;
            profile.TfsLinkTypeForSubtasks = "System.LinkTypes.Hierarchy";
            standIns.Profiles.Save(profile);
            return standIns.Profiles.Get(profile.Guid);
        }

        [Fact]
        public void ASubtaskChangedInTfsReachesJiraWhenUnmappedTypesAreSkipped()
        {
            var profile = OnlyBugs(Profile(), "-skip-");
            var parentKey = standIns.NewIssue("DEMO", "Bug", "Exports are empty", "High");
            var fields = new { project = new { key = "DEMO" }, issuetype = new { name = "Sub-task" }, parent = new { key = parentKey }, summary = "CSV export is empty", priority = new { name = "High" } };
            var subtaskKey = (string)standIns.Jira(HttpMethod.Post, "issue", new { fields })["key"];
            Synchronize(profile);
            var subtask = WorkItem(profile, subtaskKey);
            Assert.Equal("Task", subtask.TypeName);

            subtask.Fields["System.Title"] = "CSV export is empty for new users";
            Save(profile, subtask);
            Synchronize(profile);
            Assert.Equal("CSV export is empty for new users", (string)jira.GetIssue(subtaskKey, profile)["fields"]["summary"]);
        }

        [Fact]
        public void ASecondPassOfAnUnchangedChildKeepsItsJiraParentLink()
        {
            var profile = Profile();
            profile.HierarchySyncIsOn = true;
            profile.HierarchyUseEpicLinks = false;
            profile.HierarchyJiraLinkType = 10004;
            standIns.Profiles.Save(profile);
            var parentKey = standIns.NewIssue("DEMO", "Bug", "Payments fail", "High");
            var childKey = standIns.NewIssue("DEMO", "Bug", "Card payments fail", "High");
            Synchronize(profile);
            var child = WorkItem(profile, childKey);
            child.ItemsLinkCollection.AddParent(WorkItem(profile, parentKey).Id);
            Save(profile, child);
            Synchronize(profile);
            var link = (string)jira.GetIssue(childKey, profile)["fields"]["issuelinks"].Single()["id"];

            child = WorkItem(profile, childKey);
            child.Fields["System.Title"] = "Card payments fail at night";
            Save(profile, child);
            Synchronize(profile);
            var issue = jira.GetIssue(childKey, profile);
            Assert.Equal(("Card payments fail at night", link), ((string)issue["fields"]["summary"], (string)issue["fields"]["issuelinks"].Single()["id"]));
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
            controller.ControllerContext = new ControllerContext(new Context(values), new RouteData(), controller);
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
    }
}
