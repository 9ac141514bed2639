/*
 * Synchronizes one linked Jira issue and TFS work item. It loads both items, picks a direction
 * from update dates, revisions, stored synchronization records and the profile's enabled
 * directions, checks that both items belong to the profile's projects, lets filters adjust the
 * direction and then updates the target side. Afterwards it reloads both, records the
 * synchronization, syncs links when a direction was chosen and finally runs the pair
 * synchronization with that direction. Any failure is wrapped in a SynchronizationException
 * carrying the direction reached so far, saved as an error and rethrown. SyncDirection is treated
 * as a bitmask in which bit 1 enables TFS to Jira and bit 2 enables Jira to TFS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Helpers;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Sources;

namespace synchronizer.Tfs4jira2.Synchronization.Initial
{
	public class InitialSynchronizationPairSynchronizer
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationPairSynchronizer));

		private readonly IJiraService jiraService;
		private readonly ITfsService tfsService;

		private readonly ISyncProfileService profileService;
		private readonly IFilterService filterService;
		private readonly ICommentSynchronizationService commentsSynchronizer;

		public InitialSynchronizationPairSynchronizer(IJiraService jiraService, ITfsService tfsService, ISyncProfileService profileService, IFilterService filterService, ICommentSynchronizationService commentsSynchronizer)
		{
			this.jiraService = jiraService;
			this.tfsService = tfsService;
			this.profileService = profileService;
			this.filterService = filterService;
			this.commentsSynchronizer = commentsSynchronizer;
		}

		/// <summary>
		/// Returns the list handed to tfsService.UpdateWorkItem; a project mismatch returns it
		/// while still empty. A forceDirection other than Unknown skips the date-based choice, but
		/// the project check and the filters still apply.
		/// </summary>
		public virtual IEnumerable<Tuple<string, int>> SynchronizePair(
			string issueKey,
			string workItemId,
			bool force,
			SynchronizationContext context,
			CancellationToken cancellationToken,
			SynchronizationDirection forceDirection = SynchronizationDirection.Unknown)
		{
			Log.Debug($"Processing JIRA issue / TFS work item pair: {issueKey}, #{workItemId} (force={force}, forceDirection={forceDirection.ToString()})");

			List<Tuple<string, int>> stories = new List<Tuple<string, int>>();

			// Declared outside the try so the catch can put the direction reached so far into the
			// exception; it stays Unknown if loading fails.
			SynchronizationDirection direction = SynchronizationDirection.Unknown;
			try
			{
				JToken issue;
				// A null result or any failure is rethrown with a message naming both ids, and the
				// original is kept as the inner exception.
				try
				{
					issue = jiraService.GetIssue(issueKey, context.SyncProfile);
					if (issue == null)
						throw new NoNullAllowedException();
				}
				catch (Exception e)
				{
					throw new Exception($"JIRA issue '{issueKey}' linked with TFS work item {workItemId} not found", e);
				}

				IItem workItem;
				try
				{
					// workItemId must parse as an int; a parse failure here is also reported as
					// "not found".
					workItem = context.TfsConnector.GetItemsSource().GetItem(int.Parse(workItemId), cancellationToken).SynchronouslyGetResult();
					if (workItem == null)
						throw new NoNullAllowedException();
				}
				catch (Exception e)
				{
					throw new Exception($"TFS work item '{workItemId}' linked with JIRA issue {issueKey} not found", e);
				}

				if (forceDirection == SynchronizationDirection.Unknown)
				{
					direction = GetSynchronizationDirection(issue, workItem, context.SyncProfile, force);
				}
				else
				{
					direction = forceDirection;
				}

				// A pair outside the profile's projects is recorded as a synchronization with no
				// error and then skipped, before either side is updated.
				if (!ProjectsMatchSynchronizationSettings(workItem, issue, context.SyncProfile))
				{
					Log.WarnFormat("Skipping synchronization of TFS work item #{0} and JIRA issue {1} because one of them is not in project defined in Synchronization Profile.", workItem.Id, issue["key"].Value<string>());
					SaveSynchronizationOrError(issueKey, workItemId, null, context, cancellationToken).SynchronouslyGetResult();
					return stories;
				}

				// A filter can only swap JiraToTfs and TfsToJira, or turn a direction into Unknown
				// where the swapped one is not enabled for the profile. It leaves Unknown unchanged.
				direction = GetSynchronizationDirectionBasingOnFilters(direction, issue, workItem, context.SyncProfile);

				// After a successful update, the stored error for this pair is removed. With
				// Unknown neither side is updated, yet the pair is still saved and synchronized
				// further below.
				if (direction == SynchronizationDirection.JiraToTfs)
				{
					Log.Debug("Synchronizing JIRA -> TFS");
					tfsService.UpdateWorkItem(issue, context, stories, cancellationToken).SynchronouslyGetResult();
					profileService.RemoveSynchronizationError(context.SyncProfile, issueKey, workItemId);
				}
				else if (direction == SynchronizationDirection.TfsToJira)
				{
					Log.Debug("Synchronizing TFS -> JIRA");
					jiraService.UpdateIssue(workItem, context);
					profileService.RemoveSynchronizationError(context.SyncProfile, issueKey, workItemId);
				}

				// Reloads both items so that the saved synchronization and the later steps see
				// their state after the update.
				workItem = context.TfsConnector.GetItemsSource().GetItem(int.Parse(workItemId), cancellationToken).SynchronouslyGetResult();
				issue = jiraService.GetIssue(issueKey, context.SyncProfile);
				SaveSynchronizationOrError(issueKey, workItemId, null, context, cancellationToken).SynchronouslyGetResult();

				Log.Debug($"JIRA issue / TFS work item pair: {issueKey}, #{workItemId} is synchronized.");

				var jiraSource = new JiraSource(context.SynchronizationProfile);
				// Links are synchronized only when an actual direction was chosen.
				if (direction == SynchronizationDirection.JiraToTfs || direction == SynchronizationDirection.TfsToJira)
				{
					var linksSynchronizer = new LinksSynchronizer(context, jiraSource);
					linksSynchronizer.Synchronize(context, issueKey, workItem, direction, cancellationToken).SynchronouslyGetResult();
				}

				var issueModel = jiraSource.GetIssueModel(issueKey, context);

				var pairForSynchronization = new PairForSynchronization(context, workItem, issueModel, commentsSynchronizer);
				// This step also runs when the direction is Unknown and receives that value.
				pairForSynchronization.Synchronize(direction, context, cancellationToken).SynchronouslyGetResult();

				return stories;
			}
			catch (Exception e)
			{
				// SaveSynchronizationOrError catches its own failures, so saving the error cannot
				// replace the exception that is rethrown.
				var exception = new SynchronizationException(direction, e);
				SaveSynchronizationOrError(issueKey, workItemId, exception, context, cancellationToken).SynchronouslyGetResult();
				throw exception;
			}
		}

		private SynchronizationDirection GetSynchronizationDirectionBasingOnFilters(
			SynchronizationDirection direction,
			JToken issue,
			IItem workItem,
			SyncProfile syncProfile)
		{
			// Example: JiraToTfs with the issue filtered out becomes TfsToJira if bit 1 of
			// SyncDirection is set, else Unknown. TfsToJira with the work item filtered out
			// becomes JiraToTfs only if bit 2 is set.
			switch (direction)
			{
				case SynchronizationDirection.JiraToTfs:
					{
						// The issue filter needs Jira field metadata; the cached copy is used
						// here.
						var jiraFieldsMeta = jiraService.GetCachedFieldsMetadata(syncProfile);
						var anyJiraIssueToSync = filterService.FilterIssues(syncProfile, jiraFieldsMeta, new List<JToken> { issue }).Any();
						return !anyJiraIssueToSync ? ((syncProfile.SyncDirection & 1) == 0 ? SynchronizationDirection.Unknown : SynchronizationDirection.TfsToJira) : SynchronizationDirection.JiraToTfs;
					}
				case SynchronizationDirection.TfsToJira:
					{
						var anyTfsWorkItemToSync = filterService.FilterWorkItems(syncProfile, new List<IItem> { workItem }).Any();
						return !anyTfsWorkItemToSync ? ((syncProfile.SyncDirection & 2) == 0 ? SynchronizationDirection.Unknown : SynchronizationDirection.JiraToTfs) : SynchronizationDirection.TfsToJira;
					}
				default:
					return direction;
			}
		}

		/// <summary>
		/// With an exception, both the synchronization and the error are saved; without one, only
		/// the synchronization is saved. A workItemId that is not numeric is passed as a nullable
		/// int from ToNullableInt32. Any exception while saving is logged at debug level and
		/// swallowed.
		/// </summary>
		private async System.Threading.Tasks.Task SaveSynchronizationOrError(
				string issueKey,
				string workItemId,
				SynchronizationException exception,
				SynchronizationContext context,
				CancellationToken cancellationToken)
		{
			try
			{
				if (exception != null)
					await profileService.SaveSynchronizationOrError(context, issueKey, workItemId.ToNullableInt32(), exception,
					SaveSynchronizationFlags.SaveSynchronization | SaveSynchronizationFlags.SaveError,
					cancellationToken).ConfigureAwait(false);
				else
					await profileService.SaveSynchronizationOrError(context, issueKey, workItemId.ToNullableInt32(), null,
					SaveSynchronizationFlags.SaveSynchronization,
					cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				Log.Debug("There was some problem during saving synchronization or error", e);
			}
		}

		/// <summary>
		/// The work item's ProjectId is compared with TfsProject by ordinal, case-sensitive
		/// equality, and the issue's fields.project.key is compared with JiraProject.
		/// </summary>
		private bool ProjectsMatchSynchronizationSettings(IItem workItem, JToken issue, SyncProfile syncProfile)
		{
			if (!string.Equals(workItem.ProjectId, syncProfile.TfsProject))
			{
				Log.Debug($"TFS work item {workItem.Id} is not in project defined in Synchronization Profile.");
				return false;
			}

			if (issue["fields"]["project"]["key"].Value<string>() != syncProfile.JiraProject)
			{
				Log.Debug($"JIRA issue {issue["key"].Value<string>()} is not in project defined in Synchronization Profile.");
				return false;
			}

			return true;
		}
		internal static SynchronizationDirection GetSynchronizationDirection(JToken issue,
			IItem workItem, SyncProfile syncProfile, bool force)
		{
			var direction = SynchronizationDirection.Unknown;
			var issueKey = issue["key"].Value<string>();
			var workItemId = workItem.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

			// Converted to UTC before it is compared with the work item date and the stored update
			// dates.
			var issueLastUpdateDate = issue["fields"]["updated"].Value<DateTime>().ToUniversalTime();

			synchronizer.Domain.Entity.Synchronization lastSynchronization;
			SynchronizationError lastSynchronizationError;
			// Reads the latest synchronization record and the latest error record for this pair in
			// one short-lived database context.
			using (var dbContext = DbContextProvider.GetContext())
			{ 
				lastSynchronization = dbContext.Synchronizations.LastSynchronization(syncProfile, issueKey, workItemId);
				lastSynchronizationError = dbContext.SynchronizationErrors.LastSynchronizationError(syncProfile, issueKey, workItemId);
			}

			Log.Debug("issueLastUpdateDate = " + issueLastUpdateDate.ToFullPrecisionString());
			Log.Debug($"workItem.ChangedDate = {workItem.ChangedDate.ToFullPrecisionString()}");
			Log.Debug($"workItem.Revision = {workItem.Revision}");
			Log.DebugLastSynchronization(lastSynchronization);
			Log.DebugLastSynchronizationError(lastSynchronizationError);
			// With force, and when neither side changed since the last error (same Jira update
			// time and same TFS revision), the direction stored with that error is reused, so a
			// forced retry repeats the direction that failed.
			if (force && lastSynchronizationError != null && issueLastUpdateDate.Equals(lastSynchronizationError.JiraIssueUpdateDate) && workItem.Revision == lastSynchronizationError.TfsWorkItemRevision)
			{
				direction = lastSynchronizationError.SynchronizationDirection;
				Log.Debug($"Force synchronization flag is set and both JIRA issue {issueKey} and TFS work item #{workItemId} were not updated since last synchronization error - forcing direction to {direction}");
			}
			else if (issueLastUpdateDate.CompareTo(workItem.ChangedDate) > 0)
			{
				// Jira changed after the work item. Sync Jira to TFS if nothing was synced before,
				// if the issue changed after the last recorded Jira update date, or if force is
				// set. Example: issue updated 10:05, work item changed 10:00, last recorded Jira
				// update 10:01 gives JiraToTfs.
				if (lastSynchronization == null || issueLastUpdateDate.CompareTo(lastSynchronization.JiraIssueUpdateDate) > 0 || force)
				{
					direction = SynchronizationDirection.JiraToTfs;
				}
				else
				{
					Log.Debug($"No need to perform JIRA -> TFS synchronization - JIRA issue {issueKey} (update date now = {issueLastUpdateDate.ToFullPrecisionString()}) has not been updated since last sychronization (update date then = {lastSynchronization.JiraIssueUpdateDate.ToFullPrecisionString()})");
				}
			}
			else if (lastSynchronization == null || workItem.Revision > lastSynchronization.TfsWorkItemRevision || force)
			{
				// Reached when the issue is not newer than the work item, including equal
				// timestamps. TFS wins if nothing was synced before, the revision went up since
				// the last sync, or force is set.
				direction = SynchronizationDirection.TfsToJira;
			}
			else
			{
				Log.Debug($"No need to perform TFS -> JIRA synchronization - TFS work item {workItemId} (rev no now = {workItem.Revision}) has not been updated since last sychronization (rev no then = {lastSynchronization.TfsWorkItemRevision})");
			}

			// Directions the profile disables become Unknown: bit 2 gates Jira to TFS and bit 1
			// gates TFS to Jira. Example: SyncDirection 1 turns JiraToTfs into Unknown but keeps
			// TfsToJira.
			if (direction == SynchronizationDirection.JiraToTfs && (syncProfile.SyncDirection & 2) == 0)
			{
				direction = SynchronizationDirection.Unknown;
				Log.Debug($"JIRA -> TFS direction was chosen for JIRA issue {issueKey} and TFS work item #{workItemId}, but JIRA -> TFS synchronization is not enabled for the profile");
			}

			if (direction == SynchronizationDirection.TfsToJira && (syncProfile.SyncDirection & 1) == 0)
			{
				direction = SynchronizationDirection.Unknown;
				Log.Debug($"TFS -> JIRA direction was chosen for JIRA issue {issueKey} and TFS work item #{workItemId}, but TFS -> JIRA synchronization is not enabled for the profile");
			}
			return direction;
		}
	}
}
