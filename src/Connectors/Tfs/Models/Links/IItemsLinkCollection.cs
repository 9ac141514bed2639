/*
 * Holds item links as a whole set, plus separate views of removed and added links. GetParentId
 * returns a LanguageExt Option instead of a sentinel id.
 */
using System.Collections.Generic;
using LanguageExt;

namespace synchronizer.Connectors.Tfs.Models.Links
{
    public interface IItemsLinkCollection : IEnumerable<IItemsLink>
    {
        IEnumerable<IItemsLink> ItemsLinks { get; }

        IEnumerable<IItemsLink> RemovedItemLinks { get; }

        IEnumerable<IItemsLink> AddedItemLinks { get; }

        void Add(IItemsLink itemsLink);

        bool Remove(IItemsLink itemsLink);

        void AddParent(int parentId);

        Option<int> GetParentId();
    }
}
