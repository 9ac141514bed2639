/*
 * Extends the subtask link-type query with a list of available item link types that carry display
 * labels.
 */
using System.Collections.Generic;
using System.Threading;
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Sources.Links
{
    public interface ITfsLinkTypesViewSource: ITfsLinkTypesSource
    {
        IEnumerable<TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes(CancellationToken cancellationToken);
    }
}
