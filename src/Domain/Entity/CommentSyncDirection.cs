namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of the int SyncProfile.CommentSyncDirection column besides its direction bits
    /// (see SyncDirection).
    /// </summary>
    public static class CommentSyncDirection
    {
        /// <summary>
        /// Comments are not synchronized.
        /// </summary>
        public const int Nowhere = 0;
    }
}
