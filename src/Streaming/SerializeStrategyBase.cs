/*
 * Supplies the length-prefixed framing that recorded call streams use and turns recorded method
 * signatures back into MethodBase objects; subclasses decide how parameter values and type names
 * are written and read. Each record is a 4-byte length from BitConverter followed by that many
 * bytes; Append writes a record and Read consumes one. A signature is read in a fixed order: the
 * method name, then a parameter count, then one type name per parameter. Resolved methods are
 * cached per strategy instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace MeldeRix.Streaming
{
    public abstract class SerializeStrategyBase
    {
        /// <summary>
        /// Keyed by the method name followed by the semicolon-joined parameter type names; "MoveTo"
        /// with "Double" and "Int32", for example, gives "MoveToDouble;Int32". The key does not
        /// include the target type.
        /// </summary>
        private Dictionary<string, MethodBase> methodCache = new Dictionary<string, MethodBase>();

        /// <summary>
        /// Maps the recorded type name at position index of methodName to a Type;
        /// ReadMethodSignature uses the results to pick the overload.
        /// </summary>
        protected abstract Type GetParameterType(string methodName, string parameterTypeName, int index);
        public abstract void WriteMethodSignature(Stream stream, MethodBase method);
        public abstract void WriteParameters(Stream stream, MethodBase method, object[] parameters);
        public abstract object[] ReadParameters(Stream stream, MethodBase method, Version version);

        public static Version ReadVersion(Stream stream)
        {
            // The inverse of AppendVersion: one record holding the version text as ASCII.
            return Version.Parse(Encoding.ASCII.GetString(Read(stream)));
        }

        public static void AppendVersion(Stream stream, Version version)
        {
            Append(stream, Encoding.ASCII.GetBytes(version.ToString()));
        }

        protected static byte[] Read(Stream stream)
        {
            // The 4-byte prefix may arrive in pieces, so reading loops until all four bytes are
            // in. A read that returns 0 means end of stream and yields null rather than an
            // exception.
            byte[] dataArrayLengthBuffer = new byte[4];
            int bRead = 0;
            do
            {
                int lengthToRead = dataArrayLengthBuffer.Length - bRead;
                int r = stream.Read(dataArrayLengthBuffer, bRead, lengthToRead);
                bRead += r;
                if (r == 0)
                {
                    return null;
                }
            }
            while (bRead != dataArrayLengthBuffer.Length);

            // Decoded in the machine's byte order, matching BitConverter.GetBytes in Append.
            int length = BitConverter.ToInt32(dataArrayLengthBuffer, 0);
            if (length < 0)
            {
                throw new InvalidDataException($"Invalid data length {length} in stream.");
            }

            using (MemoryStream data = new MemoryStream())
            {
                // Copies in chunks of at most 81920 bytes, so a large declared length does not
                // size the buffer; a length of 200000, for example, reads 81920, 81920, then
                // 36160. A length of 0 skips the loop and returns an empty array.
                byte[] buffer = new byte[System.Math.Min(length, 81920)];
                int remaining = length;
                while (remaining > 0)
                {
                    int r = stream.Read(buffer, 0, System.Math.Min(buffer.Length, remaining));
                    // A stream that ends mid-payload also returns null, the same result as an end
                    // at a record boundary.
                    if (r == 0)
                    {
                        return null;
                    }
                    data.Write(buffer, 0, r);
                    remaining -= r;
                }
                return data.ToArray();
            }
        }

        protected static void Append(Stream stream, byte[] dataRepresentation)
        {
            Append(stream, dataRepresentation, 0, dataRepresentation.Length);
        }

        protected static void Append(Stream stream, byte[] dataRepresentation, int offset, int length)
        {
            // Only the given length is framed, so offset and length let a caller write part of an
            // array as one record.
            byte[] dataArrayLength = BitConverter.GetBytes(length);
            stream.Write(dataArrayLength, 0, dataArrayLength.Length);
            stream.Write(dataRepresentation, offset, length);
        }

        public MethodBase ReadMethodSignature(Stream stream, Type type, Version version)
        {
            // A null name means the stream ended at a record boundary, and the caller receives
            // null instead of a method.
            var methodNameData = Read(stream);
            if(methodNameData == null)
            {
                return null;
            }
            string methodName = Encoding.ASCII.GetString(methodNameData);
            int parameterCount = BitConverter.ToInt32(Read(stream), 0);
            if (parameterCount < 0)
            {
                throw new InvalidDataException($"Invalid parameter count {parameterCount} for method {methodName}.");
            }
            List<string> parameterTypeNameList = new List<string>();
            for (int i = 0; i < parameterCount; i++)
            {
                parameterTypeNameList.Add(Encoding.ASCII.GetString(Read(stream)));
            }
            string[] parameterTypeNames = parameterTypeNameList.ToArray();

            string signature = methodName + (parameterTypeNames.Any() ? parameterTypeNames.Aggregate((a, b) => a + ";" + b) : "");
            // Checked before any type lookup, so a repeated signature skips GetParameterType and
            // reflection.
            if (methodCache.TryGetValue(signature, out MethodBase methodInfo))
            {
                return methodInfo;
            }

            Type[] parameterTypes = new Type[parameterCount];
            for (int i = 0; i < parameterCount; i++)
            {
                parameterTypes[i] = GetParameterType(methodName, parameterTypeNames[i], i);
            }

            // Matches exact parameter types on the given type; a method that cannot be found stops
            // reading with InvalidDataException, and a found one is cached under its signature.
            MethodInfo method = type.GetMethod(methodName, parameterTypes)
                ?? throw new InvalidDataException($"Method with {methodName} was not found!");

            methodCache.Add(signature, method);
            return method;
        }
    }
}
