/*
 * Moves a TFS work item's System.State to match the status of its Jira issue whenever the field
 * mappings give a different state. TransitionWorkItemIfNeeded first checks the mapped state
 * against the current one. It then tries to replay the issue's status changes from its changelog,
 * saving once per step, starting from the last history status that the item's current state maps
 * back to. If that path throws, it falls back to setting the state mapped from the issue's current
 * status in a single save. Both paths copy a mapped resolution into the resolved reason field and
 * check the final state.
 */
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using synchronizer.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public class TfsWorkItemTransitionerService : ITfsWorkItemTransitionerService, IConfigured
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsWorkItemTransitionerService));

        public ISynchronizationService SynchronizationService { get; set; }
        public ITfsService TfsService { get; set; }

        public void configured() { }
        public void TransitionWorkItemIfNeeded(FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, CancellationToken cancellationToken)
        {
            if (NeedTransition(fieldMappingWithMeta, context, jiraFieldsMeta, workItem, issue, cancellationToken))
            {
                TransitionWorkItem(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);
            }
        }

        private bool NeedTransition(FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, CancellationToken cancellationToken)
        {
            // Returns at the first System.State entry that is present on the item and has a
            // mapping for this item and issue. When no such entry exists, the result is false.
            foreach (var tfsField in FieldMapper.GetTfsFieldsMapped(context.SyncProfile.FieldMappings, false))
            {
                if ("System.State".Equals(tfsField) && workItem.Fields.Contains(tfsField))
                {
                    var currentValue = workItem.Fields[tfsField];
                    var mapping = fieldMappingWithMeta.MappingForTfsField(workItem, issue, tfsField);

                    if (!mapping.IsNone)
                    {
                        var newValue = FieldMapper.GetTfsFieldValueFromIssue(context, TfsService, mapping.ValueUnsafe(), jiraFieldsMeta, issue, currentValue, false, cancellationToken);
                        // The new value is computed with the current value passed in, and a
                        // transition is needed only when the two differ.
                        return !currentValue.Equals(newValue);
                    }
                }
            }

            return false;
        }

        private void TransitionWorkItem(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // The forced method runs only when history following throws. A false return, which
                // means the issue never changed status, does not trigger the fallback.
                TransitionWorkItemByFollowingIssueHistory(jiraFieldsMeta, workItem, issue, fieldMappingWithMeta, context, cancellationToken);
            }
            catch (Exception e)
            {
                // Last resort workaround -- get last issue status and set its mapped version as next status
                Log.Debug($"Failed to transition TFS work item #{workItem.Id} from JIRA issue {issue["key"]} using history following method: {e.Message}");
                try
                {
                    TransitionWorkItemByForcefullySettingState(jiraFieldsMeta, workItem, issue, fieldMappingWithMeta, context, cancellationToken);
                }
                catch (Exception e2)
                {
                    Log.Debug($"Failed to transition TFS work item #{workItem.Id} from JIRA issue {issue["key"]} by forcefully setting state: {e2.Message}");
                    // The last failure is wrapped in one exception for the work item, while the
                    // history-following failure is only logged.
                    throw new Exception($"Could not transition work item #{workItem.Id} with data from JIRA issue {issue["key"]}", e2);
                }
            }
        }

        private bool TransitionWorkItemByFollowingIssueHistory(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Trying to transition TFS work item #{workItem.Id} from JIRA issue {issue["key"]} in status {issue["fields"]["status"]["name"]} using issue history following");
            var issueResolution = new List<Tuple<string, string>>();
            // The out parameter replaces issueResolution. Its entries line up by index with
            // issueStatuses, and an entry is null where that history step had no resolution
            // change.
            var issueStatuses = GetIssueStatusesFromHistory(issue, out issueResolution);
            if (!issueStatuses.Any())
            {
                Log.Debug($"JIRA issue #{issue["key"].Value<string>()} is in its first status -- skipping TFS work item #{workItem.Id} transition");
                return false;
            }

            // Finds the latest history transition whose from-status equals the Jira status that
            // the item's current TFS state maps to; the replay starts at that transition.
            var lastMatchingStatus = FindLastMatchingStatus(issueStatuses, context, jiraFieldsMeta, "###TFS4JIRA###.JIRA.Status", workItem.Fields["System.State"]);
            if (lastMatchingStatus < 0)
            {
                throw new Exception($"No status in Jira issue history matches current state ({workItem.Fields["System.State"]}) in TFS work item");
            }

            // Replays each transition from the match onward, mapping its to-status to a TFS state
            // and saving. With history Open→In Progress, In Progress→Done and a current state that
            // maps back to In Progress, index 1 matches and only the move to Done is applied.
            for (var i = lastMatchingStatus; i < issueStatuses.Count; i++)
            {
                var lastTfsState = issueStatuses[i].Item2;

                var issueStatus = new JiraValue(new JObject { ["name"] = lastTfsState });
                // The state saved in the previous step is passed as the current value, so each
                // step maps from the state actually reached.
                var targetState = FieldMapper.GetTfsFieldValue(context, TfsService, context.SyncProfile.FieldMappings, jiraFieldsMeta, "System.State", issueStatus, workItem.Fields["System.State"], false, cancellationToken);

                // The general update from the issue runs before the state is written, so the state
                // assignment below is the last change made before each save.
                TfsService.GetWorkItemUpdateData(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);

                workItem.Fields["System.State"] = targetState;
                // The reason is set only on steps that also changed the resolution, using the
                // resolution's to-value.
                if (issueResolution[i] != null)
                {
                    SetReason(jiraFieldsMeta, workItem, issueResolution[i].Item2, context, cancellationToken);
                }

                Log.Debug($"Transitioning work item #{workItem.Id} to state {targetState}");
                TfsService.ValidateAndSaveWorkItem(workItem, context, cancellationToken);
            }

            // A mismatch throws, which makes TransitionWorkItem fall back to the forced method.
            if (!IsWorkItemInDesiredTargetState(jiraFieldsMeta, issue, workItem, context, out var desiredTargetWorkItemTargetState, cancellationToken))
            {
                throw new Exception($"Resulting TFS work item state ({workItem.Fields["System.State"]}) " +
                                    $"differs from desired target value ({desiredTargetWorkItemTargetState})");
            }

            Log.Info($"Transitioned TFS work item #{workItem.Id} with data from JIRA issue {issue["key"]}");
            return true;
        }

        private int FindLastMatchingStatus(List<Tuple<string, string>> issueStatuses, SynchronizationContext context, Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, object currentWorkitemValue)
        {
            // FindLastIndex returns -1 when nothing matches, and the caller turns that into an
            // exception.
            return issueStatuses.FindLastIndex((Tuple<string, string> s) =>
            {
                var issueStatus = s.Item1;
                // Maps the current TFS state to a Jira status, passing the history from-status as
                // the current Jira value. The step matches when the mapped name equals that
                // from-status.
                var targetState = FieldMapper.GetJiraFieldValue(context, TfsService, context.SyncProfile.FieldMappings, fieldsMeta, fieldName, currentWorkitemValue, new JiraValue(issueStatus), false);
                return string.Equals(issueStatus, targetState["name"].Value<string>());
            });
        }

        // Last resort method: sets the work item state directly to the state mapped from the current issue status
        private void TransitionWorkItemByForcefullySettingState(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue,
            FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Trying to transition work item #{workItem.Id} from JIRA issue {issue["key"]} in status {issue["fields"]["status"]["name"]} by forcefully setting state");
            // Maps the issue's current status straight to a TFS state, skipping any intermediate
            // states, and saves once.
            var targetState = GetWorkItemTargetState(jiraFieldsMeta, issue, workItem.Fields["System.State"], context, cancellationToken);

            TfsService.GetWorkItemUpdateData(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);

            workItem.Fields["System.State"] = targetState;
            // The reason is set only when the issue has a resolution object that has values.
            if (issue["fields"]["resolution"] != null && issue["fields"]["resolution"].HasValues)
            {
                SetReason(jiraFieldsMeta, workItem, issue["fields"]["resolution"]["name"].Value<string>(), context, cancellationToken);
            }

            Log.Debug($"Transitioning work item #{workItem.Id} to state {targetState}");
            TfsService.ValidateAndSaveWorkItem(workItem, context, cancellationToken);

            if (!IsWorkItemInDesiredTargetState(jiraFieldsMeta, issue, workItem, context, out var desiredTargetWorkItemTargetState, cancellationToken))
            {
                throw new Exception($"Resulting TFS work item state ({workItem.Fields["System.State"]})" +
                                    $" differs from desired target value ({desiredTargetWorkItemTargetState})");
            }

            Log.Info($"Transitioned TFS work item #{workItem.Id} with data from JIRA issue {issue["key"]}");
        }

        public void SetReason(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, string jiraResolutionFieldName, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var issueResolution = new JObject { ["name"] = jiraResolutionFieldName };
            // Nothing is set unless some mapping targets the resolved reason field and the
            // resolution name is not null. A None mapping result also leaves the field unchanged.
            if (IsResolvedReasonMapped(context.SyncProfile) && jiraResolutionFieldName.IsNotNull())
            {
                GetResolvedReasonFieldValue(jiraFieldsMeta, issueResolution, context, cancellationToken)
                    .IfSome(resolvedReason => { SetWorkItemResolvedReasonField(workItem, resolvedReason.ToString()); });
            }
        }

        private void SetWorkItemResolvedReasonField(IItem workItem, string resolutionValue)
        {
            // A mapped value outside the field's allowed values is skipped without error, which
            // leaves the field as it was.
            if (workItem.Fields.AllowedValuesContain("Microsoft.VSTS.Common.ResolvedReason", resolutionValue))
            {
                Log.Debug($"Setting TFS work item #{workItem.Id} resolved reason field value ({"Microsoft.VSTS.Common.ResolvedReason"}) to {resolutionValue}");
                workItem.Fields["Microsoft.VSTS.Common.ResolvedReason"] = resolutionValue;
            }
        }

        public virtual bool IsResolvedReasonMapped(SyncProfile syncProfile)
        {
            return syncProfile.FieldMappings.Any(mapping => "Microsoft.VSTS.Common.ResolvedReason".Equals(mapping.TfsField));
        }

        public virtual Option<object> GetResolvedReasonFieldValue(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JObject jObject, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // The resolution is mapped with a null current TFS value.
            return FieldMapper.GetTfsFieldValue(context, TfsService, context.SyncProfile.FieldMappings, jiraFieldsMeta, "Microsoft.VSTS.Common.ResolvedReason", new JiraValue(jObject), null, false, cancellationToken);
        }

        private object GetWorkItemTargetState(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, object currentTfsValue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            return FieldMapper.GetTfsFieldValue(context, TfsService, context.SyncProfile.FieldMappings, jiraFieldsMeta, "System.State", new JiraValue(issue["fields"]["status"]), currentTfsValue, false, cancellationToken);
        }

        private bool IsWorkItemInDesiredTargetState(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, IItem workItem, SynchronizationContext context, out object desiredTargetWorkItemTargetState, CancellationToken cancellationToken)
        {
            // Recomputed from the state reached after the save, so the check compares the issue's
            // current status, mapped against that state, with the state itself.
            desiredTargetWorkItemTargetState = GetWorkItemTargetState(jiraFieldsMeta, issue, workItem.Fields["System.State"], context, cancellationToken);
            return desiredTargetWorkItemTargetState.Equals(workItem.Fields["System.State"]);
        }

        public static List<Tuple<string, string>> GetIssueStatusesFromHistory(JToken issue, out List<Tuple<string, string>> resolutions)
        {
            // Changelog entries are sorted by numeric id, so statuses come out in ascending id
            // order whatever order the response used.
            var changelogs = issue["changelog"]["histories"].AsEnumerable().OrderBy(changelogItem => changelogItem["id"].Value<long>()).ToList();
            List<Tuple<string, string>> statuses = new List<Tuple<string, string>>();
            resolutions = new List<Tuple<string, string>>();
            foreach (var item in changelogs)
            {
                Tuple<string, string> status = null;
                Tuple<string, string> resolution = null;

                // When one entry holds several status or resolution items, the last of each is
                // kept.
                foreach (var i in item["items"].AsEnumerable())
                {
                    if ("status".Equals(i["field"].Value<string>()))
                    {
                        status = Tuple.Create(i["fromString"].Value<string>(), i["toString"].Value<string>());
                    }

                    if ("resolution".Equals(i["field"].Value<string>()))
                    {
                        resolution = Tuple.Create(i["fromString"].Value<string>(), i["toString"].Value<string>());
                    }
                }

                // Entries without a status change are dropped together with their resolution. A
                // resolution change with no status change is therefore not recorded, and both
                // lists keep the same length.
                if (status != null)
                {
                    statuses.Add(status);
                    resolutions.Add(resolution);
                }
            }

            return statuses;
        }
    }
}
