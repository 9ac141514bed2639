/*
 * Holds an optional parent id of type T and an IsDirty flag that the constructor leaves false.
 */
using LanguageExt;

namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public class ItemParentId<T>
    {
        public Option<T> Value;
        public bool IsDirty;

        public ItemParentId(Option<T> value)
        {
            Value = value;
        }
    }
}
