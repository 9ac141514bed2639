/*
 * Wraps a SynchronizationException with the issue and work item pair it concerns. The message and
 * inner exception come from the wrapped exception, so the constructor throws when that argument is
 * null.
 */
using System;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class SyncPairSynchronizationException : Exception
    {
        public SingleSynchronization.IssueWorkItemPair IssueWorkItemPair { get; }
        
        public SynchronizationException SynchronizationException { get; }

        public SyncPairSynchronizationException(SingleSynchronization.IssueWorkItemPair issueWorkItemPair, SynchronizationException synchronizationException) 
        : base(synchronizationException.Message, synchronizationException)
        {
            IssueWorkItemPair = issueWorkItemPair;
            SynchronizationException = synchronizationException;
        }
    }
}
