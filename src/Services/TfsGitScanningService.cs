/*
 * Finds the commits a TFS Git repository received on one side of a given date. Each scan asks the
 * injected client for pushes within a date window widened to whole days, drops the pushes on the
 * wrong side of the exact date, and passes the list to ScanPushes. ScanPushes fetches each push's
 * commits in list order until it hits a push or commit cap, and records the date range of the
 * pushes it used. TfsGitClient must be set before either scan runs.
 */
using log4net;
using synchronizer.Client;
using synchronizer.Domain.scan;
using synchronizer.Models.Git;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace synchronizer.Services
{
    public class TfsGitScanningService : ITfsGitScanningService
    {
        public class TfsGitScanResult
        {
            public List<Commit> Commits;
            /// <summary>
            /// Both dates stay null when no push was included, for example when the filtered list
            /// is empty.
            /// </summary>
            public DateTime? OldestRetrievedPushDateTime;
            public DateTime? LatestRetrievedPushDateTime;
            public int PushesIncluded;

            public TfsGitScanResult()
            {
                Commits = new List<Commit>();
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsGitScanningService));

        private const int PUSHES_PER_SCAN_LIMIT = 100;
        private const int COMMITS_PER_SCAN_LIMIT = 500;
        private const int CONCURRENT_TASKS = 4;

        [global::Unity.Dependency]
        public ITfsGitClient TfsGitClient { get; set; }

        public TfsGitScanResult ScanCommitsUpFromDate(TfsRepository tfsRepository, DateTime newerThan)
        {
            Log.Debug($"Scan repository {tfsRepository.Url} : {tfsRepository.GitRepoId} up from date: " + newerThan.ToString("O"));
            
            // The fetch starts at midnight of the previous day, and the Where clause then keeps
            // only pushes strictly after newerThan. For example, newerThan at 15:00 on day D
            // fetches from 00:00 on D-1 but returns only pushes after 15:00 on D.
            DateTime searchingDateIteratorRound1 = PreviousDay(newerThan); 
            IEnumerable<Push> newPushes = TfsGitClient.FetchPushesList(tfsRepository, searchingDateIteratorRound1)
                                                      .Where(push => push.Date > newerThan);

            Log.Debug($"Found {newPushes.Count()} pushes newer than given date");
            // Reversing changes which pushes the caps in ScanPushes cut off, because those caps
            // drop pushes from the end of the list.
            newPushes = newPushes.Reverse();

            return ScanPushes(tfsRepository, newPushes.ToList());
        }

        public TfsGitScanResult ScanCommitsDownFromDate(TfsRepository tfsRepository, DateTime olderThan, DateTime? limit)
        {
            Log.Debug($"Scan repository {tfsRepository.Url} : {tfsRepository.GitRepoId} down from date: " + olderThan.ToString("O"));
            // The upper bound is midnight after olderThan's day, and only pushes strictly before
            // olderThan are kept; limit is passed through unchanged.
            var searchingDateIteratorRound1 = NextDay(olderThan);
            IEnumerable<Push> oldPushes = TfsGitClient.FetchPushesList(tfsRepository, limit, searchingDateIteratorRound1)
                                                      .Where(push => push.Date < olderThan);

            Log.Debug($"Found {oldPushes.Count()} pushes older than given date");
            
            return ScanPushes(tfsRepository, oldPushes.ToList());
        }

        private TfsGitScanResult ScanPushes(TfsRepository tfsRepository, List<Push> tfsGitPushes)
        {
            TfsGitScanResult result = new TfsGitScanResult();
            List<Commit> commits = new List<Commit>();

            foreach (var push in tfsGitPushes)
            {
                // A push's commits are added in full before the caps are checked, so the result
                // can pass 500 commits. For example, 480 collected plus a 40-commit push gives
                // 520.
                commits.AddRange(TfsGitClient.FetchPushCommits(tfsRepository, push.PushId));
                
                if (!result.OldestRetrievedPushDateTime.HasValue || result.OldestRetrievedPushDateTime > push.Date)
                {
                    result.OldestRetrievedPushDateTime = push.Date;
                }

                if (!result.LatestRetrievedPushDateTime.HasValue || result.LatestRetrievedPushDateTime < push.Date)
                {
                    result.LatestRetrievedPushDateTime = push.Date;
                }

                result.PushesIncluded++;

                // The push that reaches a cap is already counted and kept; only the pushes after
                // it are skipped.
                if (result.PushesIncluded >= PUSHES_PER_SCAN_LIMIT)
                {
                    Log.DebugFormat("Reached max pushes limit, scanned {0} pushes", result.PushesIncluded);
                    break;
                }

                if (commits.Count >= COMMITS_PER_SCAN_LIMIT)
                {
                    Log.DebugFormat("Commits limit has been exceeded, scanned {0} commits", commits.Count);
                    break;
                }
            }

            result.Commits.AddRange(commits);

            // The count of pushes left is the number of listed pushes that were never fetched.
            Log.DebugFormat("Scan repository {0} : {1} finished, processed {2} pushes, {3} left",
                tfsRepository.Url, tfsRepository.GitRepoId, result.PushesIncluded, tfsGitPushes.Count - result.PushesIncluded);
            
            return result;
        }
        private static DateTime NextDay(DateTime dateTime)
        {
            return dateTime.Date.AddDays(1);
        }

        private static DateTime PreviousDay(DateTime dateTime)
        {
            // A default DateTime is DateTime.MinValue. On that first day, AddDays(-1) would throw
            // ArgumentOutOfRangeException, so MinValue is returned instead.
            if (dateTime.Date < new DateTime().AddDays(1))
            {
                return new DateTime(); 
            }

            return dateTime.Date.AddDays(-1);
        }
    }
}
