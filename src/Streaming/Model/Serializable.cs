using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
    /// <summary>
    /// Wraps types that do not support ISerializable in a struct that does.
    /// The struct serializes the value 'T' using SerializationHelper.
    /// </summary>
    [Serializable]
    public struct Serializable<T> : SerializationHelper.ISerializable, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Kept out of the default field serialization, so the value is written only through
        /// GetObjectData and SerializationHelper decides its format.
        /// </summary>
        [NonSerialized]
        public T Value;

        /// <summary>
        /// Wraps the value without copying it; reference types stay shared with the caller.
        /// </summary>
        public Serializable(T value)
        {
            Value = value;
        }

        object SerializationHelper.ISerializable.Value
        {
            get { return Value; }
        }

        /// <summary>
        /// Deserialization constructor used by the formatter. It must read back exactly what
        /// GetObjectData wrote.
        /// </summary>
        public Serializable(SerializationInfo info, StreamingContext context)
        {
            Value = SerializationHelper.Deserialize<T>(info);
        }

        /// <summary>
        /// Writes the value through SerializationHelper, which is the point of the wrapper.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            SerializationHelper.Serialize(info, Value);
        }

        /// <summary>
        /// Lets a plain T be assigned where a Serializable&lt;T&gt; is declared, as GeometryNode
        /// does with its mesh.
        /// </summary>
        public static implicit operator Serializable<T>(T value)
        {
            return new Serializable<T>(value);
        }

        /// <summary>
        /// Unwraps implicitly, so callers can read a wrapped field as a plain T.
        /// </summary>
        public static implicit operator T(Serializable<T> value)
        {
            return value.Value;
        }

        /// <summary>
        /// Builds a new dictionary with the same keys. A null source throws, because ToDictionary
        /// rejects null.
        /// </summary>
        public static Dictionary<TKey, Serializable<T>> Wrap<TKey>(Dictionary<TKey, T> src)
        {
            return src.ToDictionary(kvp => kvp.Key, kvp => new Serializable<T>(kvp.Value));
        }

        /// <summary>
        /// The result uses the default key comparer, so any comparer on the source is not carried
        /// over.
        /// </summary>
        public static SerializableDictionary<TKey, Serializable<T>> Wrap<TKey>(SerializableDictionary<TKey, T> src)
        {
            return SerializableDictionary.CreateWithNullCheck(src.ToDictionary(kvp => kvp.Key, kvp => new Serializable<T>(kvp.Value)));
        }

        /// <summary>
        /// Reverse of Wrap. The values are taken out of their wrappers and the keys are kept.
        /// </summary>
        public static Dictionary<TKey, T> Unwrap<TKey>(Dictionary<TKey, Serializable<T>> src)
        {
            return src.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);
        }
    }

    /// <summary>
    /// A serializable dictionary. Serializes its entry in the same way as an regular <see cref="System.Collections.Generic.Dictionary{TKey, TValue}"/>.
    /// </summary>
    [System.Runtime.Serialization.CollectionDataContract(Name = "SerializableDictionary", ItemName = "Item", Namespace = "UBVS")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDictionary{TKey, TValue}"/> class.
        /// </summary>
        public SerializableDictionary() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDictionary{TKey, TValue}"/> class.
        /// </summary>
        /// <param name="capacity">Initial capacity</param>
        public SerializableDictionary(int capacity) : base(capacity) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDictionary{TKey, TValue}"/> class.
        /// </summary>
        /// <param name="comparer">Equality comparer to be user</param>
        public SerializableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDictionary{TKey, TValue}"/> class.
        /// </summary>
        /// <param name="capacity">Initial capacity</param>
        /// <param name="comparer">Equality comparer to be user</param>
        public SerializableDictionary(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer) { }

        /// <summary>
        /// Copy constructor kept internal; outside callers go through CreateWithNullCheck so a null
        /// source gives null instead of an exception.
        /// </summary>
        internal SerializableDictionary(Dictionary<TKey, TValue> source) : base(source)
        {
        }

        /// <summary>
        /// Conditionally create a new dictionary.
        /// </summary>
        /// <returns> Null if the source was null, otherwise a new dictionary.</returns>
        public static SerializableDictionary<TKey, TValue> CreateWithNullCheck(Dictionary<TKey, TValue> source)
        {
            // A null source gives null, and any other source is copied into a new dictionary.
            return source == null ? null : new SerializableDictionary<TKey, TValue>(source);
        }

    }
    /// <summary>
    /// Factory methods for <see cref="SerializableDictionary{TKey, TValue}"/>.
    /// </summary>
    public class SerializableDictionary
    {
        /// <summary>
        /// Conditionally create a new dictionary.
        /// </summary>
        /// <returns> Null if the source was null, otherwise a new dictionary.</returns>
        public static SerializableDictionary<TKey, TValue> CreateWithNullCheck<TKey, TValue>(Dictionary<TKey, TValue> source)
        {
            // Non-generic entry point, so the type arguments can be inferred from the source.
            return source == null ? null : new SerializableDictionary<TKey, TValue>(source);
        }
    }
}
