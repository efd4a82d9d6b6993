using System;

namespace MeldeRix
{
    /// <summary>
    /// Holds at most one value, tagged with the state it was computed for, so callers can tell
    /// whether it is still current.
    /// </summary>
    public class ObjectCache<TValue, TState>
    {
        /// <summary>
        /// The cached value
        /// </summary>
        private TValue value;

        /// <summary>
        /// The state of the simulation the value was cached
        /// </summary>
        private TState state;

        /// <summary>
        /// Gets a value indicating whether there is a value cached
        /// </summary>
        public bool HasValue { get; private set; }
        /// <summary>
        /// Gets the cached value
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If there is no cached value</exception>
        public TValue Value
        {
            get
            {
                // HasValue decides, not the value itself, so a stored null or default is returned
                // normally once set.
                if (!HasValue) throw new InvalidOperationException("Cached value not available");
                return value;
            }
        }

        /// <summary>
        /// Sets the cached value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="state"></param>
        public void SetValue(TValue value, TState state)
        {
            this.value = value;
            this.state = state;
            // Set last, so a cached default value still counts as present.
            HasValue = true;
        }
        /// <summary>
        /// Clears the cached value
        /// </summary>
        public void Clear()
        {
            value = default(TValue);
            state = default(TState);
            HasValue = false;
        }

        /// <summary>
        /// Gets a value indicating whether there is a cached value for the given state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool HasValueForState(TState state)
        {
            // Uses object.Equals, so a cached null state matches a null argument, and value types
            // compare through boxing.
            return HasValue && Equals(this.state, state);
        }

        /// <summary>
        /// Gets the cached value, if there is a value for the given state
        /// </summary>
        /// <param name="state"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetValueForState(TState state, out TValue value)
        {
            if (HasValueForState(state))
            {
                value = this.value;
                return true;
            }
            // The out value is always assigned, as the language requires, even on a miss.
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Gets the cached value or the default
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public TValue GetValueOrDefault(TValue defaultValue = default(TValue))
        {
            // Ignores the state, so a value cached for an older state is still returned.
            return HasValue ? value : defaultValue;
        }

        /// <summary>
        /// Gets the cached value for the given state or if there is no matching value cached obtains the value by calling the fallback
        /// </summary>
        /// <param name="state"></param>
        /// <param name="fallback"></param>
        /// <returns></returns>
        public TValue GetValueForState(TState state, Func<TValue> fallback)
        {
            // The fallback result is not stored; call SetValue to cache it.
            return HasValueForState(state) ? value : fallback();
        }
    }
}
