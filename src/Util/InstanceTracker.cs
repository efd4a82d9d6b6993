/*
 * Keeps process-wide counts of live instances in two dictionaries, one keyed by Type and one by
 * class-name string. Each dictionary is locked on itself. Register creates an entry at 1 or adds
 * one. Unregister subtracts one and expects an earlier Register for the same key. ToString(bool)
 * reports both tables.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MeldeRix.Util
{
    public static class InstanceTracker
    {
        private static readonly Dictionary<Type, int> instanceCount = new Dictionary<Type, int>();
        private static readonly Dictionary<string, int> nativeInstanceCount = new Dictionary<string, int>();

        public static void Register(Type type)
        {
            lock (instanceCount)
            {
                int current;
                if (instanceCount.TryGetValue(type, out current))
                {
                    instanceCount[type] = current + 1;
                }
                else
                {
                    instanceCount.Add(type, 1);
                }
            }
        }

        public static void Register(string classname)
        {
            lock (nativeInstanceCount)
            {
                int current;
                if (nativeInstanceCount.TryGetValue(classname, out current))
                {
                    nativeInstanceCount[classname] = current + 1;
                }
                else
                {
                    nativeInstanceCount.Add(classname, 1);
                }
            }
        }

        public static void Unregister(Type type)
        {
            lock (instanceCount)
            {
                // The indexer throws KeyNotFoundException for a type that was never registered.
                // Extra calls drive the count below zero.
                instanceCount[type] = instanceCount[type] - 1;
            }
        }

        public static void Unregister(string classname)
        {
            lock (nativeInstanceCount)
            {
                nativeInstanceCount[classname] = nativeInstanceCount[classname] - 1;
            }
        }

        /// <summary>
        /// Entries stay in the tables after they fall to 0, so listZeroInstances decides whether
        /// such entries appear. Type entries are listed before name entries.
        /// </summary>
        public static string ToString(bool listZeroInstances)
        {

            var strings = new List<string>();
            lock (instanceCount)
            {
                foreach (var item in instanceCount)
                {
                    if (!listZeroInstances && item.Value == 0)
                        continue;
                    // Produces lines such as "3: MeldeRix.Util.InMemoryFile", using the type's
                    // full name.
                    strings.Add(item.Value.ToString() + ": " + item.Key.ToString());
                }
            }

            lock (nativeInstanceCount)
            {
                foreach (var item in nativeInstanceCount)
                {
                    if (!listZeroInstances && item.Value == 0)
                        continue;
                    strings.Add(item.Value.ToString() + ": " + item.Key);
                }
            }

            var stringBuilder = new StringBuilder();
            foreach (var s in strings)
            {
                // A line break goes only between entries, so there is no trailing newline, and the
                // result is empty when no entry qualifies.
                if (stringBuilder.Length != 0)
                {
                    stringBuilder.AppendLine();
                }

                stringBuilder.Append(s);
            }

            return stringBuilder.ToString();
        }
    }
}
