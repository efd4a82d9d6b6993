/*
 * Holds an inclusive range with value equality and a string form, and yields integer sequences in
 * half-open steps.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix.Util
{
    [Serializable]
    public class Range<T>
    {
        public Range(T min, T max)
        {
            Minimum = min;
            Maximum = max;
        }

        public T Minimum { get; set; }

        public T Maximum { get; set; }

        public bool Contains(T value)
        {
            // Both ends are inclusive under the default comparer: Range(1,5) contains 1 and 5 but
            // not 6. If Minimum exceeds Maximum, nothing is contained.
            return Comparer<T>.Default.Compare(Minimum, value) <= 0 && Comparer<T>.Default.Compare(value, Maximum) <= 0;
        }

        public override string ToString(){ return String.Format("{0}-{1}", Minimum, Maximum); }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;
            var other = obj as Range<T>;
            if (other == null) return false;
            if (!this.Minimum.Equals(other.Minimum)) return false;
            if (!this.Maximum.Equals(other.Maximum)) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Consistent with Equals; swapped bounds such as (2,3) and (3,2) share a hash but are
            // not equal.
            return this.Minimum.GetHashCode() ^ this.Maximum.GetHashCode();
        }
    }

    public static class Ranges
    {
        public static IEnumerable<int> Indices(int end, int inc = 1)
        {
            return Indices(0, end, inc);
        }
        /// <summary>
        /// Lazily counts from start up to but excluding end, and start ≥ end yields nothing. Steps
        /// below 1 count as 1, so Indices(0,5,2) yields 0,2,4 and Indices(0,3,0) yields 0,1,2.
        /// </summary>
        public static IEnumerable<int> Indices(int start, int end, int inc=1)
        {
            while (start < end)
            {
                yield return start;
                start += Math.Max(inc, 1);
            }
        }
    }
}
