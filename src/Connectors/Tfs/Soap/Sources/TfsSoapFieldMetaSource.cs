/*
 * Describes one TFS field for mapping on a non-cloud server: its display name, type, whether it
 * holds user names, and the values it may take. The constructor opens its own authenticated
 * configuration server and work item store from the profile, so creating an instance already
 * connects. GetFieldMetadata finds the profile's project, walks every definition of the field
 * across the project's work item types, and fills allowed values from one of four sources: area or
 * iteration nodes, a fixed Boolean pair, the work item type names, or the definitions' own value
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Models.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;

namespace synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapFieldMetaSource : TfsFieldMetaSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapFieldMetaSource));

        private readonly SynchronizationProfile synchronizationProfile;
        private readonly WorkItemStore workItemStore;

        public TfsSoapFieldMetaSource(SynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            var tfsConnectionFactory = new TfsSoapConnectionFactory();
            var tfsConfigurationServer = tfsConnectionFactory.Create(synchronizationProfile.TfsCredentials);
            workItemStore = new TfsWorkItemStore(synchronizationProfile.TfsCollection, tfsConfigurationServer).WorkItemStore;
        }

        /// <summary>
        /// Builds the full metadata just to read one flag, so it costs the same project scan and
        /// fails wherever GetFieldMetadata fails.
        /// </summary>
        public override bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken)
        {
            return GetFieldMetadata(fieldMapping, cancellationToken).IsUserNameField;
        }

        public override TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken)
        {
            try
            {
                var project = GetProject(synchronizationProfile);

                var tfsFieldName = mapping.TfsField;
                Log.Debug("trying to get meta for field: " + tfsFieldName);
                // This marker name stands for the work item type field configured in the profile,
                // so metadata is read for that field instead.
                if (tfsFieldName.Equals("###TFS4JIRA###.JIRA.subtask.System.WorkItemType"))
                {
                    tfsFieldName = synchronizationProfile.TfsWorkItemTypeField;
                }

                TfsFieldMeta meta = null;
                // A field shared by several work item types yields one definition per type. The
                // first sets name, type and the user flag, and later ones only add allowed values.
                foreach (var fieldDefinition in project.WorkItemTypes.Cast<WorkItemType>()
                    .SelectMany((type) => type.FieldDefinitions.Cast<FieldDefinition>(), (type, fieldDefinition) => new { type, fieldDefinition })
                    .Where((t) => t.fieldDefinition.ReferenceName.Equals(tfsFieldName))
                    .Select((t) => t.fieldDefinition))
                {
                    if (meta == null)
                    {
                        meta = new TfsFieldMeta
                        {
                            Name = fieldDefinition.Name,
                            Type = fieldDefinition.FieldType.ToString(),
                            IsUserNameField = fieldDefinition.IsUserNameField
                        };
                        AddRaiseErrorOption(tfsFieldName, meta);
                    }

                    // Tree path, Boolean and work item type fields return on the first matching
                    // definition, so the merging below never runs for them.
                    if (mapping.IsTreePathMapping)
                    {
                        meta.AllowedValues = GetTreePathFieldAllowedValues(project, tfsFieldName);
                        return meta;
                    }

                    if ("Boolean".Equals(meta.Type))
                    {
                        meta.AllowedValues = new List<ValueWithLabel>
                        {
                            "True",
                            "False"
                        };
                        return meta;
                    }

                    if ("System.WorkItemType".Equals(tfsFieldName))
                    {
                        return GetWorkItemTypesFormProject(meta, project);
                    }

                    // The profile's configured type field gets the do-nothing option before its
                    // listed values are merged in.
                    if (synchronizationProfile.TfsWorkItemTypeField.Equals(tfsFieldName))
                    {
                        AddDoNothingOption(meta);
                    }

                    if (fieldDefinition.AllowedValues != null && fieldDefinition.AllowedValues.Count > 0)
                    {
                        if (meta.AllowedValues == null)
                        {
                            meta.AllowedValues = new List<ValueWithLabel>();
                        }

                        // Values from each further type are appended unless Contains already finds
                        // them. For example, Bug allowing New and Active plus Task allowing Active
                        // and Closed gives New, Active, Closed before sorting.
                        foreach (var value in fieldDefinition.AllowedValues.Cast<object>().Select((value) => value.ToString()).Where((value) => !meta.AllowedValues.Contains(value)))
                        {
                            meta.AllowedValues.Add(value);
                        }
                    }
                }

                // meta stays null when no work item type defines the field. In that case the
                // null-conditional skips sorting, and null is passed on to AddEmptyOption and
                // returned.
                if (meta?.AllowedValues != null)
                {
                    meta.AllowedValues = meta.AllowedValues.OrderBy((v) => v).ToList();
                }

                // Runs after sorting, so anything it adds is not part of the ordering above.
                AddEmptyOption(tfsFieldName, meta);

                return meta;
            }
            catch (Exception e)
            {
                // Failures are logged at debug level with the exception and then rethrown
                // unchanged.
                Log.Debug(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Compares the profile's TfsProject with the end of each project's URI path, ignoring
        /// case; for example, "Abc" matches a path ending in "/abc". The first match wins, and no
        /// match throws.
        /// </summary>
        private Project GetProject(SynchronizationProfile syncProfile)
        {
            var project = workItemStore.Projects.Cast<Project>().FirstOrDefault((p) => p.Uri.AbsolutePath.ToLowerInvariant()
                .EndsWith("/" + syncProfile.TfsProject.ToLowerInvariant()));
            if (project == null)
            {
                throw new Exception($"Unable to find project {syncProfile.TfsProject}");
            }

            return project;
        }

        /// <summary>
        /// Only the iteration and area paths have node trees; any other tree path field throws.
        /// </summary>
        private List<ValueWithLabel> GetTreePathFieldAllowedValues(Project project, string tfsFieldName)
        {
            NodeCollection nodes;
            switch (tfsFieldName)
            {
                case "System.IterationPath":
                {
                    nodes = project.IterationRootNodes;
                    break;
                }
                case "System.AreaPath":
                {
                    nodes = project.AreaRootNodes;
                    break;
                }
                default:
                    throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }

            return GetTreePathNodesRecursively(nodes).Select((node) => new ValueWithLabel(node.Path)).ToList();
        }

        /// <summary>
        /// Flattens the tree depth-first, with each node before its children. A root A with
        /// children B and C, where B has child D, yields A, B, D, C.
        /// </summary>
        private IEnumerable<Node> GetTreePathNodesRecursively(NodeCollection nodeCollection)
        {
            var nodes = new List<Node>();

            foreach (Node node in nodeCollection)
            {
                nodes.Add(node);
                nodes.AddRange(GetTreePathNodesRecursively(node.ChildNodes));
            }

            return nodes;
        }

        /// <summary>
        /// Adds every work item type name of the project, sorts the list, then adds the do-nothing
        /// option after the sort. A null meta is returned untouched.
        /// </summary>
        private TfsFieldMeta GetWorkItemTypesFormProject(TfsFieldMeta meta, Project project)
        {
            if (meta != null)
            {
                if (meta.AllowedValues == null)
                {
                    meta.AllowedValues = new List<ValueWithLabel>();
                }

                foreach (WorkItemType wiType in project.WorkItemTypes)
                {
                    meta.AllowedValues.Add(wiType.Name);
                }

                meta.AllowedValues = meta.AllowedValues.OrderBy((v) => v).ToList();

                AddDoNothingOption(meta);
            }

            return meta;
        }
    }
}
