// Stand-in for the maker's tool-model library (the tool base and its stream format): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MeldeRix
{
    /// <summary>
    /// A machining tool in its own unit, built along +Z from the tip at z = 0: the kind's own
    /// parts (flute, shoulder, shaft), then the arbor, then the holder on top. Meshes, lengths and
    /// boxes are computed from these dimensions.
    /// </summary>
    public abstract class Tool : IDisposable
    {
        private const int StreamMagic = 0x4C4F4F54; // "TOOL"
        private const int StreamVersion = 1;

        private readonly ToolHolder holder;
        private readonly ToolArbor arbor;
        private List<ToolPart> parts;

        private protected Tool(ToolHolder holder, ToolArbor arbor, Unit units)
        {
            Units = units;
            this.holder = holder ?? new ToolHolder(units);
            this.arbor = arbor ?? new ToolArbor(units);
        }

        internal Unit Units { get; }

        /// <summary>The parts of this tool from the tip up, in tool units; computed once.</summary>
        internal IReadOnlyList<ToolPart> Parts => parts ?? (parts = BuildParts());

        public ToolHolder GetHolder()
        {
            return holder;
        }

        /// <summary>Length along Z of the chosen parts together.</summary>
        public double GetToolPartLength(ToolPartFlags partFlags)
        {
            return Select(partFlags).Sum(p => p.Length);
        }

        /// <summary>Length of the cutting flute.</summary>
        public double GetFluteLength()
        {
            return GetToolPartLength(ToolPartFlags.Flute);
        }

        /// <summary>The box around the chosen parts, in tool coordinates; null when none of them has geometry.</summary>
        public BoundingBoxd GetToolPartBoundingBox(ToolPartFlags partFlags)
        {
            BoundingBoxd result = null;
            foreach (ToolPart part in Select(partFlags))
            {
                BoundingBoxd box = part.BoundingBox;
                if (result == null)
                {
                    result = box;
                }
                else
                {
                    result = new BoundingBoxd(
                        new Vectord(System.Math.Min(result.LowerLeft.X, box.LowerLeft.X), System.Math.Min(result.LowerLeft.Y, box.LowerLeft.Y), System.Math.Min(result.LowerLeft.Z, box.LowerLeft.Z)),
                        new Vectord(System.Math.Max(result.UpperRight.X, box.UpperRight.X), System.Math.Max(result.UpperRight.Y, box.UpperRight.Y), System.Math.Max(result.UpperRight.Z, box.UpperRight.Z)));
                }
            }
            return result;
        }

        /// <summary>
        /// A closed mesh of the parts the mesh type names, in tool coordinates and unit; round
        /// parts are sliced so that the chord sag stays within the profile tolerance. Empty when
        /// the tool has none of those parts.
        /// </summary>
        public Meshf CreateToolMeshF(double profileTolerance, ToolMeshType meshType)
        {
            var mesh = new Meshf(Units);
            foreach (ToolPart part in Select(PartsOf(meshType)))
            {
                mesh.AddMesh(part.CreateMesh(Units, profileTolerance));
            }
            return mesh;
        }

        /// <summary>
        /// Writes the tool (its kind, unit, holder, arbor and dimensions) so that
        /// <see cref="Deserialize"/> reads back an equal tool. The stream stays open.
        /// </summary>
        public void Serialize(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(StreamMagic);
                writer.Write(StreamVersion);
                writer.Write(GetType().Name);
                writer.Write((int)Units);
                holder.Write(writer);
                arbor.Write(writer);
                WriteDimensions(writer);
            }
        }

        /// <summary>
        /// Reads a tool written by <see cref="Serialize"/>. Bytes after the tool (such as the
        /// unused end of a MemoryStream buffer) are not read.
        /// </summary>
        public static Tool Deserialize(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (reader.ReadInt32() != StreamMagic)
                {
                    throw new InvalidDataException("The stream does not hold a tool.");
                }
                int version = reader.ReadInt32();
                if (version != StreamVersion)
                {
                    throw new InvalidDataException($"Tool stream version {version} is not supported.");
                }
                string kind = reader.ReadString();
                var units = (Unit)reader.ReadInt32();
                ToolHolder holder = ToolHolder.Read(reader);
                ToolArbor arbor = ToolArbor.Read(reader);
                switch (kind)
                {
                    case nameof(EndMill):
                        return EndMill.Read(reader, holder, arbor, units);
                    case nameof(ExtrudedTool):
                        return ExtrudedTool.Read(reader, holder, arbor, units);
                    case nameof(GenericSawingTool):
                        return GenericSawingTool.Read(reader, holder, arbor, units);
                    case nameof(ChainSawTool):
                        return ChainSawTool.Read(reader, holder, arbor, units);
                    case nameof(WireTool):
                        return WireTool.Read(reader, holder, arbor, units);
                    default:
                        throw new InvalidDataException($"Unknown tool kind '{kind}' in the tool stream.");
                }
            }
        }

        /// <summary>The tool holds no unmanaged resources; the holder and arbor stay usable.</summary>
        public void Dispose()
        {
        }

        /// <summary>The kind's own parts, in tool units, from the tip at z = 0 up.</summary>
        private protected abstract IEnumerable<ToolPart> CreateLowerParts();

        /// <summary>Writes what the kind's Read method reads back.</summary>
        private protected abstract void WriteDimensions(BinaryWriter writer);

        internal static ToolPartFlags PartsOf(ToolMeshType meshType)
        {
            switch (meshType)
            {
                case ToolMeshType.Tool:
                case ToolMeshType.Flute:
                    return ToolPartFlags.Tool;
                case ToolMeshType.NoNonCuttingGeometry:
                    return ToolPartFlags.Flute;
                case ToolMeshType.Shaft:
                case ToolMeshType.Shank:
                    return ToolPartFlags.Shaft;
                case ToolMeshType.Adapter:
                    return ToolPartFlags.Arbor;
                case ToolMeshType.Holder:
                    return ToolPartFlags.Holder;
                default:
                    return ToolPartFlags.All;
            }
        }

        private IEnumerable<ToolPart> Select(ToolPartFlags partFlags)
        {
            return Parts.Where(p => (p.Kind & partFlags) != 0);
        }

        private List<ToolPart> BuildParts()
        {
            var result = CreateLowerParts().Where(p => p != null).ToList();
            double top = result.Count > 0 ? result.Max(p => p.MaxZ) : 0;
            ToolPart arborPart = arbor.CreatePart(Units, top);
            if (arborPart != null)
            {
                result.Add(arborPart);
                top = arborPart.MaxZ;
            }
            ToolPart holderPart = holder.CreatePart(Units, top);
            if (holderPart != null)
            {
                result.Add(holderPart);
            }
            return result;
        }
    }
}
