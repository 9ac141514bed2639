/*
 * Loads the area or iteration tree through the client given at construction and flattens it into
 * path values. The field name picks the tree group, GetRootNode loads that group's root with a
 * depth of 100, and the base class walks it. IterationPathAllowedValuesSource creates this class
 * per call with a client that it disposes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Domain.Entity;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource
{
    public class TfsRestIterationPathViewSource : TfsRestIterationPathSource
    {
        public TfsRestIterationPathViewSource(WorkItemTrackingHttpClient witHttpClient)
        {
            if (witHttpClient == null)
            {
                throw new ArgumentNullException(nameof(witHttpClient));
            }

            WorkItemHttpClient = witHttpClient;
        }

        public override IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, CancellationToken cancellationToken)
        {
            var type = GetTreeStructureGroupeType(fieldName);
            var rootNode = GetRootNode(projectId, type, cancellationToken);
            return GetTreePathFieldAllowedValues(rootNode);
        }

        private WorkItemClassificationNode GetRootNode(string projectId, TreeStructureGroup type, CancellationToken cancellationToken)
        {
            // The null path asks for the group's root node. The async request is waited on
            // synchronously, and the token passed in can cancel it.
            return WorkItemHttpClient.GetClassificationNodeAsync(projectId, type, null, 100, null, cancellationToken)
                                         .ConfigureAwait(false)
                                            .GetAwaiter()
                                            .GetResult();
        }
    }
}
