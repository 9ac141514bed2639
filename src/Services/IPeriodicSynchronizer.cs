namespace synchronizer.Services
{
    /// <summary>
    /// Runs the periodic synchronization of one profile context.
    /// </summary>
    public interface IPeriodicSynchronizer : ISynchronize
    {
    }
}
