/*
 * Reads scrum boards and their sprints from JIRA over REST, caches the combined sprint list per
 * sync profile, and moves an issue into a sprint or to the backlog. The profile's OnDemandJira
 * flag selects the API family: the paged agile 1.0 endpoints and agile "latest" move calls when
 * set, and the greenhopper endpoints otherwise. MoveIssueToSprint matches the requested sprint
 * against GetAllGhSprints. If the match is not unique and the cache is older than three minutes,
 * it refetches once, then sends the move. The cache is an instance dictionary keyed by profile
 * Guid, with no locking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Models;
using synchronizer.Utils;

namespace synchronizer.Services
{
    public class JiraSprintsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraSprintsService));

        /// <summary>
        /// Normal cache lifetime: one day.
        /// </summary>
        private const int MaxCacheAgeInSeconds = 24 * 60 * 60;
        /// <summary>
        /// Shorter age limit used only when a sprint lookup failed, so a stale list is refetched
        /// after three minutes instead of a day.
        /// </summary>
        private const int MaxCacheAgeInSecondsWhenError = 180;

        private List<JiraGhBoard> RetrieveGhBoards(SyncProfile syncProfile, bool useJira7Api)
        {
            if (useJira7Api)
            {
                var jiraGhBoards = new List<JiraGhBoard>();
                // Despite its name, isLast holds whether another page should be fetched; it starts
                // true so the first page is always requested.
                var isLast = true;
                var startAt = 0L;

                while (isLast)
                {
                    Log.Debug("Geting boards page starting at " + startAt);

                    var boardResponse = JsonService.GetJson(
                        syncProfile.JiraUrl + "/rest/agile/1.0/board?type=scrum&startAt=" + startAt, syncProfile.JiraUser,
                        syncProfile.JiraPassword);

                    // An empty or malformed response is thrown to RetrieveAllGhSprints, which
                    // rethrows it because it is neither not-found nor forbidden.
                    if (boardResponse == null || boardResponse["values"] == null)
                    {
                        throw new HttpCommunicationException("Getting boards from JIRA ended with an empty result");
                    }

                    var boards = boardResponse["values"]
                        .Select(jiraBoard => JiraGhBoard.FromJToken(jiraBoard)).ToList();
                    // An empty page ends paging even if the server did not report the last page.
                    if (!boards.Any()) break;

                    jiraGhBoards.AddRange(boards);

                    // Paging continues only when isLast is present and false, so a missing flag
                    // stops the loop.
                    isLast = boardResponse["isLast"] != null && !(bool)boardResponse["isLast"];
                    // The next page starts after the current one: for example, startAt 0 with
                    // maxResults 50 gives 50.
                    startAt = (long)boardResponse["maxResults"] + (long)boardResponse["startAt"];
                }

                return jiraGhBoards;
            }

            // The legacy endpoint returns every board in one unpaged response under "views".
            var response = JsonService.GetJson(syncProfile.JiraUrl + "/rest/greenhopper/1.0/rapidview", syncProfile.JiraUser, syncProfile.JiraPassword);
            if (response == null || response["views"] == null)
            {
                throw new HttpCommunicationException("Getting boards from JIRA ended with an empty result");
            }
            return response["views"].Select(jiraBoard => JiraGhBoard.FromJToken(jiraBoard)).ToList();
        }

        private List<JiraGhSprint> RetrieveGhSprints(SyncProfile syncProfile, int boardId, bool useJira7Api)
        {
            if (useJira7Api)
            {
                var jiraGhSprints = new List<JiraGhSprint>();
                var isLast = true;
                var startAt = 0L;
                // Only WebException is caught here; on it, the sprints gathered from earlier pages
                // are still returned, so a board can contribute a partial list.
                try
                {
                    while (isLast)
                    {
                        Log.Debug("Geting sprints page for board " + boardId + " starting at " + startAt);

                        var sprintResponse = JsonService.GetJson(
                            syncProfile.JiraUrl + "/rest/agile/1.0/board/" + boardId + "/sprint?startAt=" + startAt,
                            syncProfile.JiraUser, syncProfile.JiraPassword);
                        if (sprintResponse == null || sprintResponse["values"] == null)
                        {
                            throw new HttpCommunicationException("Getting sprints from JIRA ended with an empty result");
                        }

                        var sprints = sprintResponse["values"]
                            .Select(item => JiraGhSprint.FromJToken(item)).ToList();
                        if (sprints.Count <= 0) break;

                        jiraGhSprints.AddRange(sprints);

                        isLast = sprintResponse["isLast"] != null && !(bool)sprintResponse["isLast"];
                        startAt = (long)sprintResponse["maxResults"] + (long)sprintResponse["startAt"];
                    }
                }
                catch (WebException)
                {
                    Log.Debug("Could not get sprints for board " + boardId);
                }

                return jiraGhSprints;
            }

            // Unlike the paged path, every exception is swallowed here, including the
            // empty-response one thrown just below, and the board contributes no sprints.
            try
            {
                var response = JsonService.GetJson(
                    syncProfile.JiraUrl + "/rest/greenhopper/1.0/sprintquery/" + boardId + "?includeHistoricSprints=true&includeFutureSprints=true",
                    syncProfile.JiraUser, syncProfile.JiraPassword);

                if (response == null || response["sprints"] == null)
                {
                    throw new HttpCommunicationException("Getting sprints from JIRA ended with an empty result");
                }

                return response["sprints"].Select(item => JiraGhSprint.FromJToken(item)).ToList();
            }
            catch (Exception)
            {
                Log.Debug("Could not get sprints for board " + boardId);
                return new List<JiraGhSprint>();
            }
        }

        /// <summary>
        /// Only boards with sprint support enabled are queried, and each sprint is tagged with its
        /// board's name. A sprint returned for several boards is added once per board, which is why
        /// callers remove duplicates by Id.
        /// </summary>
        private List<JiraGhSprint> RetrieveAllGhSprints(SyncProfile syncProfile, bool useJira7Api)
        {
            var sprintsList = new List<JiraGhSprint>();
            try
            {
                //Find scrum boards
                var jiraGhBoards = RetrieveGhBoards(syncProfile, useJira7Api)
                    .Where(jiraBoard => jiraBoard.IsSprintSupportEnabled).ToList();
                Log.DebugFormat("Found {0} scrum boards", jiraGhBoards.Count);

                foreach (var jiraBoard in jiraGhBoards)
                {
                    foreach (var ghSprint in RetrieveGhSprints(syncProfile, jiraBoard.Id, useJira7Api))
                    {
                        ghSprint.BoardName = jiraBoard.Name;
                        sprintsList.Add(ghSprint);
                    }
                }
            }
            catch (Exception exception)
            {
                // A not-found or forbidden reply yields whatever was collected, often an empty
                // list, and that list is then cached. Any other failure propagates and no cache
                // entry is written.
                if (exception is HttpNotFoundException || exception is HttpForbiddenException)
                {
                    Log.WarnFormat("Failed to get boards from JIRA. JIRA Software may be disabled or its license has expired.");
                }
                else
                {
                    throw;
                }
            }

            return sprintsList;
        }

        /// <summary>
        /// A string JSON value that also records how the sprint text should be interpreted.
        /// </summary>
        public class JiraSprintFieldValue : JValue
        {
            public Type ValueType { get; private set; }

            public JiraSprintFieldValue(string value, Type valueType) : base(value)
            {
                this.ValueType = valueType;
            }

            public enum Type
            {
                SprintId,
                SprintName,
                // Set by JiraSprintCaster; like SprintName, the value is matched by sprint name.
                ACTIVE_SPRINTS,
                /// <summary>
                /// MoveIssueToSprint treats every type except SprintId as a match by name.
                /// </summary>
                ALL_SPRINTS
            }
        }

        public void MoveIssueToSprint(SyncProfile syncProfile, string issueKey, string sprint, JiraSprintFieldValue.Type sprintValueType)
        {
            int? sprintId = null;

            // Blank or whitespace-only text means the backlog; sprintId then stays null.
            if (sprint.Trim().Length == 0)
            {
                Log.DebugFormat("Moving issue '{0}' to backlog.", issueKey);
            }
            else
            {

                // By id, the text is compared with the Id in invariant culture; otherwise it must
                // equal Name exactly, including case.
                var findById = sprintValueType == JiraSprintFieldValue.Type.SprintId;

                var sprintsList = GetAllGhSprints(syncProfile).FindAll(x => sprint == (findById ? x.Id.ToString(CultureInfo.InvariantCulture) : x.Name));
                var uniqueSprints = GetUniqueSprints(sprintsList);

                // The cache entry exists here because GetAllGhSprints just stored or read it. For
                // example, if the list was cached ten minutes ago and the sprint was created
                // since, the name finds nothing, so the list is refetched once.
                if (uniqueSprints.Count != 1 && _ghSprintsCache[syncProfile.Guid].ShouldBeRecached(MaxCacheAgeInSecondsWhenError))
                {
                    InvalidateCache(syncProfile);
                    sprintsList = GetAllGhSprints(syncProfile).FindAll(x => sprint == (findById ? x.Id.ToString(CultureInfo.InvariantCulture) : x.Name));
                    uniqueSprints = GetUniqueSprints(sprintsList);
                }

                // Duplicates by Id were already removed, so a lookup by id finds at most one
                // sprint; only the name lookup can find several.
                if (uniqueSprints.Count == 0 & findById)
                {
                    throw new Exception("Trying to synchronize the Sprint field in JIRA by sprint ID, but there is no sprint in JIRA with ID: '" + sprint + "'");
                }
                else if (uniqueSprints.Count == 0 && !findById)
                {
                    throw new Exception("Trying to synchronize the Sprint field in JIRA by sprint name, but there is no sprint in JIRA called: '" + sprint + "'");
                }
                else if (uniqueSprints.Count > 1 && !findById)
                {
                    throw new Exception("Trying to synchronize the Sprint field in JIRA by sprint name, but there are more than one sprints in JIRA called: '" + sprint + "'");
                }

                // A closed sprint causes an early return: JIRA is not called and the issue's
                // sprint stays unchanged.
                if (uniqueSprints.First().IsClosed())
                {
                    Log.DebugFormat("Sprint '{0}' is in status Closed. Sprint field for issue {1} will not be set.", uniqueSprints.First().Name, issueKey);
                    return;
                }

                sprintId = uniqueSprints.First().Id;
                Log.DebugFormat("Moving issue {0} to sprint '{1}' (SprintId: {2}).", issueKey, uniqueSprints.First().Name, uniqueSprints.First().Id);
            }

            // The same flag that chose the board and sprint endpoints chooses the move call.
            if (syncProfile.OnDemandJira)
            {
                MoveIssueToSprintUsingOfficialApi(syncProfile, issueKey, sprintId);
            }
            else
            {
                MoveIssueToSprintUsingLegacyApi(syncProfile, issueKey, sprintId);
            }
        }

        /// <summary>
        /// Keeps the first sprint seen for each Id, so the ids 5, 7, 5 give two sprints, and sprint
        /// 5 keeps the first board name.
        /// </summary>
        private List<JiraGhSprint> GetUniqueSprints(List<JiraGhSprint> sprintsList)
        {
            var uniqueSprints = new Dictionary<int, JiraGhSprint>();
            foreach (var item in sprintsList)
            {
                var sprintId = item.Id;
                if (!uniqueSprints.ContainsKey(sprintId))
                {
                    uniqueSprints[sprintId] = item;
                }
            }

            return uniqueSprints.Values.ToList();
        }

        public void MoveIssueToSprintUsingLegacyApi(SyncProfile syncProfile, string issueKey, int? sprintId)
        {
            // A null sprintId sends a null id with addToBacklog true; a value sends that id with
            // addToBacklog false.
            var content = new
            {
                issueKeys = new[] { issueKey },
                id = sprintId,
                addToBacklog = !sprintId.HasValue
            };

            var expectedResponseCodes = new List<HttpStatusCode> { HttpStatusCode.NoContent, HttpStatusCode.OK };
            // The current tick count is appended so that each request URL is distinct; both 204
            // and 200 count as success.
            JsonService.PutJson(
                syncProfile.JiraUrl + "/rest/greenhopper/1.0/sprint/rank?_=" + DateTime.Now.Ticks,
                syncProfile.JiraUser, syncProfile.JiraPassword, content, expectedResponseCodes);
        }

        public void MoveIssueToSprintUsingOfficialApi(SyncProfile syncProfile, string issueKey, int? sprintId)
        {
            var content = new { issues = new[] { issueKey } };
            // With no sprint, the issue is posted to the backlog endpoint; only 204 is accepted.
            var url = sprintId != null ? "/rest/agile/latest/sprint/" + sprintId.Value + "/issue" : "/rest/agile/latest/backlog/issue";
            JsonService.PostJson(
                syncProfile.JiraUrl + url + "?_=" + DateTime.Now.Ticks,
                syncProfile.JiraUser, syncProfile.JiraPassword, content, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// One entry per profile Guid, holding the sprint list and when it was cached.
        /// </summary>
        private readonly Dictionary<Guid, CachedObject<List<JiraGhSprint>>> _ghSprintsCache =
            new Dictionary<Guid, CachedObject<List<JiraGhSprint>>>();

        public List<JiraGhSprint> GetAllGhSprints(SyncProfile syncProfile)
        {
            if (_ghSprintsCache.ContainsKey(syncProfile.Guid) && !_ghSprintsCache[syncProfile.Guid].ShouldBeRecached(MaxCacheAgeInSeconds))
            {
                var cacheAge = _ghSprintsCache[syncProfile.Guid].GetCacheAgeInSeconds();
                // Ages under 180 seconds are logged in seconds, others in minutes: for example,
                // 600 becomes "10m".
                Log.Debug("Getting sprints from cache. Cache age = " + (cacheAge < MaxCacheAgeInSecondsWhenError ? cacheAge + "s" : (cacheAge / 60) + "m"));
                return _ghSprintsCache[syncProfile.Guid].Value;
            }

            var useJira7Api = syncProfile.OnDemandJira;
            Log.Debug("Retrieving sprints from JIRA using " + (useJira7Api ? "JIRA7 API" : "legacy API"));
            var dtBefore = DateTime.Now;
            // The result is stored even when empty, so an empty list is served for a day unless
            // MoveIssueToSprint's retry or InvalidateCache drops it.
            _ghSprintsCache[syncProfile.Guid] = new CachedObject<List<JiraGhSprint>>(RetrieveAllGhSprints(syncProfile, useJira7Api));
            var timeElapsed = DateTime.Now - dtBefore;
            Log.Debug("Retrieving sprints took: " + timeElapsed.TotalSeconds + "s");

            return _ghSprintsCache[syncProfile.Guid].Value;
        }

        public void InvalidateCache(SyncProfile syncProfile)
        {
            Log.Debug("Invalidating sprints cache");
            // Invalidating a profile with no entry does nothing.
            if (_ghSprintsCache.ContainsKey(syncProfile.Guid))
            {
                _ghSprintsCache.Remove(syncProfile.Guid);
            }
        }

    }
}
