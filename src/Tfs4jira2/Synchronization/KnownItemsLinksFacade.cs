/*
 * Looks up, stages and removes stored link records in a database context that the caller supplies.
 * A stored link matches a given link when the link type, the synchronization profile guid and both
 * endpoint ids agree, in either order, with the endpoints checked on either the Jira side or the
 * TFS side. Additions and removals only change the context; nothing here saves it, so the caller
 * decides when changes are written.
 */
using System.Linq;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using static LanguageExt.Prelude;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class KnownItemsLinksFacade
    {
        public virtual Option<KnownItemsLink> FindLinkInDbByJiraPart(SynchronizationProfile synchronizationProfile, ItemsLink itemsLink, SynchronizerDbContext dbContext)
        {
            // Both keys are required because the query compares each one against the stored pair;
            // a single missing key throws instead of matching on a partial link.
            if (itemsLink.JiraIssue1Key.IsNone || itemsLink.JiraIssue2Key.IsNone)
            {
                throw new SynchronizationException($"Cannot find link ({itemsLink}) in database because at least one issue key in links model is missing");
            }
            var issue1Key = itemsLink.JiraIssue1Key.ValueUnsafe();
            var issue2Key = itemsLink.JiraIssue2Key.ValueUnsafe();

            var synchronizationProfileGuid = synchronizationProfile.Guid;

            // Endpoint order does not matter: a stored link from issue A to issue B with the same
            // type and profile matches a query for B to A. FirstOrDefault yields null when nothing
            // matches.
            return dbContext.KnownItemsLinks
                .FirstOrDefault(dbLink => dbLink.JiraLinkType.Equals(itemsLink.JiraLinkType)
                                      && ((dbLink.JiraIssue1Key.Equals(issue1Key) && dbLink.JiraIssue2Key.Equals(issue2Key))
                                            || (dbLink.JiraIssue1Key.Equals(issue2Key) && dbLink.JiraIssue2Key.Equals(issue1Key)))
                                      && dbLink.SyncProfileGuid.Equals(synchronizationProfileGuid));
        }

        public virtual Option<KnownItemsLink> FindLinkInDbByTfsPart(SynchronizationProfile synchronizationProfile, ItemsLink itemsLink, SynchronizerDbContext dbContext)
        {
            if (itemsLink.TfsWorkItem1Id.IsNone || itemsLink.TfsWorkItem2Id.IsNone)
            {
                throw new SynchronizationException($"Cannot find link ({itemsLink}) in database because at least one work item id in links model is missing");
            }
            var workItem1Id = itemsLink.TfsWorkItem1Id.ValueUnsafe();
            var workItem2Id = itemsLink.TfsWorkItem2Id.ValueUnsafe();
            var synchronizationProfileGuid = synchronizationProfile.Guid;

            // Same symmetric match as the Jira lookup, but on TFS link type and work item ids; for
            // example, a stored link from 10 to 20 matches a query for 20 to 10.
            return dbContext.KnownItemsLinks
                .FirstOrDefault(dbLink => dbLink.TfsLinkType.Equals(itemsLink.TfsLinkType)
                                      && ((dbLink.TfsWorkItem1Id.Equals(workItem1Id) && dbLink.TfsWorkItem2Id.Equals(workItem2Id))
                                            || (dbLink.TfsWorkItem1Id.Equals(workItem2Id) && dbLink.TfsWorkItem2Id.Equals(workItem1Id)))
                                      && dbLink.SyncProfileGuid.Equals(synchronizationProfileGuid));
        }

        public void AddKnownItemsLinkIntoDb(SynchronizerDbContext dbContext, KnownItemsLink knownItemsLink)
        {
            dbContext.KnownItemsLinks.Add(knownItemsLink);
        }

        public KnownItemsLink GetKnownItemsLinkFromDbContext(SynchronizerDbContext dbContext, KnownItemsLink knownItemsLink)
        {
            // Finds the record with the same Id within this context, or null when there is none.
            return dbContext.KnownItemsLinks
                .FirstOrDefault(dbLink => dbLink.Id.Equals(knownItemsLink.Id));
        }

        public void RemoveKnownItemsLinkFromDb(SynchronizerDbContext dbContext, KnownItemsLink knownItemsLink)
        {
            dbContext.KnownItemsLinks.Remove(knownItemsLink);
        }
    }
}
