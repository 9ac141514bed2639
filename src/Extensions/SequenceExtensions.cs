/*
 * Small LINQ-style helpers: an eager ForEach, a string.Join wrapper and a lazy DistinctBy that
 * keeps the first item of each key.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Extensions
{
    public static class SequenceExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // Runs at once, unlike deferred LINQ operators, and an exception thrown by action
            // stops the loop.
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static string JoinStrings<T>(this IEnumerable<T> source, string separator)
        {
            return string.Join(separator, source);
        }

        /// <summary>
        /// The first item of each key, in source order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            // Created anew on each enumeration, so enumerating twice starts fresh. For example,
            // keys [a, b, a] yield only the first and second items.
            var seenKeys = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seenKeys.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }
}
