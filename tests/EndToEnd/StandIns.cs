using System;
using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;
using log4net.Appender;
using log4net.Config;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Repositories;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using synchronizer.Unity;
using Unity;
using Xunit;

namespace synchronizer.Tests.EndToEnd
{
    /// <summary>
    /// Binds the collection name to this fixture. Every class marked [Collection("StandIns")]
    /// receives the same instance through its constructor.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// The Jira and TFS stand-in servers (stubs/JiraServer, stubs/TfsServer), started from their
    /// built dlls on free loopback ports with fresh seed data, and the services wired as the
    /// program wires them (UnityConfigurator) on the shared test database.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string TfsCollectionId = "8d3f6a2e-0c4b-4f2e-9b1a-00000000c001";
        public const string AlphaProjectId = "2a1b0c9d-8e7f-4a6b-9c5d-00000000a001";
        public const string BetaProjectId = "2a1b0c9d-8e7f-4a6b-9c5d-00000000a002";

        /// <summary>
        /// Handles kept so Dispose can kill both servers.
        /// </summary>
        private readonly Process jira;
        private readonly Process tfs;

        public string JiraUrl { get; }

        public string TfsUrl { get; }

        public IUnityContainer Container { get; }

        public SyncProfileService Profiles { get; }

        /// <summary>All log events of the run (the program logs through log4net).</summary>
        public MemoryAppender Log { get; }

        /// <summary>
        /// Forwards section reads and refreshes to the wrapped configuration system and reports
        /// SupportsUserConfig as true.
        /// </summary>
        private class WritableSettings : IInternalConfigSystem
        {
            /// <summary>
            /// The configuration system that was in place before the wrapper replaced it.
            /// </summary>
            public IInternalConfigSystem Inner;

            public object GetSection(string name) => Inner.GetSection(name);

            public void RefreshConfig(string name) => Inner.RefreshConfig(name);

            public bool SupportsUserConfig => true;
        }

        public StandIns()
        {
            // Runs the one-time database setup, so the container's services use the same temporary
            // database as DatabaseTests; the instance itself is discarded.
            new DatabaseTests();
            // SourceDirectory is this source file's folder at compile time, so
            // tests/EndToEnd/../../stubs resolves to the stubs folder of the source tree, whatever
            // the working directory.
            var stubs = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "stubs"));
            var jiraPort = FreePort();
            var tfsPort = FreePort();
            // Each server is given its seed file, so every run starts from the same data.
            jira = Start(stubs, "JiraServer", $"--port {jiraPort} --data \"{stubs}/JiraServer/seed.json\"");
            tfs = Start(stubs, "TfsServer", $"--port {tfsPort} --data \"{stubs}/TfsServer/tfs-data.json\"");
            // Once the processes exist, any failure kills them before rethrowing. A constructor
            // that throws leaves no fixture for xUnit to dispose.
            try
            {
                JiraUrl = $"http://127.0.0.1:{jiraPort}";
                TfsUrl = $"http://127.0.0.1:{tfsPort}/tfs";
                // Any HTTP answer from these endpoints counts as the server being ready.
                WaitForAnswer(JiraUrl + "/rest/api/2/serverInfo");
                WaitForAnswer(TfsUrl + "/_apis/projectCollections");
                Log = new MemoryAppender();
                // Attaches the memory appender to the root logger, so tests read the program's log
                // events from Log.
                BasicConfigurator.Configure(Log);
                // TfsService.configured() writes the client cache root into the web application's
                // settings: outside a web host Mono has no application path, and its settings are a
                // read-only copy. Give the test domain both, as a host would.
                AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
                // Swaps ConfigurationManager's private static configSystem for a wrapper around
                // the current one.
                var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
                configSystem.SetValue(null, new WritableSettings { Inner = (IInternalConfigSystem)configSystem.GetValue(null) });
                // Built only after logging and configuration are in place, so the services it
                // creates use them.
                Container = UnityConfigurator.GetContainer();
                Profiles = (SyncProfileService)Container.Resolve<ISyncProfileService>();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The compiler fills in the caller's file path, so the default argument must not be
        /// passed.
        /// </summary>
        private static string SourceDirectory([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        /// <summary>
        /// Port 0 lets the OS choose a free loopback port. The listener is stopped at once so the
        /// server can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(string stubs, string name, string arguments)
        {
            var dll = Path.Combine(stubs, name, "bin", "Debug", "net10.0", name + ".dll");
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)
                }
            };
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Tries up to 150 times, 200 ms apart (about 30 seconds plus request time). Any HTTP
        /// response, even an error status, ends the wait; only exceptions such as a refused
        /// connection cause a retry.
        /// </summary>
        private static void WaitForAnswer(string url)
        {
            using (var client = new HttpClient())
            {
                for (var i = 0; i < 150; i++)
                {
                    try
                    {
                        client.GetAsync(url).Result.Dispose();
                        return;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
            throw new TimeoutException("Stand-in server did not answer at " + url);
        }

        /// <summary>A call to the Jira stand-in as a Jira user would make it (admin/admin).</summary>
        public JToken Jira(HttpMethod method, string path, object body = null) => Call(method, JiraUrl + "/rest/api/2/" + path, body);

        /// <summary>A call to the TFS stand-in's REST API as a TFS user would make it (admin/admin).</summary>
        public JToken Tfs(HttpMethod method, string path, object body = null) => Call(method, TfsUrl + "/" + path, body);

        /// <summary>
        /// HttpContent bodies, such as multipart uploads, are sent as they are; any other non-null
        /// body is serialized to JSON. A non-success status fails the test with method, URL, status
        /// and response text.
        /// </summary>
        private static JToken Call(HttpMethod method, string url, object body)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(method, url))
            {
                // Basic authentication with admin:admin on every call.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:admin")));
                // Sent on every call, uploads included.
                request.Headers.Add("X-Atlassian-Token", "nocheck");
                if (body is HttpContent content)
                {
                    request.Content = content;
                }
                else if (body != null)
                {
                    request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
                }
                using (var response = client.SendAsync(request).Result)
                {
                    var text = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
                    // An empty response body gives null instead of a parse error.
                    return text.Length == 0 ? null : JToken.Parse(text);
                }
            }
        }

        /// <summary>
        /// A saved profile between a Jira project and a TFS project of DefaultCollection, with the
        /// default mappings the profile wizard adds (type, state, summary, description, ...), users
        /// mapped jdoe = John Doe and unmapped users left empty.
        /// </summary>
        public SyncProfile NewProfile(string jiraProject, string tfsProjectId, bool hostedTfs)
        {
            // The name ends in " rest" or " soap" depending on hostedTfs. The last successful scan
            // is set 5 seconds ago and the last attempted scan an hour ago.
            var profile = new SyncProfile(Guid.NewGuid())
            {
                Name = "e2e " + jiraProject + (hostedTfs ? " rest" : " soap"), JiraUrl = JiraUrl, JiraUser = "admin", JiraProject = jiraProject,
                JiraTfsCustomFieldId = "customfield_10100", TfsUrl = TfsUrl, TfsUser = "admin", TfsDomain = "FABRIKAM", TfsCollection = TfsCollectionId,
                TfsProject = tfsProjectId, TfsJiraCustomFieldName = "Custom.JiraIssue", HostedTfs = hostedTfs, SyncDirection = 3, SyncInterval = 60,
                CommentSyncDirection = 3, AttachmentMappingMode = 3, LastSuccessfulScan = DateTime.Now.AddSeconds(-5), LastAttemptedScan = DateTime.Now.AddHours(-1)
            };
            profile.JiraPassword = "admin";
            profile.TfsPassword = "admin";
            // Must come before the next lines, which read UserMappingsConfigurationId.Value and
            // would throw if no configuration id had been set.
            Profiles.CreateUserMappingsConfigurationIfNeeded(profile);
            var users = new UserMappingsConfigurationRepository();
            var userConfiguration = users.GetById(profile.UserMappingsConfigurationId.Value);
            // Users without a mapping fall back to "-empty-" on both sides.
            userConfiguration.AssignToAllJiraDefaultsSameValue("-empty-");
            userConfiguration.DefaultTfsUserDisplayName = "-empty-";
            users.Save(userConfiguration);
            // The only explicit user pair: Jira jdoe with TFS John Doe.
            new UserMappingRepository().Save(userConfiguration.Id, new UserMapping("jdoe", "John Doe", null));
            Profiles.Add(profile);
            Profiles.AddDefaultMappings(profile, CancellationToken.None);
            // Reloaded from the service, so the caller gets the stored profile with its default
            // mappings rather than the local object.
            return Profiles.Get(profile.Guid);
        }

        /// <summary>Adds a field mapping (mode 1 copy, 2 map values, 3 users) with its value pairs (Jira, TFS, ...).</summary>
        public SyncProfile Map(SyncProfile profile, string jiraField, string tfsField, int mode, int direction, params string[] values)
        {
            // Reuses a mapping for the same field pair, such as one of the defaults, so a mapping
            // is never added twice.
            var mapping = profile.FieldMappings.Find(m => m.JiraField == jiraField && m.TfsField == tfsField)
                ?? Profiles.AddMapping(profile, jiraField, tfsField, CancellationToken.None);
            Profiles.SetMappingMode(profile, mapping, mode);
            Profiles.SetMappingDirection(profile, mapping, direction);
            // Values are read in pairs, Jira first: "Open", "To Do" adds one pair. An odd count
            // throws IndexOutOfRangeException on the last value.
            for (var i = 0; i < values.Length; i += 2)
            {
                Profiles.AddValueMappingToMapping(profile, mapping, values[i], values[i + 1], true);
            }
            return Profiles.Get(profile.Guid);
        }

        /// <summary>The synchronization context of a profile, as the scheduler makes it.</summary>
        public SynchronizationContext Context(SyncProfile profile)
        {
            // Goes through the cached metadata call, as the scheduler does, before the factory
            // builds the context.
            var metadata = Container.Resolve<IJiraService>().GetCachedFieldsMetadata(profile);
            return Container.Resolve<ISynchronizationContextFactory>().Create(profile, metadata);
        }

        /// <summary>Creates an issue as a Jira user would, and returns its key.</summary>
        public string NewIssue(string project, string type, string summary, string priority = null)
        {
            // The smallest create body: project by key, type by name and summary. Priority is
            // added only when given.
            var fields = new JObject { ["project"] = new JObject { ["key"] = project }, ["issuetype"] = new JObject { ["name"] = type }, ["summary"] = summary };
            if (priority != null)
            {
                fields["priority"] = new JObject { ["name"] = priority };
            }
            return (string)Jira(HttpMethod.Post, "issue", new JObject { ["fields"] = fields })["key"];
        }

        public void Attach(string issueKey, string fileName, string text)
        {
            // One multipart part named "file", carrying the text as UTF-8 under the given file
            // name.
            var content = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", fileName } };
            Jira(HttpMethod.Post, $"issue/{issueKey}/attachments", content);
        }

        /// <summary>
        /// Kills each server and waits up to 5 seconds for it to exit. InvalidOperationException,
        /// raised for a process that has already exited, is ignored so the other server is still
        /// killed.
        /// </summary>
        public void Dispose()
        {
            foreach (var process in new[] { jira, tfs })
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
