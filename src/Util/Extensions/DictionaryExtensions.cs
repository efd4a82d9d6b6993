using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Util.Extensions
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            // On a missing key TryGetValue leaves the default, such as null or 0.
            dictionary.TryGetValue(key, out value);
            return value;
        }

        public static TValue GetValueOrFallback<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Adds specified <paramref name="source"/> dictionary values
        /// to specified <paramref name="destination"/> dictionary.
        /// </summary>
        /// <typeparam name="TKeySource">Source key type.</typeparam>
        /// <typeparam name="TValueSource">Source value type.</typeparam>
        /// <param name="destination">Destination dictionary.</param>
        /// <param name="source">Source dictionary.</param>
        public static void AddRange<TKeyDest, TValueDest, TKeySource, TValueSource>
            (this IDictionary<TKeyDest, TValueDest> destination, IDictionary<TKeySource, TValueSource> source)
            where TKeySource : TKeyDest
            where TValueSource : TValueDest
        {
            foreach (var item in source)
            {
                // Add throws on a key already in destination, so earlier entries from source stay
                // added.
                destination.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Copy the given dictionary with its keys/values up-casted to the named types.
        /// </summary>
        public static IReadOnlyDictionary<TKeyDest, TValueDest> Upcast<TKeyDest, TValueDest, TKeySource, TValueSource>
            (this IReadOnlyDictionary<TKeySource, TValueSource> source)
            where TKeySource : TKeyDest
            where TValueSource : TValueDest
        {
            // Same keys go in as in the source, so ToDictionary cannot hit duplicates here.
            return source.ToDictionary(x => (TKeyDest)x.Key, x => (TValueDest)x.Value);
        }

        /// <summary>
        /// Copy the given dictionary with its keys/values down-casted to the named types.
        /// </summary>
        public static IReadOnlyDictionary<TKeyDest, TValueDest> Downcast<TKeyDest, TValueDest, TKeySource, TValueSource>
            (this IReadOnlyDictionary<TKeySource, TValueSource> source)
            where TKeyDest : TKeySource
            where TValueDest : TValueSource
        {
            // Throws InvalidCastException if any key or value is not of the narrower type.
            return source.ToDictionary(x => (TKeyDest)x.Key, x => (TValueDest)x.Value);
        }

        public static bool KeysAndValuesEquals<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> a, IReadOnlyDictionary<TKey, TValue> b)
        {
            // With equal counts, finding every key of a in b means the key sets match; a null
            // value matches only null.
            return a.Count == b.Count && a.All(x => 
                b.TryGetValue(x.Key, out var v2) && 
                (x.Value?.Equals(v2) ?? v2 is null)
            );
        }
    }
}
