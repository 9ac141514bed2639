/*
 * Emptiness checks that treat null as empty; because they are extension methods, they can be
 * called on a null string or sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace synchronizer
{
    public static class NullOrEmptyExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
