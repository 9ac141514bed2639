/*
 * Declares an exception type that adds no state or behaviour of its own; each constructor hands
 * its arguments unchanged to the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization;
using LanguageExt;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class EmptyObjectInvalidUsageException : Exception
    {
        public EmptyObjectInvalidUsageException()
        {
        }

        public EmptyObjectInvalidUsageException(string message) : base(message)
        {
        }

        public EmptyObjectInvalidUsageException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from SerializationInfo through the base Exception constructor,
        /// for runtime deserialization.
        /// </summary>
        protected EmptyObjectInvalidUsageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
