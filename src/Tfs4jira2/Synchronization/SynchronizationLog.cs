/*
 * Records synchronization outcomes for a sync profile in the database. Successful Jira issue and
 * TFS work item pairs become Synchronization rows, and failures become SynchronizationError
 * entries on the profile. SaveSyncError sorts an exception by type and routes it to the matching
 * error writer. SaveSynchronizationSuccess writes the synchronization and then clears any earlier
 * error for the pair. Each write opens its own context from DbContextProvider, reloads the profile
 * by Guid there, and saves before disposing.
 */
using log4net;
using Unity;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class SynchronizationLog
    {
        private readonly SyncProfile syncProfile;
        private readonly ISyncProfileService profileService;

        /// <summary>
        /// Edit applied to the profile loaded inside ModifyProfile's context.
        /// </summary>
        private delegate void ModifySyncProfileDelegate(SyncProfile profile);

        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizationLog));

        public SynchronizationLog(SyncProfile syncProfile, ISyncProfileService profileService)
        {
            this.syncProfile = syncProfile;
            this.profileService = profileService;
        }

        public virtual void SaveSynchronizationSuccess(SyncProfile profile, JToken issue, IItem workItem)
        {
            // A missing side means there is no pair to record, so nothing is written or cleared.
            if (issue == null || workItem == null)
            {
                return;
            }
            SaveSynchronization(profile, issue, workItem);
            // The error is removed through the profile service using the profile given to the
            // constructor, not the profile argument. It is keyed by the issue key and the
            // invariant-culture work item id.
            RemoveSynchronizationError(issue["key"].Value<string>(), workItem.Id.ToString(CultureInfo.InvariantCulture));
        }

        public void SaveSyncError(Exception exception)
        {
            try
            {
                // Rethrowing lets the catch clauses below dispatch on the exception's runtime
                // type, tried in order. Anything not matched by the three specific types is only
                // logged, never saved, and synchronization continues.
                throw exception;
            }
            catch (WorkItemSynchronizationException workItemSynchronizationException)
            {
                Log.Error(workItemSynchronizationException.Message, workItemSynchronizationException);
                SaveWiSyncError(workItemSynchronizationException);
            }
            catch (JiraIssueSynchronizationException jiraIssueSynchronizationException)
            {
                Log.Error(jiraIssueSynchronizationException.Message, jiraIssueSynchronizationException);
                SaveIssueSyncError(jiraIssueSynchronizationException);
            }
            catch (SyncPairSynchronizationException syncPairSynchronizationException)
            {
                Log.Error(syncPairSynchronizationException.Message, syncPairSynchronizationException);
                SavePairSyncError(syncPairSynchronizationException);
            }
            catch (Exception e)
            {
                Log.Error("Unhandled error occured, synchronization will continue, but some issues/workitems might not be synchronized!", e);
            }
        }

        private void SavePairSyncError(SyncPairSynchronizationException syncPairSynchronizationException)
        {
            // A pair failure records the error and also a synchronization entry for the pair;
            // SaveSynchronization skips that entry if either side is null.
            SaveSynchronizationError(syncProfile, syncPairSynchronizationException.IssueWorkItemPair.Issue,
                syncPairSynchronizationException.IssueWorkItemPair.TfsWorkItem,
                syncPairSynchronizationException.SynchronizationException);
            SaveSynchronization(syncProfile, syncPairSynchronizationException.IssueWorkItemPair.Issue, syncPairSynchronizationException.IssueWorkItemPair.TfsWorkItem);
        }

        private void SaveIssueSyncError(JiraIssueSynchronizationException jiraIssueSynchronizationException)
        {
            // Issue-only failures pass null for the work item side; work-item-only failures below
            // pass null for the issue.
            SaveSynchronizationError(syncProfile, jiraIssueSynchronizationException.JiraIssue, null, jiraIssueSynchronizationException.SynchronizationException);
        }

        private void SaveWiSyncError(WorkItemSynchronizationException workItemSynchronizationException)
        {
            SaveSynchronizationError(syncProfile, null, workItemSynchronizationException.WorkItem, workItemSynchronizationException.SynchronizationException);
        }

        private void SaveSynchronizationError(SyncProfile profile, JToken issue, IItem workItem, SynchronizationException exception)
        {
            // The error is built from the caller's objects, then merged or added on the copy of
            // the profile that ModifyProfile loads.
            var error = new SynchronizationError(issue, workItem, exception);
            ModifyProfile(profile, (prof) => SaveSynchronizationError(prof, error));
        }

        private void ModifyProfile(SyncProfile profile, ModifySyncProfileDelegate modifySyncProfileDelegate)
        {
            // The delegate edits the profile tracked by this context, so SaveChanges persists
            // those edits. The profile object passed in is used only for its Guid.
            using (var context = DbContextProvider.GetContext())
            {
                var profileOrThrowAe = GetProfileOrThrowAe(context, profile);
                modifySyncProfileDelegate.Invoke(profileOrThrowAe);
                context.SaveChanges();
            }
        }

        private SyncProfile GetInternal(SynchronizerDbContext context, Guid guid)
        {
            return context.Profiles.Where(p => p.Guid == guid).FirstOrDefault();
        }

        private SyncProfile GetProfileOrThrowAe(SynchronizerDbContext context, SyncProfile profile)
        {
            SyncProfile result = GetInternal(context, profile.Guid);
            if (result == null)
            {
                // A profile that was deleted or never stored ends the write with
                // ArgumentException, before any change is made.
                throw new ArgumentException("No such profile");
            }
            return result;
        }

        private void SaveSynchronizationError(SyncProfile profile, SynchronizationError synchronizationError)
        {
            // A later failure for the same issue key and work item id is merged into the last
            // stored error rather than added as a new one.
            SynchronizationError lastSynchronizationErrorFor = profile.GetLastSynchronizationErrorFor(synchronizationError.JiraIssueKey, synchronizationError.TfsWorkItemId);
            if (lastSynchronizationErrorFor != null)
            {
                lastSynchronizationErrorFor.Merge(synchronizationError);
            }
            else
            {
                profile.SynchronizationErrors.Add(synchronizationError);
            }
            // Logged before the actual write, which happens when ModifyProfile calls SaveChanges
            // after this method returns.
            Log.Debug($"Saving synchronization error for JIRA issue / TFS work item pair {synchronizationError.JiraIssueKey}, {synchronizationError.TfsWorkItemId}");
        }

        private void SaveSynchronization(SyncProfile profile, JToken issue, IItem workItem)
        {
            if (issue == null || workItem == null)
            {
                return;
            }

            // Records the issue key, the work item id as an invariant-culture string, the local
            // time of this sync, the issue's fields.updated timestamp and the work item Revision.
            var synchronizationEntity = new synchronizer.Domain.Entity.Synchronization(issue["key"].Value<string>(),
                workItem.Id.ToString(CultureInfo.InvariantCulture),
                DateTime.Now,
                issue["fields"]["updated"].Value<DateTime>(),
                workItem.Revision);

            SaveSynchronization(profile, synchronizationEntity);
        }

        private void RemoveSynchronizationError(string issueKey, string workItemId)
        {
            profileService.RemoveSynchronizationError(syncProfile, issueKey, workItemId);
        }

        private void SaveSynchronization(SyncProfile profile, synchronizer.Domain.Entity.Synchronization synchronization)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var profileOrThrowAe = GetProfileOrThrowAe(context, profile);
                Log.Debug($"Get existing synchronization for Jira issue {synchronization.IssueKey} and TFS work item #{synchronization.WorkItemId}");
                // Same merge-or-add rule as for errors: an existing synchronization for the issue
                // key and work item id absorbs the new values.
                synchronizer.Domain.Entity.Synchronization lastSynchronizationFor = profileOrThrowAe.GetLastSynchronizationFor(context, synchronization.IssueKey, synchronization.WorkItemId);
                if (lastSynchronizationFor != null)
                {
                    lastSynchronizationFor.Merge(synchronization);
                }
                else
                {
                    // A new row is linked to the profile loaded by this context, not to the
                    // caller's instance.
                    synchronization.SyncProfile = profileOrThrowAe;
                    context.Synchronizations.Add(synchronization);
                }
                Log.Info($"Issue: {synchronization.IssueKey} synchronized with workitem:{synchronization.WorkItemId}.");
                context.SaveChanges();
            }
        }
    }
}
