/*
 * Tests of the forced-synchronization marks that SynchronizationService keeps in memory. Issue
 * marks and work-item marks are stored per profile GUID and looked up by key. A pass reads a
 * profile's marks through GetIssuesMarkedForForcedSynchronization. ClearForcedSync then removes
 * only the marks that pass has read, so marks of other profiles stay. Marks made after the read
 * also stay until a later pass.
 */
using System;
using System.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    /// <summary>
    /// The in-memory forced-synchronization marks of SynchronizationService: kept per profile guid,
    /// and ClearForcedSync removes only the marks a pass has read.
    /// </summary>
    public class SynchronizationServiceTests
    {
        /// <summary>
        /// Overrides only SyncProfile, giving the profile GUID whose marks a pass reads.
        /// </summary>
        private class ProfileContext : Tfs4jira2.Synchronization.SynchronizationContext
        {
            private readonly SyncProfile syncProfile;

            public ProfileContext(Guid guid)
            {
                syncProfile = new SyncProfile { Guid = guid };
            }

            public override SyncProfile SyncProfile => syncProfile;
        }

        private readonly Guid profileA = Guid.NewGuid();
        private readonly Guid profileB = Guid.NewGuid();

        [Fact]
        public void MarksAreKeptPerProfile()
        {
            var service = new SynchronizationService();

            service.MarkIssueForForcedSynchronization(profileA, "PRJ-1");
            service.MarkWorkItemForForcedSynchronization(profileA, "12");

            Assert.True(service.IsIssueMarkedForForcedSynchronization(profileA, "PRJ-1"));
            Assert.True(service.IsWorkItemMarkedForForcedSynchronization(profileA, "12"));
            Assert.False(service.IsIssueMarkedForForcedSynchronization(profileB, "PRJ-1"));
            Assert.False(service.IsWorkItemMarkedForForcedSynchronization(profileB, "12"));
            // A null key is never reported as marked.
            Assert.False(service.IsIssueMarkedForForcedSynchronization(profileA, null));
        }

        [Fact]
        public void ClearForcedSyncKeepsMarksNoPassHasRead()
        {
            var service = new SynchronizationService();
            service.MarkIssueForForcedSynchronization(profileA, "PRJ-1");

            // No pass has read profile A yet, so clearing leaves its mark alone.
            service.ClearForcedSync();

            Assert.True(service.IsIssueMarkedForForcedSynchronization(profileA, "PRJ-1"));
        }

        [Fact]
        public void ClearForcedSyncRemovesBothKindsOfMarksOfTheProfileRead()
        {
            // No Jira service: reading the issue fails, is logged and the issue is left out, but
            // the marks still count as read.
            var service = new SynchronizationService();
            service.MarkIssueForForcedSynchronization(profileA, "PRJ-1");
            service.MarkWorkItemForForcedSynchronization(profileA, "12");
            service.MarkIssueForForcedSynchronization(profileB, "OTH-1");

            // ToList runs the read now, before the next mark is made; without it, nothing would be
            // read before ClearForcedSync.
            var issues = service.GetIssuesMarkedForForcedSynchronization(new ProfileContext(profileA)).ToList();
            // A mark made while the pass runs waits for the next pass.
            service.MarkIssueForForcedSynchronization(profileA, "PRJ-2");
            // Clears what the read took: both of profile A's marks, including the work-item mark,
            // although only issues were fetched.
            service.ClearForcedSync();

            // Empty because reading PRJ-1 failed without a Jira service, yet its mark is still
            // cleared below.
            Assert.Empty(issues);
            Assert.False(service.IsIssueMarkedForForcedSynchronization(profileA, "PRJ-1"));
            Assert.False(service.IsWorkItemMarkedForForcedSynchronization(profileA, "12"));
            // Marked after the read, so it waits for the next pass.
            Assert.True(service.IsIssueMarkedForForcedSynchronization(profileA, "PRJ-2"));
            // Profile B was never read, so its mark survives the clear.
            Assert.True(service.IsIssueMarkedForForcedSynchronization(profileB, "OTH-1"));
        }
    }
}
