/*
 * Returns the sequence's maximum wrapped in Optional, or Optional.None when empty; non-empty
 * sequences are enumerated twice.
 */
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Util
{
    public static class EnumerableUtils
    {
        public static Optional<T> MaxOrNone<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable.Any())
            {
                return enumerable.Max();
            }

            return Optional.None<T>();
        }
    }
}
