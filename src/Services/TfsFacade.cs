/*
 * Helpers for hierarchy links: one adds a link from a child to its parent, and the other builds a
 * filter for backward links of a given type.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Models.Tfs;

namespace synchronizer.Services
{
    public class TfsFacade
    {
        public virtual void AddLinkToParent(TfsWorkItem workItem, TfsWorkItem parentWorkItem, TfsWorkItemLinkType subtaskTfsWorkItemLinkType)
        {
            // The reverse end of the given type is used, with the child as source and the parent
            // as target. The link goes into the child's Links and persists only when the child is
            // saved.
            var hierarchyLink = new WorkItemLink(subtaskTfsWorkItemLinkType.ReverseEnd, workItem.Id, parentWorkItem.Id);
            workItem.Links.Add(hierarchyLink);
        }

        public virtual Func<RelatedLink, bool> OnlyWithReferneceNames(string referenceName)
        {
            return link => link.LinkTypeEnd.LinkType.ReferenceName.Equals(referenceName)
                           && !link.LinkTypeEnd.IsForwardLink;
        }
    }
}
