using System;

namespace synchronizer.Tfs4jira2.Services.Attachments
{
    public partial class AttachmentSynchronizationService
    {
        /// <summary>
        /// Rejects attachment names that cannot be used as a plain file name in the attachment
        /// cache: empty names, "." and "..", and names holding path separators or other characters
        /// not allowed in file names.
        /// </summary>
        private static void ValidateFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName == "." || fileName == ".."
                || fileName.IndexOfAny(ForbiddenFileNameChars) >= 0)
            {
                throw new ArgumentException($"Invalid attachment file name '{fileName}'.");
            }
        }
    }
}
