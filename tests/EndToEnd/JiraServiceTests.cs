using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using System.Web.Routing;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Services;
using Unity;
using Xunit;

namespace synchronizer.Tests.EndToEnd
{
    /// <summary>JiraService against the Jira stand-in, with work items of the TFS stand-in as the source.</summary>
    [Collection("StandIns")]
    public class JiraServiceTests
    {
        private readonly StandIns standIns;
        private readonly IJiraService jira;

        public JiraServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
            jira = standIns.Container.Resolve<IJiraService>();
        }

        [Fact]
        public void CreatesReadsUpdatesCommentsAndTransitionsAnIssue()
        {
            // Maps Jira status to TFS System.State with value mapping (mode 2), pairing Jira
            // "Open" with TFS "To Do".
            var profile = standIns.Map(standIns.NewProfile("OPS", StandIns.BetaProjectId, false), "###TFS4JIRA###.JIRA.Status", "System.State", 2, 3, "Open", "To Do");
            using (var context = standIns.Context(profile))
            {
                var items = context.TfsConnector.GetItemsSource();
                var item = items.CreateItem("Task", context.TfsConnector.GetProjectsSource().GetProjectById(profile.TfsProject), CancellationToken.None).Result;
                item.Fields["System.Title"] = "Renew the licence";
                // The work item is saved before the issue is made, so it already has the Id the
                // issue must point back to.
                context.TfsConnector.GetItemsSink().Save(item, CancellationToken.None, null).Wait();

                var key = jira.CreateJiraIssueFromTfs(item, true, out _, context, CancellationToken.None);
                var issue = jira.GetIssue(key, profile);
                Assert.Equal("Renew the licence", (string)issue["fields"]["summary"]);
                Assert.Equal("Task", (string)issue["fields"]["issuetype"]["name"]);
                Assert.Equal(item.Id.ToString(), jira.GetTfsWorkItemIdFromIssue(issue, profile));

                // Reloaded, because creating the issue writes its key into the profile's TFS link
                // field, Custom.JiraIssue.
                item = items.GetItem(item.Id, CancellationToken.None).Result;
                Assert.Equal(key, item.Fields["Custom.JiraIssue"]);
                item.Fields["System.Title"] = "Renew the licence today";
                item.Fields["System.State"] = "In Progress";
                context.TfsConnector.GetItemsSink().Save(item, CancellationToken.None, null).Wait();
                // Saved first and then reloaded, so UpdateIssue sees the new title and state. The
                // state must come out as the Jira status "In Progress".
                jira.UpdateIssue(items.GetItem(item.Id, CancellationToken.None).Result, context);
                var commentId = jira.AddComment(key, "Renewal <b>ordered</b>", " (from TFS)", profile);

                issue = jira.GetIssue(key, profile);
                Assert.Equal("Renew the licence today", (string)issue["fields"]["summary"]);
                Assert.Equal("In Progress", (string)issue["fields"]["status"]["name"]);
                var comment = issue["fields"]["comment"]["comments"].Single(c => (int)c["id"] == commentId);
                // The comment body keeps its HTML as sent, with the suffix appended directly.
                Assert.Equal("Renewal <b>ordered</b> (from TFS)", (string)comment["body"]);
            }
        }

        [Fact]
        public void SprintsComeFromTheCacheUntilItIsCleared()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            var sprints = standIns.Container.Resolve<JiraSprintsService>();
            // The first call fills the sprint cache. Clearing the log leaves only the second
            // call's events to check.
            sprints.GetAllGhSprints(profile);
            standIns.Log.Clear();

            Assert.Equal(3, sprints.GetAllGhSprints(profile).Count);
            Assert.Contains(standIns.Log.GetEvents(), e => e.RenderedMessage.StartsWith("Getting sprints from cache"));

            var tfs = standIns.Container.Resolve<TfsController>();
            // The controller action runs on the test HTTP context, whose posted form carries the
            // profile's guid.
            tfs.ControllerContext = new ControllerContext(new Context(new NameValueCollection { { "guid", profile.Guid.ToString() } }), new RouteData(), tfs);
            tfs.ClearJiraSprintsCache();
            standIns.Log.Clear();
            sprints.GetAllGhSprints(profile);
            Assert.Contains(standIns.Log.GetEvents(), e => e.RenderedMessage.StartsWith("Retrieving sprints from JIRA"));
        }

        [Fact]
        public void FieldMetadataIsFetchedOnceWithinItsFiveMinutes()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            // Cleared first, so metadata cached by an earlier test on the same profile cannot hide
            // the fetch.
            jira.ClearFieldsMetadataCache(profile);
            standIns.Log.Clear();

            jira.GetCachedFieldsMetadata(profile);
            jira.GetCachedFieldsMetadata(profile);
            // Two calls inside the cache period must log the fetch exactly once.
            Assert.Single(standIns.Log.GetEvents(), e => e.RenderedMessage == "Fetching new FieldsMetadata");
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            // An unsaved profile with the right user but a wrong password. Both the issue read and
            // the connection test must throw HttpUnauthorizedException.
            var profile = new SyncProfile { JiraUrl = standIns.JiraUrl, JiraUser = "admin" };
            profile.JiraPassword = "wrong";

            Assert.Throws<HttpUnauthorizedException>(() => jira.GetIssue("OPS-1", profile));
            Assert.Throws<HttpUnauthorizedException>(() => jira.TestConnection(standIns.JiraUrl, "admin", "wrong"));
        }
    }
}
