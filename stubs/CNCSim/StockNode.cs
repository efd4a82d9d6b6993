// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// A stock node keeps its stock mesh, initial stock and target as given; no material is removed.
// Volumes, boxes and surface points are computed from the meshes held.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace MeldeRix.CNCSim
{
    public enum CutOffHandlingStrategyType
    {
        RefineStockOnSplit,
        Protect,
        Closest,
    }

    [Flags]
    public enum CollisionMarkingFlags
    {
        SimulationTool = 1,
        LocalizeCollisionToToolProfile = 2,
    }

    public enum ColorMode
    {
        CustomOperation,
        Deviation,
        RemovedMaterialOnly,
    }

    /// <summary>What the engine does with pieces cut off a stock.</summary>
    public class CutOffHandlingStrategy
    {
        public CutOffHandlingStrategy(CutOffHandlingStrategyType type)
        {
            Type = type;
        }

        public CutOffHandlingStrategyType Type { get; }
    }

    /// <summary>Refinement of the stock quality after a delay.</summary>
    public class AutoRefineOptions
    {
        public bool IsAutoRefineEnabled { get; set; }

        /// <summary>Delay in milliseconds.</summary>
        public int AutoRefineDelay { get; set; }
    }

    public class StockMeshImportOptions
    {
        public float Tolerance { get; set; }
    }

    /// <summary>The stock surface point nearest to a queried point.</summary>
    public struct SurfacePointInfo
    {
        public bool isValid;
        public Point3d<float> surfacePoint;
        public bool isColliding;
        /// <summary>Distance from the surface point to the target; 0 without target.</summary>
        public float deviation;
        /// <summary>The simulation tool that made the surface; -1 for uncut surface.</summary>
        public int simulationToolId;
    }

    /// <summary>A stock in the machine.</summary>
    public class StockNode : GeometryNode
    {
        private Meshf stockMesh;
        private Meshf initialStockMesh;
        private Meshf targetMesh;
        private int numSamples = 1;

        internal StockNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.Stock;

        public GeometryDisplayInfo InitialStockDisplayInfo { get; } = new GeometryDisplayInfo();

        public GeometryDisplayInfo TargetDisplayInfo { get; } = new GeometryDisplayInfo();

        public AutoRefineOptions AutoRefineOptions { get; } = new AutoRefineOptions();

        public CutOffHandlingStrategy CutOffHandlingStrategy { get; set; } = new CutOffHandlingStrategy(CutOffHandlingStrategyType.RefineStockOnSplit);

        public bool SharpEdgeComputationEnabled { get; set; }

        public bool CollisionMarkingEnabled { get; set; }

        public Color CollisionMarkingColor { get; set; } = Color.Red;

        public CollisionMarkingFlags CollisionMarkingFlags { get; set; }

        public bool IsClampingRequired { get; set; }

        public int CustomId { get; set; }

        public float CuttingTolerance { get; set; }

        public float GougeThreshold { get; set; }

        public float ExcessThreshold { get; set; }

        public ColorMode ColorMode { get; set; }

        public float DeviationOffset { get; set; }

        public Color RemovedMaterialColor { get; set; }

        /// <summary>Edge length of the stock model's cells.</summary>
        public float Precision { get; private set; }

        /// <summary>The precision in use; finer while zoomed in.</summary>
        public float ActivePrecision { get; private set; }

        public bool IsStockSet => stockMesh != null;

        public int NumberOfTriangles => stockMesh?.TriangleCount ?? 0;

        /// <summary>Sets the stock; the collision tolerance the stock is modelled with does not change the mesh here.</summary>
        public void SetStockMesh(ReadonlyMeshf mesh, float tolerance)
        {
            SetStock(mesh);
        }

        /// <summary>Sets the stock; the machining box only widens where material may be added, which the stand-in does not do.</summary>
        public void SetStockMesh(ReadonlyMeshf mesh, BoundingBoxf machiningBox)
        {
            SetStock(mesh);
        }

        public void SetStockMesh(ReadonlyMeshf mesh, StockMeshImportOptions options)
        {
            SetStock(mesh);
        }

        public void RemoveStock()
        {
            stockMesh = null;
        }

        /// <summary>The initial stock as last set by SetStockMesh.</summary>
        public ReadonlyMeshf GetInitialStockMesh()
        {
            return initialStockMesh;
        }

        public void SetTarget(ReadonlyMeshf mesh)
        {
            targetMesh = mesh != null ? new Meshf(mesh) : null;
        }

        public ReadonlyMeshf GetTargetMesh()
        {
            return targetMesh;
        }

        /// <summary>A copy of the stock mesh, in stock coordinates; empty without stock.</summary>
        public Meshf ExportMesh(float tolerance)
        {
            return ExportMesh();
        }

        public Meshf ExportMesh()
        {
            return stockMesh != null ? new Meshf(stockMesh) : new Meshf(initialStockMesh?.Units ?? Unit.mm);
        }

        /// <summary>The enclosed volume of the stock mesh; 0 without stock.</summary>
        public float GetVolume()
        {
            if (stockMesh == null)
            {
                return 0;
            }
            double sixfold = 0;
            foreach (MeshTriangle t in stockMesh.Triangles)
            {
                Vectorf a = stockMesh.Points[t.Idx1];
                Vectorf b = stockMesh.Points[t.Idx2];
                Vectorf c = stockMesh.Points[t.Idx3];
                sixfold += a * (b % c);
            }
            return (float)System.Math.Abs(sixfold / 6.0);
        }

        /// <summary>The box is computed from the mesh on each call, so there is nothing to refresh.</summary>
        public void RefreshLocalBoundingBox()
        {
        }

        /// <summary>Precision from the largest extent of the box split into the number of samples.</summary>
        public void SetPrecisionFromBoundingBox(BoundingBoxf box, int samples)
        {
            numSamples = System.Math.Max(samples, 1);
            float extent = System.Math.Max(box.DeltaX, System.Math.Max(box.DeltaY, box.DeltaZ));
            Precision = extent / numSamples;
            ActivePrecision = Precision;
        }

        /// <summary>Samples the zoomed box as finely as the stock, when that is finer.</summary>
        public void IncreaseZoom(BoundingBoxf box)
        {
            float extent = System.Math.Max(box.DeltaX, System.Math.Max(box.DeltaY, box.DeltaZ));
            float zoomed = extent / numSamples;
            ActivePrecision = Precision > 0 ? System.Math.Min(Precision, zoomed) : zoomed;
        }

        public void DecreaseZoom()
        {
            ActivePrecision = Precision;
        }

        /// <summary>The stand-in holds the stock as a mesh already, so there is nothing to tessellate.</summary>
        public void ForceTessellation(bool wait)
        {
        }

        /// <summary>The stand-in draws the stock in its own colour, so the colour schemes are not kept.</summary>
        public void AdjustCustomColorScheme(Dictionary<int, Color> colors)
        {
        }

        public void AdjustDeviationColorScheme(IEnumerable<Pair<float, Color>> colors)
        {
        }

        /// <summary>No material is removed, so there are no gouges.</summary>
        public List<GougeReport> GetGougeList()
        {
            return new List<GougeReport>();
        }

        /// <summary>No material is removed, so there is no excess to report.</summary>
        public List<GougeReport> GetExcessList()
        {
            return new List<GougeReport>();
        }

        /// <summary>Writes the stock so that SetStockBinary reads it back. The stream stays open.</summary>
        public void SaveStockBinary(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Precision);
                writer.Write(numSamples);
                WriteMesh(writer, stockMesh);
                WriteMesh(writer, initialStockMesh);
            }
        }

        public void SetStockBinary(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                Precision = reader.ReadSingle();
                ActivePrecision = Precision;
                numSamples = reader.ReadInt32();
                stockMesh = ReadMesh(reader);
                initialStockMesh = ReadMesh(reader) ?? initialStockMesh;
            }
        }

        /// <summary>True when the stock surface lies within the precision of the point (stock coordinates).</summary>
        public bool IsPointTouching(Point3d<float> point, float precision)
        {
            var info = GetSurfacePointInfo(point, precision * precision);
            return info.isValid;
        }

        /// <summary>The stock surface point nearest to the point (stock coordinates), if it lies within twice the active precision.</summary>
        public SurfacePointInfo GetSurfacePointInfo(Point3d<float> point)
        {
            float reach = 2 * ActivePrecision;
            if (reach <= 0 && stockMesh != null)
            {
                reach = stockMesh.BoundingBox.Diagonal * 1e-3f;
            }
            return GetSurfacePointInfo(point, reach * reach);
        }

        /// <summary>The stock surface point nearest to the point (stock coordinates), if its squared distance is at most the limit.</summary>
        public SurfacePointInfo GetSurfacePointInfo(Point3d<float> point, float maxDistanceSq)
        {
            var info = new SurfacePointInfo { simulationToolId = -1 };
            if (stockMesh == null)
            {
                return info;
            }
            Vectorf p = new Vectorf(point);
            Vectorf nearest = MeshGeometry.ClosestPoint(stockMesh, p);
            if (nearest == null || (nearest - p).LengthSq > maxDistanceSq)
            {
                return info;
            }
            info.isValid = true;
            info.surfacePoint = nearest;
            if (targetMesh != null)
            {
                Vectorf onTarget = MeshGeometry.ClosestPoint(targetMesh, nearest);
                info.deviation = onTarget != null ? (onTarget - nearest).Length : 0;
            }
            return info;
        }

        internal override IEnumerable<BaseReadonlyMeshf> GetGeometry()
        {
            return stockMesh != null ? new[] { stockMesh } : Enumerable.Empty<BaseReadonlyMeshf>();
        }

        private void SetStock(ReadonlyMeshf mesh)
        {
            stockMesh = new Meshf(mesh);
            initialStockMesh = new Meshf(mesh);
        }

        private static void WriteMesh(BinaryWriter writer, Meshf mesh)
        {
            writer.Write(mesh != null);
            if (mesh != null)
            {
                VerifierGeometry.WriteMesh(writer, mesh);
            }
        }

        private static Meshf ReadMesh(BinaryReader reader)
        {
            return reader.ReadBoolean() ? VerifierGeometry.ReadMesh(reader) : null;
        }
    }

    /// <summary>Point queries on meshes.</summary>
    internal static class MeshGeometry
    {
        /// <summary>The point of the mesh's triangles nearest to p; null for a mesh without triangles.</summary>
        public static Vectorf ClosestPoint(BaseReadonlyMeshf mesh, Vectorf p)
        {
            Vectorf best = null;
            float bestSq = float.MaxValue;
            foreach (MeshTriangle t in mesh.Triangles)
            {
                Vectorf q = VerifierGeometry.ClosestPointOnTriangle(p, mesh.Points[t.Idx1], mesh.Points[t.Idx2], mesh.Points[t.Idx3]);
                float sq = (q - p).LengthSq;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = q;
                }
            }
            return best;
        }
    }
}
