namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of the int direction columns of SyncProfile (same bits as SyncDirection): 1 from
    /// TFS to Jira, 2 from Jira to TFS, 3 both ways. Int constants, so they compare with the
    /// columns directly.
    /// </summary>
    public static class ESynchronizationDirection
    {
        public const int TFS2Jira = 1;
        public const int From_Jira = 2;
        public const int Both_Directions = 3;
    }
}
