using System;
using synchronizer.Domain.Entity;

namespace synchronizer.Exceptions
{
    /// <summary>
    /// A failure while synchronizing an issue / work item pair. Carries the direction that was
    /// being synchronized (Unknown when not known) so that the stored error can repeat it.
    /// </summary>
    public class SynchronizationException : Exception
    {
        public SynchronizationDirection SynchronizationDirection { get; }

        public SynchronizationException(string message) : this(message, SynchronizationDirection.Unknown)
        {
        }

        public SynchronizationException(string message, SynchronizationDirection direction) : base(message)
        {
            SynchronizationDirection = direction;
        }

        public SynchronizationException(string message, Exception innerException) : base(message, innerException)
        {
            SynchronizationDirection = SynchronizationDirection.Unknown;
        }

        /// <summary>
        /// Wraps the failure of one direction; the message is the wrapped exception's message.
        /// </summary>
        public SynchronizationException(SynchronizationDirection direction, Exception innerException)
            : base(innerException?.Message, innerException)
        {
            SynchronizationDirection = direction;
        }
    }
}
