namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Which sync direction are we supporting?
    /// </summary>
    public enum SynchronizationDirection { Unknown, JiraToTfs, TfsToJira }
}
