using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace MeldeRix.Util
{
    /// <summary>
    /// A slim, special-purpose, thread-safe version of List&lt;T&gt;.
    ///
    /// This is inferior to List&lt;T&gt;, since it doesn't support things like RemoveAt() or Remove().
    /// However, our use case typically do not require those features, so this class is available.
    /// </summary>
    public class ThreadSafeSlimList<T> : IEnumerable<T> where T : class
    {
        /// <summary>
        /// A state is never changed in place after it is published, apart from writing the next
        /// free slot, so readers always see a matching array and count.
        /// </summary>
        private class State
        {
            public readonly int Count;
            public readonly T[] Array;

            public State(T[] array, int count)
            {
                Array = array;
                Count = count;
            }
        }

        private class MutableEnumerator<U> : IEnumerator<U> where U : class
        {
            private readonly ThreadSafeSlimList<U> list;
            private int index = -1;
            private bool reachedEnd = false;

            public MutableEnumerator(ThreadSafeSlimList<U> list)
            {
                this.list = list;
            }

            public U Current
            {
                get { return list[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Reads the live Count on every step, so items added during the walk are visited as
            /// well, and a Clear during the walk ends it.
            /// </summary>
            public bool MoveNext()
            {
                index++;
                if (index >= list.Count)
                    reachedEnd = true;
                return !reachedEnd;
            }

            public void Reset()
            {
                index = -1;
                reachedEnd = false;
            }
        }

        private volatile State state;

        public ThreadSafeSlimList(int capacity = 0)
        {
            if (capacity < 0)
                throw new InvalidOperationException("Capacity needs to be greater than or equal to zero!");

            state = new State(new T[capacity], 0);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new MutableEnumerator<T>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new MutableEnumerator<T>(this);
        }

        /// <summary>
        /// This function actually enqueues the item.
        /// </summary>
        /// <param name="item">Item to enqueue.</param>
        public void Add(T item)
        {
            // Lock-free add: builds a new state from a snapshot and publishes it with a
            // compare-exchange.
            State localState = state;
            int newCount = localState.Count + 1;
            int arrayLength = localState.Array.Length;
            State newState;
            if (arrayLength < newCount)
            {
                // Doubles the array; a capacity of 0 gives 0, so the max with newCount makes the
                // first add use length 1.
                int newArrayLength = arrayLength * 2;
                if (newArrayLength < newCount)
                    newArrayLength = newCount;
                T[] arr = new T[newArrayLength];
                System.Array.Copy(localState.Array, arr, localState.Count);
                arr[localState.Count] = item;

                newState = new State(arr, newCount);
            }
            else
            {
                // Adds that reuse the same array take turns on the snapshot, and only while it is
                // still the published state does an add write the free slot and publish; the others
                // retry with the new state, so no published item is written over.
                lock (localState)
                {
                    if (state == localState)
                    {
                        localState.Array[localState.Count] = item;
                        newState = new State(localState.Array, localState.Count + 1);
                        if (Interlocked.CompareExchange(ref state, newState, localState) == localState)
                            return;
                    }
                }
                Add(item);
                return;
            }

            // If another thread published first, the add runs again against the fresh state.
            if (Interlocked.CompareExchange(ref state, newState, localState) != localState)
            {
                Add(item);
            }
        }

        /// <summary>
        /// This function clears the list by changing the reference of state to an empty state, equivalent to List.Clear()
        /// </summary>
        public void Clear()
        {
            // Keeps the old array, so old items stay referenced until they are written over.
            state = new State(state.Array, 0); 
        }

        public T this[int index]
        {
            get
            {
                var localState = state;
                // Only the upper bound is checked; a negative index throws from the array instead.
                if (index >= localState.Count)
                    throw new IndexOutOfRangeException();
                return localState.Array[index];
            }
        }

        public int Count
        {
            get { return state.Count; }
        }
    }
}
