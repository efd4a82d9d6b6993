/*
 * Returns the largest or smallest element of a sequence, or an empty Optional when the sequence
 * has no elements.
 */
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Util.Extensions
{
    public static class EnumerableExtensions
    {
        public static Optional<T> MaxOrNone<T>(this IEnumerable<T> enumerable)
        {
            // Any guards Max, which can throw on an empty sequence.
            return enumerable.Any() ? enumerable.Max() : Optional.None<T>();
        }

        public static Optional<T> MinOrNone<T>(this IEnumerable<T> enumerable)
        {
            return enumerable.Any() ? enumerable.Min() : Optional.None<T>();
        }
    }
}
