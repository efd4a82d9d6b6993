/*
 * Turns method calls into a byte stream and back. The stream holds a signature of the method name,
 * the parameter count and the parameter type names, followed by one binary-XML block per argument.
 * The constructor builds a two-way name/type map, and the serializer settings and the resolver
 * both use it. WriteMethodSignature and GetParameterType use the same map to turn types into names
 * and back. ReadParameters must consume the blocks in the order WriteParameters appended them.
 */
namespace MeldeRix.Streaming
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Xml;

    /// <summary>
    /// A <see cref="ISerializeStrategy"/> specific to the Xml serialization.
    /// The KnownTypes are the types in the MeldeRix.Streaming.Model namespace (only the most recent, History excluded),
    /// registered by their short name, plus a set of custom types registered by their full name.
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public class XmlSerializeStrategy : SerializeStrategyBase
    {
        public const string Namespace = "UBVS";
        /// <summary>
        /// Two-way map that is looked up by type when writing signatures and by name when reading
        /// them or resolving contract names.
        /// </summary>
        private readonly DualDictionary<string, Type> knownTypes;
        private readonly DataContractSerializerSettings settings;

        public XmlSerializeStrategy(Version version)
        {
            // GetStreamingModelTypes drops generic types and anything outside the model namespace,
            // so the closed generics and geometry types are listed here by hand.
            var customTypes = new Type[]
            {
                typeof(System.Drawing.Color),
                typeof(Unit),
                typeof(Vectorf),
                typeof(Vector2f),
                typeof(ColorGradient),
                typeof(List<Model.AxisValue>),
                typeof(Model.Serializable<TransformationMatrixManaged>),
                typeof(Model.Serializable<TransformationMatrixManagedD>),
                typeof(Model.Serializable<Meshf>),
                typeof(Model.Serializable<Tool>),
                typeof(Model.Serializable<ToolHolder>),
                typeof(Model.Serializable<Contour2df>),
                typeof(Model.Serializable<Polyline3df>)
            };

            // Model types are keyed by short name and custom types by full name. For example,
            // ArcCommand maps to "ArcCommand", while Vectorf maps to its namespace-qualified name.
            // If two keys collide, ToDictionary throws ArgumentException.
            Dictionary<string, Type> knownTypesDic = GetStreamingModelTypes(version).ToDictionary(x => x.Name)
                .Concat(customTypes.ToDictionary(x => x.FullName)).ToDictionary(x => x.Key, x => x.Value);

            knownTypes = new DualDictionary<string, Type>();
            foreach (var kvp in knownTypesDic)
                knownTypes.Add(kvp.Key, kvp.Value);

            // PreserveObjectReferences writes ids and references, which keeps shared objects and
            // cycles intact across a round trip.
            settings = new DataContractSerializerSettings
                       {
                           KnownTypes = knownTypes.Values1,
                           PreserveObjectReferences = true,
                           DataContractResolver = new Resolver(knownTypes)
                       };
        }

        /// <summary>
        /// Scans the executing assembly for non-generic types whose namespace starts with the model
        /// namespace and does not contain History. It passes each type through
        /// ForwardConverter.GetLastAvailableVersionOf with the given version.
        /// </summary>
        public static IEnumerable<Type> GetStreamingModelTypes(Version maxVersion)
        {
            return
                Assembly.GetExecutingAssembly()
                    .GetTypes()
                    .Where(t => !t.IsNestedPrivate || !t.IsSealed) // exclude generated class of lambdas
                    .Where(t => t.Namespace != null && t.Namespace.StartsWith("MeldeRix.Streaming.Model")
                                && !t.Namespace.Contains("History") && !t.IsGenericType)
                    .Select(t => ForwardConverter.GetLastAvailableVersionOf(t, maxVersion));
        }

        /// <summary>
        /// Writes the method name in ASCII and the parameter count as BitConverter int bytes, which
        /// are in machine byte order. It then writes one name per parameter.
        /// </summary>
        public override void WriteMethodSignature(Stream stream, MethodBase method)
        {
            Append(stream, System.Text.Encoding.ASCII.GetBytes(method.Name));
            ParameterInfo[] parametersInfo = method.GetParameters();
            Append(stream, BitConverter.GetBytes(parametersInfo.Length));
            foreach (ParameterInfo p in parametersInfo)
            {
                string name;
                // A registered type is written as its map key, for example "ArcCommand". An
                // unregistered type such as System.String falls back to its FullName.
                if (!knownTypes.TryGetValue(p.ParameterType, out name))
                    name = p.ParameterType.FullName;
                Append(stream, System.Text.Encoding.ASCII.GetBytes(name));
            }
        }

        /// <summary>
        /// Each argument gets its own binary XML writer, and the serializer is built for the
        /// declared parameter type. The writer is disposed before ToArray, so all buffered output
        /// reaches the memory stream first. The parameters array must have at least as many entries
        /// as the method declares, or the indexing throws.
        /// </summary>
        public override void WriteParameters(Stream stream, MethodBase method, object[] parameters)
        {
            ParameterInfo[] methodParams = method.GetParameters();
            for (int i = 0; i < methodParams.Length; ++i)
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(memoryStream, null, null, false))
                    {
                        var serializer = new DataContractSerializer(methodParams[i].ParameterType, settings);
                        serializer.WriteObject(writer, parameters[i]);
                    }

                    Append(stream, memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses the name step of WriteMethodSignature. The map is tried first, then
        /// Type.GetType, and a name that neither can resolve throws SerializationException.
        /// </summary>
        protected override Type GetParameterType(string methodName, string parameterTypeName, int index)
        {
            Type type;
            if (!knownTypes.TryGetValue(parameterTypeName, out type))
            {
                type = Type.GetType(parameterTypeName);
                if (type == null)
                    throw new SerializationException("Type \"" + parameterTypeName + "\" not found!");
            }
            return type;
        }

        public override object[] ReadParameters(Stream stream, MethodBase method, Version version)
        {
            ParameterInfo[] methodParams = method.GetParameters();

            var activationParams = new object[methodParams.Length];
            for (int i = 0; i < methodParams.Length; ++i)
            {
                byte[] buffer = Read(stream);
                // This raises the default reader quota, so large arrays inside a parameter are not
                // rejected.
                var quotas = new XmlDictionaryReaderQuotas
                             {
                                 MaxArrayLength = int.MaxValue
                             };

                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(buffer, quotas))
                {
                    var serializer = new DataContractSerializer(methodParams[i].ParameterType, settings);
                    // The true argument makes ReadObject check the root element name against the
                    // expected contract.
                    activationParams[i] = serializer.ReadObject(reader, true);
                }
            }

            return activationParams;
        }

        private class Resolver : DataContractResolver
        {
            private readonly DualDictionary<string, Type> knownTypes;

            public Resolver(DualDictionary<string, Type> knownTypes)
            {
                this.knownTypes = knownTypes;
            }

            public override Type ResolveName(string typeName, string typeNamespace, Type declaredType,
                                             DataContractResolver knownTypeResolver)
            {
                Type type;
                // The lookup is by name only and ignores typeNamespace. A name that is not in the
                // map falls back to the default resolver.
                if (knownTypes.TryGetValue(typeName, out type))
                    return type;
                return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, knownTypeResolver);
            }

            public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver,
                                                out XmlDictionaryString typeName,
                                                out XmlDictionaryString typeNamespace)
            {
                // Because this delegates to the default resolver, the names written to the stream
                // are the default contract names, not the map keys.
                return knownTypeResolver.TryResolveType(type, declaredType, knownTypeResolver, out typeName,
                                                        out typeNamespace);
            }
        }
    }
}
