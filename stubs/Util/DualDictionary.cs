// Stand-in for the maker's utility library (DualDictionary): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>
    /// A one-to-one map that can be looked up from either side. Keys (T1) and values (T2) are each unique.
    /// </summary>
    public class DualDictionary<T1, T2>
    {
        private readonly Dictionary<T1, T2> forward = new Dictionary<T1, T2>();
        private readonly Dictionary<T2, T1> backward = new Dictionary<T2, T1>();

        /// <summary>The values of the first side's lookup (the T2 side).</summary>
        public ICollection<T2> Values1 => forward.Values;

        public T2 this[T1 key]
        {
            get => forward[key];
            set
            {
                Remove(key);
                Remove(value);
                forward[key] = value;
                backward[value] = key;
            }
        }

        public void Add(T1 key, T2 value)
        {
            if (forward.ContainsKey(key))
                throw new ArgumentException("An item with the same key has already been added.", nameof(key));
            if (backward.ContainsKey(value))
                throw new ArgumentException("An item with the same value has already been added.", nameof(value));
            forward.Add(key, value);
            backward.Add(value, key);
        }

        public bool ContainsKey(T1 key) => forward.ContainsKey(key);

        public bool TryGetValue(T1 key, out T2 value) => forward.TryGetValue(key, out value);

        public bool TryGetValue(T2 value, out T1 key) => backward.TryGetValue(value, out key);

        /// <summary>Removes the pair with this key, both directions.</summary>
        public bool Remove(T1 key)
        {
            if (key == null || !forward.TryGetValue(key, out T2 value))
                return false;
            forward.Remove(key);
            backward.Remove(value);
            return true;
        }

        /// <summary>Removes the pair with this value, both directions.</summary>
        public bool Remove(T2 value)
        {
            if (value == null || !backward.TryGetValue(value, out T1 key))
                return false;
            backward.Remove(value);
            forward.Remove(key);
            return true;
        }

        public void Clear()
        {
            forward.Clear();
            backward.Clear();
        }
    }
}
