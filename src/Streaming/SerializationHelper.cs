/*
 * Bridges SerializationInfo-based serialization to type-specific routines for matrices, meshes,
 * tools, tool holders, contours and polylines. The generic Serialize<T> and Deserialize<T> use
 * reflection to find the single non-public static overload in this class whose second parameter is
 * T (or out T). They write or read an "isNull" flag and call that overload only for non-null
 * values. Most overloads store the object as one byte array under "d": the type's own stream
 * writer fills a MemoryStream, and the bytes are read back through a MemoryStream over the same
 * array. Matrices can instead use sixteen numbered members. Supporting a new type means adding one
 * matching Serialize and Deserialize pair here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.IO;
using MeldeRix;

namespace MeldeRix.Streaming
{
    public static class SerializationHelper
    {
        /// <summary>
        /// TryUnwrapSerializable and UnwrapSerializable return Value in place of an object that
        /// implements this interface.
        /// </summary>
        internal interface ISerializable
        {
            object Value { get; }
        }

        /// <summary>
        /// Returns true and the wrapped Value when value implements the nested ISerializable; for
        /// any other object, including null, returns false with serializedValue set to null.
        /// </summary>
        public static bool TryUnwrapSerializable(object value, out object serializedValue)
        {
            if (value is ISerializable serializableValue)
            {
                serializedValue = serializableValue.Value;
                return true;
            }
            else
            {
                serializedValue = null;
                return false;
            }
        }

        /// <summary>
        /// Unlike TryUnwrapSerializable, this casts directly, so a non-null argument that does not
        /// implement the nested ISerializable throws InvalidCastException.
        /// </summary>
        public static object UnwrapSerializable(object value)
        {
            return ((ISerializable)value).Value;
        }

        internal static T Deserialize<T>(SerializationInfo info)
        {
            // Selects the overload for T by matching its second parameter against T passed by
            // reference. This lookup runs before the isNull check, so an unsupported T throws even
            // when the stored value was null.
            IEnumerable<MethodInfo> deserializers = typeof(SerializationHelper).GetMethods(
                    BindingFlags.Static | BindingFlags.NonPublic)
                .Where(x => x.GetParameters().Count() > 1
                            && x.GetParameters().ElementAt(1).ParameterType == typeof(T).MakeByRefType());

            if (!deserializers.Any())
            {
                throw new NotImplementedException($"Deserialization not implemented for type: {typeof(T).Name}");
            }
            
            // Exactly one overload may match; when two match, the call is rejected rather than one
            // of them being picked.
            if (deserializers.Count() > 1)
            {
                throw new SerializationException($"Ambigious deserialization call for type: {typeof(T).Name}");
            }

            // Reads the flag written by Serialize<T>; a null value was stored with no other
            // members, so default(T) is returned without calling an overload.
            bool isNull = info.GetBoolean("isNull");
            if (isNull)
            {
                return default;
            }

            // Deserialize
            object[] parameters = new object[] { info, null };
            // The out value comes back through the parameters array: Invoke writes the overload's
            // out argument into slot 1, which is then cast to T.
            deserializers.First().Invoke(null, parameters);
            return (T)parameters[1];
        }

        internal static void Serialize<T>(SerializationInfo info, T value)
        {
            // Same lookup as Deserialize<T>, but the second parameter is matched against T itself,
            // so overloads taking T by value are chosen.
            IEnumerable<MethodInfo> serializers = typeof(SerializationHelper).GetMethods(
                    BindingFlags.Static | BindingFlags.NonPublic)
                .Where(x => x.GetParameters().Count() > 1
                            && x.GetParameters().ElementAt(1).ParameterType == typeof(T));

            if (!serializers.Any())
            {
                throw new NotImplementedException($"Serialization not implemented for type: {typeof(T).Name}");
            }

            if (serializers.Count() > 1)
            {
                throw new SerializationException($"Ambigious serialization call for type: {typeof(T).Name}");
            }

            // The flag is written before any payload, so Deserialize<T> can read it first; for
            // null only this member is stored.
            info.AddValue("isNull", value == null);

            if (value != null)
            {
                serializers.First().Invoke(null, new object[] { info, value });
            }
        }

        internal static void Deserialize(SerializationInfo info, out TransformationMatrixManaged retValue)
        {
            retValue = new TransformationMatrixManaged();
            // Two layouts are accepted and the member count tells them apart. The packed layout
            // holds just "isNull" and "d", which is two members. The older layout holds "isNull"
            // plus sixteen members named "0" to "15".
            if (info.MemberCount <= 2)
            {
                byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
                for (int i = 0; i < 16; ++i)
                {
                    // Each float takes four bytes in the packed array, so element i starts at byte
                    // i*4; element 3, for example, occupies bytes 12 to 15.
                    retValue[i] = BitConverter.ToSingle(data, i * 4);
                }
                return;
            }

            for (int i = 0; i < 16; ++i)
            {
                retValue[i] = (float)info.GetValue(i.ToString(), typeof(float));
            }
        }

        internal static void Serialize(SerializationInfo info, TransformationMatrixManaged value)
        {
            // From the "Xml Serialization" version onward, the values from GetData are flattened
            // into one byte array at four bytes per float. Earlier versions get sixteen separately
            // named members, which the Deserialize overload also reads.
            if (Version.Current >= (Version)"Xml Serialization")
            {
                info.AddValue("d", value.GetData().SelectMany(x => BitConverter.GetBytes(x)).ToArray());
                return;
            }

            for (int i = 0; i < 16; ++i)
            {
                info.AddValue(i.ToString(), value[i]);
            }
        }

        internal static void Deserialize(SerializationInfo info, out TransformationMatrixManagedD retValue)
        {
            retValue = new TransformationMatrixManagedD();
            // Same two-layout rule as the float matrix.
            if (info.MemberCount <= 2)
            {
                byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
                for (int i = 0; i < 16; ++i)
                {
                    // Doubles take eight bytes each, so element i starts at byte i*8; element 15,
                    // for example, starts at byte 120.
                    retValue[i] = BitConverter.ToDouble(data, i * 8);
                }
                return;
            }

            for (int i = 0; i < 16; ++i)
            {
                retValue[i] = (double)info.GetValue(i.ToString(), typeof(double));
            }
        }

        internal static void Serialize(SerializationInfo info, TransformationMatrixManagedD value)
        {
            // Same version switch as the float matrix, with eight bytes per double.
            if (Version.Current >= (Version)"Xml Serialization")
            {
                info.AddValue("d", value.GetData().SelectMany(x => BitConverter.GetBytes(x)).ToArray());
                return;
            }

            for (int i = 0; i < 16; ++i)
            {
                info.AddValue(i.ToString(), value[i]);
            }
        }

        internal static void Deserialize(SerializationInfo info, out Meshf retValue)
        {
            // The mesh is created with the units stored under "u" before the binary STL bytes fill
            // it. The header data read alongside is not used afterwards.
            byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
            Unit units = ((Unit)info.GetValue("u", typeof(Unit)));
            using (var stream = new MemoryStream(data))
            {
                retValue = new Meshf(units);
                HeaderDataf headerData = new HeaderDataf();
                StlIO.ReadSTLBinary(stream, retValue, headerData);
            }
        }

        internal static void Serialize(SerializationInfo info, Meshf value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The geometry goes in as binary STL under "d", and the units go under "u", read
                // through the read-only base type.
                StlIO.WriteSTLBinary(stream, value);
                info.AddValue("d", stream.GetBuffer());
                info.AddValue("u", ((BaseReadonlyMeshf)value).Units);
            }
        }

        internal static void Deserialize(SerializationInfo info, out Tool retValue)
        {
            byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
            using (var stream = new MemoryStream(data))
            {
                // Only the byte array is stored, so Tool.Deserialize has to rebuild the tool from
                // the stream content alone.
                retValue = Tool.Deserialize(stream);
            }
        }

        internal static void Serialize(SerializationInfo info, Tool value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                value.Serialize(stream);
                info.AddValue("d", stream.GetBuffer());
            }
        }

        internal static void Deserialize(SerializationInfo info, out ToolHolder retValue)
        {
            byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
            using (var stream = new MemoryStream(data))
            {
                // A holder is stored inside a whole tool, so this rebuilds that tool and keeps
                // only its holder.
                retValue = Tool.Deserialize(stream).GetHolder();
            }
        }

        internal static void Serialize(SerializationInfo info, ToolHolder value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The holder is placed in an EndMill built with fixed sizes and millimetre units,
                // and that tool's serialization is what gets stored. The matching Deserialize
                // reads the tool back and takes its holder. The EndMill is disposed once it has
                // been written.
                using (EndMill tool = new EndMill(1, value, 1, 1, new ToolArbor(Unit.mm), Unit.mm))
                {
                    ((Tool)tool).Serialize(stream);
                }
                info.AddValue("d", stream.GetBuffer());
            }
        }

        internal static void Deserialize(SerializationInfo info, out Contour2df retValue)
        {
            byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
            using (var stream = new MemoryStream(data))
            {
                // The contour constructor reads its data straight from the stream.
                retValue = new Contour2df(stream);
            }
        }

        internal static void Serialize(SerializationInfo info, Contour2df value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Written by the contour's own Serialize, which the stream constructor in the
                // matching Deserialize reads back.
                value.Serialize(stream);
                info.AddValue("d", stream.GetBuffer());
            }
        }

        internal static void Deserialize(SerializationInfo info, out Polyline3df retValue)
        {
            byte[] data = (byte[])info.GetValue("d", typeof(byte[]));
            using (var stream = new MemoryStream(data))
            {
                retValue = new Polyline3df(stream);
            }
        }

        internal static void Serialize(SerializationInfo info, Polyline3df value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Same pairing as for contours: the polyline's Serialize output is read back by
                // its stream constructor.
                value.Serialize(stream);
                info.AddValue("d", stream.GetBuffer());
            }
        }

    }
}
