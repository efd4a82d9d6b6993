using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeRix.Util
{
    /// <summary>
    /// A value that may be absent. The default struct value is the empty optional; create
    /// instances through <see cref="Optional"/>.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public struct Optional<T> : IOptional<T>, IEnumerable<T>
    {
        [DataMember]
        private bool hasValue;
        [DataMember]
        private T value;

        public Optional(T value)
        {
            this.hasValue = true;
            this.value = value;
        }

        /// <summary>
        /// A null reference converts to the empty optional.
        /// </summary>
        public static implicit operator Optional<T>(T value)
        {
            return value == null ? default(Optional<T>) : new Optional<T>(value);
        }

        /// <summary>
        /// Unwraps the value; throws when there is none.
        /// </summary>
        public static explicit operator T(Optional<T> optional)
        {
            return optional.Value;
        }

        /// <summary>
        /// Two optionals are equal when both are empty or both hold equal values, so comparing
        /// with null tells whether a value is present.
        /// </summary>
        public static bool operator ==(Optional<T> left, Optional<T> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Optional<T> left, Optional<T> right)
        {
            return !left.Equals(right);
        }

        public override bool Equals(object obj)
        {
            return obj is Optional<T> other && hasValue == other.hasValue
                && (!hasValue || EqualityComparer<T>.Default.Equals(value, other.value));
        }

        public override int GetHashCode()
        {
            return hasValue && value != null ? value.GetHashCode() : 0;
        }

        public bool HasValue
        {
            get { return hasValue; }
        }

        /// <summary>
        /// Throws when no value is present.
        /// </summary>
        public T Value
        {
            get
            {
                if (!hasValue)
                    throw new InvalidOperationException("Optional has no value.");
                return value;
            }
        }

        public T GetValueOrDefault()
        {
            return value;
        }

        object IOptional.GetValueOrDefault()
        {
            return value;
        }

        public void Match(Action<T> action)
        {
            if (hasValue)
                action(value);
        }

        /// <summary>
        /// True when a value is present and fulfils the predicate.
        /// </summary>
        public bool Has(Func<T, bool> predicate)
        {
            return hasValue && predicate(value);
        }

        /// <summary>
        /// Maps a present value; the empty optional stays empty.
        /// </summary>
        public Optional<U> Select<U>(Func<T, U> selector)
        {
            return hasValue ? new Optional<U>(selector(value)) : default(Optional<U>);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Optional.GetEnumeratorInternal(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
