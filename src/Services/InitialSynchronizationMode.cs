/*
 * Lists the initial synchronization modes, a default and two resync variants.
 */
namespace synchronizer.Services
{
    public enum InitialSynchronizationMode
    {
        Default,
        ResyncUpdate,
        ResyncCreate
    }
}
