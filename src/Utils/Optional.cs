/*
 * Only the constructor sets HasValue. A default Optional has no value, and Get then returns
 * default(T) without checking.
 */
namespace synchronizer.Utils
{
    /// <remarks>
    ///     Immutable option type.
    /// </remarks>
    public struct Optional<T>
    {
        private readonly bool _hasValue;
        private readonly T _value;
        public bool HasValue => _hasValue;

        public Optional(T value)
        {
            _hasValue = true;
            _value = value;
        }

        public T Get()
        {
            return _value;
        }
    }
}
