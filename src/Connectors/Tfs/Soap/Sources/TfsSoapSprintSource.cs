/*
 * Supplies the allowed values of a project's area-path and iteration-path fields from a
 * WorkItemStore passed in by the caller. The public method finds the project by GUID and picks the
 * root node collection by field reference name. It then flattens that tree and returns each node's
 * Path as a ValueWithLabel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs.Soap.Sources {
    public class TfsSoapSprintSource : ISprintSource {
        private readonly WorkItemStore workItemStore;

        public TfsSoapSprintSource(WorkItemStore workItemStore) {
            if (workItemStore == null) {
                throw new ArgumentNullException(nameof(workItemStore));
            }

            this.workItemStore = workItemStore;
        }

        public IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName,
            CancellationToken cancellationToken) {
            var project = GetProject(projectId);

            return GetTreePathFieldAllowedValues(project, fieldName);
        }

        private Project GetProject(string projectId) {
            // A malformed projectId throws FormatException here. A well-formed GUID that belongs
            // to no project throws the general Exception below instead.
            var projectGuid = Guid.Parse(projectId);
            var project = workItemStore.Projects.Cast<Project>().FirstOrDefault(p => p.Guid.Equals(projectGuid));
            if (project == null) {
                throw new Exception($"Unable to find project {projectId}");
            }

            return project;
        }

        private List<ValueWithLabel> GetTreePathFieldAllowedValues(Project project, string tfsFieldName) {
            NodeCollection tfsNodes;
            // Only these two exact reference names are accepted. Any other name, including one
            // with different casing, throws.
            switch (tfsFieldName)
            {
                case "System.IterationPath":
                    tfsNodes = project.IterationRootNodes;
                    break;
                case "System.AreaPath":
                    tfsNodes = project.AreaRootNodes;
                    break;
                default: throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }

            // The flattened list holds every node at every depth, not just the roots.
            return GetTreePathNodesRecursively(tfsNodes).Select(node => new ValueWithLabel(node.Path)).ToList();
        }

        /// <summary>
        /// Walks the tree in pre-order: each node comes before its descendants, and siblings keep
        /// their collection order. For example, roots A (with child A1) and B give A, A1, B.
        /// Recursion goes as deep as the tree does.
        /// </summary>
        private IEnumerable<Node> GetTreePathNodesRecursively(NodeCollection nodeCollection) {
            var result = new List<Node>();
            foreach (Node node in nodeCollection) {
                result.Add(node);
                result.AddRange(GetTreePathNodesRecursively(node.ChildNodes));
            }

            return result;
        }
    }
}
