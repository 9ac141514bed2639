using System.Threading.Tasks;

namespace synchronizer.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task and rethrows its own exception (not an AggregateException).
        /// </summary>
        public static void SynchronouslyGetResult(this Task task)
        {
            task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits for the task's result and rethrows its own exception (not an AggregateException).
        /// </summary>
        public static T SynchronouslyGetResult<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
