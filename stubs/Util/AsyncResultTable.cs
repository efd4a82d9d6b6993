// Stand-in for the maker's utility library (AsyncResultTable): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldeRix
{
    /// <summary>
    /// Results filled in by a producer and awaited by key. GetResult returns a task that completes when
    /// SetResult is called for its key; after Complete a key never set faults with KeyNotFoundException;
    /// Dispose cancels whatever is still pending.
    /// </summary>
    public class AsyncResultTable<TKey, TResult> : IDisposable
    {
        private readonly object sync = new object();
        private readonly Dictionary<TKey, TaskCompletionSource<TResult>> entries = new Dictionary<TKey, TaskCompletionSource<TResult>>();
        private bool completed;
        private bool disposed;

        public Task<TResult> GetResult(TKey key)
        {
            lock (sync)
            {
                if (disposed)
                    return FromException(new ObjectDisposedException(GetType().FullName));
                if (entries.TryGetValue(key, out var source))
                    return source.Task;
                if (completed)
                    return FromException(new KeyNotFoundException("No result was set for " + key + "."));
                source = NewSource();
                entries.Add(key, source);
                return source.Task;
            }
        }

        /// <summary>Sets or replaces the result for a key.</summary>
        public void SetResult(TKey key, TResult result)
        {
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(GetType().FullName);
                if (!entries.TryGetValue(key, out var source) || !source.TrySetResult(result))
                {
                    source = NewSource();
                    source.SetResult(result);
                    entries[key] = source;
                }
            }
        }

        /// <summary>No more results follow: tasks still waiting for a key fault.</summary>
        public void Complete()
        {
            lock (sync)
            {
                completed = true;
                foreach (var entry in entries)
                    entry.Value.TrySetException(new KeyNotFoundException("No result was set for " + entry.Key + "."));
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                foreach (var source in entries.Values)
                    source.TrySetCanceled();
                entries.Clear();
            }
        }

        private static TaskCompletionSource<TResult> NewSource()
        {
            // Awaiters continue elsewhere, not inline on the producer's thread while it holds the lock.
            return new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static Task<TResult> FromException(Exception exception)
        {
            var source = NewSource();
            source.SetException(exception);
            return source.Task;
        }
    }
}
