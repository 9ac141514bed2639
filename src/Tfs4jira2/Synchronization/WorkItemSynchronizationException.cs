/*
 * Wraps a SynchronizationException with the TFS work item it concerns. The message and inner
 * exception come from the wrapped exception, so the constructor throws when that argument is null.
 */
using System;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class WorkItemSynchronizationException : Exception
    {
        public IItem WorkItem { get; }
        
        public SynchronizationException SynchronizationException { get; }

        public WorkItemSynchronizationException(IItem workItem, SynchronizationException synchronizationException) : 
            base(synchronizationException.Message, synchronizationException)
        {
            WorkItem = workItem;
            SynchronizationException = synchronizationException;
        }
    }
}
