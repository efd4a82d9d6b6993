// Stand-in for the maker's utility library (SimpleSortedList): small working replacement written from the project's calls.
using System.Collections;
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>
    /// A list kept in ascending order of the default comparer; equal items keep their insertion order.
    /// </summary>
    public class SimpleSortedList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly IComparer<T> comparer = Comparer<T>.Default;

        public int Count => items.Count;

        public void Add(T item)
        {
            // Insert after the last item not greater than the new one.
            int lo = 0, hi = items.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (comparer.Compare(items[mid], item) <= 0)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            items.Insert(lo, item);
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
