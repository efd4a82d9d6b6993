// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// A tool as the engine holds it: the tool model, its usage and a mesh per tool part.
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.CNCSim
{
    /// <summary>The mesh of one tool part.</summary>
    public class ToolPartMesh
    {
        internal ToolPartMesh(ReadonlyMeshf mesh)
        {
            Mesh = mesh;
        }

        public ReadonlyMeshf Mesh { get; }
    }

    /// <summary>A tool set on a tool node.</summary>
    public class SimulationTool
    {
        private static readonly ToolPartType[] Parts = { ToolPartType.Flute, ToolPartType.Shaft, ToolPartType.Arbor, ToolPartType.Holder };

        private readonly Dictionary<ToolPartType, ReadonlyMeshf> partMeshes = new Dictionary<ToolPartType, ReadonlyMeshf>();
        private readonly Dictionary<ToolPartType, ReadonlyMeshf> partMeshOverrides = new Dictionary<ToolPartType, ReadonlyMeshf>();

        public enum UsageType
        {
            MillCutting,
            LatheCutting,
            Turning = LatheCutting,
            AdditiveTool,
        }

        /// <summary>
        /// The stand-in places the tool at its node without a length offset and records no cuts,
        /// so the length compensation and the simulation tool id are not used.
        /// </summary>
        public SimulationTool(Tool tool, float toolLengthCompensation, UsageType usage, int simulationToolId)
        {
            Tool = tool;
            Usage = usage;
        }

        public Tool Tool { get; }

        public UsageType Usage { get; }

        public ToolPartMesh CuttingPartMesh => new ToolPartMesh(GetPartMesh(ToolPartType.Flute));

        /// <summary>The mesh of the part: its override if one is set, else meshed from the tool model.</summary>
        public ReadonlyMeshf GetPartMesh(ToolPartType part)
        {
            if (partMeshOverrides.TryGetValue(part, out ReadonlyMeshf mesh))
            {
                return mesh;
            }
            if (!partMeshes.TryGetValue(part, out mesh))
            {
                mesh = Tool.CreateToolMeshF(GetProfileTolerance(), ToMeshType(part));
                partMeshes[part] = mesh;
            }
            return mesh;
        }

        public void SetPartMeshOverride(ToolPartType part, Meshf mesh)
        {
            if (mesh == null)
            {
                partMeshOverrides.Remove(part);
            }
            else
            {
                partMeshOverrides[part] = mesh;
            }
        }

        /// <summary>The override set for the part, or null.</summary>
        public ReadonlyMeshf GetPartMeshOverride(ToolPartType part)
        {
            return partMeshOverrides.TryGetValue(part, out ReadonlyMeshf mesh) ? mesh : null;
        }

        internal IEnumerable<BaseReadonlyMeshf> GetAllPartMeshes()
        {
            return Parts.Select(GetPartMesh).Where(x => x != null).ToList();
        }

        private static ToolMeshType ToMeshType(ToolPartType part)
        {
            switch (part)
            {
                case ToolPartType.Flute:
                    return ToolMeshType.Tool;
                case ToolPartType.Shaft:
                    return ToolMeshType.Shaft;
                case ToolPartType.Arbor:
                    return ToolMeshType.Adapter;
                case ToolPartType.Holder:
                    return ToolMeshType.Holder;
                default:
                    return ToolMeshType.AllAdditive;
            }
        }

        /// <summary>A thousandth of the tool's diagonal, so meshes stay close to the tool whatever its size.</summary>
        private double GetProfileTolerance()
        {
            BoundingBoxd box = Tool.GetToolPartBoundingBox(ToolPartFlags.All);
            if (box == null)
            {
                return 0.01;
            }
            double dx = box.UpperRight.X - box.LowerLeft.X;
            double dy = box.UpperRight.Y - box.LowerLeft.Y;
            double dz = box.UpperRight.Z - box.LowerLeft.Z;
            return System.Math.Max(System.Math.Sqrt(dx * dx + dy * dy + dz * dz) * 1e-3, 1e-4);
        }
    }
}

namespace MeldeRix.WrappingClasses.Hybrid
{
    using MeldeRix.CNCSim;

    /// <summary>Converts engine meshes to managed meshes.</summary>
    public static class MeshHelper
    {
        public static Meshf Convert(ToolPartMesh mesh)
        {
            return new Meshf(mesh.Mesh);
        }
    }
}
