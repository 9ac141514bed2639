/*
 * An enumerable set of attachments that this interface lets callers add to but not remove from.
 */
using System.Collections.Generic;

namespace synchronizer.Connectors.Generic.Models.Attachments
{
    public interface IAttachmentCollection : IEnumerable<IAttachment>
    {
        void Add(IAttachment attachment);
    }
}
