/*
 * Runs the synchronization steps the profile enables for one Jira issue and TFS work item pair,
 * then saves both sides. Synchronize passes an (issue model, work item) tuple through the remote
 * links, hierarchy and attachments steps in that order, each receiving the tuple the previous step
 * returned. A failing step is logged and skipped. After the steps, the issue is saved through
 * JiraSink and the work item through the TFS items sink. Comments come last, only when the profile
 * turns them on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using synchronizer.Tfs4jira2.Synchronization.Sink;
using synchronizer.Tfs4jira2.Synchronization.Sources;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class PairForSynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PairForSynchronization));
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly JiraSink jiraSink;
        private readonly JiraSource jiraSource;
        private readonly IItemsSource tfsSource;
        private readonly SynchronizationContext synchronizationContext;

        private readonly IAttachmentSource tfsAttachmentSource;
        private readonly IItem workItem;
        private readonly JiraIssueModel jiraIssue;
        private readonly ICommentSynchronizationService commentsSynchronizer;

        /// <summary>
        /// Builds its own JiraSink and JiraSource from the context's profile and takes the TFS item
        /// and attachment sources from the context's connector. The pair to synchronize is fixed
        /// here.
        /// </summary>
        public PairForSynchronization(SynchronizationContext synchronizationContext, IItem workItem,
            JiraIssueModel jiraIssue, ICommentSynchronizationService commentsSynchronizer)
        {
            synchronizationProfile = synchronizationContext.SynchronizationProfile;
            jiraSink = new JiraSink(synchronizationProfile);
            jiraSource = new JiraSource(synchronizationProfile);
            tfsSource = synchronizationContext.TfsConnector.GetItemsSource();
            this.synchronizationContext = synchronizationContext;
            tfsAttachmentSource = synchronizationContext.TfsConnector.GetAttachmentSource();

            this.workItem = workItem;
            this.jiraIssue = jiraIssue;
            this.commentsSynchronizer = commentsSynchronizer;
        }

        public async Task Synchronize(SynchronizationDirection synchronizationDirection,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            IList<ISynchronization> syncsToRun = GetSynchronizationsToRun();
            Tuple<JiraIssueModel, IItem> pair = new Tuple<JiraIssueModel, IItem>(jiraIssue, workItem);
            foreach (ISynchronization synchronization in syncsToRun)
            {
                try
                {
                    // Reassigning pair lets each step see the previous step's result. When a step
                    // throws, the assignment is skipped, so the next step gets the last good
                    // tuple.
                    pair = await synchronization.Synchronize(pair, synchronizationDirection,
                        context, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error($"Error running synchronization in {synchronization}", e);
                }
            }

            // Both saves run even if every step failed. Their errors are not caught here: they
            // reach the caller, and comments are then not synchronized.
            jiraSink.SaveJiraIssue(pair.Item1);
            // This save uses the context argument's connector, while the sources and the comment
            // step use the constructor's context.
            await context.TfsConnector.GetItemsSink().Save(pair.Item2, cancellationToken).ConfigureAwait(false);
            if (synchronizationProfile.CommentsSyncIsOn)
            {
                await SynchronizeComments(synchronizationDirection, cancellationToken, pair).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds a fresh ordered list on each call. The remote-links step is added when either
        /// direction is on. When all three switches are off the list is empty, and Synchronize only
        /// saves.
        /// </summary>
        private IList<ISynchronization> GetSynchronizationsToRun()
        {
            IList<ISynchronization> syncsToRun = new List<ISynchronization>();
            if (synchronizationProfile.ShouldSynchronizeRemoteLinksToJira() ||
                synchronizationProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                syncsToRun.Add(new RemoteLinksSynchronization(synchronizationProfile, jiraSource));
            }

            if (synchronizationProfile.HierarchySyncIsOn)
            {
                syncsToRun.Add(CreateHierarchySynchronization());
            }

            if (synchronizationProfile.AttachmentsSyncIsOn)
            {
                syncsToRun.Add(new AttachmentsSynchronization(tfsAttachmentSource.AttachmentFileSizeLimit));
            }

            return syncsToRun;
        }

        /// <summary>
        /// A new CommentsSynchronization is made per call. Its errors are logged and swallowed, so
        /// a comment failure never reaches the caller after the saves succeeded.
        /// </summary>
        private async Task SynchronizeComments(SynchronizationDirection synchronizationDirection,
            CancellationToken cancellationToken, Tuple<JiraIssueModel, IItem> pair)
        {
            try
            {
                CommentsSynchronization commentsSynchronization = new CommentsSynchronization(commentsSynchronizer);
                await commentsSynchronization.Synchronize(pair, synchronizationDirection,
                    synchronizationContext, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error("Error during comments synchronization", e);
            }
        }

        private HierarchySynchronizer CreateHierarchySynchronization()
        {
            JiraSynchronizedWorkItemCaster jiraSynchronizedItemCaster = new JiraSynchronizedWorkItemCaster(synchronizationProfile);
            TfsSynchronizedIssueCaster tfsSynchronizedItemCaster = new TfsSynchronizedIssueCaster();
            return new HierarchySynchronizer(jiraSource, tfsSource,
                jiraSynchronizedItemCaster, tfsSynchronizedItemCaster);
        }
    }
}
