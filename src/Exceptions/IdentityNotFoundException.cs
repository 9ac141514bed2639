using System;

namespace synchronizer.Exceptions
{
    /// <summary>
    /// No TFS identity matches the given Jira user data.
    /// </summary>
    public class IdentityNotFoundException : Exception
    {
        public IdentityNotFoundException(string message) : base(message)
        {
        }
    }
}
