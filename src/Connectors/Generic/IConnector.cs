/*
 * Bundles what a connector offers: item, project, attachment, sprint and user sources, plus an
 * item sink, all released together through IDisposable.
 */
using System;
using synchronizer.Connectors.Generic.Sinks;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Sources.Users;

namespace synchronizer.Connectors.Generic
{
    public interface IConnector : IDisposable
    {
        IItemsSource GetItemsSource();
        IProjectsSource GetProjectsSource();
        IItemsSink GetItemsSink();
        /// <summary>
        /// The users source uses the TFS-specific type, so even this generic contract depends on
        /// the TFS namespace.
        /// </summary>
        ITfsUsersSynchronizationSource GetUsersSource();
        IAttachmentSource GetAttachmentSource();
        ISprintSource GetSprintSource();
    }
}
