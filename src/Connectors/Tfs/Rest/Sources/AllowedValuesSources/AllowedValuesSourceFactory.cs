/*
 * Chooses where a TFS field's allowed values come from, based on its metadata and its mapping. The
 * checks run in a fixed order and the first match wins: tree-path mappings, user-name fields, work
 * item type mappings (including the subtask variant), Boolean fields. Otherwise the field's own
 * allowed values are used, together with the value mappings of every work item type mapping in the
 * profile.
 */
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public static class AllowedValuesSourceFactory
    {
        public static IAllowedValuesSource GetAllowedValuesSource(TfsFieldMeta meta,
            FieldMapping mapping, SynchronizationProfile synchronizationProfile)
        {
            // Order decides overlapping cases. Example: a user-name field whose mapping is also a
            // tree-path mapping gets IterationPathAllowedValuesSource.
            if (mapping.IsTreePathMapping)
            {
                return new IterationPathAllowedValuesSource();
            }

            if (meta.IsUserNameField)
            {
                return new UserAllowedValuesSource();
            }

            if (IsTypesOrSubTasksMapping(mapping))
            {
                return new TypeAllowedValuesSource();
            }

            // Compared ordinally against "Boolean", so a different casing falls through to the
            // field-instance source.
            if ("Boolean".Equals(meta.Type))
            {
                return new BooleanAllowedValuesSource();
            }

            IEnumerable<ValueMapping> valueMappings = GetMappedTypesFromSynchProfile(synchronizationProfile);
            return new FieldInstanceAllowedValuesSource(meta, valueMappings);
        }

        /// <summary>
        /// Flattens the value mappings of all work item type mappings in the profile; the result is
        /// empty when the profile has none.
        /// </summary>
        private static IEnumerable<ValueMapping> GetMappedTypesFromSynchProfile(SynchronizationProfile synchronizationProfile)
            => synchronizationProfile.FieldMappings.Where(fieldMapping => fieldMapping.IsWorkItemTypeMapping)
                                                   .SelectMany(fieldMapping => fieldMapping.ValueMappings);

        private static bool IsTypesOrSubTasksMapping(FieldMapping mapping) =>
            "System.WorkItemType".Equals(mapping.TfsField) ||
            "###TFS4JIRA###.JIRA.subtask.System.WorkItemType".Equals(mapping.TfsField);
    }
}
