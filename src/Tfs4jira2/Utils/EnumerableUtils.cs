using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Tfs4jira2.Utils
{
    public static class EnumerableUtils
    {
        public static bool None<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }

        public static bool None<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return !source.Any(predicate);
        }

        /// <summary>
        /// Each item on its own line after the prefix, e.g. "\n\ta\n\tb" for prefix "\t"; empty for
        /// no items.
        /// </summary>
        public static string IterateToString<T>(this IEnumerable<T> source, string prefix)
        {
            return string.Concat(source.Select(item => "\n" + prefix + item));
        }
    }
}
