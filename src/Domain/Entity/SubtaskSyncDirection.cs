namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Bit flags of the int SyncProfile.SubtaskSyncDirection column: bit 1 synchronizes subtasks
    /// from TFS to Jira, bit 2 from Jira to TFS.
    /// </summary>
    public static class SubtaskSyncDirection
    {
        public const int FromTFSToJIRA = 1;
        public const int FromJIRAToTFS = 2;
        public const int JiraToTFS = FromJIRAToTFS;
    }
}
