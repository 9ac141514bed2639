namespace synchronizer.Tfs4jira2.Utils
{
    /// <summary>
    /// Values of the int SyncProfile.SubtaskSyncDirection column besides its direction bits.
    /// </summary>
    public static class ESyncDirection
    {
        /// <summary>
        /// Subtasks are not synchronized.
        /// </summary>
        public const int NoSync = 0;
    }
}
