// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// Geometry nodes hold meshes (machine parts, workpieces), tools or stock; their bounding boxes are
// computed from what they hold.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MeldeRix.CNCSim
{
    public enum SpinningSynchronizedDisplayMode
    {
        None,
        StockToolPath,
    }

    public enum GeometryRevolvingStrategyStrategy
    {
        StrategyAuto,
    }

    public enum InterpretationType
    {
        Absolute,
    }

    /// <summary>A value given absolutely or relative to the size of a geometry.</summary>
    public class GeometryDependentValuef
    {
        public GeometryDependentValuef(float value, InterpretationType interpretation)
        {
        }
    }

    /// <summary>How a geometry that turns with a spindle is turned into a solid of revolution.</summary>
    public class GeometryRevolvingStrategy
    {
        public GeometryRevolvingStrategy(GeometryRevolvingStrategyStrategy strategy)
        {
        }

        public GeometryDependentValuef Tolerance { get; set; }
    }

    /// <summary>How a geometry is shown.</summary>
    public class GeometryDisplayInfo
    {
        public bool Visibility { get; set; } = true;

        public Color Color { get; set; } = Color.LightGray;

        public float Reflectivity { get; set; }

        public bool ShowEdges { get; set; }

        public SpinningSynchronizedDisplayMode SpinningSynchronizedDisplayMode { get; set; }
    }

    /// <summary>How a tool is shown: the whole tool and each of its parts.</summary>
    public class ToolDisplayInfo : GeometryDisplayInfo
    {
        public GeometryDisplayInfo HolderDisplayInfo { get; } = new GeometryDisplayInfo();

        public GeometryDisplayInfo ArborDisplayInfo { get; } = new GeometryDisplayInfo();

        public GeometryDisplayInfo ShaftDisplayInfo { get; } = new GeometryDisplayInfo();

        public GeometryDisplayInfo FluteDisplayInfo { get; } = new GeometryDisplayInfo();
    }

    /// <summary>A node with geometry.</summary>
    public abstract class GeometryNode : MachineItemNode
    {
        protected GeometryNode(Simulator simulator)
            : base(simulator)
        {
        }

        public GeometryDisplayInfo DisplayInfo { get; protected set; } = new GeometryDisplayInfo();

        /// <summary>The box around the geometry in the node's frame; null without geometry.</summary>
        public BoundingBoxf GetLocalBoundingBox()
        {
            BoundingBoxf box = null;
            foreach (BaseReadonlyMeshf mesh in GetGeometry())
            {
                foreach (Vectorf point in mesh.Points)
                {
                    box = Union(box, point);
                }
            }
            return box;
        }

        /// <summary>The axis-aligned box around the local box's corners placed by the global matrix; null without geometry.</summary>
        public BoundingBoxf GetGlobalBoundingBox()
        {
            BoundingBoxf local = GetLocalBoundingBox();
            if (local == null)
            {
                return null;
            }
            TransformationMatrixManaged global = GlobalMatrix;
            BoundingBoxf box = null;
            foreach (float x in new[] { local.LowerLeft.X, local.UpperRight.X })
            {
                foreach (float y in new[] { local.LowerLeft.Y, local.UpperRight.Y })
                {
                    foreach (float z in new[] { local.LowerLeft.Z, local.UpperRight.Z })
                    {
                        box = Union(box, TransformationMatrixManaged.TransformPoint(global, new Vectorf(x, y, z)));
                    }
                }
            }
            return box;
        }

        /// <summary>The meshes the node holds, in its own frame.</summary>
        internal abstract IEnumerable<BaseReadonlyMeshf> GetGeometry();

        private static BoundingBoxf Union(BoundingBoxf box, Vectorf point)
        {
            if (box == null)
            {
                return new BoundingBoxf(point, point);
            }
            box.Union(point);
            return box;
        }
    }

    /// <summary>A machine part, fixture or workpiece given as meshes.</summary>
    public class MachineGeometryNode : GeometryNode
    {
        private List<ReadonlyMeshf> meshes = new List<ReadonlyMeshf>();

        internal MachineGeometryNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.MachineGeometry;

        public GeometryRevolvingStrategy GeometryRevolvingStrategy { get; set; }

        /// <summary>Replaces the meshes with copies of the given ones.</summary>
        public void SetMeshes(IEnumerable<ReadonlyMeshf> newMeshes)
        {
            meshes = newMeshes.Where(x => x != null).Select(x => (ReadonlyMeshf)new Meshf(x)).ToList();
        }

        public IEnumerable<ReadonlyMeshf> GetMeshes()
        {
            return meshes.ToList();
        }

        public void ClearGeometry()
        {
            meshes.Clear();
        }

        internal override IEnumerable<BaseReadonlyMeshf> GetGeometry()
        {
            return meshes;
        }
    }

    /// <summary>A tool holder position; the tool set on it moves with it.</summary>
    public class ToolNode : GeometryNode
    {
        private SimulationTool tool;

        internal ToolNode(Simulator simulator)
            : base(simulator)
        {
            base.DisplayInfo = new ToolDisplayInfo();
        }

        public override NodeType NodeType => NodeType.Tool;

        public new ToolDisplayInfo DisplayInfo => (ToolDisplayInfo)base.DisplayInfo;

        public bool IsToolSet => tool != null;

        public SimulationTool GetTool()
        {
            return tool;
        }

        public void SetTool(SimulationTool newTool)
        {
            tool = newTool;
        }

        public void ClearTool()
        {
            tool = null;
        }

        internal override IEnumerable<BaseReadonlyMeshf> GetGeometry()
        {
            return tool != null ? tool.GetAllPartMeshes() : Enumerable.Empty<BaseReadonlyMeshf>();
        }
    }

    /// <summary>A tool node for additive work; it also holds the geometry the tool deposits.</summary>
    public class AdditiveToolNode : ToolNode
    {
        internal AdditiveToolNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.AdditiveTool;

        /// <summary>The stand-in draws no additive geometry.</summary>
        public void SetAdditiveGeometryMesh(ReadonlyMeshf mesh)
        {
        }
    }
}
