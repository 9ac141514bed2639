using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json.Linq;
using synchronizer.App_Start;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Tests.EndToEnd;
using synchronizer.Tfs4jira2.Models;
using synchronizer.Unity;
using Unity;
using Xunit;
using MvcProfilesController = synchronizer.Controllers.ProfilesController;
using Status = synchronizer.Tfs4jira2.Models.HealthCheckResult.HealtCheckStatus;

namespace synchronizer.Tests.Mappings
{
    /// <summary>
    /// The mapping APIs of a profile on the stand-ins, called on their routes through a
    /// Web API server configured as the program configures it (WebApiConfig, attribute routes,
    /// controllers from the container), and the health check of the profile.
    /// </summary>
    [Collection("StandIns")]
    public class MappingsTests
    {
        private readonly StandIns standIns;
        private readonly HttpClient api;

        public MappingsTests(StandIns standIns)
        {
            this.standIns = standIns;
            var configuration = new HttpConfiguration();
            WebApiConfig.Register(configuration);
            configuration.MapHttpAttributeRoutes();
            configuration.DependencyResolver = new UnityDependencyResolver(standIns.Container);
            configuration.EnsureInitialized();
            // Never disposed: disposing the configuration disposes its resolver, and with it the shared container.
            api = new HttpClient(new HttpServer(configuration)) { BaseAddress = new Uri("http://localhost/api/profiles/") };
        }

        /// <summary>A request on an API route; null expected means any success status.</summary>
        private JToken Call(HttpMethod method, string path, object body = null, HttpStatusCode? expected = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            using (var response = api.SendAsync(request).Result)
            {
                var text = response.Content == null ? "" : response.Content.ReadAsStringAsync().Result;
                Assert.True(expected == null ? response.IsSuccessStatusCode : response.StatusCode == expected, $"{method} {path}: {(int)response.StatusCode} {text}");
                return text.Length == 0 ? null : JToken.Parse(text);
            }
        }

        private List<HealthCheckResultGroup> HealthCheck(SyncProfile profile)
        {
            return (List<HealthCheckResultGroup>)standIns.Container.Resolve<MvcProfilesController>().HealthCheck(profile.Guid.ToString()).Data;
        }

        /// <summary>TfsController as the pages call it, with the form they post.</summary>
        private TfsController Tfs(NameValueCollection form)
        {
            var tfs = standIns.Container.Resolve<TfsController>();
            tfs.ControllerContext = new ControllerContext(new Context(form), new RouteData(), tfs);
            return tfs;
        }

        /// <summary>The TFS side of a field mapping as the mapping dialog reads it (Tfs/GetMapping).</summary>
        private JToken TfsFieldMeta(SyncProfile profile, FieldMapping mapping)
        {
            var form = new NameValueCollection { { "guid", profile.Guid.ToString() }, { "mappingid", mapping.Id.ToString() } };
            var result = JObject.FromObject(Tfs(form).GetMapping(CancellationToken.None).Data);
            Assert.True((bool)result["success"], (string)result["error"]);
            return result["data"]["tfsFieldMeta"];
        }

        [Fact]
        public void RestAreaValuesReadAsTheWorkItemsHoldThem()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, true);
            var mapping = standIns.Profiles.AddMapping(profile, "components", "System.AreaPath", CancellationToken.None);

            Assert.Equal(new[] { @"Alpha\Backend", @"Alpha\Frontend" }, TfsFieldMeta(profile, mapping)["AllowedValues"].Select(v => (string)v["Value"]));
        }

        [Fact]
        public void TheObjectModelOffersRaiseErrorOnce()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);

            var options = TfsFieldMeta(profile, profile.FieldMappings.Single(m => m.TfsField == "System.State"))["AllowedDefaultValuesWithLabels"];
            Assert.Single(options, o => (string)o["Value"] == "-error-");
        }

        [Fact]
        public void HierarchySettingsAreSavedAndReadBack()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            var path = $"{profile.Guid}/mappings/hierarchy";

            Call(HttpMethod.Post, path, new { Enabled = true, UseEpicLinks = true, JiraLinkId = 10000, JiraLinkIsInverted = true });

            var read = Call(HttpMethod.Get, path);
            Assert.Equal(new JObject { ["Enabled"] = true, ["UseEpicLinks"] = true, ["JiraLinkId"] = 10000, ["JiraLinkIsInverted"] = true, ["JiraLinkTitle"] = null },
                read["hierarchyConfiguration"], JToken.EqualityComparer);
            Assert.NotEmpty(read["allJiraLinkTypeWithLabels"]);
        }

        [Fact]
        public void ALinkTypeMappingIsAddedListedAndDeleted()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            var path = $"{profile.Guid}/mappings/links";
            var available = Call(HttpMethod.Get, path + "/availableValues");
            Assert.NotEmpty(available["jiraLinkTypes"]);
            Assert.NotEmpty(available["tfsItemsLinkTypes"]);

            var added = Call(HttpMethod.Post, path + "/values", new { JiraLinkType = 10003, TfsLinkType = "System.LinkTypes.Related", IsLinkDirectionInverted = true });
            var listed = Call(HttpMethod.Get, path)["LinkTypesMappings"].Single(m => (int)m["Id"] == (int)added["Id"]);
            Assert.Equal(10003, (int)listed["JiraLinkType"]);
            Assert.Equal("System.LinkTypes.Related", (string)listed["TfsLinkType"]);
            Assert.True((bool)listed["IsLinkDirectionInverted"]);

            Call(HttpMethod.Delete, $"{path}/values/{added["Id"]}");
            Assert.DoesNotContain(Call(HttpMethod.Get, path)["LinkTypesMappings"], m => (int)m["Id"] == (int)added["Id"]);
        }

        [Fact]
        public void AUserMappingIsAddedListedItsDefaultsSetAndDeleted()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            var path = $"{profile.Guid}/mappings/users";

            var added = Call(HttpMethod.Post, path, new { JiraUserKey = "admin", JiraUserValue = "Admin User", TfsUserKey = "Admin User" });
            var listed = Call(HttpMethod.Get, path);
            var mapping = listed["userMappings"].Single(m => (int)m["Id"] == (int)added["Id"]);
            Assert.Equal("admin", (string)mapping["JiraUserKey"]);
            Assert.Equal("Admin User", (string)mapping["TfsUserValue"]);
            Assert.Contains(listed["availableJiraUsers"], u => (string)u["Key"] == "jdoe" && (string)u["Value"] == "John Doe");
            Assert.NotEmpty(listed["availableTfsUsers"]);

            Call(HttpMethod.Put, path + "/defaults", new { JiraUserKey = "-error-", TfsUserKey = "Admin User" });
            var defaults = Call(HttpMethod.Get, path + "/defaults")["defaults"];
            Assert.Equal("Raise error", (string)defaults["JiraUserValue"]);
            Assert.Equal("Admin User", (string)defaults["TfsUserKey"]);

            Assert.True((bool)Call(HttpMethod.Delete, $"{path}/{added["Id"]}"));
            Assert.DoesNotContain(Call(HttpMethod.Get, path)["userMappings"], m => (int)m["Id"] == (int)added["Id"]);
        }

        [Fact]
        public void TheHealthCheckReportsJiraAndTfsReachable()
        {
            var groups = HealthCheck(standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false));

            Assert.Equal(new[] { "Jira connection", "Jira user account", "TFS connection", "TFS user credentials" }, groups.Select(g => g.Name));
            Assert.All(groups, g => Assert.Equal(Status.Ok, g.Status));
        }

        [Fact]
        public void AProfileMadeOnTheOnePageFormWithoutAReporterPassesItsDetailsAndTakesUserMappings()
        {
            var form = new NameValueCollection
            {
                { "name", "one page" }, { "interval", "60" }, { "jiraurl", standIns.JiraUrl }, { "jirauser", "admin" }, { "jirapassword", "admin" },
                { "jiraproject", "DEMO" }, { "jiratfscfid", "customfield_10100" }, { "tfsurl", standIns.TfsUrl }, { "tfsuser", "admin" },
                { "tfsdomain", "FABRIKAM" }, { "tfspassword", "admin" }, { "tfscollectionid", StandIns.TfsCollectionId },
                { "tfsproject", StandIns.AlphaProjectId }, { "tfsjiracfname", "Custom.JiraIssue" }, { "hostedtfs", "false" }, { "tfsjirareporter", "" }
            };
            var created = JObject.FromObject(Tfs(form).AddNewSyncProfile(CancellationToken.None).Data);
            Assert.True((bool)created["success"], (string)created["error"]);
            var guid = (string)created["guid"];

            var details = JObject.FromObject(Tfs(new NameValueCollection { { "guid", guid } }).GetProfileDetails(CancellationToken.None).Data);
            Assert.True((bool)details["success"], (string)details["error"]);
            Call(HttpMethod.Post, guid + "/mappings/users", new { JiraUserKey = "jdoe", JiraUserValue = "John Doe", TfsUserKey = "John Doe", TfsUserValue = "John Doe" });
        }

        [Fact]
        public void TheProfilePageOfAnUnknownProfileSaysSo()
        {
            var page = (ViewResult)Tfs(new NameValueCollection()).Index(Guid.NewGuid().ToString(), CancellationToken.None);
            Assert.Equal("Profile not found", ((Models.SyncProfileErrorModel)page.Model).Error);
        }

        [Fact]
        public void DuplicateAndUnknownLinkMappingsAndUnknownProfilesAreRefused()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            var links = $"{profile.Guid}/mappings/links/values";
            Call(HttpMethod.Post, links, new { JiraLinkType = 10000, TfsLinkType = "System.LinkTypes.Hierarchy" });

            var conflict = Call(HttpMethod.Post, links, new { JiraLinkType = 10000, TfsLinkType = "System.LinkTypes.Related" }, HttpStatusCode.Conflict);
            Assert.Contains("already mapped", (string)conflict["message"]);
            Call(HttpMethod.Delete, links + "/" + int.MaxValue, expected: HttpStatusCode.NotFound);

            var unknown = Guid.NewGuid();
            var notFound = Call(HttpMethod.Get, $"{unknown}/mappings/links", expected: HttpStatusCode.NotFound);
            Assert.Equal($"Synchronization profile with guid {unknown} not found", (string)notFound["message"]);
            Call(HttpMethod.Post, $"{unknown}/mappings/hierarchy", new { Enabled = true }, HttpStatusCode.NotFound);
            Call(HttpMethod.Get, $"{unknown}/mappings/users", expected: HttpStatusCode.BadRequest);
        }

        [Fact]
        public void TheHealthCheckReportsAProfileOnADeadPortUnreachable()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var deadUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            profile.JiraUrl = deadUrl;
            profile.TfsUrl = deadUrl + "/tfs";
            standIns.Profiles.Save(profile);

            var groups = HealthCheck(profile);

            Assert.Equal(new[] { "Jira connection", "TFS connection" }, groups.Select(g => g.Name));
            Assert.All(groups, g => Assert.Equal(Status.Error, g.Status));
        }
    }
}
