/*
 * Throws a NullReferenceException with the given message when the object is null; otherwise it
 * does nothing.
 */
using System;

namespace synchronizer.Utils
{
    public class Preconditions
    {
        public static void checkNotNull(object obj, string message)
        {
            if (obj == null)
                throw new NullReferenceException(message);
        }
    }
}
