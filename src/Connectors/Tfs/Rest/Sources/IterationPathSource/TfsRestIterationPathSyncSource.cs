/*
 * Fetches the area or iteration tree for a project through the client given at construction. The
 * base class then flattens the tree into path values. The field name decides which tree is loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Domain.Entity;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource
{
	public class TfsRestIterationPathSyncSource : TfsRestIterationPathSource
	{
	    public TfsRestIterationPathSyncSource(WorkItemTrackingHttpClient workItemHttpClient)
	    {
	        if (workItemHttpClient == null)
	        {
	            throw new ArgumentNullException(nameof(workItemHttpClient));
	        }

	        WorkItemHttpClient = workItemHttpClient;
	    }
        
		public override IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, CancellationToken cancellationToken)
		{
            var type = GetTreeStructureGroupeType(fieldName);
			// The null path requests the group's root, and 100 is the tree depth to load, so
			// deeper nodes are neither returned nor listed. The call blocks until the server
			// answers.
			var rootNode = WorkItemHttpClient.GetClassificationNodeAsync(projectId, type, null, 100, null, cancellationToken)
										         .ConfigureAwait(false)
                                                    .GetAwaiter()
                                                    .GetResult();
			return GetTreePathFieldAllowedValues(rootNode);
		}
	}
}
