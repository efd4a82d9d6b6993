/*
 * Reads the count once when enumeration starts and yields items by index, so items appended
 * mid-loop are not reached.
 */
using System.Collections.Generic;

namespace MeldeRix.Util
{
    public static class MutableListEnumerator
    {
        public static IEnumerator<T> Create<T>(IReadOnlyList<T> list)
        {
            var count = list.Count;
            for(var i = 0; i < count; ++i)
            {
                yield return list[i];
            }
        }
    }
}
