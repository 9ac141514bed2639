/*
 * Moves a Jira issue to the status that its TFS work item's state maps to, and writes pending
 * field updates alongside. TransitionAndUpdateIssueIfNeeded acts only when the mapped status name
 * differs from the issue's current one. It first replays the work item's state history from the
 * last state mapping to the current status, one Jira transition per later state. If that throws,
 * it requests a single transition to the status mapped from the newest state. Each step places
 * fields the transition screen accepts into the transition request and writes the rest with a
 * separate issue update, and both routes end by checking the final status.
 */
using log4net;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LanguageExt.UnsafeValueAccess;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using static synchronizer.Services.JiraSprintsService;

namespace synchronizer.Services
{
    public class JiraIssueTransitionerService : IJiraIssueTransitionerService, IConfigured
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraIssueTransitionerService));

        /// <summary>
        /// Maps Jira field names to the JSON values to write; sent as the "fields" object of
        /// transition and update requests, and may hold sprint values typed as
        /// JiraSprintFieldValue.
        /// </summary>
        public class IssueUpdateFields : Dictionary<string, JToken>
        {
        }

        /// <summary>
        /// Wraps the pending field values for one issue; the transition code adds the resolution
        /// entry to it and splits it between the transition request and a separate update.
        /// </summary>
        public class IssueUpdateData
        {
            public IssueUpdateData(IssueUpdateFields fieldsDictionary)
            {
                fields = fieldsDictionary;
            }

            public IssueUpdateData()
            {
                fields = new IssueUpdateFields();
            }
            /// <summary>
            /// Returns the first entry, in dictionary enumeration order, whose value is a
            /// JiraSprintFieldValue, or null when there is none.
            /// </summary>
            public JiraSprintFieldValue GetSprintField()
            {
                var possibleSprintFields = fields.Where(field => field.Value is JiraSprintFieldValue).ToArray();
                if (!possibleSprintFields.Any())
                {
                    return null;
                }
                return possibleSprintFields.First().Value as JiraSprintFieldValue;
            }

            /// <summary>
            /// Removes only the first sprint-valued entry; any further ones stay in place.
            /// </summary>
            public void RemoveSprintField()
            {
                var possibleSprintFields = fields.Where(field => field.Value is JiraSprintFieldValue).ToArray();
                if (possibleSprintFields.Any())
                {
                    fields.Remove(possibleSprintFields.First().Key);
                }
            }

            /// <summary>
            /// Copies every entry of newData into this instance and returns this for chaining;
            /// Dictionary.Add throws ArgumentException on an existing key, so overlapping field
            /// names stop the merge part-way with earlier entries already copied.
            /// </summary>
            public IssueUpdateData AddRange(IssueUpdateData newData)
            {
                foreach (var kv in newData.fields)
                {
                    fields.Add(kv.Key,kv.Value);
                }

                return this;
            }

            public IssueUpdateFields fields { get; }
        }
        

        /// <summary>
        /// Passed through to FieldMapper for every status and resolution lookup, so it has to be
        /// set before any transition method runs.
        /// </summary>
        public ITfsService TfsService { get; set; }

        public void configured()
        {
        }
        
        /// <summary>
        /// Returns true only when a transition was needed and was carried out; a failure of both
        /// transition routes surfaces as an exception, not as false.
        /// </summary>
        public bool TransitionAndUpdateIssueIfNeeded(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> jiraMappedFields, JToken issue, IItem workItem, IssueUpdateData issueUpdateData, SynchronizationContext context)
        {
            if (ShouldTransition(fieldMappingWithMeta,jiraFieldsMeta,jiraMappedFields,issue,workItem,context))
            {
                TransitionAndUpdateIssue(jiraFieldsMeta, workItem, issue, issueUpdateData, context);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the status pseudo-field among jiraMappedFields is examined. Its mapping from the
        /// work item is computed with the issue's current status as context, and the first
        /// differing name returns true; fields without a mapping or without a mapped value are
        /// skipped. The comparison is ordinal and case-sensitive, so "Done" and "done" count as
        /// different.
        /// </summary>
        bool ShouldTransition(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> jiraMappedFields, JToken issue, IItem workItem, SynchronizationContext context)
        {
            foreach (string jiraFieldName in jiraMappedFields)
            {
                if ("###TFS4JIRA###.JIRA.Status".Equals(jiraFieldName))
                {
                    JToken jiraIssueStatus = issue["fields"]["status"];
                    string currentStatus = jiraIssueStatus["name"].Value<string>();
                    Option<FieldMapping> maybeFieldMapping = fieldMappingWithMeta.MappingForJiraField(workItem, issue, jiraFieldName);
                    if (maybeFieldMapping.IsNone)
                    {
                        continue;
                    }

                    Option<JToken> maybeSuggestedValue = FieldMapper.GetJiraFieldValueFromWorkItem(
                        context, TfsService, maybeFieldMapping.ValueUnsafe(), jiraFieldsMeta,
                        jiraFieldName, workItem, new JiraValue(jiraIssueStatus));

                    if (maybeSuggestedValue.IsNone)
                    {
                        continue;
                    }
                    JToken suggestedValue = maybeSuggestedValue.ValueUnsafe();
                    string suggestedStatus = suggestedValue["name"].Value<string>();
                    if (!currentStatus.Equals(suggestedStatus))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the history-replay route first and falls back to one direct transition. If the
        /// fallback also fails, its error is only logged and the thrown exception carries the
        /// history-route error as its inner exception.
        /// </summary>
        void TransitionAndUpdateIssue(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IItem workItem, JToken issue, IssueUpdateData issueUpdateData, SynchronizationContext context)
        {
            try
            {
                TransitionAndUpdateIssueByFollowingWorkItemHistory(jiraFieldsMeta, workItem, issue, issueUpdateData, context);
            }
            catch (Exception e1)
            {
                Log.Debug($"Failed to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} of type {workItem.TypeName} " +
                    $"which is in {workItem.State} state using work item history because: {e1.Message}");

                try
                {
                    TransitionAndUpdateIssueByForcefullySettingStatus(jiraFieldsMeta, workItem, issue, issueUpdateData, context);
                } catch (Exception e2)
                {
                    Log.Debug($"Failed to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} " +
                        $"by forcefully setting status: {e2.Message}");
                    throw new Exception($"Could not transition JIRA issue {issue["key"]} with data from TFS work item #{workItem.Id} " +
                        $"of type {workItem.TypeName} which is in {workItem.State} state", e1);
                }
            }
        }

        /// <summary>
        /// Needs at least two distinct states in the history. Example: history New, Active,
        /// Resolved, Closed with the issue currently in the status mapped from Active gives index
        /// 1, so the loop transitions through the statuses mapped from Resolved and then Closed.
        /// </summary>
        void TransitionAndUpdateIssueByFollowingWorkItemHistory(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IItem workItem, JToken issue, IssueUpdateData issueUpdateData, SynchronizationContext context)
        {
            Log.Debug($"Trying to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} of type {workItem.TypeName} " +
                $"in state {workItem.State} using issue history following");
            string issueKey = issue["key"].Value<string>();
            var workItemStatusHistory = GetWorkItemStateHistory(workItem);
            Log.Debug("Work item state history: " + workItemStatusHistory.ToString());
            if (workItemStatusHistory.Count <= 1)
            {
                throw new Exception("work item has no history of State transitions.");
            }
            // FindLastIndex returns -1 when no history state maps to the issue's current status
            // name.
            int index = FindLastMatchingStatus(jiraFieldsMeta, issue, workItemStatusHistory, context);

            if (index < 0)
            {
                throw new ArgumentException($"no state in history of TFS work item matches current status ({issue["fields"]["status"]["name"].Value<string>()}) in JIRA issue;" +
                    " the work item has never been in a state that is mappable to current status of the issue, so no transition is possible");
            }

            string resultingIssueStatus = null;
            bool detailsUpdated = false;
            // Carried by ref through every step so each mapping lookup gets the status set by the
            // previous step as context, not the one loaded with the issue.
            JToken currentStatus = issue["fields"]["status"];
            // If the matching state is the last entry, no step runs, resultingIssueStatus stays
            // null and the target check below fails, which hands control to the fallback route.
            for (int k = index + 1; k < workItemStatusHistory.Count; k++)
            {
                Log.Debug($"Transitioning JIRA issue {issue["key"]} from TFS state {workItemStatusHistory[k - 1].Item1} to TFS state {workItemStatusHistory[k].Item1}");
                // The same issueUpdateData is passed to every step, so its fields are offered
                // again on each transition; the |= keeps the flag set once any step needed a
                // separate field update.
                detailsUpdated |= TransitionAndUpdateIssueToStatus(jiraFieldsMeta, issueKey,
                    workItemStatusHistory[k], issueUpdateData, context, out resultingIssueStatus, ref currentStatus);
            }

            string desiredTargetIJiraIssueStatus;
            // Compares the last status name set against the one mapped from the work item's
            // current state; a mismatch throws so the caller tries the fallback or reports
            // failure.
            if (!IsIssueInDesiredTargetStatus(jiraFieldsMeta, workItem, resultingIssueStatus,
                    out desiredTargetIJiraIssueStatus, currentStatus, context))
            {
                throw new Exception($"resulting JIRA issue status ({resultingIssueStatus}) "+
                    $"differs from desired target value ({desiredTargetIJiraIssueStatus})");
            }
            if (detailsUpdated)
            {
                Log.Info($"Transitioned and updated JIRA issue {issue["key"]} with data from TFS work item #{workItem.Id}");
            }
            else
            {
                Log.Info($"Transitioned JIRA issue {issue["key"]} with data from TFS work item #{workItem.Id}");
            }
        }

        /// <summary>
        /// Starts with a null current status, so the status mapped from the newest history entry is
        /// never treated as already reached and a transition is requested whenever the mapping
        /// yields a name. Last() throws InvalidOperationException when the work item has no
        /// revisions.
        /// </summary>
        void TransitionAndUpdateIssueByForcefullySettingStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IItem workItem, JToken issue, IssueUpdateData issueUpdateData, SynchronizationContext context)
        {
            Log.Debug($"Trying to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} in state {workItem.State}" +
                $" by forcefully setting status");
            string resultingIssueStatus;
            JToken currentStatus = null;
            bool detailsUpdated = TransitionAndUpdateIssueToStatus(jiraFieldsMeta, issue["key"].Value<string>(),
                GetWorkItemStateHistory(workItem).Last(), issueUpdateData, context, out resultingIssueStatus, ref currentStatus);

            string desiredTargetIJiraIssueStatus;
            if (!IsIssueInDesiredTargetStatus(jiraFieldsMeta, workItem, resultingIssueStatus,
                out desiredTargetIJiraIssueStatus, currentStatus, context))
            {
                throw new Exception($"resulting JIRA issue status ({resultingIssueStatus}) " +
                    $"differs from desired target value ({desiredTargetIJiraIssueStatus})");
            }
            if (detailsUpdated)
            {
                Log.Info($"Transitioned and updated JIRA issue {issue["key"]} with data from TFS work item #{workItem.Id}");
            }
            else
            {
                Log.Info($"Transitioned JIRA issue {issue["key"]} with data from TFS work item #{workItem.Id}");
            }
        }

        /// <summary>
        /// Runs one step: maps a work item state to a Jira status and, when its name differs from
        /// the previous one, posts the matching transition with the fields that transition accepts.
        /// The out and ref values are updated before the equality check, so the caller's tracked
        /// status advances even on a skipped step.
        /// </summary>
        bool TransitionAndUpdateIssueToStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            string issueKey, Tuple<string, string> workItemStateAndResolution, IssueUpdateData issueUpdateData, SynchronizationContext context,
            out string issueStatusSet, ref JToken currentIssueStatusSetJToken)
        {
            issueStatusSet = null;
            JToken jiraStatus = FieldMapper.GetJiraFieldValue(context, TfsService, context.SyncProfile.FieldMappings, jiraFieldsMeta,
                "###TFS4JIRA###.JIRA.Status", workItemStateAndResolution.Item1, new JiraValue(currentIssueStatusSetJToken));
            if (jiraStatus == null)
            {
                throw new ArgumentException("Could not get JIRA status from Work Item state \"" + workItemStateAndResolution.Item1 + "\" to trantition issue \"" + issueKey + "\" to it");
            }

            // A null current status, as on the forced route, gives a null previous name, which
            // differs from any non-null target name.
            string prevStatus = currentIssueStatusSetJToken?["name"].Value<string>();
            string currStatus = jiraStatus["name"].Value<string>();
            bool needToChangeStatus = !string.Equals(prevStatus, currStatus);
            issueStatusSet = currStatus;
            currentIssueStatusSetJToken = jiraStatus;
            if (!needToChangeStatus)
            {
                Log.Debug("Current and target status of issue \"" + issueKey + "\" are the same (\"" + prevStatus + "\"). Skipping.");
                return false;
            }
            
            // Looked up by target status name among the transitions the issue offers right now; a
            // status not reachable from the current one gives null and an exception.
            JToken transition = GetTransitionToState(issueKey, currStatus, context);
            if (currStatus == null || transition == null)
            {
                throw new ArgumentException("No transition to status \"" + currStatus + "\" for JIRA issue " + issueKey + " found");
            }

            JToken jiraResolution = null;
            // The resolution is mapped only when the resolution pseudo-field has a mapping and the
            // revision carried a resolved reason; otherwise null is passed, and
            // GetTransitionIssuePostData still writes that null into existing update data.
            if (FieldMapper.IsJiraFieldMapped(context.SyncProfile.FieldMappings, "###TFS4JIRA###.JIRA.Resolution") 
                && workItemStateAndResolution.Item2 != null)
            {
                jiraResolution = FieldMapper.GetJiraFieldValue(context, TfsService, context.SyncProfile.FieldMappings,
                                                                    jiraFieldsMeta, "###TFS4JIRA###.JIRA.Resolution", 
                                                                    workItemStateAndResolution.Item2, JiraValue.NULL_VALUE);
            }

            object post = GetTransitionIssuePostData(issueUpdateData, jiraResolution, transition, jiraFieldsMeta, out var issueUpdateRejected);
            // For a target named exactly "Closed", fields the transition screen rejects are
            // written before the transition; for every other status they are written after it.
            if ("Closed".Equals(currStatus))
            {
                if (issueUpdateRejected != null)
                {
                    Log.Debug("Need to update some fields in JIRA issue beyond transition. Using Default Screen for this purpose.");
                    
                    JiraService.UpdateIssue(context.SyncProfile.JiraUrl, context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword, issueKey, issueUpdateRejected);
                }
                TransitionIssue(issueKey, post, context);
            }
            else
            {
                TransitionIssue(issueKey, post, context);
                if (issueUpdateRejected != null)
                {
                    Log.Debug("Need to update some fields in JIRA issue beyond transition. Using Default Screen for this purpose.");
                    JiraService.UpdateIssue(context.SyncProfile.JiraUrl, context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword, issueKey, issueUpdateRejected);
                }
            }

            // Reports whether a separate field update was sent, not whether the status changed.
            return issueUpdateRejected != null;
        }

        int FindLastMatchingStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, List<Tuple<string, string>> workItemStatusHistory, SynchronizationContext context)
        {
            // Returns the index of the latest history state whose mapped Jira status name equals
            // the issue's current status name, or -1 when none does; each state is mapped with the
            // issue's loaded status as context.
            return workItemStatusHistory.FindLastIndex(s =>
            {
                JToken jiraStatus = issue["fields"]["status"];
                JToken expectedJiraStatus = FieldMapper.GetJiraFieldValue(context, TfsService, context.SyncProfile.FieldMappings, jiraFieldsMeta,
                    "###TFS4JIRA###.JIRA.Status", s.Item1, new JiraValue(jiraStatus));
                return string.Equals(jiraStatus["name"].Value<string>(), expectedJiraStatus["name"].Value<string>());
            });
        }

        JToken GetTransitionToState(string issueKey, string issueStatus, SynchronizationContext context)
        {
            // expand=transitions.fields makes each transition list the fields its screen accepts,
            // which GetValidFieldsForTransition relies on; the tick count makes every request URL
            // distinct.
            JToken transitions = JsonService.GetJson(context.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/transitions?expand=transitions.fields&_=" + DateTime.Now.Ticks,
                                        context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword);
            // Returns the first transition whose target name matches exactly, or null.
            JToken current = transitions["transitions"].FirstOrDefault(t => t["to"]["name"].Value<string>().Equals(issueStatus));
            return current;
        }

        /// <summary>
        /// Builds the anonymous body that serializes to {"transition":{"id":...}} plus an optional
        /// "fields" object. It writes the resolution into the caller's issueData under the real
        /// resolution field name, so the entry persists across later steps; with neither update
        /// data nor a resolution, only the id is sent and no leftover data is reported.
        /// </summary>
        static object GetTransitionIssuePostData(IssueUpdateData issueData, JToken resolution, JToken transition, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, 
            out IssueUpdateData dataToUpdateBeyondTransition)
        {
            dataToUpdateBeyondTransition = null;
            string transitionId = transition["id"].Value<string>();
            if (issueData == null && resolution == null)
            {
                return new
                {
                    transition = new { id = transitionId }
                };
            }

            string resolutionJiraFieldName = FieldMapper.ToJiraRealFieldName("###TFS4JIRA###.JIRA.Resolution");
            if (issueData == null)
            {
                issueData = new IssueUpdateData(new IssueUpdateFields()
                {
                    { resolutionJiraFieldName, resolution }
                });
            }
            else
            {
                issueData.fields[resolutionJiraFieldName] = resolution;
            }
            var fieldsValidOnTransition = GetValidFieldsForTransition(transition, issueData.fields, jiraFieldsMeta, out dataToUpdateBeyondTransition);

            if (fieldsValidOnTransition != null)
            {
                return new
                {
                    transition = new { id = transitionId },
                    fields = fieldsValidOnTransition
                };
            }

            return new
            {
                transition = new { id = transitionId }
            };
        }

        /// <summary>
        /// Splits fields into those the transition screen lists, returned for the transition body,
        /// and those it does not, returned through rejected for a separate update. Keys whose
        /// metadata marks a sprint field are dropped from both, while JiraSprintFieldValue values
        /// under other keys always go to rejected. Empty results come back as null.
        /// </summary>
        static IssueUpdateFields GetValidFieldsForTransition(JToken transition, IssueUpdateFields fields, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, out IssueUpdateData rejected)
        {
            IssueUpdateFields ret = new IssueUpdateFields();
            IssueUpdateData reject = new IssueUpdateData();
            foreach (KeyValuePair<string, JToken> field in fields)
            {
                // Skips null keys and a null value under the literal key "resolution".
                if (field.Key == null || ("resolution".Equals(field.Key) && field.Value == null))
                {
                    continue;
                }

                if (jiraFieldsMeta.ContainsKey(field.Key) && jiraFieldsMeta[field.Key]?.IsSprintField == true) { continue; }

                if (transition["fields"][field.Key] == null || field.Value is JiraSprintFieldValue)
                {
                    reject.fields[field.Key] = field.Value;
                }
                else
                {
                    ret[field.Key] = field.Value;
                }
            }

            rejected = reject.fields.Count > 0 ? reject : null;
            return ret.Count > 0 ? ret : null;
        }

        /// <summary>
        /// Passes 204 No Content as the only accepted status code for the transition request.
        /// </summary>
        void TransitionIssue(string issueKey, object post, SynchronizationContext context)
        {
            JsonService.PostJson(context.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/transitions",
                context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword, post, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns one (state, resolved reason) pair per run of equal consecutive states, keeping
        /// the first revision of each run. Example: revisions in states New, New, Active, Active,
        /// Resolved, Active give New, Active, Resolved, Active.
        /// </summary>
        static List<Tuple<string, string>> GetWorkItemStateHistory(IItem workItem)
        {
            List<Tuple<string, string>> fieldStateResolutionReason = new List<Tuple<string, string>>();
            foreach (IRevision revision in workItem.RevisionCollection)
            {
                string currentState = revision.GetFieldValueOrDefault<string>("System.State");
                string resolution = revision.GetFieldValueOrDefault<string>("Microsoft.VSTS.Common.ResolvedReason");
                fieldStateResolutionReason.Add(Tuple.Create(currentState, resolution));
            }

            string prev = null;
            var ret = new List<Tuple<string, string>>();
            // Where is lazy, so the filter reads prev as updated by the loop body on each element;
            // materializing the query before the loop would leave prev null and keep every entry.
            // A null state resets prev, so the next entry is always kept.
            foreach (Tuple<string, string> s in fieldStateResolutionReason.Where(s => prev == null || !string.Equals(prev, s.Item1)))
            {
                prev = s.Item1;
                ret.Add(s);
            }

            return ret;
        }
        
        /// <summary>
        /// Maps the work item's current state, with the last tracked status as context, and
        /// compares names ordinally; a null currentIssueStatus, as left by a replay with no steps,
        /// never matches.
        /// </summary>
        bool IsIssueInDesiredTargetStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, string currentIssueStatus, 
            out string desiredTargetIssueStatus, JToken currentJiraStatusJToken, SynchronizationContext context)
        {
            JToken desiredTargetStatusJToken = FieldMapper.GetJiraFieldValue(context, TfsService, context.SyncProfile.FieldMappings, jiraFieldsMeta, 
                "###TFS4JIRA###.JIRA.Status", workItem.State, new JiraValue(currentJiraStatusJToken));
            desiredTargetIssueStatus = desiredTargetStatusJToken["name"].Value<string>();
            return desiredTargetIssueStatus.Equals(currentIssueStatus);
        }
    }
}
