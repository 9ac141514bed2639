using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Configuration.Services;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using Unity;
using Xunit;

namespace synchronizer.Tests.EndToEnd
{
    /// <summary>
    /// TfsService against the TFS stand-in through the REST connector (HostedTfs) and the
    /// SOAP object model: a Jira issue with a comment, an attachment and links to two synchronized
    /// issues becomes a work item with all of them, a link removed in Jira is removed from it, and
    /// a later change of the issue updates it. The projects of a collection as the profile page
    /// lists them.
    /// </summary>
    [Collection("StandIns")]
    public class TfsServiceTests
    {
        private readonly StandIns standIns;

        public TfsServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CreatesReadsUpdatesCommentsLinksAndAttachesToAWorkItem(bool hostedTfs)
        {
            var profile = standIns.NewProfile("DEMO", StandIns.BetaProjectId, hostedTfs);
            standIns.Container.Resolve<ItemsLinkingConfigurationService>()
                .AddLinksTypeMapping(profile, new ItemsLinkTypesMapping { JiraLinkType = 10003, TfsLinkType = "System.LinkTypes.Related" });
            var tfs = standIns.Container.Resolve<ITfsService>();
            var synchronization = standIns.Container.Resolve<ISynchronizationService>();
            using (var context = standIns.Context(profile))
            {
                var target = synchronization.SynchronizeIssue(standIns.NewIssue("DEMO", "Bug", "Printer jams"), context, out _, CancellationToken.None);
                var secondTarget = synchronization.SynchronizeIssue(standIns.NewIssue("DEMO", "Bug", "Scanner jams"), context, out _, CancellationToken.None);
                var key = standIns.NewIssue("DEMO", "Bug", "Invoice prints blank");
                standIns.Jira(HttpMethod.Post, $"issue/{key}/comment", new { body = "Seen on the second printer" });
                standIns.Attach(key, "invoice.txt", "blank page");
                standIns.Jira(HttpMethod.Post, "issueLink", new { type = new { name = "Relates" }, inwardIssue = new { key }, outwardIssue = new { key = target.Fields["Custom.JiraIssue"] } });
                standIns.Jira(HttpMethod.Post, "issueLink", new { type = new { name = "Relates" }, inwardIssue = new { key }, outwardIssue = new { key = secondTarget.Fields["Custom.JiraIssue"] } });

                var created = synchronization.SynchronizeIssue(key, context, out _, CancellationToken.None);
                var item = context.TfsConnector.GetItemsSource().GetItem(created.Id, CancellationToken.None).Result;
                Assert.Equal("Invoice prints blank", item.Fields["System.Title"]);
                Assert.Equal(key, item.Fields["Custom.JiraIssue"]);
                Assert.Contains(item.CommentCollection, c => c.Text.Contains("Seen on the second printer"));
                Assert.Equal("invoice.txt", item.AttachmentCollection.Single().Name);
                Assert.Equal(new[] { target.Id, secondTarget.Id }, item.ItemsLinkCollection.Select(link => link.DestinationItemId).OrderBy(id => id));

                // A link removed in Jira is removed from the work item.
                var secondLink = standIns.Container.Resolve<IJiraService>().GetIssue(key, profile)["fields"]["issuelinks"]
                    .Single(link => (string)link["outwardIssue"]["key"] == (string)secondTarget.Fields["Custom.JiraIssue"]);
                standIns.Jira(HttpMethod.Delete, "issueLink/" + secondLink["id"]);
                new LinksSynchronizer(context, new JiraSource(context.SynchronizationProfile)).Synchronize(context, key, item, SynchronizationDirection.JiraToTfs, CancellationToken.None).Wait();
                item = context.TfsConnector.GetItemsSource().GetItem(created.Id, CancellationToken.None).Result;
                Assert.Equal(target.Id, item.ItemsLinkCollection.Single().DestinationItemId);

                standIns.Jira(HttpMethod.Put, "issue/" + key, new { fields = new { summary = "Invoice prints blank pages" } });
                tfs.UpdateWorkItem(standIns.Container.Resolve<IJiraService>().GetIssue(key, profile), context, new List<System.Tuple<string, int>>(), CancellationToken.None).Wait();
                item = context.TfsConnector.GetItemsSource().GetItem(created.Id, CancellationToken.None).Result;
                Assert.Equal("Invoice prints blank pages", item.Fields["System.Title"]);
                Assert.True(item.Revision > created.Revision);
            }
        }

        [Fact]
        public void TheProjectsOfACollectionAreListedAndAWrongPasswordIsAnError()
        {
            JObject Projects(string password)
            {
                var tfs = standIns.Container.Resolve<TfsController>();
                var form = new NameValueCollection
                {
                    { "hostedtfs", "false" }, { "url", standIns.TfsUrl }, { "user", "admin" }, { "domain", "FABRIKAM" },
                    { "password", password }, { "collection", StandIns.TfsCollectionId }
                };
                tfs.ControllerContext = new ControllerContext(new Context(form), new RouteData(), tfs);
                return JObject.FromObject(tfs.GetTfsProjects().Data);
            }

            Assert.Contains("Alpha", Projects("admin")["data"]["projects"].Select(project => (string)project["Value"]));
            var refused = Projects("wrong");
            Assert.False((bool)refused["success"]);
            Assert.NotEmpty((string)refused["error"]);
        }
    }
}
