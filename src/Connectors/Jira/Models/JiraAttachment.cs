/*
 * Immutable description of a Jira attachment: content URL, size and file name.
 */
using System;

namespace synchronizer.Connectors.Jira.Models
{
    public class JiraAttachment
    {
        public readonly string ContentUrl;
        public readonly int Size;
        public readonly string Name;

        public JiraAttachment(string contentUrl, int size, string name)
        {
            // The constructor rejects a null content URL or a null name, so both fields are always
            // set.
            if(contentUrl == null)
                throw new ArgumentNullException(nameof(contentUrl));
            if(name == null)
                throw new ArgumentException(nameof(name));
            ContentUrl = contentUrl;
            Size = size;
            Name = name;
        }
    }
}
