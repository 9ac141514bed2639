/*
 * Pairs a count with a sequence; nothing here keeps the two consistent.
 */
using System.Collections.Generic;

namespace synchronizer.Models.Git
{
    public class ValueList<T>
    {
        public int Count { get; set; }
        public IEnumerable<T> Value { get; set; }
    }
}
