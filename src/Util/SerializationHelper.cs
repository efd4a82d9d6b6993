/*
 * Stores and restores matrices, meshes, tools, holders, contours and polylines in a
 * SerializationInfo by reflection-driven dispatch. The generic Serialize<T> and Deserialize<T>
 * look up, among this class's public methods, the single overload whose second parameter is T or
 * out T, and invoke it. Around that call they keep a leading "isNull" flag, so a null value is
 * written as the flag alone and read back as default(T). Both sides must use the same T, because
 * the key layout depends on which overload runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace MeldeRix.Util
{
    static class SerializationHelper
    {
        public static T Deserialize<T>(SerializationInfo info)
        {
            // An out parameter has a by-ref type, so this matches only the Deserialize overloads.
            // The generic Deserialize<T> has a single parameter and is never matched.
            var methods = typeof(SerializationHelper).GetMethods().Where((x) => x.GetParameters().Count() > 1 && x.GetParameters().ElementAt(1).ParameterType == typeof(T).MakeByRefType());
            if (!methods.Any())
                throw new NotImplementedException("Deserialization not implemented for type: " + typeof(T).Name);
            // A second overload taking the same type would make dispatch ambiguous. Every concrete
            // type here has one reader and one writer.
            if (methods.Count() > 1)
                throw new SerializationException("Ambigious deserialization call for type: " + typeof(T).Name);

            // The flag must be read first because Serialize writes it before any payload, and it
            // writes no payload for null.
            bool isNull = info.GetBoolean("isNull");
            if (isNull)
                return default;

            // Reflection writes the out value back into args[1], which is why the result is read
            // from the array after Invoke.
            var args = new Object[] { info, null };
            var method = methods.First();
            method.Invoke(null, args);
            return (T)args[1];
        }

        public static void Serialize<T>(SerializationInfo info, T value)
        {
            // The match is on exact type. A T that is a subclass of a supported type finds no
            // overload and throws. The generic Serialize<T> itself has an open type parameter as
            // its second parameter, so it never matches a concrete T.
            var methods = typeof(SerializationHelper).GetMethods().Where((x) => x.GetParameters().Count() > 1 && x.GetParameters().ElementAt(1).ParameterType == typeof(T));
            if (!methods.Any())
                throw new NotImplementedException("Serialization not implemented for type: " + typeof(T).Name);
            if (methods.Count() > 1)
                throw new SerializationException("Ambigious serialization call for type: " + typeof(T).Name);

            // For a non-nullable value type T this comparison is always false, so the payload is
            // always written.
            bool isNull = value == null;
            info.AddValue("isNull", isNull);
            if (isNull == false)
            {
                var args = new Object[] { info, value };
                var method = methods.First();
                method.Invoke(null, args);
            }
        }
        
        public static void Deserialize(SerializationInfo info, out MeldeRix.Util.TransformationMatrixManaged retValue)
        {
            retValue = new MeldeRix.Util.TransformationMatrixManaged();
            // The sixteen indexer entries are stored under the keys "0" through "15"; for example,
            // entry 5 is stored under "5". Both matrix readers must use the same key scheme as the
            // writers.
            for (int i = 0; i < 16; i++)
            {
                retValue[i] = (float)info.GetValue(i.ToString(), typeof(float));
            }
        }

        public static void Serialize(SerializationInfo info, MeldeRix.Util.TransformationMatrixManaged value)
        {
            for (int i = 0; i < 16; i++)
            {
              info.AddValue(i.ToString(), value[i]);
            }
        }

        public static void Deserialize(SerializationInfo info, out MeldeRix.Util.TransformationMatrixManagedD retValue)
        {
            retValue = new MeldeRix.Util.TransformationMatrixManagedD();
            for (int i = 0; i < 16; i++)
            {
                retValue[i] = (double)info.GetValue(i.ToString(), typeof(double));
            }
        }

        public static void Serialize(SerializationInfo info, MeldeRix.Util.TransformationMatrixManagedD value)
        {
            for (int i = 0; i < 16; i++)
            {
                info.AddValue(i.ToString(), value[i]);
            }
        }

        public static void Deserialize(SerializationInfo info, out Meshf retValue)
        {
            // The mesh is stored as binary STL bytes under "d", with its units under "u". The
            // units must be known before the mesh is built, and the STL reader then fills it.
            var bytes = (Byte[])(info.GetValue("d", typeof(Byte[])));
            var units = (Unit)info.GetValue("u", typeof(Unit));
            using (var ms = new MemoryStream(bytes))
            {
                retValue = new Meshf(units);
                var hdr = new HeaderDataf();
                MeldeRix.StlIO.ReadSTLBinary(ms, retValue, hdr);
            }
        }
        public static void Serialize(SerializationInfo info, Meshf value)
        {
            using (var ms = new MemoryStream())
            {
                MeldeRix.StlIO.WriteSTLBinary(ms, value);
                info.AddValue("d", ms.GetBuffer());
                info.AddValue("u", value.Units);
            }
        }

        public static void Deserialize(SerializationInfo info, out Tool retValue)
        {
            var bytes =  (Byte[])(info.GetValue("d", typeof(Byte[])));
            using (var ms = new MemoryStream(bytes))
            {
                retValue = Tool.Deserialize(ms);
            }
        }
        public static void Serialize(SerializationInfo info, Tool value)
        {
            using (var ms = new MemoryStream())
            {
                value.Serialize(ms);
                info.AddValue("d", ms.GetBuffer());
            }
        }


        public static void Deserialize(SerializationInfo info, out ToolHolder retValue)
        {
            var bytes = (Byte[])(info.GetValue("d", typeof(Byte[])));
            using (var ms = new MemoryStream(bytes))
            {
                // No holder-only stream format exists here, so a holder travels inside a whole
                // tool and is extracted from that tool when read back.
                retValue = Tool.Deserialize(ms).GetHolder();
            }
        }
        public static void Serialize(SerializationInfo info, ToolHolder value)
        { 
            using (var ms = new MemoryStream())
            {
                // This temporary tool exists only to carry the holder. Its other constructor
                // arguments are fixed values and are ignored on reading, and it is disposed once
                // its bytes are in the stream.
                using (var tmpTool = new EndMill(1, value, 1, 1, new ToolArbor(Unit.Millimeter), Unit.Millimeter))
                {
                    tmpTool.Serialize(ms);
                }
                info.AddValue("d", ms.GetBuffer());
            }
        }

        public static void Deserialize(SerializationInfo info, out Contour2df retValue)
        {
            var bytes = (Byte[])(info.GetValue("d", typeof(Byte[])));
            using (var ms = new MemoryStream(bytes))
            {
                // Contours and polylines are rebuilt directly from the bytes their own Serialize
                // method wrote.
                retValue = new Contour2df(ms);
            }
        }
        public static void Serialize(SerializationInfo info, Contour2df value)
        {
            using (var ms = new MemoryStream())
            {
                value.Serialize(ms);
                info.AddValue("d", ms.GetBuffer());
            }
        }
        public static void Deserialize(SerializationInfo info, out Polyline3df retValue)
        {
            var bytes = (Byte[])(info.GetValue("d", typeof(Byte[])));
            using (var ms = new MemoryStream(bytes))
            {
                retValue = new Polyline3df(ms);
            }
        }
        public static void Serialize(SerializationInfo info, Polyline3df value)
        {
            using (var ms = new MemoryStream())
            {
                value.Serialize(ms);
                info.AddValue("d", ms.GetBuffer());
            }
        }
    }
}
