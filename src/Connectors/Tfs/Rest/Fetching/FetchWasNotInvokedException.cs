/*
 * Exception whose message says that Fetch was not invoked on an object of the given type name; it
 * derives from InvalidOperationException.
 */
using System;
using System.Runtime.Serialization;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    public class FetchWasNotInvokedException: InvalidOperationException
    {
        public FetchWasNotInvokedException(string typeName): base($"Fetch was not invoked for object of {typeName} type")
        {
        }

        protected FetchWasNotInvokedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
