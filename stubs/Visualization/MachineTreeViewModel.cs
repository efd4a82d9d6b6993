// Stand-in for the maker's visualisation framework (view model of a CNCSim machine tree): plain
// stand-in written from the project's calls. Draws each geometry node's meshes at its global
// visual matrix with immediate-mode GL, in the colours the project sets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using MeldeRix.CNCSim;
using MeldeRix.Visualization.Framework;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.CNCSimVisualization
{
    /// <summary>
    /// Mirrors the simulator's machine tree for drawing. PrepareForDrawing synchronizes it (through
    /// SimulationInvokeHandler when one is set): the node list and the global visual matrices are
    /// cached, then MachineTreeSynchronized is raised, and Invalidated when anything changed.
    /// </summary>
    public class MachineTreeViewModel : IDisposable
    {
        [Flags]
        public enum DrawMode
        {
            MuDrawAsSolidBit = 1,
            MuDrawAsLinesBit = 2,
            MuDrawFlatShadingBit = 4,
            /// <summary>Draws in the colour that is set, unlit, for a picking pass.</summary>
            MuDrawPicking = 8,
            Default = MuDrawAsSolidBit | MuDrawAsLinesBit,
        }

        private class NodeEntry
        {
            public GeometryNode Node;
            public TransformationMatrixManaged Matrix;
        }

        private class Part
        {
            public BaseReadonlyMeshf Mesh;
            public GeometryDisplayInfo Info;
            public bool Highlightable;
        }

        private const float SharpEdgeAngle = 30;

        private readonly Simulator simulator;
        private readonly object sync = new object();
        private Dictionary<int, TransformationMatrixManaged> matrices = new Dictionary<int, TransformationMatrixManaged>();
        private List<NodeEntry> geometryNodes = new List<NodeEntry>();
        private readonly Dictionary<int, OverrideGeometryDisplayInfo> overrides = new Dictionary<int, OverrideGeometryDisplayInfo>();
        private readonly Dictionary<int, SectionPlanesOptions> sectionPlanes = new Dictionary<int, SectionPlanesOptions>();
        private ConditionalWeakTable<BaseReadonlyMeshf, TriangleSharpEdges[]> sharpEdges = new ConditionalWeakTable<BaseReadonlyMeshf, TriangleSharpEdges[]>();
        private Dictionary<BaseReadonlyMeshf, uint> measureObjectIds = new Dictionary<BaseReadonlyMeshf, uint>();
        private OpenGLRenderingPipelineAccess pipeline;
        private bool synchronizationPending;
        private bool treeChanged = true;
        private bool disposed;

        public MachineTreeViewModel(Simulator simulator)
        {
            this.simulator = simulator;
            simulator.NodeCreated += Simulator_TreeChanged;
            simulator.NodeDisposing += Simulator_TreeChanged;
            simulator.SubTreeAdded += Simulator_TreeChanged;
            simulator.SubTreeRemoved += Simulator_TreeChanged;
        }

        public event EventHandler Invalidated;

        public event EventHandler MachineTreeSynchronized;

        /// <summary>
        /// Runs the synchronization with the simulator, e.g. on the simulation thread under its
        /// lock; without one it runs on the caller's thread.
        /// </summary>
        public IInvokeHandler<MachineTreeViewModel> SimulationInvokeHandler { get; set; }

        public bool ExpertDrawModeEnabled { get; set; }

        public bool CollisionColoringEnabled { get; set; }

        public bool ShowRevolvedGeometriesWhenSpinningSynchronized { get; set; }

        public Color CollisionColor { get; set; } = Color.Red;

        public AutoViewRefineOptions AutoViewRefineOptions { get; } = new AutoViewRefineOptions();

        public Simulator GetSimulator()
        {
            return simulator;
        }

        public void InitializeRenderingPipeline(OpenGLRenderingPipelineAccess pipelineAccess)
        {
            pipeline = pipelineAccess;
            pipeline.ResourceManager.Register(() => sharpEdges = new ConditionalWeakTable<BaseReadonlyMeshf, TriangleSharpEdges[]>());
        }

        public void PrepareForDrawing()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            IInvokeHandler<MachineTreeViewModel> handler = SimulationInvokeHandler;
            if (handler == null)
            {
                Synchronize();
                return;
            }
            lock (sync)
            {
                if (synchronizationPending)
                {
                    return;
                }
                synchronizationPending = true;
            }
            handler.BeginInvoke(this, () =>
            {
                try
                {
                    Synchronize();
                }
                finally
                {
                    lock (sync)
                    {
                        synchronizationPending = false;
                    }
                }
            });
        }

        /// <summary>
        /// The global visual matrix of the node as of the last synchronization; false (and the
        /// identity) for a node that was not synchronized yet.
        /// </summary>
        public bool GetCachedGlobalVisualMatrix(MachineItemNode node, out TransformationMatrix matrix)
        {
            TransformationMatrixManaged cached;
            lock (sync)
            {
                matrices.TryGetValue(node.Id, out cached);
            }
            matrix = cached != null ? new TransformationMatrix(cached) : new TransformationMatrix();
            return cached != null;
        }

        /// <summary>
        /// The highlight colour slot of a synchronized geometry node; null for other nodes.
        /// </summary>
        public OverrideGeometryDisplayInfo GetOverrideDisplayInfo(GeometryNode node)
        {
            lock (sync)
            {
                if (!matrices.ContainsKey(node.Id))
                {
                    return null;
                }
                OverrideGeometryDisplayInfo info;
                if (!overrides.TryGetValue(node.Id, out info))
                {
                    info = new OverrideGeometryDisplayInfo();
                    overrides[node.Id] = info;
                }
                return info;
            }
        }

        /// <summary>
        /// The stock is drawn cut by the enabled planes.
        /// </summary>
        public void SetSectionPlanesOptions(StockNode node, SectionPlanesOptions options)
        {
            lock (sync)
            {
                sectionPlanes[node.Id] = options;
            }
        }

        /// <summary>
        /// Draws the given geometry nodes, or all of them, with the current camera.
        /// </summary>
        public void Draw(DrawMode mode, params int[] nodeIds)
        {
            List<NodeEntry> nodes;
            lock (sync)
            {
                nodes = geometryNodes;
            }
            HashSet<int> wanted = nodeIds != null && nodeIds.Length > 0 ? new HashSet<int>(nodeIds) : null;
            foreach (NodeEntry entry in nodes)
            {
                if (wanted == null || wanted.Contains(entry.Node.Id))
                {
                    DrawNode(entry, mode);
                }
            }
        }

        /// <summary>
        /// Draws the stock into the depth buffer (colours as set by the caller) and hands back the
        /// modelview (camera times stock matrix) and projection used, in GL order.
        /// </summary>
        public bool DrawStockForBoundingBoxDetection(StockNode node, bool useInitialBoundingBox, bool drawBackFacesOnly, out double[] modelview, out double[] projection)
        {
            modelview = new double[16];
            projection = new double[16];
            TransformationMatrixManaged matrix;
            lock (sync)
            {
                matrices.TryGetValue(node.Id, out matrix);
            }
            List<BaseReadonlyMeshf> meshes = node.GetGeometry().Where(m => m != null && m.TriangleCount > 0).ToList();
            if (useInitialBoundingBox && node.GetInitialStockMesh() != null)
            {
                meshes = new List<BaseReadonlyMeshf> { node.GetInitialStockMesh() };
            }
            if (matrix == null || meshes.Count == 0)
            {
                return false;
            }

            GL.PushAttrib(AttribMask.EnableBit | AttribMask.PolygonBit);
            GL.PushMatrix();
            var glMatrix = matrix.ConvertToOpenGL();
            GL.MultMatrix(ref glMatrix);
            if (drawBackFacesOnly)
            {
                GL.Enable(EnableCap.CullFace);
                GL.CullFace(CullFaceMode.Front);
            }
            GL.GetDouble(GetPName.ModelviewMatrix, modelview);
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            foreach (BaseReadonlyMeshf mesh in meshes)
            {
                DrawTriangles(mesh, false);
            }
            GL.PopMatrix();
            GL.PopAttrib();
            return true;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            simulator.NodeCreated -= Simulator_TreeChanged;
            simulator.NodeDisposing -= Simulator_TreeChanged;
            simulator.SubTreeAdded -= Simulator_TreeChanged;
            simulator.SubTreeRemoved -= Simulator_TreeChanged;
            lock (sync)
            {
                matrices = new Dictionary<int, TransformationMatrixManaged>();
                geometryNodes = new List<NodeEntry>();
                overrides.Clear();
                sectionPlanes.Clear();
            }
        }

        /// <summary>
        /// The visible meshes of the last synchronization with their global visual matrices.
        /// </summary>
        internal List<KeyValuePair<BaseReadonlyMeshf, TransformationMatrixManaged>> GetVisibleMeshes()
        {
            List<NodeEntry> nodes;
            lock (sync)
            {
                nodes = geometryNodes;
            }
            var result = new List<KeyValuePair<BaseReadonlyMeshf, TransformationMatrixManaged>>();
            foreach (NodeEntry entry in nodes)
            {
                foreach (Part part in PartsOf(entry.Node))
                {
                    if (part.Info != null && part.Info.Visibility && part.Info.Color.A > 0)
                    {
                        result.Add(new KeyValuePair<BaseReadonlyMeshf, TransformationMatrixManaged>(part.Mesh, entry.Matrix));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Measure tool object ids of meshes: while the stencil test is on, Draw writes their
        /// surface and edge stencil ids.
        /// </summary>
        internal void SetMeasureObjectIds(Dictionary<BaseReadonlyMeshf, uint> ids)
        {
            lock (sync)
            {
                measureObjectIds = ids;
            }
        }

        private void Synchronize()
        {
            if (disposed)
            {
                return;
            }
            var newMatrices = new Dictionary<int, TransformationMatrixManaged>();
            var newGeometryNodes = new List<NodeEntry>();
            MachineItemNode root = simulator.MachineDefinition;
            if (root != null)
            {
                foreach (MachineItemNode node in root.FindAllBelow<MachineItemNode>(SubtreeSearchType.Self))
                {
                    TransformationMatrixManaged matrix = new TransformationMatrixManaged(node.GlobalVisualMatrix);
                    newMatrices[node.Id] = matrix;
                    var geometryNode = node as GeometryNode;
                    if (geometryNode != null)
                    {
                        newGeometryNodes.Add(new NodeEntry { Node = geometryNode, Matrix = matrix });
                    }
                }
            }

            bool changed;
            lock (sync)
            {
                changed = treeChanged || !SameMatrices(matrices, newMatrices);
                treeChanged = false;
                matrices = newMatrices;
                geometryNodes = newGeometryNodes;
                foreach (int removed in overrides.Keys.Where(id => !newMatrices.ContainsKey(id)).ToList())
                {
                    overrides.Remove(removed);
                }
            }

            MachineTreeSynchronized?.Invoke(this, EventArgs.Empty);
            if (changed)
            {
                Invalidated?.Invoke(this, EventArgs.Empty);
            }
        }

        private static bool SameMatrices(Dictionary<int, TransformationMatrixManaged> a, Dictionary<int, TransformationMatrixManaged> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            foreach (var entry in a)
            {
                TransformationMatrixManaged other;
                if (!b.TryGetValue(entry.Key, out other))
                {
                    return false;
                }
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        if (entry.Value[r, c] != other[r, c])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private void DrawNode(NodeEntry entry, DrawMode mode)
        {
            GeometryNode node = entry.Node;
            OverrideGeometryDisplayInfo overrideInfo;
            SectionPlanesOptions planes;
            lock (sync)
            {
                overrides.TryGetValue(node.Id, out overrideInfo);
                sectionPlanes.TryGetValue(node.Id, out planes);
            }
            OverrideColor overrideColor = overrideInfo?.Color;

            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.PushMatrix();
            var glMatrix = entry.Matrix.ConvertToOpenGL();
            GL.MultMatrix(ref glMatrix);
            if (planes != null)
            {
                EnableSectionPlane(ClipPlaneName.ClipPlane0, EnableCap.ClipPlane0, planes.FirstSectionConfiguration);
                EnableSectionPlane(ClipPlaneName.ClipPlane1, EnableCap.ClipPlane1, planes.SecondSectionConfiguration);
            }

            foreach (Part part in PartsOf(node))
            {
                DrawPart(part.Mesh, part.Info, part.Highlightable ? overrideColor : null, mode);
            }

            GL.PopMatrix();
            GL.PopAttrib();
        }

        /// <summary>
        /// The meshes of a node with the display info each is drawn with: a tool's parts, or the
        /// node's geometry (for a stock also its initial stock and target).
        /// </summary>
        private static List<Part> PartsOf(GeometryNode node)
        {
            var parts = new List<Part>();
            var toolNode = node as ToolNode;
            if (toolNode != null && toolNode.IsToolSet)
            {
                SimulationTool tool = toolNode.GetTool();
                ToolDisplayInfo info = toolNode.DisplayInfo;
                parts.Add(new Part { Mesh = tool.GetPartMesh(ToolPartType.Holder), Info = info.HolderDisplayInfo, Highlightable = true });
                parts.Add(new Part { Mesh = tool.GetPartMesh(ToolPartType.Arbor), Info = info.ArborDisplayInfo, Highlightable = true });
                parts.Add(new Part { Mesh = tool.GetPartMesh(ToolPartType.Shaft), Info = info.ShaftDisplayInfo, Highlightable = true });
                parts.Add(new Part { Mesh = tool.GetPartMesh(ToolPartType.Flute), Info = info.FluteDisplayInfo, Highlightable = true });
            }
            else
            {
                foreach (BaseReadonlyMeshf mesh in node.GetGeometry())
                {
                    parts.Add(new Part { Mesh = mesh, Info = node.DisplayInfo, Highlightable = true });
                }
                var stockNode = node as StockNode;
                if (stockNode != null)
                {
                    parts.Add(new Part { Mesh = stockNode.GetInitialStockMesh(), Info = stockNode.InitialStockDisplayInfo });
                    parts.Add(new Part { Mesh = stockNode.GetTargetMesh(), Info = stockNode.TargetDisplayInfo });
                }
            }
            parts.RemoveAll(x => x.Mesh == null || x.Mesh.TriangleCount == 0);
            return parts;
        }

        private void DrawPart(BaseReadonlyMeshf mesh, GeometryDisplayInfo info, OverrideColor overrideColor, DrawMode mode)
        {
            if (mesh == null || mesh.TriangleCount == 0 || info == null || !info.Visibility)
            {
                return;
            }
            Color color = info.Color;
            if (overrideColor != null && overrideColor.Rgb.HasValue)
            {
                int alpha = (int)Math.Round(Math.Max(0, Math.Min(1, overrideColor.Alpha)) * 255);
                color = Color.FromArgb(alpha, overrideColor.Rgb.Value);
            }
            if (color.A == 0)
            {
                return;
            }

            bool picking = (mode & DrawMode.MuDrawPicking) != 0;
            bool flat = (mode & DrawMode.MuDrawFlatShadingBit) != 0;
            uint measureId = 0;
            Dictionary<BaseReadonlyMeshf, uint> ids;
            lock (sync)
            {
                ids = measureObjectIds;
            }
            bool stencil = GL.IsEnabled(EnableCap.StencilTest) && ids.TryGetValue(mesh, out measureId);
            if (stencil)
            {
                GL.StencilMask(0xFF);
                GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace);
                GL.StencilFunc(StencilFunction.Always, (int)Measure.Drawing.GetSurfaceStencilIdx(measureId), 0xFF);
            }
            // A picking pass draws the solids (RenderableNode asks for flat shading and picking only).
            if ((mode & (DrawMode.MuDrawAsSolidBit | DrawMode.MuDrawPicking)) != 0)
            {
                if (picking || flat)
                {
                    GL.Disable(EnableCap.Lighting);
                    GL.ShadeModel(ShadingModel.Flat);
                }
                else
                {
                    GL.Enable(EnableCap.Lighting);
                    GL.Enable(EnableCap.ColorMaterial);
                    GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
                    GL.ShadeModel(ShadingModel.Smooth);
                }
                if (!picking)
                {
                    if (color.A < 255)
                    {
                        GL.Enable(EnableCap.Blend);
                        GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
                    }
                    GL.Color4(color);
                }
                GL.Enable(EnableCap.PolygonOffsetFill);
                GL.PolygonOffset(1, 1);
                DrawTriangles(mesh, !picking && !flat);
                GL.Disable(EnableCap.PolygonOffsetFill);
            }
            if (stencil)
            {
                GL.StencilFunc(StencilFunction.Always, (int)Measure.Drawing.GetEdgeStencilIdx(measureId), 0xFF);
            }
            if ((mode & DrawMode.MuDrawAsLinesBit) != 0 && !picking && (info.ShowEdges || stencil))
            {
                GL.Disable(EnableCap.Lighting);
                GL.Color4(Color.FromArgb(color.A, color.R / 3, color.G / 3, color.B / 3));
                DrawSharpEdges(mesh);
            }
        }

        private static void DrawTriangles(BaseReadonlyMeshf mesh, bool withNormals)
        {
            GL.Begin(PrimitiveType.Triangles);
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                if (withNormals)
                {
                    Vectorf n = mesh.GetTriangleNormalVector(t);
                    GL.Normal3(n.X, n.Y, n.Z);
                }
                Vertex(mesh.GetTriangleFirstVertexPosition(t));
                Vertex(mesh.GetTriangleSecondVertexPosition(t));
                Vertex(mesh.GetTriangleThirdVertexPosition(t));
            }
            GL.End();
        }

        private void DrawSharpEdges(BaseReadonlyMeshf mesh)
        {
            TriangleSharpEdges[] edges = sharpEdges.GetValue(mesh, m => TriangleUtils.GetSharpEdges(m, 0, SharpEdgeAngle));
            if (edges.Length != mesh.TriangleCount)
            {
                // The mesh changed since its edges were found.
                sharpEdges.Remove(mesh);
                edges = sharpEdges.GetValue(mesh, m => TriangleUtils.GetSharpEdges(m, 0, SharpEdgeAngle));
            }
            GL.Begin(PrimitiveType.Lines);
            for (int t = 0; t < edges.Length; t++)
            {
                Vectorf a = mesh.GetTriangleFirstVertexPosition(t);
                Vectorf b = mesh.GetTriangleSecondVertexPosition(t);
                Vectorf c = mesh.GetTriangleThirdVertexPosition(t);
                if (edges[t].IsSharpEdge_0)
                {
                    Vertex(a);
                    Vertex(b);
                }
                if (edges[t].IsSharpEdge_1)
                {
                    Vertex(b);
                    Vertex(c);
                }
                if (edges[t].IsSharpEdge_2)
                {
                    Vertex(c);
                    Vertex(a);
                }
            }
            GL.End();
        }

        private static void Vertex(Vectorf p)
        {
            GL.Vertex3(p.X, p.Y, p.Z);
        }

        private static void EnableSectionPlane(ClipPlaneName name, EnableCap cap, SectionPlaneConfiguration configuration)
        {
            if (configuration == null || !configuration.IsSectionPlaneEnabled)
            {
                return;
            }
            Vectorf n = configuration.NormalDirection;
            double length = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            if (length == 0)
            {
                return;
            }
            // GL keeps a·x + b·y + c·z + d >= 0: the side opposite to the normal stays.
            GL.ClipPlane(name, new[] { -n.X / length, -n.Y / length, -n.Z / length, configuration.Shift });
            GL.Enable(cap);
        }

        private void Simulator_TreeChanged(object sender, SimulatorEventArgs e)
        {
            lock (sync)
            {
                treeChanged = true;
            }
            Invalidated?.Invoke(this, EventArgs.Empty);
        }
    }
}
