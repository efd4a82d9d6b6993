// Stand-in for the maker's utility library (Pair): small working replacement written from the project's calls.
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>
    /// A mutable pair of two values, compared by value.
    /// </summary>
    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }
        public T2 Second { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Pair<T1, T2> other
                && EqualityComparer<T1>.Default.Equals(First, other.First)
                && EqualityComparer<T2>.Default.Equals(Second, other.Second);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (EqualityComparer<T1>.Default.GetHashCode(First) * 397) ^ EqualityComparer<T2>.Default.GetHashCode(Second);
            }
        }

        public override string ToString() => "(" + First + ", " + Second + ")";
    }
}
