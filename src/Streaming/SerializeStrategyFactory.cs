/*
 * Chooses how a recorded stream of a given version is read and adapts older recordings to the
 * current handler. Create rejects versions below Version.LastCompatible and two specific named
 * versions. It then returns the binary strategy up to "Extended MoveList" and the XML strategy
 * after it. CreateForwardingHandler wraps a handler in an adapter class found by its
 * TargetsVersionAttribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MeldeRix.Streaming
{
    public static class SerializeStrategyFactory
    {
        public static SerializeStrategyBase Create(Version version)
        {
            if(version < Version.LastCompatible)
            {
                throw new InvalidDataException("Apilog not supported!" +
                    $"\nFile version: {version}" +
                    $"\nCurrent version: {Version.Current}" +
                    $"\nLast compatible version: {Version.LastCompatible}");
            }

            if(version == (Version)"Xml Serialization" || version == (Version)"MoveCommentHeaders for extended move list")
            {
                throw new Exception("Apilog not supported! Due to required namespace updates the versions V17 and V18 are no longer supported");
            }

            if(version <= (Version)"Extended MoveList")
            {
                return new BinarySerializeStrategy();
            }
            else { 
                return new XmlSerializeStrategy(version);
            }
        }

        public static object CreateForwardingHandler(Model.ISimulationStream handler, Version version)
        {
            // A recording at the current version needs no adapter, so the handler is returned
            // unchanged.
            if(version == Version.Current)
            {
                return handler;
            }

            // Recordings older than "Extended MoveList" are mapped to that version's adapter.
            if (version < (Version)"Extended MoveList")
            {
                version = (Version)"Extended MoveList";
            }

            // Searches only the assembly of the calling method for a type whose own, non-inherited
            // TargetsVersionAttribute equals the version; the first match wins.
            var type = Assembly.GetCallingAssembly().GetTypes().FirstOrDefault(x =>
            {
                var attribute = x.GetCustomAttribute<TargetsVersionAttribute>(false);
                if (attribute == null)
                {
                    return false;
                }
                return attribute.Version == version;
            });

            if(type == null)
            {
                throw new ArgumentException($"Could not find adapter for version \"{version}\"");
            }

            // The adapter needs a public constructor taking a single ISimulationStream, and it
            // receives the original handler.
            return type.GetConstructor(new Type[] { typeof(Model.ISimulationStream) }).Invoke(new object[] { handler });
        }
    }
}
