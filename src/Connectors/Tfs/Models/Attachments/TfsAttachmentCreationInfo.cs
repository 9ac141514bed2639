/*
 * Immutable value type bundling a file path, a display name and a size in bytes for an attachment.
 */
namespace synchronizer.Connectors.Tfs.Models.Attachments
{
    public struct TfsAttachmentCreationInfo
    {
        public string Path { get; }
        public string Name { get; }
        public long SizeInBytes { get; }

        public TfsAttachmentCreationInfo(string filePath, string name, long sizeInBytes)
        {
            Path = filePath;
            Name = name;
            SizeInBytes = sizeInBytes;
        }
    }
}
