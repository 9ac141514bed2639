/*
 * Base for sources that turn an area or iteration classification tree into a flat list of path
 * values. A subclass uses GetTreeStructureGroupeType to pick the tree group from the field name
 * and fetches that group's root node. It then passes the root to the protected
 * GetTreePathFieldAllowedValues, which walks the tree depth first and collects the path of each
 * descendant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource
{
    public abstract class TfsRestIterationPathSource : ISprintSource
    {
        protected const int DEPTH_OF_ITERATION_CHILDREN = 100;

        /// <summary>
        /// Assigned by the subclass constructors, which use it to fetch the root node.
        /// </summary>
        protected WorkItemTrackingHttpClient WorkItemHttpClient;

        public abstract IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, CancellationToken cancellationToken);

        protected IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(WorkItemClassificationNode rootNode)
        {
            if (rootNode == null)
            {
                throw new ArgumentNullException(nameof(rootNode));
            }

            // The root node itself is not added, only its descendants in pre-order. For example,
            // root with children S1 (child S1a) and S2 gives S1, S1a, S2.
            var pathNodes = new List<ValueWithLabel>();
            FillTreePathNodesRecursively(rootNode, pathNodes);
            return pathNodes;
        }

        protected TreeStructureGroup GetTreeStructureGroupeType(string tfsFieldName)
        {
            TreeStructureGroup type;
            // Only the iteration path and area path reference names are accepted. Any other field
            // name throws before any request is made.
            switch (tfsFieldName)
            {
                case "System.IterationPath":
                    type = TreeStructureGroup.Iterations;
                    break;
                case "System.AreaPath":
                    type = TreeStructureGroup.Areas;
                    break;
                default:
                    throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }

            return type;
        }

        private void FillTreePathNodesRecursively(WorkItemClassificationNode rootNode, List<ValueWithLabel> pathNodes)
        {
            // HasChildren is nullable. A null or false value ends the recursion at this node, and
            // Children is not read in either case.
            if (rootNode.HasChildren != null)
            {
                if ((bool)rootNode.HasChildren)
                {
                    foreach (var child in rootNode.Children)
                    {
                        // Drops the leading backslash and the "\Iteration\" or "\Area\" segment,
                        // so "\Proj\Iteration\S1" becomes "Proj\S1" and "\Proj\Area\A1" "Proj\A1".
                        var path = $"{child.Path.TrimStartBackSlash().Replace(@"\Iteration\", @"\").Replace(@"\Area\", @"\")}";
                        pathNodes.Add(new ValueWithLabel(path));

                        // Recursing right after the child is added places every parent before its
                        // own children.
                        FillTreePathNodesRecursively(child, pathNodes);
                    }
                }
            }
        }
    }
}
