// Stand-in for the maker's material-removal (verification) engine: plain stand-in written from the project's calls.
// It keeps the stock mesh as connected chunks, records the moves it is given (no cutting) with
// the result of a box check of the tool's parts against the chunks, keeps every setting handed
// to it, hands its stock to a renderer as triangle groups and can save and load its state for
// bookmarks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MeldeRix.ExperimentalMoves;

namespace MeldeRix
{
    public class Verification : IDisposable
    {
        private enum MoveKind : byte
        {
            Linear,
            Thread,
            ThreadMove,
            CircularSweep,
        }

        /// <summary>What the engine keeps of a move: no cutting is done with it.</summary>
        private struct RecordedMove
        {
            public VerificationResult Result;
            public MoveKind Kind;
            public float MoveId;
            public int Operation;
            public int ToolIndex;
            public bool Rapid;
        }

        private class Chunk
        {
            public int Id;
            public Meshf Mesh;
        }

        private class CollisionMesh
        {
            public BoundingBoxf Box;
            public float SafetyDistance;
        }

        private struct SectionPlane
        {
            public Vectorf Normal;
            public float Shift;
            public bool Display;
        }

        private const int FileVersion = 1;

        /// <summary>The tool parts of the result bits: bit 1 << i is a collision of part i, 16 << i its proximity.</summary>
        private static readonly ToolPartFlags[] ResultParts = { ToolPartFlags.Tool, ToolPartFlags.Shaft, ToolPartFlags.Arbor, ToolPartFlags.Holder };

        private readonly List<Chunk> chunks = new List<Chunk>();
        private int nextChunkId = 1;
        private Meshf originalStock;
        private Meshf target;
        private float stockTolerance;

        private readonly List<Tool> tools = new List<Tool>();
        private readonly List<int> toolIds = new List<int>();

        private readonly List<RecordedMove> moves = new List<RecordedMove>();
        private readonly List<RecordedMove> bufferedMoves = new List<RecordedMove>();
        private List<BufferedResult> bufferedResults = new List<BufferedResult>();

        private readonly Dictionary<int, CollisionMesh> collisionMeshes = new Dictionary<int, CollisionMesh>();
        private int nextCollisionMeshId = 1;
        private readonly List<CollidingMeshReport> collidingMeshes = new List<CollidingMeshReport>();

        private readonly Dictionary<WorkpieceDrawMode, ColorScheme> colorSchemes = new Dictionary<WorkpieceDrawMode, ColorScheme>();
        private CollisionColorMode collisionColorMode;
        private RenderOptions renderOptions;
        private Color meshColor = Color.Gray;

        private SectionPlane primarySection = new SectionPlane { Normal = new Vectorf(0, 0, 1) };
        private SectionPlane secondarySection = new SectionPlane { Normal = new Vectorf(1, 0, 0) };
        private Color sectionColor = Color.Gray;
        private float sectionIntensity = 1;
        private bool sectionAlphaSupported;
        private bool sectionUpdateStencilKey;

        private readonly List<BoundingBoxf> zoomBoxes = new List<BoundingBoxf>();
        private List<RefineBox> refineLayout = new List<RefineBox>();
        private int autoRefineInterval;

        /// <summary>Chunk ids whose triangles the renderer holds; chunk meshes never change under an id.</summary>
        private readonly HashSet<int> renderedChunks = new HashSet<int>();
        private bool resendAll = true;

        private bool disposed;

        public Verification(bool initialize)
        {
            ExperimentalMethods = new VerifierExperimentalMethods(this);
            ToolBehavior = new VerifierToolBehavior();
        }

        public event EventHandler<RefineRedrawNeededEventArgs> RefineRedrawNeeded;
        public event EventHandler<VerifierRefineStartedEventArgs> RefineStarted;
        public event EventHandler<VerifierRefineProgressEventArgs> RefineProgress;
        public event EventHandler<VerifierRefineCompletedEventArgs> RefineCompleted;
        // A refine pass of the stand-in always runs to its end, so it is never aborted.
#pragma warning disable CS0067
        public event EventHandler<VerifierRefineAbortedEventArgs> RefineAborted;
#pragma warning restore CS0067

        #region Settings kept for the caller

        public WorkpieceRepresentation DataModel { get; set; }
        public VerifierSelectionMode SelectionMode { get; set; }
        public bool ToolVisibility { get; set; }
        public float Precision { get; set; }
        public float MoveID { get; set; }
        public bool RapidMode { get; set; }
        public int MeshQuality { get; set; }
        public int Operation { get; set; }
        public VerifierStockSpindleMode StockSpindleMode { get; set; }
        public int CurrentCutTool { get; set; }
        public VerifierToolBehavior ToolBehavior { get; set; }
        public float CuttingTolerance { get; set; }
        public float CollisionTolerance { get; set; }
        public float HolderCollisionTolerance { get; set; }
        public float SafetyDistance { get; set; }
        public float DeviationOffset { get; set; }
        public bool CollidingChunksEnabled { get; set; }
        public VerifierExperimentalSettings ExperimentalSettings { get; set; }
        public VerifierExperimentalMethods ExperimentalMethods { get; }
        public VerifierGpuMode GpuMode { get; set; }
        public WorkpieceDrawMode DrawMode { get; set; }
        public float GougeThreshold { get; set; }
        public float ExcessThreshold { get; set; }

        /// <summary>The stand-in simulates on the CPU only.</summary>
        public VerifierGpuSimSupport GpuSimSupport => SystemInfo.GetGpuSimSupport();

        /// <summary>Triangles of the stock the renderer holds after the last Render.</summary>
        public int TrianglesDrawn { get; private set; }

        public Color MeshColor
        {
            get { return meshColor; }
            set
            {
                if (meshColor != value)
                {
                    meshColor = value;
                    resendAll = true;
                }
            }
        }

        public CollisionColorMode GetCollisionColorMode()
        {
            return collisionColorMode;
        }

        public void SetCollisionColorMode(CollisionColorMode mode)
        {
            collisionColorMode = mode;
        }

        /// <summary>The stand-in does not colour collisions on the stock, so it draws nothing in this colour.</summary>
        public void SetCollisionColor(float r, float g, float b, float alpha)
        {
        }

        public RenderOptions GetRenderOptions()
        {
            return renderOptions;
        }

        public void SetRenderOptions(RenderOptions options)
        {
            renderOptions = options;
        }

        /// <summary>The live scheme of the draw mode; changes made to it are the engine's.</summary>
        public ColorScheme GetColorScheme(WorkpieceDrawMode drawMode)
        {
            if (!colorSchemes.TryGetValue(drawMode, out ColorScheme scheme))
            {
                scheme = new ColorScheme();
                colorSchemes.Add(drawMode, scheme);
            }
            return scheme;
        }

        /// <summary>Lowest and highest breakpoint of the draw mode's scheme; both 0 for an empty scheme.</summary>
        public void GetColorSchemeExtent(WorkpieceDrawMode drawMode, out float min, out float max)
        {
            ColorScheme scheme = GetColorScheme(drawMode);
            min = scheme.IsEmpty ? 0 : scheme.Min;
            max = scheme.IsEmpty ? 0 : scheme.Max;
        }

        public void ResetStockSpindleAutoMode()
        {
            StockSpindleMode = VerifierStockSpindleMode.VERIFIER_AUTOMATIC_SPINDLE_MODE;
        }

        #endregion

        #region Stock

        public bool HasStock => originalStock != null;

        /// <summary>A stock box must be at least one precision step thick on every axis.</summary>
        public bool CanSetStock(Vectorf lowerLeft, Vectorf upperRight)
        {
            float minThickness = System.Math.Max(Precision, float.Epsilon);
            return IsFinite(lowerLeft) && IsFinite(upperRight)
                && upperRight.X - lowerLeft.X >= minThickness
                && upperRight.Y - lowerLeft.Y >= minThickness
                && upperRight.Z - lowerLeft.Z >= minThickness;
        }

        public void SetStockMesh(Meshf mesh, float tolerance)
        {
            SetStockMesh(mesh, tolerance, null, null);
        }

        /// <summary>
        /// Sets the stock. The corners bound the region an additive process may grow into; the
        /// stand-in does not add material, so they are not needed.
        /// </summary>
        public void SetStockMesh(Meshf mesh, float tolerance, Vectorf lowerLeft, Vectorf upperRight)
        {
            originalStock = new Meshf(mesh);
            stockTolerance = tolerance;
            ReplaceChunks(VerifierGeometry.SplitConnected(mesh));
        }

        public void SetStockCube(BoundingBoxf cube)
        {
            SetStockMesh(VerifierGeometry.CreateBox(cube, Unit.mm), Precision);
        }

        /// <summary>Drops the stock; tools, collision meshes and settings stay.</summary>
        public void ClearStock()
        {
            originalStock = null;
            ReplaceChunks(new List<Meshf>());
        }

        /// <summary>Back to the stock of the last SetStockMesh; recorded moves are dropped.</summary>
        public void ResetToInitialStock()
        {
            if (originalStock != null)
            {
                ReplaceChunks(VerifierGeometry.SplitConnected(originalStock));
            }
            moves.Clear();
            bufferedMoves.Clear();
            bufferedResults = new List<BufferedResult>();
        }

        /// <summary>Drops recorded and buffered moves and the zoom; the stock stays as it is.</summary>
        public void Reset()
        {
            moves.Clear();
            bufferedMoves.Clear();
            bufferedResults = new List<BufferedResult>();
            zoomBoxes.Clear();
        }

        public Meshf GetOriginalStockMesh()
        {
            return originalStock != null ? new Meshf(originalStock) : new Meshf(Unit.mm);
        }

        /// <summary>The current stock, all chunks in one new mesh (empty without stock).</summary>
        public Meshf GetMesh()
        {
            var mesh = new Meshf(originalStock?.Units ?? Unit.mm);
            foreach (Chunk chunk in chunks)
            {
                mesh.AddMesh(chunk.Mesh);
            }
            return mesh;
        }

        /// <summary>The current stock; with a file name it is also written there as binary STL.</summary>
        public Meshf GetMesh(string fileName, float tolerance)
        {
            Meshf mesh = GetMesh();
            if (!string.IsNullOrEmpty(fileName))
            {
                using (FileStream file = File.Create(fileName))
                {
                    StlIO.WriteSTLBinary(file, mesh);
                }
            }
            return mesh;
        }

        public void SetTarget(Meshf mesh)
        {
            target = mesh;
        }

        public Meshf GetTarget()
        {
            return target;
        }

        /// <summary>Writes the stock with a length prefix, so several stocks can share one stream.</summary>
        public void SaveStock(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                using (var writer = new BinaryWriter(buffer))
                {
                    writer.Write(HasStock);
                    if (HasStock)
                    {
                        VerifierGeometry.WriteMesh(writer, GetMesh());
                    }
                }
                byte[] data = buffer.ToArray();
                var lengthWriter = new BinaryWriter(stream);
                lengthWriter.Write(data.Length);
                lengthWriter.Write(data);
                lengthWriter.Flush();
            }
        }

        /// <summary>Reads one stock written by SaveStock from the current stream position.</summary>
        public void LoadStock(Stream stream)
        {
            var lengthReader = new BinaryReader(stream);
            byte[] data = lengthReader.ReadBytes(lengthReader.ReadInt32());
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadBoolean())
                {
                    SetStockMesh(VerifierGeometry.ReadMesh(reader), stockTolerance);
                }
                else
                {
                    ClearStock();
                }
            }
        }

        #endregion

        #region Chunks

        public int GetChunks(out IEnumerable<int> chunkIds)
        {
            chunkIds = chunks.Select(c => c.Id).ToList();
            return chunks.Count;
        }

        /// <summary>Returns the number of chunks deleted: 1, or 0 for an unknown id.</summary>
        public int DeleteChunk(int chunkId)
        {
            int removed = chunks.RemoveAll(c => c.Id == chunkId);
            return removed;
        }

        /// <summary>Deletes every chunk farther than the tolerance from all points; returns how many.</summary>
        public int DeleteChunksNotTouching(List<Vectorf> points, float tolerance)
        {
            return DeleteChunksWhere(chunk => !Touches(chunk, points, tolerance));
        }

        /// <summary>Deletes every chunk within the tolerance of any point; returns how many.</summary>
        public int DeleteChunksTouching(List<Vectorf> points, float tolerance)
        {
            return DeleteChunksWhere(chunk => Touches(chunk, points, tolerance));
        }

        /// <summary>Moves the chunks with the ids to the other engine, which gets a stock if it had none.</summary>
        public void SplitOffChunksWithIds(IEnumerable<int> chunkIds, Verification splitOffTarget)
        {
            var ids = new HashSet<int>(chunkIds);
            List<Chunk> moved = chunks.Where(c => ids.Contains(c.Id)).ToList();
            if (moved.Count == 0)
            {
                return;
            }
            chunks.RemoveAll(c => ids.Contains(c.Id));

            if (!splitOffTarget.HasStock)
            {
                var stock = new Meshf(originalStock?.Units ?? Unit.mm);
                foreach (Chunk chunk in moved)
                {
                    stock.AddMesh(chunk.Mesh);
                }
                splitOffTarget.originalStock = stock;
            }
            foreach (Chunk chunk in moved)
            {
                splitOffTarget.chunks.Add(new Chunk { Id = splitOffTarget.nextChunkId++, Mesh = chunk.Mesh });
            }
        }

        #endregion

        #region Collision meshes

        /// <summary>Adds a body placed at startPos in stock coordinates; returns its id.</summary>
        public int AddCollisionMesh(Meshf mesh, float safetyDistance, Frame startPos)
        {
            int id = nextCollisionMeshId++;
            collisionMeshes.Add(id, new CollisionMesh { Box = VerifierGeometry.TransformedBox(mesh, startPos), SafetyDistance = safetyDistance });
            return id;
        }

        public void RemoveCollisionMesh(int meshId)
        {
            collisionMeshes.Remove(meshId);
        }

        /// <summary>
        /// True if any stock chunk touches any collision body (boxes compared, widened by the
        /// body's safety distance). With colliding chunks enabled, the touching pairs are kept for
        /// GetCollidingMeshesExt.
        /// </summary>
        public bool CheckCollisionMeshes()
        {
            collidingMeshes.Clear();
            bool any = false;
            foreach (Chunk chunk in chunks)
            {
                BoundingBoxf chunkBox = chunk.Mesh.BoundingBox;
                foreach (KeyValuePair<int, CollisionMesh> body in collisionMeshes)
                {
                    if (VerifierGeometry.Overlap(chunkBox, body.Value.Box, body.Value.SafetyDistance))
                    {
                        any = true;
                        if (CollidingChunksEnabled)
                        {
                            collidingMeshes.Add(new CollidingMeshReport(body.Key, chunk.Id));
                        }
                    }
                }
            }
            return any;
        }

        public List<CollidingMeshReport> GetCollidingMeshesExt()
        {
            return new List<CollidingMeshReport>(collidingMeshes);
        }

        #endregion

        #region Tools and moves

        public void SetTools(List<Tool> newTools, List<int> newToolIds)
        {
            tools.Clear();
            tools.AddRange(newTools);
            toolIds.Clear();
            toolIds.AddRange(newToolIds);
        }

        public void AddTool(Tool tool, int toolId)
        {
            tools.Add(tool);
            toolIds.Add(toolId);
        }

        /// <summary>Records a linear move, now or when SimulateBufferedCuts runs; false without stock.</summary>
        public bool Cut(Frame startFrame, Frame endFrame, bool buffered)
        {
            return Record(MoveKind.Linear, MoveID, RapidMode, buffered, endFrame);
        }

        public bool ThreadCut(Frame startFrame, Frame endFrame, float pitch, float offset, bool trueHelix, bool buffered)
        {
            return Record(MoveKind.Thread, MoveID, RapidMode, buffered, endFrame);
        }

        public bool SimulateMove(VerifierThreadMove threadMove, bool buffered)
        {
            return Record(MoveKind.ThreadMove, MoveID, RapidMode, buffered, threadMove.EndFrame);
        }

        /// <summary>Records an arc, checked where it starts.</summary>
        public bool CircularSweepCut(Frame startFrame, float sweepAngle, Vectorf circleCenter, Vectorf circlePlaneNormal, float heightChange, float radiusChange, bool buffered)
        {
            return Record(MoveKind.CircularSweep, MoveID, RapidMode, buffered, startFrame);
        }

        internal void BufferLinearMove(LinearMove move)
        {
            Record(MoveKind.Linear, move.moveID, move.rapid, true, move.end);
        }

        /// <summary>
        /// Records the buffered moves, each with the result of its box check; the stand-in removes
        /// no material.
        /// </summary>
        public void SimulateBufferedCuts()
        {
            bufferedResults = new List<BufferedResult>(bufferedMoves.Count);
            foreach (RecordedMove move in bufferedMoves)
            {
                moves.Add(move);
                bufferedResults.Add(new BufferedResult(move.MoveId, move.Result, false));
            }
            bufferedMoves.Clear();
        }

        public List<BufferedResult> GetBufferedVerificationResults()
        {
            return new List<BufferedResult>(bufferedResults);
        }

        /// <summary>The result of the last recorded move.</summary>
        public VerificationResult GetVerificationResult()
        {
            return moves.Count > 0 ? moves[moves.Count - 1].Result : VerificationResult.VERIFY_MERGED_BUFFERED_RESULT_OK;
        }

        /// <summary>The run ended: buffered moves are recorded.</summary>
        public void OnSimulationEnded()
        {
            SimulateBufferedCuts();
        }

        /// <summary>The run stopped early: buffered moves are recorded.</summary>
        public void OnSimulationStopped()
        {
            SimulateBufferedCuts();
        }

        /// <summary>The stand-in never gouges the stock (it does not cut).</summary>
        public List<GougeReport> GetGougeList()
        {
            return new List<GougeReport>();
        }

        /// <summary>The stand-in keeps no excess areas.</summary>
        public List<GougeReport> GetExcessList()
        {
            return new List<GougeReport>();
        }

        #endregion

        #region Surface queries

        /// <summary>
        /// Finds the stock point closest to position (within maxAllowedDistance, if that is not
        /// negative). The deviation is the signed distance to the target (positive outside it),
        /// valid only when a target is set. No tool has cut anywhere, so move and tool are -1.
        /// </summary>
        public bool SelectSurfaceInfo3d(Vectorf position, out Vectorf vertex, out Vectorf normal, out float? moveID, out float? deviation,
            out int? partID, out int? toolID, out bool? hasValidMove, out bool? colliding, out int? targetID, out bool? deviationValid,
            out bool? partIDValid, float maxAllowedDistance)
        {
            vertex = null;
            normal = null;
            moveID = null;
            deviation = null;
            partID = null;
            toolID = null;
            hasValidMove = null;
            colliding = null;
            targetID = null;
            deviationValid = null;
            partIDValid = null;

            float best = float.PositiveInfinity;
            Chunk bestChunk = null;
            int bestTriangle = -1;
            foreach (Chunk chunk in chunks)
            {
                float d = VerifierGeometry.ClosestPoint(chunk.Mesh, position, out Vectorf closest, out int triangle);
                if (d < best)
                {
                    best = d;
                    bestChunk = chunk;
                    bestTriangle = triangle;
                    vertex = closest;
                }
            }
            if (bestChunk == null || (maxAllowedDistance >= 0 && best > maxAllowedDistance * maxAllowedDistance))
            {
                vertex = null;
                return false;
            }

            normal = bestChunk.Mesh.GetTriangleNormalVector(bestTriangle);
            moveID = -1;
            toolID = -1;
            hasValidMove = false;
            colliding = false;
            partID = bestChunk.Id;
            partIDValid = true;
            targetID = target != null ? 0 : -1;
            deviation = 0;
            deviationValid = false;
            if (target != null && target.TriangleCount > 0)
            {
                float d = VerifierGeometry.ClosestPoint(target, vertex, out Vectorf onTarget, out int targetTriangle);
                float side = (vertex - onTarget) * target.GetTriangleNormalVector(targetTriangle);
                deviation = (side < 0 ? -1 : 1) * (float)System.Math.Sqrt(d) - DeviationOffset;
                deviationValid = true;
            }
            return true;
        }

        #endregion

        #region Section planes

        public void GetPrimarySectionPlane(out Vectorf normalDirection, out float shift, out bool displaySection)
        {
            normalDirection = new Vectorf(primarySection.Normal);
            shift = primarySection.Shift;
            displaySection = primarySection.Display;
        }

        public void SetPrimarySectionPlane(Vectorf normalDirection, float shift, bool displaySection)
        {
            primarySection = new SectionPlane { Normal = new Vectorf(normalDirection), Shift = shift, Display = displaySection };
        }

        public void GetSecondarySectionPlane(out Vectorf normalDirection, out float shift, out bool displaySection)
        {
            normalDirection = new Vectorf(secondarySection.Normal);
            shift = secondarySection.Shift;
            displaySection = secondarySection.Display;
        }

        public void SetSecondarySectionPlane(Vectorf normalDirection, float shift, bool displaySection)
        {
            secondarySection = new SectionPlane { Normal = new Vectorf(normalDirection), Shift = shift, Display = displaySection };
        }

        public void GetSectionParameters(out Color color, out float intensity, out bool alphaSupported, out bool updateSectionStencilKey)
        {
            color = sectionColor;
            intensity = sectionIntensity;
            alphaSupported = sectionAlphaSupported;
            updateSectionStencilKey = sectionUpdateStencilKey;
        }

        public void SetSectionParameters(Color color, float intensity, bool alphaSupported, bool updateSectionStencilKey)
        {
            sectionColor = color;
            sectionIntensity = intensity;
            sectionAlphaSupported = alphaSupported;
            sectionUpdateStencilKey = updateSectionStencilKey;
        }

        #endregion

        #region Zoom and refine

        /// <summary>Zooms to the centre half of the current zoom region (the stock at first).</summary>
        public void IncreaseZoom()
        {
            BoundingBoxf current = zoomBoxes.Count > 0 ? zoomBoxes[zoomBoxes.Count - 1] : GetMesh().BoundingBox;
            if (current.IsEmpty)
            {
                return;
            }
            Vectorf quarter = current.DiagonalVector * 0.25f;
            PushZoom(new BoundingBoxf(current.Center - quarter, current.Center + quarter));
        }

        public void IncreaseZoomToBB(Vectorf lowerLeft, Vectorf upperRight)
        {
            PushZoom(new BoundingBoxf(lowerLeft, upperRight));
        }

        /// <summary>Back to the previous zoom region.</summary>
        public void DecreaseZoom()
        {
            if (zoomBoxes.Count > 0)
            {
                zoomBoxes.RemoveAt(zoomBoxes.Count - 1);
                RunRefinePass(true);
            }
        }

        /// <summary>A positive interval turns automatic refinement after each layout update on, 0 turns it off.</summary>
        public void StartAutoRefine(int milliseconds)
        {
            autoRefineInterval = System.Math.Max(0, milliseconds);
        }

        public void UpdateAutoRefineLayout(List<RefineBox> layout)
        {
            refineLayout = new List<RefineBox>(layout);
            if (autoRefineInterval > 0 && HasStock && refineLayout.Count > 0)
            {
                RunRefinePass(false);
            }
        }

        /// <summary>The renderer gets the whole stock again on the next Render.</summary>
        public void ForceRedraw()
        {
            resendAll = true;
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Hands the stock to an indexed renderer, one triangle group per chunk, in the vertex
        /// layout RGBA, position, normal (ten floats). Only chunks that changed since the last
        /// Render are sent; deleted chunks are deleted from the renderer.
        /// </summary>
        public void Render(InteropAbstractRendererBase renderer)
        {
            if (!(renderer is InteropIndexedAbstractRenderer indexed))
            {
                return;
            }

            var present = new HashSet<int>();
            int triangles = 0;
            foreach (Chunk chunk in chunks)
            {
                present.Add(chunk.Id);
                triangles += chunk.Mesh.TriangleCount;
                if (resendAll || !renderedChunks.Contains(chunk.Id))
                {
                    DrawChunk(indexed, chunk);
                    renderedChunks.Add(chunk.Id);
                }
            }
            foreach (int id in renderedChunks.Where(id => !present.Contains(id)).ToList())
            {
                indexed.DeleteGroup(id);
                renderedChunks.Remove(id);
            }
            resendAll = false;
            TrianglesDrawn = triangles;
        }

        private void DrawChunk(InteropIndexedAbstractRenderer renderer, Chunk chunk)
        {
            Meshf mesh = chunk.Mesh;
            const int floatsPerVertex = 10;
            var data = new float[mesh.TriangleCount * 3 * floatsPerVertex];
            float r = meshColor.R / 255.0f;
            float g = meshColor.G / 255.0f;
            float b = meshColor.B / 255.0f;
            float a = meshColor.A / 255.0f;
            int k = 0;
            for (int t = 0; t < mesh.TriangleCount; ++t)
            {
                Vectorf n = mesh.GetTriangleNormalVector(t);
                MeshTriangle tri = mesh.Triangles[t];
                foreach (int index in new[] { tri.Idx1, tri.Idx2, tri.Idx3 })
                {
                    Vectorf p = mesh.Points[index];
                    data[k++] = r;
                    data[k++] = g;
                    data[k++] = b;
                    data[k++] = a;
                    data[k++] = p.X;
                    data[k++] = p.Y;
                    data[k++] = p.Z;
                    data[k++] = n.X;
                    data[k++] = n.Y;
                    data[k++] = n.Z;
                }
            }

            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                renderer.DrawTriangles(chunk.Id, handle.AddrOfPinnedObject(), mesh.TriangleCount * 3, false, IntPtr.Zero, 0, IntPtr.Zero);
            }
            finally
            {
                handle.Free();
            }
        }

        #endregion

        #region Bookmarks

        /// <summary>Writes stock, chunks, target-independent state and recorded moves.</summary>
        public void SaveSimulation(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(FileVersion);
            writer.Write(originalStock != null);
            if (originalStock != null)
            {
                VerifierGeometry.WriteMesh(writer, originalStock);
            }
            writer.Write(stockTolerance);
            writer.Write(nextChunkId);
            writer.Write(chunks.Count);
            foreach (Chunk chunk in chunks)
            {
                writer.Write(chunk.Id);
                VerifierGeometry.WriteMesh(writer, chunk.Mesh);
            }
            writer.Write(moves.Count);
            foreach (RecordedMove move in moves)
            {
                writer.Write((byte)move.Kind);
                writer.Write(move.MoveId);
                writer.Write(move.Operation);
                writer.Write(move.ToolIndex);
                writer.Write(move.Rapid);
            }
            writer.Write(Precision);
            writer.Write(MoveID);
            writer.Write(Operation);
            writer.Write(CurrentCutTool);
            writer.Flush();
        }

        /// <summary>Restores the state written by SaveSimulation; buffered moves are dropped.</summary>
        public void LoadSimulation(Stream stream)
        {
            var reader = new BinaryReader(stream);
            int version = reader.ReadInt32();
            if (version != FileVersion)
            {
                throw new InvalidDataException("Unknown verification data version " + version);
            }
            originalStock = reader.ReadBoolean() ? VerifierGeometry.ReadMesh(reader) : null;
            stockTolerance = reader.ReadSingle();
            nextChunkId = reader.ReadInt32();
            chunks.Clear();
            int chunkCount = reader.ReadInt32();
            for (int i = 0; i < chunkCount; ++i)
            {
                int id = reader.ReadInt32();
                chunks.Add(new Chunk { Id = id, Mesh = VerifierGeometry.ReadMesh(reader) });
            }
            moves.Clear();
            int moveCount = reader.ReadInt32();
            for (int i = 0; i < moveCount; ++i)
            {
                moves.Add(new RecordedMove
                {
                    Kind = (MoveKind)reader.ReadByte(),
                    MoveId = reader.ReadSingle(),
                    Operation = reader.ReadInt32(),
                    ToolIndex = reader.ReadInt32(),
                    Rapid = reader.ReadBoolean(),
                });
            }
            Precision = reader.ReadSingle();
            MoveID = reader.ReadSingle();
            Operation = reader.ReadInt32();
            CurrentCutTool = reader.ReadInt32();
            bufferedMoves.Clear();
            bufferedResults = new List<BufferedResult>();
            ForceRedraw();
        }

        #endregion

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            chunks.Clear();
            collisionMeshes.Clear();
            tools.Clear();
            toolIds.Clear();
            disposed = true;
        }

        private bool Record(MoveKind kind, float moveId, bool rapid, bool buffered, Frame frame)
        {
            if (!HasStock)
            {
                return false;
            }
            var move = new RecordedMove { Kind = kind, MoveId = moveId, Operation = Operation, ToolIndex = CurrentCutTool, Rapid = rapid, Result = Check(frame, rapid) };
            if (buffered)
            {
                bufferedMoves.Add(move);
            }
            else
            {
                moves.Add(move);
            }
            return true;
        }

        /// <summary>
        /// The result bits of the current cut tool at the frame: a part whose box overlaps a
        /// chunk's box collides, one less than the safety distance from one is in proximity. The
        /// cutting part (flute and shoulder) counts in rapid mode only, the holder as the tool
        /// behaviour checks it.
        /// </summary>
        private VerificationResult Check(Frame frame, bool rapid)
        {
            if (CurrentCutTool < 0 || CurrentCutTool >= tools.Count)
            {
                return VerificationResult.VERIFY_MERGED_BUFFERED_RESULT_OK;
            }
            int result = 0;
            for (int i = rapid ? 0 : 1; i < ResultParts.Length; ++i)
            {
                BoundingBoxd part = tools[CurrentCutTool].GetToolPartBoundingBox(ResultParts[i]);
                if (part == null)
                {
                    continue;
                }
                BoundingBoxf box = VerifierGeometry.TransformedBox(
                    VerifierGeometry.CreateBox(new BoundingBoxf(new Vectorf(part.LowerLeft), new Vectorf(part.UpperRight)), Unit.mm), frame);
                float gap = chunks.Select(c => VerifierGeometry.Gap(c.Mesh.BoundingBox, box)).DefaultIfEmpty(float.MaxValue).Min();
                bool holder = ResultParts[i] == ToolPartFlags.Holder;
                if (gap < 0 && (!holder || ToolBehavior.Holder.IsCollisionChecked))
                {
                    result |= 1 << i;
                }
                else if (gap < SafetyDistance && (!holder || ToolBehavior.Holder.IsSafetyDistanceChecked))
                {
                    result |= 16 << i;
                }
            }
            return (VerificationResult)result;
        }

        private void ReplaceChunks(List<Meshf> parts)
        {
            chunks.Clear();
            foreach (Meshf part in parts)
            {
                chunks.Add(new Chunk { Id = nextChunkId++, Mesh = part });
            }
        }

        private int DeleteChunksWhere(Func<Chunk, bool> predicate)
        {
            int removed = chunks.RemoveAll(c => predicate(c));
            return removed;
        }

        private static bool Touches(Chunk chunk, List<Vectorf> points, float tolerance)
        {
            foreach (Vectorf p in points)
            {
                if (VerifierGeometry.ClosestPoint(chunk.Mesh, p, out _, out _) <= tolerance * tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        private void PushZoom(BoundingBoxf box)
        {
            zoomBoxes.Add(box);
            RunRefinePass(true);
        }

        /// <summary>
        /// A refine pass of the stand-in: nothing to refine (the stock is kept as given), so it
        /// reports start, full progress and completion and asks for a redraw.
        /// </summary>
        private void RunRefinePass(bool manual)
        {
            if (!HasStock)
            {
                return;
            }
            RefineStarted?.Invoke(this, new VerifierRefineStartedEventArgs(manual));
            RefineProgress?.Invoke(this, new VerifierRefineProgressEventArgs(1.0f));
            RefineCompleted?.Invoke(this, new VerifierRefineCompletedEventArgs());
            RefineRedrawNeeded?.Invoke(this, new RefineRedrawNeededEventArgs());
        }

        private static bool IsFinite(Vectorf v)
        {
            return !float.IsNaN(v.X) && !float.IsInfinity(v.X) && !float.IsNaN(v.Y) && !float.IsInfinity(v.Y)
                && !float.IsNaN(v.Z) && !float.IsInfinity(v.Z);
        }
    }
}
