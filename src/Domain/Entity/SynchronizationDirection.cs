namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Which sync direction are we supporting? TwoWay and Undefined are appended so stored values
    /// keep their meaning.
    /// </summary>
    public enum SynchronizationDirection { Unknown, JiraToTfs, TfsToJira, TwoWay, Undefined }
}
