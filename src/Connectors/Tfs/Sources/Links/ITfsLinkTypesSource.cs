/*
 * The base link-type query that the synchronization and view sources share: the link types usable
 * for subtasks.
 */
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Models.Links;

namespace synchronizer.Connectors.Tfs.Sources.Links
{
    public interface ITfsLinkTypesSource
    {
        IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken);
    }
}
