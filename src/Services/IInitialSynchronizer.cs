namespace synchronizer.Services
{
    /// <summary>
    /// Runs the initial synchronization of one profile context.
    /// </summary>
    public interface IInitialSynchronizer : ISynchronize
    {
    }
}
