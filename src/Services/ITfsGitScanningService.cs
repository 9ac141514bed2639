using synchronizer.Domain.scan;
using System;

namespace synchronizer.Services
{
    public interface ITfsGitScanningService
    {
        /// <summary>
        /// Results may come back partial; use the next method to scan downward from a date.
        /// </summary>
        TfsGitScanningService.TfsGitScanResult ScanCommitsUpFromDate(TfsRepository tfsRepository, DateTime newerThan);

        /// <summary>
        /// When providing null in last parameter, you can get all commits older than date in another
        /// </summary>
        /// <param name="tfsRepository"></param>
        /// <param name="olderThan"></param>
        /// <param name="newerThan"></param>
        /// <returns></returns>
        TfsGitScanningService.TfsGitScanResult ScanCommitsDownFromDate(TfsRepository tfsRepository, DateTime olderThan, DateTime? newerThan);
    }
}
