namespace synchronizer.Connectors.Generic.Models
{
    /// <summary>
    /// Bit flags of the int SyncProfile.SyncDirection and SyncProfile.CommentSyncDirection columns:
    /// bit 1 synchronizes from TFS to Jira (forward), bit 2 from Jira to TFS (backward); 3 is both
    /// ways.
    /// </summary>
    public static class SyncDirection
    {
        public const int None = 0;
        public const int Forward = 1;
        public const int Backward = 2;
        public const int TfsToJira = Forward;
        public const int JiraToTfs = Backward;
    }
}
