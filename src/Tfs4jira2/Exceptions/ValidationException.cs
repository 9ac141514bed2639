using System;

namespace synchronizer.Tfs4jira2.Exceptions
{
    /// <summary>
    /// An entity failed validation before saving; the message lists the errors.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
