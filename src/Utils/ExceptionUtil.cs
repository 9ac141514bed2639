/*
 * Follows the InnerException chain to its last link and returns that innermost exception; null
 * input returns null.
 */
using System;

namespace synchronizer.Utils
{
    public class ExceptionUtil
    {
        public static Exception GetInnerException(Exception exception)
        {
            var innerException = exception;

            while (exception != null)
            {
                innerException = exception;
                exception = innerException.InnerException;
            }

            return innerException;
        }
    }
}
