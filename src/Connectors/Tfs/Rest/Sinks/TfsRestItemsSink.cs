/*
 * Writes items to TFS through the work item tracking REST client. Save asks WorkItemPatchBuilder
 * for a JSON patch and, if the patch holds any operations, creates the work item when the item's
 * Id is 0 or updates it otherwise. In both cases it copies the returned id or revision back onto
 * the item. CreateComments sends one update per pending comment, gathers the revision each
 * produced, then clears the pending comments and refetches the item. Delete removes a work item by
 * id, and Dispose releases the HTTP client passed to the constructor.
 */
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Domain;
using synchronizer.Exceptions;
using synchronizer.Mapping;
using synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Sinks
{
    public class TfsRestItemsSink : Generic.Sinks.IItemsSink, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestItemsSink));

        private readonly WorkItemTrackingHttpClient workItemHttpClient;
        private readonly SynchronizationProfile synchronizationProfile;
        /// <summary>
        /// Built from the same client and profile, and shared by every patch builder this sink
        /// creates.
        /// </summary>
        private readonly IRelationHelper relationHelper;

        public TfsRestItemsSink(WorkItemTrackingHttpClient workItemHttpClient, SynchronizationProfile synchronizationProfile)
        {
            if (workItemHttpClient == null)
            {
                throw new ArgumentNullException(nameof(workItemHttpClient));
            }
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException(nameof(synchronizationProfile));
            }
            relationHelper = new RelationHelper(workItemHttpClient, synchronizationProfile);
            this.workItemHttpClient = workItemHttpClient;
            this.synchronizationProfile = synchronizationProfile;
        }

        public async Task Save(IItem item, CancellationToken cancellationToken,
            string saveMode = null)
        {
            WorkItemPatchBuilder patchBuilder = new WorkItemPatchBuilder(synchronizationProfile, relationHelper);
            var patch = await patchBuilder.CreatePatch(item, cancellationToken).ConfigureAwait(false);

            // An empty patch means there is nothing to write, so no request is sent and the item
            // is not refetched.
            if (patch.Count > 0)
            {
                // An Id of 0 marks an item that is not in TFS yet. CreateWorkItem then fills in
                // the Id that TFS assigns.
                if (item.Id == 0)
                {
                    await CreateWorkItem(item, cancellationToken, patch).ConfigureAwait(false);
                }
                else
                {
                    await UpdateWorkItem(item, cancellationToken, patch).ConfigureAwait(false);
                    // A newly created item is not refetched here; only the update path reloads the
                    // item.
                    await item.Fetch(cancellationToken).ConfigureAwait(false); // item is changed in TFS directly, refreshing it as it may be used later (e.g. for comment creation)
                }
            }
        }

        public async Task<IEnumerable<CreateCommentResult>> CreateComments(IItem item, Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            List<CreateCommentResult> createCommentResults = new List<CreateCommentResult>();

            foreach (var commentToCreate in item.CommentCollection.CommentsToCreate)
            {
                try
                {
                    // Each comment goes out as its own update, so each result carries the revision
                    // that update produced. A failing comment is logged and skipped while the
                    // remaining comments are still sent.
                    WorkItemPatchBuilder patchBuilder = new WorkItemPatchBuilder(synchronizationProfile, relationHelper);
                    var patch = patchBuilder.CreateCommentPatch(commentToCreate);
                    await UpdateWorkItem(item, cancellationToken, patch).ConfigureAwait(false);

                    // item.Revision comes from UpdateWorkItem. That method throws on errors, so a
                    // failed update yields no result.
                    createCommentResults.Add(new CreateCommentResult(commentToCreate, item.Revision));
                }
                catch (Exception e)
                {
                    Log.Warn("Failed to add TFS comment", e);
                }
            }

            // Pending comments are cleared even when some of them failed, so failed ones are not
            // left pending on the item.
            item.CommentCollection.ClearCommentsToCreate();
            await item.Fetch(cancellationToken).ConfigureAwait(false); // item is changed in TFS directly, refreshing it as it may be used later

            return createCommentResults.AsEnumerable();
        }

        public async Task Delete(int itemId, CancellationToken cancellationToken)
        {
            Log.Debug($"Deleting TFS work item #{itemId}");

            // A failing request throws past the "Deleted" log line, so that line appears only on
            // success.
            await workItemHttpClient.DeleteWorkItemAsync(itemId, cancellationToken: cancellationToken).ConfigureAwait(false);

            Log.Info($"Deleted TFS work item #{itemId}");
        }

        public void Dispose()
        {
            // Disposing the sink also disposes the client given to the constructor, so other
            // holders of that client cannot use it afterwards.
            workItemHttpClient?.Dispose();
        }

        #region Private methods

        private async Task CreateWorkItem(IItem item, CancellationToken cancellationToken, JsonPatchDocument patch)
        {
            try
            {
                // TFS needs the project and type name to create an item; both come from the item
                // itself.
                var workItem = await workItemHttpClient.CreateWorkItemAsync(patch, item.ProjectId, item.TypeName,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                
                // The casts here require a TfsRestEmptyItem. Any other IItem throws
                // InvalidCastException, which the catch below wraps like any other failure.
                if (workItem.Id.HasValue)
                {
                    ((Models.TfsRestEmptyItem) item).Id = workItem.Id.Value;
                }
                else
                {
                    // This is thrown inside the try block, so it also reaches callers wrapped in
                    // SynchronizationException.
                    throw new InvalidFieldValueException("Newly created workItem Id has not value");
                }

                if (workItem.Rev.HasValue)
                {
                    ((Models.TfsRestEmptyItem) item).Revision = workItem.Rev.Value;
                }
            }
            catch (Exception e)
            {
                // Creation failures are only wrapped here, whereas update failures are also
                // logged.
                throw new SynchronizationException($"Error creating work item of {item.GetType().Name} type", e);
            }
        }

        /// <summary>
        /// Errors here are logged and rethrown as a SynchronizationException. The
        /// cast requires a TfsRestItem.
        /// </summary>
        private async Task UpdateWorkItem(IItem item, CancellationToken cancellationToken, JsonPatchDocument patch)
        {
            try
            {
                var workItem = await workItemHttpClient.UpdateWorkItemAsync(patch, item.Id, cancellationToken: cancellationToken).ConfigureAwait(false);

                // The stored revision is what CreateComments reports for each comment it adds.
                if (workItem.Rev.HasValue)
                {
                    ((Models.TfsRestItem) item).Revision = workItem.Rev.Value;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error updating work item #{item.Id}", e);
                throw new SynchronizationException($"Error updating work item #{item.Id}", e);
            }
        }
        #endregion
    }
}
