/*
 * Tests check-in scanning from both ends. GitServer answers the Git REST calls,
 * CheckinsScanningService scans its pushes, and CheckinsController returns the matches to the
 * add-on's encrypted form. Other tests cover issue-key extraction from comments and check-in
 * notes, the order of an upward push scan and how a raised start revision moves the scan position.
 * StandInCheckinsTests resolves the wired service from the shared StandIns container and scans its
 * TFVC changesets and Git pushes for Jira issues. In both classes a scan pass runs, then the
 * commit-detail fetch, and only then is anything queried.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Client;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Models.Git;
using synchronizer.Services;
using synchronizer.Tests.EndToEnd;
using Unity;
using Xunit;
using GitChange = synchronizer.Models.Git.Change;

namespace synchronizer.Tests.Checkins
{
    /// <summary>
    /// Check-ins scanning: a Git repository scanned by the scheduler's scan and served to the Jira
    /// add-on through the encrypted exchange; the key matching and the scan rules.
    /// </summary>
    public class CheckinsTests
    {
        /// <summary>
        /// One CryptoService does the service's and the tests' encoding, so keys, ciphertexts and
        /// the decoded answer all use the same scheme.
        /// </summary>
        private readonly CryptoService crypto = new CryptoService();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets an empty GitServer and
        /// sees only its own pushes.
        /// </summary>
        private readonly GitServer git = new GitServer();
        private readonly CheckinsScanningService service;

        public CheckinsTests()
        {
            new DatabaseTests(); // the shared test database and the settings service the password ciphering asks for
            // The same GitServer goes to the check-ins service and to its Git scanning service, so
            // pushes made in a test reach both the scan and the commit-detail fetch.
            service = new CheckinsScanningService
            {
                SyncProfileService = new SyncProfileService(), CryptoService = crypto, TfsGitClient = git,
                TfsGitScanningService = new TfsGitScanningService { TfsGitClient = git }
            };
        }

        /// <summary>
        /// Registers a check-ins configuration under a new Jira URL with one Git repository (start
        /// revision 1, scan size 100, at most 30 files), and returns the URL so the test can post
        /// the add-on's form for it.
        /// </summary>
        private string AddGitConfiguration(string key)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a URL no other
            // configuration in the service uses.
            var jiraUrl = $"http://jira-{Guid.NewGuid():N}.test";
            var guid = service.Add(new JiraCheckinsScanConfig { JiraUrl = jiraUrl, CryptoKey = key });
            // The repository is attached through the configuration guid that Add returned, turned
            // into its string form.
            service.AddTfsRepo(guid.ToString(), new TfsRepository
            {
                Guid = Guid.NewGuid(), Url = "http://tfs.test/tfs", UserName = "u", Password = "p", GitRepo = true, GitProject = "Alpha",
                GitRepoName = "web", GitRepoId = "r1", StartRevision = 1, ScanSize = 100, MaxScannedFiles = 30
            });
            return jiraUrl;
        }

        /// <summary>Posts the form the add-on posts: the Jira URL and the issue keys encrypted with the shared key (a random IV unless given).</summary>
        private JsonResult CallAddOn(string jiraUrl, string key, string plaintext, out int status, string iv = null)
        {
            // With no IV, Encode chooses one; with one, EncodeWithIV uses it, so the ciphertext is
            // the same on every run.
            var encoded = iv == null ? crypto.Encode(key, plaintext) : new Encoded { Iv = iv, Ciphertext = crypto.EncodeWithIV(key, iv, plaintext) };
            var form = new NameValueCollection { { "jira", jiraUrl }, { "data", JsonConvert.SerializeObject(new { ciphertext = encoded.Ciphertext, iv = encoded.Iv }) } };
            // The status is read from the context's Response after the action, because the error
            // paths set 400 there as well as putting an error in the JsonResult.
            var context = new Context(form);
            var controller = new CheckinsController(service, crypto, null, null, null);
            // The controller reads the "jira" and "data" form fields through this context's
            // request.
            controller.ControllerContext = new ControllerContext(context, new RouteData(), controller);
            var result = controller.GetIssueChangesets(CancellationToken.None);
            status = context.Response.StatusCode;
            return result;
        }

        [Fact]
        public void ScannedGitCommitsAreServedToTheAddOnForTheirIssue()
        {
            var key = crypto.GenerateKey("add-on password");
            var jiraUrl = AddGitConfiguration(key);
            var sha = git.Push("Fix rounding ALPHA-7");

            // The scan pass comes before the commit-detail fetch; the path asserted below comes
            // from FetchCommitDetails of the GitServer.
            service.MaybeRunAll();
            service.FetchCommitDetailsForAllRepositories();

            // The trailing slash shows that the configured URL is still found when the add-on adds
            // one. The answer is an Encoded that only the same key decodes, with the list nested
            // under changeSets twice.
            var result = CallAddOn(jiraUrl + "/", key, "ALPHA-7", out var status);
            Assert.Equal(200, status);
            var answer = JObject.Parse(crypto.Decode(key, (Encoded)result.Data));
            var changeSet = answer["changeSets"]["changeSets"].Single();
            Assert.Equal(sha, (string)changeSet["id"]);
            Assert.Equal("Fix rounding ALPHA-7", (string)changeSet["comment"]);
            Assert.Equal("/src/total.js", (string)changeSet["changes"]["changes"].Single()["path"]);
        }

        [Fact]
        public void AWrongKeyOrAnUnknownJiraUrlIsAnsweredWithTheError()
        {
            var jiraUrl = AddGitConfiguration(crypto.GenerateKey("add-on password"));

            // A fixed IV: a wrong key then fails the padding check every time, not by chance.
            var wrongKey = CallAddOn(jiraUrl, crypto.GenerateKey("other password"), "ALPHA-7", out var status, crypto.GenerateKey("iv"));
            // The wrong key makes the request fail with 400 and an error telling the user to check
            // the encryption password.
            Assert.Equal(400, status);
            Assert.Contains("encryption password is the same", JObject.FromObject(wrongKey.Data)["error"].ToString());

            // Here the key is right but no configuration has this URL, so the error is about the
            // missing Jira configuration.
            var unknown = CallAddOn("http://unknown.test", crypto.GenerateKey("add-on password"), "ALPHA-7", out status);
            Assert.Equal(400, status);
            Assert.Contains("not found in synchronizer configuration", JObject.FromObject(unknown.Data)["error"].ToString());
        }

        [Fact]
        public void IssueKeysAreFoundOnceInCommentsAndNotes()
        {
            // Worked case for the comment: ALPHA-1 appears twice but is counted once, A-2 is not
            // taken, and beta_x-7 is taken despite lower case and an underscore. The note field
            // adds BETA-3, giving ALPHA-1, BETA-3 and beta_x-7.
            var changeset = new ChangesetWrapper("ALPHA-1 fixes A-2 and ALPHA-1; see beta_x-7", 5, "jdoe", "jdoe", DateTime.UtcNow,
                new CheckinNote(new[] { new CheckinNoteFieldValue("Reviewer", "BETA-3") }), new AssociatedWorkItemInfo[0], new Microsoft.TeamFoundation.VersionControl.Client.Change[0]);

            var set = new TfsChangeSet(new TfsRepository { Guid = Guid.NewGuid(), MaxScannedFiles = 30 }, changeset);

            // Ordinal ordering puts upper-case letters before lower-case ones, so both lists come
            // out with ALPHA and BETA ahead of beta_x.
            Assert.Equal(new[] { "ALPHA-1", "BETA-3", "beta_x-7" }, set.IssueHits.Select(hit => hit.IssueKey).OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(new[] { "ALPHA", "BETA", "beta_x" }, set.ProjectHits.Select(hit => hit.ProjectKey).OrderBy(k => k, StringComparer.Ordinal));
        }

        [Fact]
        public void AnUpwardGitScanTakesOnlyNewerPushesOldestFirst()
        {
            // Pushes one hour before, one hour after and two hours after this time; only the last
            // two are newer.
            var since = new DateTime(2024, 2, 2, 12, 0, 0, DateTimeKind.Utc);
            git.Push("old", since.AddHours(-1));
            var first = git.Push("first", since.AddHours(1));
            var second = git.Push("second", since.AddHours(2));

            // GitServer lists pushes newest first, yet the result must hold first then second, so
            // the upward scan reverses them. The latest push date is since plus two hours.
            var result = new TfsGitScanningService { TfsGitClient = git }.ScanCommitsUpFromDate(new TfsRepository(), since);

            Assert.Equal(new[] { first, second }, result.Commits.Select(c => c.CommitId));
            Assert.Equal(since.AddHours(2), result.LatestRetrievedPushDateTime);
        }

        [Fact]
        public void ARepositoryRaisedToANewStartRevisionMovesItsScanPosition()
        {
            // Start revision 100 is above the last scanned revision 40, so the position jumps to
            // 100. A later start revision of 10 is below 100 and leaves it there.
            var repository = new TfsRepository { Guid = Guid.NewGuid(), StartRevision = 1, LastScannedRevision = 40 };

            repository.UpdateWith(new TfsRepository { Guid = Guid.NewGuid(), StartRevision = 100 });
            Assert.Equal(100, repository.LastScannedRevision);
            repository.UpdateWith(new TfsRepository { Guid = Guid.NewGuid(), StartRevision = 10 });
            Assert.Equal(100, repository.LastScannedRevision);
        }

        /// <summary>The Git REST answers of the server: pushes, each with one commit.</summary>
        private class GitServer : ITfsGitClient
        {
            /// <summary>
            /// Kept newest first because Push inserts at the front, and FetchPushesList returns
            /// pushes in that order.
            /// </summary>
            private readonly List<Push> pushes = new List<Push>();

            public string Push(string comment, DateTime? date = null)
            {
                // 32 hex digits plus eight letters gives 40 characters, the length of a hex SHA-1
                // commit id.
                var sha = Guid.NewGuid().ToString("N") + "abcdefgh";
                var when = date ?? DateTime.UtcNow.AddMinutes(-5);
                var commit = new Commit
                {
                    CommitId = sha, Comment = comment, Committer = new Commiter { Name = "John Doe", Date = when },
                    ChangeCounts = new Dictionary<string, int> { { "Edit", 1 } },
                    Changes = new[] { new GitChange { ChangeType = ChangeType.Edit, Item = new synchronizer.Models.Git.Item { Path = "/src/total.js" } } }
                };
                // The id is the count before inserting, plus one, so pushes get "1", "2" and so on
                // in the order they are made, each unique within this server.
                pushes.Insert(0, new Push { PushId = (pushes.Count + 1).ToString(), Date = when, Commits = new[] { commit } });
                return sha;
            }

            /// <summary>
            /// Both date bounds are inclusive and null means no bound. The limit is applied after
            /// filtering, so it keeps the newest matching pushes.
            /// </summary>
            public IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, DateTime? newerThan, DateTime? olderThan = null, int pushesLimit = int.MaxValue) =>
                pushes.Where(p => (newerThan == null || p.Date >= newerThan) && (olderThan == null || p.Date <= olderThan)).Take(pushesLimit).ToList();

            /// <summary>
            /// Single throws when no push has the id, so the scan may only ask for ids that
            /// FetchPushesList returned.
            /// </summary>
            public IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string pushId) => pushes.Single(p => p.PushId == pushId).Commits;

            /// <summary>
            /// Searches the commits of every push; every commit has the same single edit of
            /// /src/total.js.
            /// </summary>
            public Commit FetchCommitDetails(TfsRepository tfsRepository, string commitId) => pushes.SelectMany(p => p.Commits).Single(c => c.CommitId == commitId);

            public Commit FetchCommitDetails(TfsRepository tfsRepository, Commit commit) => FetchCommitDetails(tfsRepository, commit.CommitId);

            /// <summary>
            /// No repositories or branches are ever listed; the scans here use only pushes and
            /// commits.
            /// </summary>
            public IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository) => new Repository[0];

            public IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository) => new Branch[0];
        }
    }

    /// <summary>
    /// Check-ins scanned from the TFS stand-in (its TFVC changesets and git pushes) by the scanning
    /// service the program wires, and served for Jira issues.
    /// </summary>
    [Collection("StandIns")]
    public class StandInCheckinsTests
    {
        /// <summary>
        /// Shared by every class in the "StandIns" collection; xUnit runs such tests one after
        /// another, so its profiles and configurations carry over between tests.
        /// </summary>
        private readonly StandIns standIns;
        private readonly CheckinsScanningService service;

        public StandInCheckinsTests(StandIns standIns)
        {
            this.standIns = standIns;
            // Cast to the concrete service, whose private _lastScan field Scan resets by
            // reflection.
            service = (CheckinsScanningService)standIns.Container.Resolve<ICheckinsScanningService>();
        }

        /// <summary>A check-ins configuration for the Jira URL with the TFVC repository of the profile's collection.</summary>
        private JiraCheckinsScanConfig Configuration(string jiraUrl, SyncProfile profile)
        {
            var guid = service.Add(new JiraCheckinsScanConfig { JiraUrl = jiraUrl, CryptoKey = new CryptoService().GenerateKey("add-on password") });
            // The configuration is looked up again after the copy so the returned object includes
            // the copied TFVC repository.
            service.AddTfsRepoCopiedFrom(service.FindFor(guid.ToString()), profile, false);
            return service.FindFor(guid.ToString());
        }

        /// <summary>A scan pass of the scheduler, as if the minute since the last pass were over.</summary>
        private void Scan()
        {
            // Setting _lastScan to DateTime.MinValue means MaybeRunAll always sees the interval as
            // over and really scans.
            typeof(CheckinsScanningService).GetField("_lastScan", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, DateTime.MinValue);
            service.MaybeRunAll();
            service.FetchCommitDetailsForAllRepositories();
        }

        /// <summary>The ids of the check-ins served for the issue keys, as Checkins/GetIssueChangesetsAuthorized serves them.</summary>
        private IEnumerable<string> ChangesetIds(string jiraUrl, string keys, bool associated)
        {
            // Result blocks until the task ends, and the answer is serialized to JSON to read the
            // nested id list.
            object answer = service.GetChangesetsForIssues(jiraUrl, keys, associated, CancellationToken.None).Result;
            return JObject.FromObject(answer)["changeSets"]["changeSets"].Select(c => (string)c["id"]);
        }

        [Fact]
        public void TheObjectModelGivesTheChangesetLinkedToTheWorkItemOfAnIssue()
        {
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            Configuration(standIns.JiraUrl, profile);
            Scan();
            string key;
            using (var context = standIns.Context(profile))
            {
                // A task of its own linked to changeset 3, as seed work item 2 is (other tests' synchronizations may
                // remove that one); synchronized, it gets an issue.
                var operations = new object[]
                {
                    new { op = "add", path = "/fields/System.Title", value = "Payment form" },
                    new { op = "add", path = "/relations/-", value = new { rel = "ArtifactLink", url = "vstfs:///VersionControl/Changeset/3", attributes = new { name = "Fixed in Changeset" } } }
                };
                // A JSON-patch POST creates the work item; its id comes from the answer and is
                // used to load the item through the profile's connector.
                var id = (int)standIns.Tfs(HttpMethod.Post, "DefaultCollection/Alpha/_apis/wit/workitems/$Task", operations)["id"];
                var item = context.TfsConnector.GetItemsSource().GetItem(id, CancellationToken.None).Result;
                // The issue created from the work item gives the key the check-ins are then asked
                // for.
                key = standIns.Container.Resolve<IJiraService>().CreateJiraIssueFromTfs(item, true, out _, context, CancellationToken.None);
            }
            // The profile is enabled only for the query, and finally disables it even when the
            // assertion fails, so later tests in the shared collection find it disabled.
            standIns.Profiles.SetEnabled(profile, true);
            try
            {
                // With associated set, changeset 3 is found through the work item's link, not by
                // an issue key in its comment.
                Assert.Equal(new[] { "3" }, ChangesetIds(standIns.JiraUrl, key, true));
            }
            finally
            {
                standIns.Profiles.SetEnabled(profile, false);
            }
        }

        [Fact]
        public void CheckinsOfSeveralIssuesComeNewestFirst()
        {
            // A new Jira URL keeps this configuration apart from others that tests in the
            // collection added earlier.
            var jiraUrl = $"http://jira-{Guid.NewGuid():N}.test";
            var profile = standIns.NewProfile("DEMO", StandIns.AlphaProjectId, false);
            // A Git repository with a start date is added next to the copied TFVC one, so a single
            // scan gathers both changesets and commits.
            service.AddTfsRepo(Configuration(jiraUrl, profile).Guid.ToString(), new TfsRepository
            {
                Guid = Guid.NewGuid(), Url = standIns.TfsUrl, UserName = "admin", Password = "admin", Domain = "FABRIKAM", GitRepo = true, GitProject = "Alpha",
                GitRepoName = "alpha-web", StartRevision = 1, ScanSize = 100, MaxScannedFiles = 30, GitStartDate = new DateTime(2024, 1, 1)
            });
            Scan();

            // Changeset 3 (2024-01-12) and commit 9c1185a (2024-02-01) name ALPHA-2.
            Assert.Equal(new[] { "9c1185a5c5e9fc54612808977ee8f548b2258d31", "3" }, ChangesetIds(jiraUrl, "ALPHA-2,DEMO-1", false));
        }
    }
}
