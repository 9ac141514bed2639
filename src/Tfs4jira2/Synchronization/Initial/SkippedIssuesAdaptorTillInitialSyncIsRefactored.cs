/*
 * Wraps a SkipIssues instance and forwards RemoveIssuesToSkip calls to it unchanged, exposing the
 * same filtering of Jira issue tokens through this class.
 */
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

namespace synchronizer.Tfs4jira2.Synchronization.Initial
{
	public class SkippedIssuesAdaptorTillInitialSyncIsRefactored
	{
		private readonly SkipIssues skipIssues;

		public SkippedIssuesAdaptorTillInitialSyncIsRefactored(SkipIssues skipIssues)
		{
			this.skipIssues = skipIssues;
		}

		/// <summary>
		/// Returns whatever SkipIssues returns for the same issues, context and token.
		/// </summary>
		public IEnumerable<JToken> RemoveIssuesToSkip(IEnumerable<JToken> issues, SynchronizationContext context, CancellationToken cancellationToken)
		{
			return skipIssues.RemoveIssuesToSkip(issues, context, cancellationToken);
		}
	}
}
