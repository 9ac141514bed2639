/*
 * Exposes one operation, Reschedule, on a service that is also IConfigured.
 */
namespace synchronizer.Services
{
    public interface ISchedulerService : IConfigured
    {
        void Reschedule();
    }
}
