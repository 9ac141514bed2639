/*
 * Attachment of a TFS work item, built either from an existing attachment relation or from the
 * data of a new one; ShouldBeCreated tells the two apart.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models.Attachments;
using Microsoft.VisualStudio.Services.Common;

namespace synchronizer.Connectors.Tfs.Rest.Models.Attachments
{
    public class TfsRestAttachment: IAttachment
    {
        private const string ATTRIBUTE_NAME = "name";
        private const string ATTRIBUTE_RESOURCE_SIZE = "resourceSize";

        public string Name { get; }
        public long SizeInBytes { get; }
        public Uri Url { get; }
        public bool ShouldBeCreated { get; }

        public TfsRestAttachment(WorkItemRelation relation)
        {
            // The name attribute must be present because the dictionary indexer is used, while
            // resourceSize is optional and leaves the size at 0 when it is missing.
            Name = relation.Attributes[ATTRIBUTE_NAME].ToString();
            relation.Attributes.TryGetValue(ATTRIBUTE_RESOURCE_SIZE, out long size);
            SizeInBytes = size;
            Url = new Uri(relation.Url);
            ShouldBeCreated = false;
        }

        public TfsRestAttachment(string name, long sizeInBytes, string url)
        {
            Name = name;
            SizeInBytes = sizeInBytes;
            // The URL string must be absolute, or the Uri constructor throws.
            Url = new Uri(url);
            ShouldBeCreated = true;
        }
        
    }
}
