using System;
using System.Collections.Generic;

namespace MeldeRix.Util
{

    /// <summary>
    /// Create and inspect Optional instances.
    /// </summary>
    public static class Optional
    {
        /// <summary>
        /// Create an optional instance containing a value.
        /// </summary>
        public static Optional<T> Some<T>(T value)
        {
            return new Optional<T>(value);
        }

        /// <summary>
        /// Create an optional instance that does not contain a value.
        /// </summary>
        public static Optional<T> None<T>()
        {
            // The default struct value is the empty optional.
            return default(Optional<T>);
        }

        /// <summary>
        /// Converts an IOptional object to an optional by value.
        /// </summary>
        public static Optional<T> From<T>(IOptional<T> value)
        {
            if (value.HasValue)
            {
                return Some(value.Value);
            }
            return None<T>();
        }

        /// <summary>
        ///Creates an Optional instance if the passed object is of the correct type. 
        /// </summary>
        /// <exception cref="NullReferenceException">If object is an null reference.</exception>
        public static Optional<T> Cast<T>(Object obj) where T : class
        {
            // This throws instead of returning None, so null input is kept apart from a type
            // mismatch.
            if(obj == null)
                throw new NullReferenceException("Cannot cast null.");

            if (obj is T)
            {
                return Optional.Some(obj as T);
            }

            return Optional.None<T>();
        }

		/// <summary>
		/// Creates an Optional instance from a value, if the value is not null
		/// </summary>
		public static Optional<T> IsNotNull<T>(T t) where T:class
		{
			if (t != null)
				return Optional.Some<T>(t);
			return Optional.None<T>();
		}

		/// <summary>
		/// Creates an Optional instance from a Nullable value, if the value is not null
		/// </summary>
		public static Optional<T> IsNotNull<T>(Nullable<T> t) where T:struct
		{
			if (t != null)
				return Optional.Some<T>(t.Value);
			return Optional.None<T>();
		}

        /// <summary>
        /// Creates an Optional instance from a value that may be null: null gives an empty
        /// optional.
        /// </summary>
        public static Optional<T> CreateNullable<T>(T value)
        {
            if (value == null)
                return None<T>();
            return Some(value);
        }

        /// <summary>
        /// Yields one item when a value is present and none otherwise, so an optional can be
        /// enumerated like a 0-or-1 collection.
        /// </summary>
        internal static IEnumerator<T> GetEnumeratorInternal<T>(Optional<T> optional)
        {
            if (optional.HasValue)
                yield return optional.Value;
        }
    }
}
