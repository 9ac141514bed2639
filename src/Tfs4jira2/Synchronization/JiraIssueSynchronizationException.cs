/*
 * Wraps a SynchronizationException together with the Jira issue JSON it concerns. The message and
 * inner exception come from the wrapped exception, so the constructor throws when that argument is
 * null.
 */
using System;
using Newtonsoft.Json.Linq;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class JiraIssueSynchronizationException : Exception
    {
        public JToken JiraIssue { get; }
        
        public SynchronizationException SynchronizationException { get; }

        public JiraIssueSynchronizationException(JToken jiraIssue, SynchronizationException synchronizationException) : 
            base(synchronizationException.Message, synchronizationException)
        {
            JiraIssue = jiraIssue;
            SynchronizationException = synchronizationException;
        }
    }
}
