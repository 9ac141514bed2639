/*
 * Keeps the stored table of known Jira–TFS item links, scoped per synchronization profile,
 * consistent with the links currently read from both systems.
 * UpdateDatabaseAndTellIfItemsLinkIsKnown looks up the stored record by each side of a link and
 * runs the corruption check. On a mismatch it deletes the stored records and re-adds the current
 * link. The bulk add and remove methods each open their own database context, queue changes
 * through the facade and commit once with SaveChanges after the loop.
 */
using System;
using System.Collections.Generic;
using LanguageExt;
using log4net;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Model;
using static LanguageExt.UnsafeValueAccess.UnsafeValueAccessExtensions;

namespace synchronizer.Tfs4jira2.Services
{
    public class KnownItemsLinksService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(KnownItemsLinksService));

        private readonly KnownItemsLinksFacade knownItemsLinksFacade;

        public KnownItemsLinksService(KnownItemsLinksFacade knownItemsLinksFacade)
        {
            this.knownItemsLinksFacade = knownItemsLinksFacade;
        }

        /// <summary>
        /// Returns true when a consistent stored record exists for either side. An absent side
        /// skips its lookup, because Bind on None yields None. If both sides are absent, the
        /// corruption check throws ArgumentException, so callers must pass at least one link. A
        /// repaired link returns false even though it was just re-added, so the caller treats it as
        /// not yet known.
        /// </summary>
        public virtual bool UpdateDatabaseAndTellIfItemsLinkIsKnown(Option<ItemsLink> itemsLinkFromJira,
            Option<ItemsLink> itemsLinkFromTfs, string issueKey, int workItemId,
            SynchronizationProfile synchronizationProfile)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                var knownItemsLinkByJira = itemsLinkFromJira.Bind(link =>
                    knownItemsLinksFacade.FindLinkInDbByJiraPart(synchronizationProfile, link, dbContext));
                var knownItemsLinkByTfs = itemsLinkFromTfs.Bind(link =>
                    knownItemsLinksFacade.FindLinkInDbByTfsPart(synchronizationProfile, link, dbContext));

                if (AreDbKnownLinksCorrupted(knownItemsLinkByJira, knownItemsLinkByTfs, itemsLinkFromJira,
                    itemsLinkFromTfs, issueKey, workItemId))
                {
                    FixCorruptedLinksInDb(itemsLinkFromJira, itemsLinkFromTfs, synchronizationProfile, dbContext,
                        knownItemsLinkByJira, knownItemsLinkByTfs);
                    return false;
                }

                return knownItemsLinkByJira.IsSome || knownItemsLinkByTfs.IsSome;
            }
        }

        /// <summary>
        /// Deletes whatever record either lookup found. It re-adds the Jira-side link only when
        /// both systems still report it, so a link reported by one side alone just loses its stale
        /// record. All changes commit in one SaveChanges.
        /// </summary>
        private void FixCorruptedLinksInDb(Option<ItemsLink> itemsLinkFromJira, Option<ItemsLink> itemsLinkFromTfs,
            SynchronizationProfile synchronizationProfile, SynchronizerDbContext dbContext,
            Option<KnownItemsLink> knownItemsLinkByJira, Option<KnownItemsLink> knownItemsLinkByTfs)
        {
            knownItemsLinkByJira.IfSome(linkToRemove =>
            {
                knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, linkToRemove);
            });
            knownItemsLinkByTfs.IfSome(linkToRemove =>
            {
                knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, linkToRemove);
            });

            if (itemsLinkFromJira.IsSome && itemsLinkFromTfs.IsSome)
            {
                AddItemsLinkIntoDb(dbContext, synchronizationProfile, itemsLinkFromJira.ValueUnsafe());
            }

            dbContext.SaveChanges();
        }

        /// <summary>
        /// Picks one of three checks by which sides are present. When only one side is present, a
        /// missing stored record is not corruption; only a record pointing elsewhere is.
        /// </summary>
        public virtual bool AreDbKnownLinksCorrupted(Option<KnownItemsLink> knownItemsLinkForJira,
            Option<KnownItemsLink> knownItemsLinkForTfs, Option<ItemsLink> itemsLinkFromJira,
            Option<ItemsLink> itemsLinkFromTfs, string isueKey, int workItemId)
        {
            if (BothLinksArePresent(ref itemsLinkFromJira, ref itemsLinkFromTfs))
            {
                return ShouldRemoveBothLinks(knownItemsLinkForJira, knownItemsLinkForTfs);
            }
            if (OnlyJiraLinkIsPresent(ref itemsLinkFromJira, ref itemsLinkFromTfs))
            {
                return ShouldRemoveJiraLinkFromDb(knownItemsLinkForJira, isueKey, workItemId);
            }
            if (OnlyTfsLinkIsPresent(itemsLinkFromJira, itemsLinkFromTfs))
            {
                return ShouldRemoveTfsLinkFromDb(knownItemsLinkForTfs, isueKey, workItemId);
            }
            // Reached only when both options are None.
            throw new ArgumentException("Error while synchronization links between issue " + isueKey +
                                        " and work item " + workItemId +
                                        ". Both itemsLinkFromJira and itemsLinkFromTfs cannot be empty");
        }

        public virtual void AddItemsLinksIntoDb(IList<ItemsLink> itemsLinks, SynchronizationProfile synchronizationProfile)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                foreach (var itemsLink in itemsLinks)
                {
                    Log.Debug($"Adding link: {itemsLink} to DB");
                    AddItemsLinkIntoDb(dbContext, synchronizationProfile, itemsLink);
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Links with no stored record matching their Jira side are skipped. Matches are queued for
        /// removal and committed together after the loop.
        /// </summary>
        public virtual void RemoveItemsLinksFromDbByJiraPart(IList<ItemsLink> itemsLinksToRemove, SynchronizationProfile synchronizationProfile)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                foreach (var itemsLink in itemsLinksToRemove)
                {
                    Log.Debug($"Trying to remove link: {itemsLink} from DB");
                    var optionalLink = knownItemsLinksFacade.FindLinkInDbByJiraPart(synchronizationProfile, itemsLink, dbContext);
                    optionalLink.IfSome(link => knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, link));
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Same as the Jira-part removal, but matches stored records by their TFS side.
        /// </summary>
        public virtual void RemoveItemsLinksFromDbByTfsPart(IList<ItemsLink> itemsLinksToRemove, SynchronizationProfile synchronizationProfile)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                foreach (var itemsLink in itemsLinksToRemove)
                {
                    Log.Debug($"Trying to remove link: {itemsLink} from DB");
                    var optionalLink = knownItemsLinksFacade.FindLinkInDbByTfsPart(synchronizationProfile, itemsLink, dbContext);
                    optionalLink.IfSome(link => knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, link));
                }
                dbContext.SaveChanges();
            }
        }

        private void AddItemsLinkIntoDb(SynchronizerDbContext dbContext, SynchronizationProfile synchronizationProfile, ItemsLink itemsLink)
        {
            // Stamps the new record with the profile's Guid so it belongs to that profile.
            var knownItemsLink = new KnownItemsLink(itemsLink, synchronizationProfile.Guid);
            knownItemsLinksFacade.AddKnownItemsLinkIntoDb(dbContext, knownItemsLink);
        }


        private bool OnlyTfsLinkIsPresent(
            Option<ItemsLink> itemsLinkFromJira,
            Option<ItemsLink> itemsLinkFromTfs)
        {
            return !itemsLinkFromJira.IsSome && itemsLinkFromTfs.IsSome;
        }

        private bool OnlyJiraLinkIsPresent(
            ref Option<ItemsLink> itemsLinkFromJira,
            ref Option<ItemsLink> itemsLinkFromTfs)
        {
            return itemsLinkFromJira.IsSome && !itemsLinkFromTfs.IsSome;
        }

        private bool BothLinksArePresent(ref Option<ItemsLink> itemsLinkFromJira,
            ref Option<ItemsLink> itemsLinkFromTfs)
        {
            return itemsLinkFromJira.IsSome && itemsLinkFromTfs.IsSome;
        }

        /// <summary>
        /// Compares the two lookups as options. If Jira found a record but TFS found none, Some and
        /// None are unequal, so both are treated as corrupt. A Jira-side None is corrupt regardless
        /// of the TFS result.
        /// </summary>
        private bool ShouldRemoveBothLinks(Option<KnownItemsLink> knownItemsLinkForJira,
            Option<KnownItemsLink> knownItemsLinkForTfs)
        {
            return knownItemsLinkForJira.IsNone ||
                   !knownItemsLinkForJira.Equals(knownItemsLinkForTfs);
        }

        /// <summary>
        /// A stored record has two ends, each pairing a Jira key with a work item id, and the end
        /// carrying this issue key must carry this work item id. Example: a record with ends ("A",
        /// 5) and ("B", 7), checked with issue "A" and item 7, matches the first end by key. 7
        /// differs from 5, so it is corrupt. Issue "C" matches neither end and is also corrupt. No
        /// record gives false.
        /// </summary>
        private bool ShouldRemoveJiraLinkFromDb(
            Option<KnownItemsLink> knownItemsLinkForJira, string isueKey, int workItemId)
        {
            return knownItemsLinkForJira.Match(dbLink =>
            {
                if (dbLink.JiraIssue1Key.Equals(isueKey))
                {
                    return !dbLink.TfsWorkItem1Id.Equals(workItemId);
                }
                return (!dbLink.JiraIssue2Key.Equals(isueKey)) ||
                       (!dbLink.TfsWorkItem2Id.Equals(workItemId));
            }, () => false);
        }

        /// <summary>
        /// Same rule seen from the TFS side: the end whose work item id matches must carry this
        /// issue key. A record where neither end has the id counts as corrupt.
        /// </summary>
        private bool ShouldRemoveTfsLinkFromDb(Option<KnownItemsLink> knownItemsLinkForTfs,
            string isueKey, int workItemId)
        {
            return knownItemsLinkForTfs.Match(dbLink =>
            {
                if (dbLink.TfsWorkItem1Id.Equals(workItemId))
                {
                    return !dbLink.JiraIssue1Key.Equals(isueKey);
                }
                return (!dbLink.TfsWorkItem2Id.Equals(workItemId)) ||
                       (!dbLink.JiraIssue2Key.Equals(isueKey));
            }, () => false);
        }
    }
}
