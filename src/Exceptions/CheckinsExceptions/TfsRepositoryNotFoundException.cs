using System;

namespace synchronizer.Exceptions.CheckinsExceptions
{
    /// <summary>
    /// No TFS repository with the requested id is configured for check-ins scanning.
    /// </summary>
    public class TfsRepositoryNotFoundException : Exception
    {
        public TfsRepositoryNotFoundException(string message) : base(message)
        {
        }
    }
}
