/*
 * Narrows the relation types returned by the work item tracking service to work item link types
 * and shapes them for callers. Each relation type whose usage attribute is workItemLink is wrapped
 * in a TfsWorkItemRelationType. Wrappers that share a reference name are grouped, and each
 * accepted group becomes one TfsRestWorkItemLinkType. Subclasses fetch the relation types and
 * choose the search to run: subtask link types, or the link types offered with their end labels.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Sources.Links;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Models.Links;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using System.Linq;
using synchronizer.Connectors.Tfs.Rest.Models.Links;
using synchronizer.Extensions;
using synchronizer.Models.Tfs;
using System.Net.Http;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Client;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Links
{
    public abstract class TfsRestLinkTypesSource : ITfsLinkTypesSource
    {
        /// <summary>
        /// Compared with the usage attribute without regard to case.
        /// </summary>
        private const string LINK_USAGE = "workItemLink";

        public abstract IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken);

        /// <summary>
        /// Keeps subtask link types whose reference name groups exactly two entries. A single-entry
        /// group is dropped here, even when it has network topology. Unlike the labelled search,
        /// this one does not check the direction of the two entries.
        /// </summary>
        protected IEnumerable<ITfsWorkItemLinkType> SearchLinkTypesForSubtasks(IEnumerable<WorkItemRelationType> relationTypes)
        {
           return relationTypes.Filter(IsWorkItemLinkType)
                                .Select(linkType =>
                                {
                                    var relationType = new TfsWorkItemRelationType(linkType);
                                    return relationType;
                                })
                                .Where(linkType => linkType.IsSubtaskLinkType)
                                .GroupBy(type => type.ReferenceName)
                                .Filter(group => group.Count() == 2)
                                .Select(group =>  new TfsRestWorkItemLinkType(group));
        }

        protected IEnumerable<TfsWorkItemRelationType> SearchForWorkItemLinkTypes(IEnumerable<WorkItemRelationType> relationTypes)
        {
            return relationTypes.Filter(IsWorkItemLinkType)
                                .Select(linkType =>
                                {
                                    var relationType = new TfsWorkItemRelationType(linkType);
                                    return relationType;
                                });
        }

        /// <summary>
        /// A group passes when it holds one forward and one reverse end, or when it is a single
        /// type with network topology. Each accepted group yields its reference name, followed by
        /// the reverse end label and then the forward end label.
        /// </summary>
        protected IEnumerable<TfsLinkTypeWithLabels> SearchAvailableItemsLinkTypes(IEnumerable<WorkItemRelationType> relationTypes)
        {
            return SearchForWorkItemLinkTypes(relationTypes).GroupBy(type => type.ReferenceName)
                                                                .Filter(IsGroupOfValidLinks)
                                                                .Select(group => new TfsRestWorkItemLinkType(group))
                                                                .Select(workItemLinkType => new TfsLinkTypeWithLabels(workItemLinkType.ReferenceName,
                                                                                                                      workItemLinkType.ReversedEndName,
                                                                                                                      workItemLinkType.ForwardEndName));
        }

        private static bool IsGroupOfValidLinks(IGrouping<string, TfsWorkItemRelationType> group)
        {
            // Groups of three or more entries fail both checks and are dropped.
            return  GroupContainsForwardAndReversedEnd(group) ||
                    GroupOfOneMemberThatHasNetworkTopology(group);
        }

        private static bool GroupContainsForwardAndReversedEnd(IGrouping<string, TfsWorkItemRelationType> group)
        {
            // Two entries that point the same way, for example both forward, fail this check.
            if (group.Count() == 2)
            {
                if (group.Any(relationType => relationType.IsForward))
                {
                    return group.Any(relationType => !relationType.IsForward);
                }
            }

            return false;
        }

        private static bool GroupOfOneMemberThatHasNetworkTopology(IGrouping<string, TfsWorkItemRelationType> group)
        {
            // A lone entry without network topology is rejected.
            if (group.Count() == 1)
            {
                return group.Any(relationType => relationType.HasNetworkTopology);
            }

            return false;
        }

        private static bool IsWorkItemLinkType(WorkItemRelationType linkType)
        {
            // The string form of each relation type's usage attribute decides whether it counts as
            // a work item link type.
            return LINK_USAGE.Equals(linkType.Attributes["usage"].ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
