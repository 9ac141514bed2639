/*
 * Carries one field mapping to the API client: the Jira and TFS field pairs supplied by the
 * caller, plus the entity's id, default flag, direction and mode, copied once at construction.
 */
using System.Collections.Generic;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    public class FieldMappingResponse
    {
        public readonly KeyValuePair<string, string> JiraField;
        public readonly KeyValuePair<string, string> TfsField;
        public readonly int Id;
        public readonly bool Default;
        public readonly int Direction;
        public readonly int MappingMode;

        /// <summary>
        /// The only mutable member; the constructor leaves it false for the caller to set.
        /// </summary>
        public bool NeedsAttention;

        public FieldMappingResponse(KeyValuePair<string, string> jiraField, KeyValuePair<string, string> tfsField, FieldMapping fieldMapping)
        {
            JiraField = jiraField;
            TfsField = tfsField;
            Id = fieldMapping.Id;
            Default = fieldMapping.IsDefault;
            Direction = fieldMapping.MappingDirection;
            MappingMode = fieldMapping.MappingMode;
        }
    }
}
