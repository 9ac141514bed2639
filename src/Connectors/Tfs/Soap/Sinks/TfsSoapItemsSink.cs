/*
 * Writes TFS work items through the SOAP client. Save validates the item before saving and throws
 * with the invalid fields listed. CreateComments saves each pending comment as its own revision by
 * setting History and then calling Save. Delete destroys the work item on the server and then
 * refreshes the store's cache. Every method runs synchronously and returns a completed task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Generic.Sinks;
using synchronizer.Connectors.Tfs.Soap.Models;
using synchronizer.Exceptions;


namespace synchronizer.Connectors.Tfs.Soap.Sinks
{
    public class TfsSoapItemsSink : IItemsSink
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapItemsSink));

        private readonly WorkItemStore workItemStore;

        public TfsSoapItemsSink(WorkItemStore workItemStore)
        {
            this.workItemStore = workItemStore;
        }

        /// <summary>
        /// saveMode, when given, must be the name of a SaveFlags member. An unknown name makes
        /// Enum.Parse throw ArgumentException before anything is saved.
        /// </summary>
        public Task Save(IItem item, CancellationToken cancellationToken, string saveMode = null)
        {
            // Only a TfsSoapItem can be saved here. Any other IItem gives null and throws.
            WorkItem workItem = item as TfsSoapItem;
            if (workItem == null)
            {
                throw new InvalidOperationException($"{nameof(workItem)} can't be null!'");
            }

            // Validate returns the fields that fail validation. The save goes ahead only if
            // IsValid reports the item valid.
            var validationErrors = workItem.Validate();
            if (workItem.IsValid())
            {
                Log.Debug($"Saving TFS work item #{item.Id}");
                if (saveMode != null)
                {
                    workItem.Save((SaveFlags)Enum.Parse(typeof(SaveFlags), saveMode));
                }
                else
                {
                    workItem.Save();
                }
            }
            else
            {
                var validationErrorsStringBuilder = new StringBuilder();
                foreach (var validationError in validationErrors)
                {
                    // Each error goes on its own tab-indented line, for example "\tTitle
                    // (System.Title): " for an empty title.
                    validationErrorsStringBuilder.AppendLine($"\t{ValidationErrorToString(validationError)}");
                }

                throw new SynchronizationException($"Cannot save TFS Work Item because some fields are not valid: \n{validationErrorsStringBuilder}");
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Comments are written one at a time. The item is fetched again so the save starts from
        /// the latest revision. Then the comment goes into History and the item is saved. The new
        /// revision number is recorded in the result. A failing comment is logged and skipped, and
        /// later ones are still tried.
        /// </summary>
        public async Task<IEnumerable<CreateCommentResult>> CreateComments(IItem item, Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            var createCommentsResultList = new List<CreateCommentResult>();
            foreach (var commentToCreate in item.CommentCollection.CommentsToCreate)
            {
                try
                {
                    await item.Fetch(cancellationToken).ConfigureAwait(false);

                    item.History = commentToCreate.Text;
                    await Save(item, cancellationToken).ConfigureAwait(false);

                    createCommentsResultList.Add(new CreateCommentResult(commentToCreate, item.Revision));
                }
                catch (Exception e)
                {
                    Log.Warn("Failed to save TFS comment", e);
                }
            }
            // Runs whether or not saves failed, so failed comments are dropped from the pending
            // list and left out of the results.
            item.CommentCollection.ClearCommentsToCreate();
            return await Task.FromResult(createCommentsResultList.AsEnumerable()).ConfigureAwait(false);
        }

        public Task Delete(int itemId, CancellationToken cancellationToken)
        {
            Log.Debug($"Deleting TFS work item #{itemId}");
            // Count() enumerates the sequence that DestroyWorkItems returns. The count itself is
            // discarded.
            workItemStore.DestroyWorkItems(new[] { itemId }).Count();
            // The cache is refreshed and synced after the destroy so that later reads from this
            // store stop returning the deleted item.
            workItemStore.RefreshCache();
            workItemStore.SyncToCache();
            Log.Info($"Deleted TFS work item #{itemId}");
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A Field error is shown as "Name (ReferenceName): Value". Anything else falls back to its
        /// ToString().
        /// </summary>
        private static string ValidationErrorToString(object error)
        {
            var workItemField = error as Field;
            if (workItemField == null)
            {
                return error.ToString();
            }

            return $"{workItemField.Name} ({workItemField.ReferenceName}): {workItemField.Value}";
        }
    }
}
