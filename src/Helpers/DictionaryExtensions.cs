using System.Collections.Generic;

namespace synchronizer.Helpers
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A new dictionary with the entries of both; for a key in both, the value of other wins.
        /// Neither input is changed; a null input counts as empty.
        /// </summary>
        public static Dictionary<TKey, TValue> Merge<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Dictionary<TKey, TValue> other)
        {
            var result = dictionary == null
                ? new Dictionary<TKey, TValue>()
                : new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);
            if (other != null)
            {
                foreach (var pair in other)
                {
                    result[pair.Key] = pair.Value;
                }
            }
            return result;
        }
    }
}
