namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Which sync direction are we supporting? Undefined is appended so stored values keep their
    /// meaning.
    /// </summary>
    public enum SynchronizationDirection { Unknown, JiraToTfs, TfsToJira, Undefined }
}
