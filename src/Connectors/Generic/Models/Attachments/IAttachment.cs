/*
 * Describes one attachment by name, byte size and URL, with a flag saying whether it should be
 * created.
 */
using System;

namespace synchronizer.Connectors.Generic.Models.Attachments
{
    public interface IAttachment
    {
        string Name { get; }
        long SizeInBytes { get; }
        Uri Url { get; }
        bool ShouldBeCreated { get; }
    }
}
