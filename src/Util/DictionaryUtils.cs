/*
 * Dictionary extension helpers: a lookup that falls back to the default value, a bulk add, and
 * copies of a read-only dictionary into new dictionaries whose key and value types are a base type
 * (Upcast) or a derived type (Downcast) of the source's.
 */
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Util
{
    public static class DictionaryUtils
    {
        /// <summary>
        /// A missing key yields default(TValue) through TryGetValue's out value, so a stored
        /// default and an absent key look the same.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            dictionary.TryGetValue(key, out value);
            return value;
        }

        public static void AddRange<TKeyDest, TValueDest, TKeySource, TValueSource>(
            this IDictionary<TKeyDest, TValueDest> destination,
            IDictionary<TKeySource, TValueSource> source)
            where TKeySource : TKeyDest
            where TValueSource : TValueDest
        {
            // Add throws on a key already present, and entries copied before that key stay in the
            // destination.
            foreach (KeyValuePair<TKeySource, TValueSource> entry in source)
            {
                destination.Add(entry.Key, entry.Value);
            }
        }

        public static IReadOnlyDictionary<TKeyDest, TValueDest> Upcast<TKeyDest, TValueDest, TKeySource, TValueSource>(
            this IReadOnlyDictionary<TKeySource, TValueSource> source)
            where TKeySource : TKeyDest
            where TValueSource : TValueDest
        {
            return source.ToDictionary(
                (KeyValuePair<TKeySource, TValueSource> x) => (TKeyDest)x.Key,
                (KeyValuePair<TKeySource, TValueSource> x) => (TValueDest)x.Value);
        }

        public static IReadOnlyDictionary<TKeyDest, TValueDest> Downcast<TKeyDest, TValueDest, TKeySource, TValueSource>(
            this IReadOnlyDictionary<TKeySource, TValueSource> source)
            where TKeyDest : TKeySource
            where TValueDest : TValueSource
        {
            // Each key and value is cast to the derived type, so any entry of another type throws
            // InvalidCastException and no dictionary is returned.
            return source.ToDictionary(
                (KeyValuePair<TKeySource, TValueSource> x) => (TKeyDest)x.Key,
                (KeyValuePair<TKeySource, TValueSource> x) => (TValueDest)x.Value);
        }
    }
}
