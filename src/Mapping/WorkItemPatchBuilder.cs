/*
 * Builds a JSON Patch document that applies a synchronized item's changes to a TFS work item.
 * CreatePatch appends operations in a fixed order: mapped field values, the Jira custom field,
 * history text, relation additions and removals, remote-link hyperlinks, and attachment relations.
 * The field and relation steps run only when the profile synchronizes toward TFS, and the
 * hyperlink step has its own profile check. Every helper appends one operation to the single patch
 * field, which both public methods return. That document is never cleared, so operations from
 * earlier calls on the same instance remain in later results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Models.Links;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace synchronizer.Mapping
{
    public class WorkItemPatchBuilder
    {
        private readonly SynchronizationProfile synchronizationProfile;
        /// <summary>
        /// Obtained once at construction; it supplies field mappings, the history flag and the
        /// custom field name.
        /// </summary>
        private readonly SyncProfile syncProfile;
        private readonly IRelationHelper relationHelper;
        /// <summary>
        /// Shared by all helpers and returned as the same instance by both public methods.
        /// </summary>
        private readonly JsonPatchDocument patch = new JsonPatchDocument();

        public WorkItemPatchBuilder(SynchronizationProfile synchronizationProfile, IRelationHelper relationHelper)
        {
            if (synchronizationProfile == null) throw new ArgumentNullException(nameof(synchronizationProfile));
            if (relationHelper == null) throw new ArgumentNullException(nameof(relationHelper));

            this.synchronizationProfile = synchronizationProfile;
            syncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            this.relationHelper = relationHelper;
        }

        public async Task<JsonPatchDocument> CreatePatch(IItem item, CancellationToken cancellationToken)
        {
            if (synchronizationProfile.ShouldSynchronizeToTfs())
            {
                // DistinctBy runs before the filter, so only the first mapping for each TFS field
                // is tested, and at most one operation is written per field.
                foreach (var fieldMapping in syncProfile.FieldMappings.DistinctBy(fieldMapping => fieldMapping.TfsField).Where(fieldMapping => ShouldBeIncluded(fieldMapping, item)))
                {
                    // A missing value becomes an empty string, so the allowed-values check can
                    // call ToString without a null.
                    var fieldValue = item.Fields[fieldMapping.TfsField] ?? string.Empty;
                    var referenceName = item.Fields.ReferenceName(fieldMapping.TfsField);

                    // A value outside the field's allowed list is dropped without any error.
                    if (IsFieldValueAmongAllowedValues(item, fieldMapping, fieldValue))
                        AddField(fieldValue, referenceName);
                }
            }

            if (!syncProfile.UseTfsHistory)
            {
                // Written only when history is not used; a null value is sent as an empty string
                // by AddField.
                AddField(item.Fields[syncProfile.TfsJiraCustomFieldName], item.Fields.ReferenceName(syncProfile.TfsJiraCustomFieldName));
            }

            if (!item.History.IsNullOrEmpty())
            {
                AddField(item.History, "System.History");
            }

            if (synchronizationProfile.ShouldSynchronizeToTfs())
            {
                foreach (var linkToCreate in relationHelper.GetTfsWorkItemRelations(item))
                {
                    AddLink(linkToCreate.LinkTypeReferenceName, linkToCreate.DestinationItemUrl);
                }

                foreach (var linkToRemove in item.ItemsLinkCollection.RemovedItemLinks)
                {
                    // Additions above use "/relations/-", which appends at the end, so they leave
                    // the indexes of existing relations unchanged; a null index means no matching
                    // relation and nothing is removed.
                    int? indexToRemove = await relationHelper.GetRelationIndex(item.Id, linkToRemove, cancellationToken);
                    if (indexToRemove != null)
                        RemoveLink(indexToRemove.Value);
                }
            }

            if (synchronizationProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                // Only links flagged for creation are sent, so links that already exist are not
                // duplicated.
                var itemsToAdd = item.RemoteLinkCollection.Where(link => link.ShouldBeCreated);
                foreach (RemoteLink remoteLink in itemsToAdd)
                {
                    AddHyperlink(remoteLink.Url, remoteLink.Title);
                }
            }

            // Unlike the steps above, attachments are added without any direction check.
            foreach (var attachment in item.AttachmentCollection.Where(attachment => attachment.ShouldBeCreated))
            {
                AddAttachmentToPatch(attachment.Url.AbsoluteUri);
            }

            return patch;
        }

        public JsonPatchDocument CreateCommentPatch(CommentToCreate commentToCreate)
        {
            // The comment text becomes a history entry on the work item.
            AddField(commentToCreate.Text, "System.History");

            return patch;
        }

        private void AddField(object fieldValue, string referenceName)
        {
            // An Add on a field path sets the value, replacing any existing one, and a null value
            // is sent as an empty string.
            patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = $"/fields/{referenceName}",
                Value = fieldValue ?? string.Empty
            });
        }

        private void AddLink(string linkTypeReferenceName, string destinationItemUrl)
        {
            // The "-" index appends the relation at the end of the work item's relations array.
            patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = "/relations/-",
                Value = new
                {
                    rel = linkTypeReferenceName,
                    url = destinationItemUrl
                }
            });
        }

        private void RemoveLink(int indexToRemove)
        {
            // Remove needs no value; the index refers to the relation's position in the work
            // item's current relations list.
            patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Remove,
                Path = $"/relations/{indexToRemove}",
            });
        }

        private void AddHyperlink(string url, string comment)
        {
            // The remote link's title is stored as the relation's comment attribute.
            patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = "/relations/-",
                Value = new
                {
                    rel = "Hyperlink",
                    url,
                    attributes = new
                    {
                        comment
                    }
                }
            });
        }

        /// <summary>
        /// Skips internal marker fields, the work item type, fields the item lacks, and mappings
        /// that only flow from TFS into Jira.
        /// </summary>
        private static bool ShouldBeIncluded(FieldMapping fieldMapping, IItem item)
        {
            return !fieldMapping.TfsField.StartsWith("###TFS4JIRA###")
                   && !"System.WorkItemType".Equals(fieldMapping.TfsField)
                   && item.Fields.Contains(fieldMapping.TfsField)
                   && fieldMapping.MappingDirection != MappingDirection.TfsToJira;
        }

        private static bool IsFieldValueAmongAllowedValues(IItem item, FieldMapping fieldMapping, object field)
        {
            // Fields without an allowed-values list accept any value; otherwise the value is
            // compared by its string form, so a value of 3 is checked as "3".
            return !item.Fields.HasAllowedValues(fieldMapping.TfsField) || item.Fields.AllowedValuesContain(fieldMapping.TfsField, field.ToString());
        }

        private void AddAttachmentToPatch(string attachmentUrl)
        {
            // Every attachment gets the same fixed comment, and the URL is passed as an absolute
            // URI string.
            patch.Add(new JsonPatchOperation
            {
                Operation = Operation.Add,
                Path = "/relations/-",
                Value = new
                {
                    rel = "AttachedFile",
                    url = attachmentUrl,
                    attributes = new
                    {
                        comment = "Attachment synchronized from Jira"
                    }
                }
            });
        }
    }
}
