using System;

namespace synchronizer.Tfs4jira2.Utils
{
    /// <summary>
    /// Bit flags of the int SyncProfile.AttachmentMappingMode column.
    /// </summary>
    [Flags]
    public enum AttachmentMappingMode
    {
        TfsAttachmentsIntoJira = 1,
        JiraAttachmentsIntoTfs = 2
    }
}
