/*
 * Wraps a TFS WorkItem so that synchronization code can read its fields, revisions and comments,
 * and edit its related links, hyperlinks and parent through overridable members. Related links are
 * turned into TfsWorkItemsLink values, which carry the link type reference name, the direction and
 * the other item's id, and which compare equal when all three match. The parent is the first
 * backward link of the hierarchy type. ParentId looks that link up once and caches the result, and
 * setting ParentId replaces the link through RemoveTfsWorkItemsLink and AddTfsWorkItemsLink. Every
 * change stays on the wrapped WorkItem until Save is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using log4net;
using LanguageExt;
using synchronizer.Extensions;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace synchronizer.Models.Tfs
{
    /// <summary>
    /// A plain value describing one related link from this item's side. It is matched against TFS
    /// links by type reference name, direction and related item id.
    /// </summary>
    public class TfsWorkItemsLink
    {
        public string LinkTypeReferenceName;
        public bool IsForwardLink;
        public int RelatedWorkItemId;

        public TfsWorkItemsLink()
        {
        }

        public TfsWorkItemsLink(string linkTypeReferenceName, bool isForwardLink, int relatedWorkItemId)
        {
            this.LinkTypeReferenceName = linkTypeReferenceName;
            this.IsForwardLink = isForwardLink;
            this.RelatedWorkItemId = relatedWorkItemId;
        }

        /// <summary>
        /// The reference name is compared with ordinal, case-sensitive string equality. A null or
        /// non-link argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var link = obj as TfsWorkItemsLink;
            return link != null && string.Equals(link.LinkTypeReferenceName, LinkTypeReferenceName) && link.IsForwardLink == IsForwardLink &&
                   link.RelatedWorkItemId == RelatedWorkItemId;
        }

        public override string ToString()
        {
            return $"TfsWorkItemsLink[Type={this.LinkTypeReferenceName}, Direction={(this.IsForwardLink ? "forward" : "backward")}, RelatedWorkItem={this.RelatedWorkItemId}]";
        }
    }

    public class TfsWorkItem
    {
        public const string HIERARCHY_LINK_REFERENCE_NAME = "System.LinkTypes.Hierarchy";

        private readonly WorkItem workItem;

        /// <summary>
        /// Null means the parent has not been looked up yet. A value holding None means the lookup
        /// ran and found no parent.
        /// </summary>
        private Option<int>? parentId;

        public TfsWorkItem(WorkItem workItem)
        {
            this.workItem = workItem;
            Project = new TfsProject(workItem.Project);
        }

        /// <summary>
        /// The new wrapper shares the same underlying WorkItem and project wrapper, so edits
        /// through either wrapper reach the same item. The parent cache is not copied, so the new
        /// wrapper looks the parent up again.
        /// </summary>
        public TfsWorkItem(TfsWorkItem workItem)
        {
            this.workItem = workItem.workItem;
            Project = workItem.Project;
        }

        public TfsWorkItem()
        {
        }

        public TfsWorkItem(WorkItemType wit)
        {
            workItem = new WorkItem(wit);
        }

        public virtual TfsProject Project { get; }
        public virtual int Id => workItem.Id;
        public virtual IList Links => workItem.Links;

        public virtual string History
        {
            get { return workItem.History; }
            set { workItem.History = value; }
        }

        /// <summary>
        /// A new collection is built from the current Hyperlink entries on every read, so adding
        /// items to the returned collection does not change the work item.
        /// </summary>
        public virtual RemoteLinksCollection RemoteLinks
        {
            get
            {
                var result = new RemoteLinksCollection();
                foreach (Hyperlink link in Links.OfType<Hyperlink>())
                {
                    result.Add(new RemoteLink(link.Location));
                }

                return result;
            }
        }

        public virtual string TypeName => workItem.Type.Name;
        public virtual int ProjectId => Project.Id;
        public virtual FieldCollection Fields => workItem.Fields;
        public virtual RevisionCollection Revisions => workItem.Revisions;
        public virtual int Rev => workItem.Rev;
        public virtual int Revision => workItem.Revision;
        public virtual WorkItemType Type => workItem.Type;
        public virtual string State => workItem.State;
        public virtual bool IsDirty => workItem.IsDirty;
        public virtual DateTime ChangedDate => workItem.ChangedDate;
        public virtual AttachmentCollection Attachments => workItem.Attachments;

        /// <summary>
        /// Yields the System.History value of each revision in revision order. Revisions where that
        /// field lookup returns null are skipped.
        /// </summary>
        public virtual IEnumerable<string> Comments => workItem.Revisions.Cast<Revision>()
            .Select(revision => revision.Fields["System.History"])
            .Where(tfsField => tfsField != null)
            .Select(tfsField => tfsField.Value.ToString());

        public Option<int> ParentId
        {
            get
            {
                // The first read runs the link search. Later reads return the cached Option, even
                // if Links has changed since.
                if (!parentId.HasValue)
                {
                    parentId = GetParentWorkItemId();
                }

                return parentId.Value;
            }
            set
            {
                // If the parent was never read, the cache is null and always differs from the
                // value, so SetWorkItemParent runs. That method then returns early when the
                // existing link already matches.
                if (parentId != value)
                {
                    SetWorkItemParent(value);
                    parentId = value;
                }
            }
        }

        public virtual IList<TfsWorkItemsLink> GeTfsWorkItemsLinks()
        {
            return Links.OfType<RelatedLink>()
                .Select(relatedLink => new TfsWorkItemsLink(relatedLink.LinkTypeEnd.LinkType.ReferenceName, relatedLink.LinkTypeEnd.IsForwardLink, relatedLink.RelatedWorkItemId))
                .ToList();
        }

        /// <summary>
        /// A null from FirstOrDefault converts to None. For example, a link
        /// ("System.LinkTypes.Hierarchy", backward, 12) gives Some of that link, and the parent is
        /// #12.
        /// </summary>
        public virtual Option<TfsWorkItemsLink> GetParentWorkItemLink()
        {
            var links = GeTfsWorkItemsLinks();
            Log.Debug($"Searching for TFS work item's #{Id} parent in {links.Count} links");
            return links.FirstOrDefault(link => !link.IsForwardLink && link.LinkTypeReferenceName.Equals(HIERARCHY_LINK_REFERENCE_NAME));
        }
        
        public virtual void AddTfsWorkItemsLink(TfsWorkItemsLink tfsWorkItemsLink)
        {
            var workItemLinkTypes = workItem.Store.WorkItemLinkTypes;
            // The type is looked up by exact reference name in the store the item belongs to.
            var targetWiLinkType = workItemLinkTypes.FirstOrDefault(linkType => linkType.ReferenceName.Equals(tfsWorkItemsLink.LinkTypeReferenceName));
            if (targetWiLinkType == null)
            {
                throw new SynchronizationException($"Cannot create work items link, because link type \"{tfsWorkItemsLink.LinkTypeReferenceName}\" is not available in your TFS");
            }
            // The direction chooses the forward or reverse end of the type. Hierarchy links with
            // IsForwardLink false therefore use the reverse end.
            var relatedLink = new RelatedLink(tfsWorkItemsLink.IsForwardLink ? targetWiLinkType.ForwardEnd : targetWiLinkType.ReverseEnd, tfsWorkItemsLink.RelatedWorkItemId);
            this.Links.Add(relatedLink);
        }

        public virtual object GetFieldValue(string fieldName)
        {
            return workItem.Fields[fieldName]?.Value;
        }
        public virtual bool ContainsField(string fieldName)
        {
            return workItem.Fields.Contains(fieldName);
        }

        /// <summary>
        /// Returns false, without reading allowed values, when the item type has no ResolvedReason
        /// field.
        /// </summary>
        public virtual bool IsInResolvedReasonAllowedValues(string resolvedReasonValue)
        {
            return Fields.Contains("Microsoft.VSTS.Common.ResolvedReason") && 
                Fields["Microsoft.VSTS.Common.ResolvedReason"].AllowedValues.Contains(resolvedReasonValue);
        }

        public virtual void SetResolvedReasonFieldValue(string newValue)
        {
            workItem.Fields["Microsoft.VSTS.Common.ResolvedReason"].Value = newValue;
        }

        /// <summary>
        /// Only the first related link matching id, direction and type is removed. Hyperlinks and
        /// other link kinds are not considered, and a missing link is a silent no-op.
        /// </summary>
        public virtual void RemoveTfsWorkItemsLink(TfsWorkItemsLink tfsWorkItemsLink)
        {
            var foundLink = Links.OfType<RelatedLink>().FirstOrDefault(tfsLink =>
            {
                if (tfsLink.RelatedWorkItemId.Equals(tfsWorkItemsLink.RelatedWorkItemId))
                {
                    if (tfsLink.LinkTypeEnd.IsForwardLink.Equals(tfsWorkItemsLink.IsForwardLink))
                    {
                        return tfsLink.LinkTypeEnd.LinkType.ReferenceName.Equals(tfsWorkItemsLink.LinkTypeReferenceName);
                    }
                }

                return false;
            });
            if (foundLink != null)
            {
                this.Links.Remove(foundLink);
            }
        }

        public virtual void SyncToLatest()
        {
            workItem.SyncToLatest();
        }

        public virtual bool IsValid()
        {
            return workItem.IsValid();
        }

        public virtual ArrayList Validate()
        {
            return workItem.Validate();
        }

        public virtual void Save()
        {
            workItem.Save();
        }

        public virtual void Save(SaveFlags saveFlags)
        {
            workItem.Save(saveFlags);
        }

        public void AddMissingRemoteLinks(RemoteLinksCollection collectionToMergeWith)
        {
            // RemoteLinks is rebuilt from Links on each iteration, so a URL repeated in the
            // incoming collection is added only once. Matching relies on RemoteLink equality.
            collectionToMergeWith.ForEach(remoteLink =>
                {
                    if (!RemoteLinks.Contains(remoteLink))
                    {
                        Log.Debug($"Trying to add Hyperlink {remoteLink} to TFS work item #{Id}");
                        Links.Add(new Hyperlink(remoteLink.Url));
                    }
                }
            );
        }

        private Option<int> GetParentWorkItemId()
        {
            Option<int> parentId = GetParentWorkItemLink()
                .Map(link => link.RelatedWorkItemId);
            Log.Debug($"TFS work item's #{Id} parent is: {parentId}");

            return parentId;
        }

        private void SetWorkItemParent(Option<int> parentWorkItemId)
        {
            var currentParentLink = GetParentWorkItemLink();
            var expectedParentLink = CreateNewParentLink(parentWorkItemId);
            // Both sides are Options compared with TfsWorkItemsLink.Equals. None equals None, so
            // clearing an already absent parent does nothing.
            if (currentParentLink.Equals(expectedParentLink))
            {
                return;
            }
            // For example, when the current parent is #5 and the new value is Some(7), the
            // backward hierarchy link to #5 is removed and one to #7 is added. When the new value
            // is None, the removal is the only step.
            currentParentLink.IfSome(currentLink =>
            {
                RemoveTfsWorkItemsLink(currentLink);
            });

            expectedParentLink.IfSome(expectedLink =>
            {
                AddTfsWorkItemsLink(expectedLink);
            });
        }

        private Option<TfsWorkItemsLink> CreateNewParentLink(Option<int> parentWorkItemId)
        {
            return parentWorkItemId.Map(workItemId => new TfsWorkItemsLink(HIERARCHY_LINK_REFERENCE_NAME, false, workItemId));
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsWorkItem));
    }
}
