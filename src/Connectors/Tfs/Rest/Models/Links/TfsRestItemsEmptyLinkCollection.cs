/*
 * Implements IItemsLinkCollection with no links and no state. Every link sequence and enumerator
 * is empty, Add and AddParent do nothing, Remove returns false and GetParentId returns None. Each
 * of these four calls also logs a warning naming the method. Callers can therefore pass it
 * wherever a link collection is required but none exists, without null checks.
 */
using log4net;
using LanguageExt;
using synchronizer.Connectors.Tfs.Models.Links;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestItemsEmptyLinkCollection : IItemsLinkCollection
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestItemsEmptyLinkCollection));
        /// <summary>
        /// Shared single instance; with no state to hold, one object serves every caller.
        /// </summary>
        public static IItemsLinkCollection Empty { get; } = new TfsRestItemsEmptyLinkCollection();

        public IEnumerable<IItemsLink> ItemsLinks => Enumerable.Empty<IItemsLink>();

        public IEnumerable<IItemsLink> RemovedItemLinks => Enumerable.Empty<IItemsLink>();

        public IEnumerable<IItemsLink> AddedItemLinks => Enumerable.Empty<IItemsLink>();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<IItemsLink> GetEnumerator()
        {
            return Enumerable.Empty<IItemsLink>().GetEnumerator();
        }

        public void Add(IItemsLink itemsLink)
        {
            Log.Warn($"Method invocation on empty item: {nameof(TfsRestItemsEmptyLinkCollection)}.{nameof(Add)}");
        }

        public bool Remove(IItemsLink itemsLink)
        {
            Log.Warn($"Method invocation on empty item: {nameof(TfsRestItemsEmptyLinkCollection)}.{nameof(Remove)}");
            return false;
        }

        public void AddParent(int parentId)
        {
            Log.Warn($"Method invocation on empty item: {nameof(TfsRestItemsEmptyLinkCollection)}.{nameof(AddParent)}");
        }

        public Option<int> GetParentId()
        {
            Log.Warn($"Method invocation on empty item: {nameof(TfsRestItemsEmptyLinkCollection)}.{nameof(GetParentId)}");
            return Option<int>.None;
        }
    }
}
