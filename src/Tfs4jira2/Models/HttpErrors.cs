using System.Collections.Generic;

namespace synchronizer.Tfs4jira2.Models
{
    /// <summary>
    /// JSON body of an error answer: the list of errors, e.g. { "Errors": ["Profile not found"] }.
    /// </summary>
    public class HttpErrors<T>
    {
        public List<T> Errors { get; }

        public HttpErrors(params T[] errors)
        {
            Errors = new List<T>(errors);
        }
    }
}
