/*
 * Represents one simulated stock as a list of StockNode chunks. Index 0 holds the node passed to
 * the constructor, and RemoveChunk only ever clears that node's stock, never drops it from the
 * list. Further chunks come from cut-off detection in UpdateChunks or from loading a bookmark, and
 * each takes its settings, tag, target and collision pairs from the first chunk. Most operations
 * take the simulation lock and loop over every chunk. UpdateState publishes an immutable snapshot
 * under a separate lock for readers on other threads. Target and colour changes clear flags that
 * the next Triangulate uses to reapply the colour scheme.
 */
using MeldeRix.CNCSim;
using MeldeRix.Graphics;
using MeldeRix.Simulations.Caching;
using MeldeRix.STD;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StockNode = MeldeRix.CNCSim.StockNode;
using SimulatorOptions = MeldeRix.Simulations.Caching.SimulatorOptions;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// This class holds all information about a stock that is part of the internal simulation on the kinematic.
    /// </summary>
    public class MachineSimulationStock : Stock, IBookmarkSupportingStock, IRedrawRequiredNotifier, IDisposable, IThreadSafeStateProvider<MachineSimulationStockState>
    {
        /// <summary>
        /// Set once by Dispose(bool) so that a second call does nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Last published snapshot; it is swapped for a new instance rather than modified, and
        /// stays null until the first UpdateState.
        /// </summary>
        private MachineSimulationStockState state;
        private readonly Simulator simulator;
        private readonly SimulatorOptions options;
        /// <summary>
        /// Position 0 is the original node. Many getters read only this first chunk, and
        /// ApplySettingsToNewChunk copies its configuration onto each added chunk.
        /// </summary>
        private List<StockNode> m_chunks;
        /// <summary>
        /// Scheme last applied by UpdateColorScheme, compared by Equals to detect a change.
        /// </summary>
        private SimStreamColorScheme m_currentColorScheme;
        /// <summary>
        /// Cleared by InvalidateColorScheme; a false value makes the next UpdateColorScheme
        /// recolour every chunk.
        /// </summary>
        private bool m_isColorSchemeValid;
        /// <summary>
        /// Cleared by UpdateTarget and set again by UpdateColorScheme, so a new target forces one
        /// recolouring pass.
        /// </summary>
        private bool m_isTargetValidForTriangulation;
        /// <summary>
        /// Guards only the state reference; it is separate from the simulation lock, so GetState
        /// never waits for simulation work.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Tag registered for the original node; it is added to NodeTags under each new chunk's id
        /// too.
        /// </summary>
        private readonly Streaming.Model.MachineTree.Node m_tag;

        /// <summary>
        /// Creates a new machine simulation stock
        /// </summary>
        /// <param name="node">The underlying node structure of the stock.</param>
        /// <param name="index">The index of the stock in the simulation</param>
        /// <param name="simulation">The underlying SimulationObject</param>
        /// <param name="options">The options of the simulator.</param>
        public MachineSimulationStock(StockNode node, int index, MachineSimulation simulation, SimulatorOptions options)
            : base(new StockId(index), simulation)
        {
            simulator = simulation.Simulator;
            this.options = options;
            Name = node.Name;

            // False makes the first UpdateColorScheme treat the target as changed and colour the
            // chunk.
            m_isTargetValidForTriangulation = false; // to force triangulation

            m_chunks = new List<StockNode> { node }; // Initially, there always is one chunk.

            // Looked up by the node id, so the simulation must already hold a tag for this node.
            m_tag = simulation.NodeTags[node.Id];
            // Runs last because it reads m_chunks.First() and its Parent.
            InitializeNodes();
        }

        ~MachineSimulationStock()
        {
            // The finalizer passes false, which only sets the flag; chunks are released only
            // through the public Dispose.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disposes every chunk and nulls the list, so members that read m_chunks
                    // cannot be used after this.
                    DisposeHelper.DisposeAll(m_chunks);
                    m_chunks = null;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose already released the chunks, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes a freshly created chunk behave like the first chunk: same tag, target mesh,
        /// refine, cut-off, sharp-edge and collision-marking settings, stock id, tolerances and
        /// collision pairs.
        /// </summary>
        private void ApplySettingsToNewChunk(StockNode newChunk)
        {
            SimulationImpl.NodeTags.Add(newChunk.Id, m_tag);
            newChunk.SetTarget(m_chunks.First().GetTargetMesh());
            newChunk.AutoRefineOptions.AutoRefineDelay = m_chunks.First().AutoRefineOptions.AutoRefineDelay;
            newChunk.AutoRefineOptions.IsAutoRefineEnabled = m_chunks.First().AutoRefineOptions.IsAutoRefineEnabled;
            newChunk.CutOffHandlingStrategy = m_chunks.First().CutOffHandlingStrategy;
            newChunk.SharpEdgeComputationEnabled = m_chunks.First().SharpEdgeComputationEnabled;
            newChunk.CollisionMarkingEnabled = m_chunks.First().CollisionMarkingEnabled;
            newChunk.CollisionMarkingFlags = m_chunks.First().CollisionMarkingFlags;
            // Only sets a flag; the new chunk is coloured on the next UpdateColorScheme.
            InvalidateColorScheme();
            CNCSimNodeUtils.SetStockId(newChunk, Id);

            // Matches the value InitializeNodes sets on the first chunk.
            newChunk.IsClampingRequired = false;

            // Mirrors each collision pair that contains the first chunk. For example, a pair
            // (first, toolA) adds (newChunk, toolA), and a pair (toolB, first) adds (toolB,
            // newChunk).
            foreach (NodePair nodePair in simulator.GetCollisionPairs())
            {
                if (nodePair.First == m_chunks.First())
                    simulator.AddCollisionGroups(new NodePair(newChunk, nodePair.Second));
                else if (nodePair.Second == m_chunks.First())
                    simulator.AddCollisionGroups(new NodePair(nodePair.First, newChunk));
            }

            // Tolerances are read again from the simulation parameters rather than copied from the
            // first chunk.
            CNCSimNodeUtils.SetStockTolerances(simulator, newChunk, SimulationImpl.SimulationParameters.GetCuttingTolerance(),
                SimulationImpl.SimulationParameters.GetCollisionTolerance());
        }

        /// <summary>
        /// Returns the current snapshot, which is null before UpdateState has run once.
        /// </summary>
        public MachineSimulationStockState GetState()
        {
            lock (stateLock)
            {
                return state;
            }
        }

        public event EventHandler StateUpdated;

        /// <summary>
        /// Builds a new snapshot only when the first chunk's id, the mount flag, emptiness or the
        /// threading matrix differ from the stored one. The snapshot is built outside the lock,
        /// only the reference swap is locked, and StateUpdated is raised after the lock is
        /// released.
        /// </summary>
        public void UpdateState()
        {
            if (state == null ||
                m_chunks.First().Id != state.NodeId ||
                IsMounted != state.IsMounted ||
                IsEmpty != state.IsEmpty ||
                StockToolpathMatrixForThreadingMove != state.StockToolpathMatrixForThreadingMove
                )
            {
                MachineSimulationStockState newState =
                    new MachineSimulationStockState(m_chunks, IsMounted, IsEmpty,
                    StockToolpathMatrixForThreadingMove);
                lock (stateLock)
                {
                    state = newState;
                }
                StateUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Read by InitializeStockMesh to choose the enlarged machining box.
        /// </summary>
        public bool AdditiveToolUsedInSimulation { get; set; }

        public override Meshf Target
        {
            set
            {
                base.Target = value;
                // Pushes the new target into every chunk and the workpiece node, and forces a
                // later recolouring.
                UpdateTarget();
            }
        }

        public override bool IsEmpty
        {
            // True when no chunk has both a valid handle and stock, for example when every chunk
            // has had RemoveStock called.
            get { return !m_chunks.Any(x => x.IsValidHandle && x.IsStockSet); }
        }

        public bool IsMounted
        {
            // Reflects only the first chunk.
            get { return m_chunks.First().IsAttachedToSimulator; }
        }

        public string Name { get; }

        internal IEnumerable<StockNode> Chunks
        {
            get { return m_chunks; }
        }

        internal MachineGeometryNode WorkpieceNode { get; private set; }

        #region IRedrawRequiredNotifier implementation
        public event EventHandler RedrawRequired;

        #endregion

        /// <summary>
        /// The cast throws if the base Simulation is not a MachineSimulation.
        /// </summary>
        public MachineSimulation SimulationImpl => (MachineSimulation)Simulation;

        /// <summary>
        /// Takes the simulation lock before entering edit mode, and does nothing until the
        /// simulation is initialized.
        /// </summary>
        public override void Initialize()
        {
            lock (Simulation.GetSimulationLock())
            {
                using (new ScopedEditMode(SimulationImpl))
                {
                    if (!SimulationImpl.IsInitialized)
                    {
                        return;
                    }

                    InitializeStockMesh();
                    UpdateState();
                }
            }
        }

        /// <summary>
        /// Builds the target from lathe component models. The workpiece entry at position Id among
        /// the tree's WorkpieceNodes decides whether any target is wanted, and ElementAt throws if
        /// there are fewer entries than Id + 1.
        /// </summary>
        public override void InitializeTarget()
        {
            if (!SimulationImpl.IsInitialized)
            {
                return;
            }

            lock (Simulation.GetSimulationLock())
            {
                var machineTreeStocks = Simulation.SimulationData.MachineTree.Root.FindAll<Streaming.Model.MachineTree.WorkpieceNode>();
                var associatedStockId = machineTreeStocks.ElementAt(Id.ToNumber()).AssociatedStockId;
                if (associatedStockId != null && associatedStockId == "noMesh")
                {
                    return;
                }

                // An empty component list still assigns an empty mesh, so the setter clears the
                // target on every chunk.
                var componentModels = WorkpieceUtils.GetLatheComponentModels(Simulation.SimulationParameters.GetWorkpieceMeshType());
                if (componentModels.Count == 0)
                {
                    Target = new Meshf(Simulation.SimulationData.Units);
                    return;
                }

                var model = new Meshf(Simulation.SimulationData.Units);
                // Only components present in the kinematics workpiece table are merged; unknown
                // names are skipped without error.
                foreach (var componentModel in componentModels)
                {
                    if (Simulation.SimulationData.Kinematics.Workpieces.ContainsKey(componentModel))
                    {
                        var meshData = Simulation.SimulationData.Kinematics.Workpieces[componentModel];
                        model.AddMesh(meshData);
                    }
                }

                Target = model;
                if (Target != null && Target.TriangleCount > 0)
                {
                    using (new ScopedEditMode(SimulationImpl))
                    {
                        WorkpieceNode.SetMeshes(new[] { Target });
                    }
                }
            }
        }

        /// <summary>
        /// A null box zooms every chunk out one step; otherwise every chunk zooms into the given
        /// box.
        /// </summary>
        public override void Zoom(BoundingBoxf bbox)
        {
            lock (Simulation.GetSimulationLock())
            {
                foreach (var chunk in m_chunks)
                {
                    if (bbox == null)
                    {
                        chunk.DecreaseZoom();
                    }
                    else
                    {
                        chunk.IncreaseZoom(bbox);
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates all chunk meshes at the given tolerance. The first exported mesh becomes
        /// the accumulator, and the others are appended to it.
        /// </summary>
        public override Meshf GetMesh(float tolerance)
        {
            lock (Simulation.GetSimulationLock())
            {
                Meshf exportMesh = null;
                foreach (var chunk in m_chunks)
                {
                    Meshf chunkMesh = chunk.ExportMesh(tolerance);
                    if (exportMesh == null)
                    {
                        exportMesh = chunkMesh;
                    }
                    else
                    {
                        exportMesh.AddMesh(chunkMesh);
                    }
                }

                if (exportMesh == null)
                {
                    return null;
                }
                // The result is moved by the default stock position, so it is not in the chunks'
                // local coordinates.
                var transformationMatrix = Simulation.SimulationData.DefaultStockPosition.Cast();
                exportMesh.Transform(transformationMatrix);
                return exportMesh;
            }
        }

        /// <summary>
        /// Splits off cut-off pieces, drops the pieces chosen by the points and action, and merges
        /// what remains back into the first chunk. Delete drops chunks touched by any point; Keep
        /// drops chunks touched by none.
        /// </summary>
        public override void HandleTouchingChunks(IEnumerable<Vectorf> points, float tolerance, bool globalCoordinates, TouchingChunkAction action)
        {
            lock (Simulation.GetSimulationLock())
            {
                if (!SimulationImpl.IsInitialized)
                {
                    return;
                }

                // A mesh of the stock from before the split, captured only when there is one
                // chunk, so an unchanged split can be undone.
                Meshf correctMesh = null;
                var defaultChunk = m_chunks.First();
                if (m_chunks.Count == 1)
                {
                    correctMesh = defaultChunk.ExportMesh();
                }
                // May append new chunks through Simulator_NodeCreated, so it must run before the
                // classification loop.
                UpdateChunks();

                // Despite its name, this list holds the chunks to remove.
                var untouchedChunks = new List<StockNode>();

                // unfortunately not all containers support modifying while enumerating e.g. ToArray
                foreach (StockNode chunk in m_chunks.ToArray())
                {
                    // Each point is tested against each chunk until one touches.
                    bool isAnyPointTouchingChunk = points.Any(point => IsPointTouchingChunk(point, chunk, tolerance, globalCoordinates));
                    if ((isAnyPointTouchingChunk && action == TouchingChunkAction.Delete)
                        || (!isAnyPointTouchingChunk && action == TouchingChunkAction.Keep))
                    {
                        untouchedChunks.Add(chunk);
                    }
                }

                // create one mergedMesh out of all remaining chunks
                if (untouchedChunks.Count > 0)
                {
                    // If the first chunk is in the list, RemoveChunk only clears its stock, and
                    // its export below is then skipped if it yields null.
                    foreach (StockNode untouchedChunk in untouchedChunks)
                        RemoveChunk(untouchedChunk);

                    var mergedMesh = new Meshf(Simulation.SimulationData.Units);
                    // Example: after the split the chunks are A (first), B and C, and a Delete
                    // point touches B. B is removed, then A and C are merged, C is removed, and A
                    // receives the merged mesh.
                    foreach (StockNode chunk in m_chunks.ToArray())
                    {
                        var curMesh = chunk.ExportMesh();
                        if (curMesh != null)
                        {
                            mergedMesh.AddMesh(curMesh);
                        }

                        // don't want to remove the first chunk, since it is referenced by many objects!
                        if (defaultChunk != chunk)
                        {
                            RemoveChunk(chunk);
                        }
                    }

                    // An empty merge leaves the first chunk as it is.
                    if (mergedMesh.PointCount > 0)
                    {
                        var importOptions = new StockMeshImportOptions
                        {
                            Tolerance = Simulation.SimulationParameters.GetToolMeshProfileTolerance()
                        };
                        defaultChunk.SetStockMesh(mergedMesh, importOptions);
                    }
                }
                else if (m_chunks.Count > 1 && correctMesh != null)
                {
                    foreach (StockNode chunk in m_chunks.ToArray())
                        RemoveChunk(chunk);

                    var importOptions = new StockMeshImportOptions
                    {
                        Tolerance = Simulation.SimulationParameters.GetToolMeshProfileTolerance()
                    };
                    defaultChunk.SetStockMesh(correctMesh, importOptions);
                }
            }
        }

        /// <summary>
        /// Saves each chunk's stock in list order. Chunks without stock give None, so positions
        /// stay aligned with the chunks.
        /// </summary>
        public IOptional<IStockBookmark> CreateBookmark()
        {
            lock (Simulation.GetSimulationLock())
            {
                var chunkData = new List<Optional<byte[]>>();

                foreach (var chunk in m_chunks)
                {
                    var data = Optional.None<byte[]>();
                    if (chunk.IsStockSet)
                    {
                        var stockStream = new MemoryStream();
                        chunk.SaveStockBinary(stockStream);
                        data = stockStream.ToArray();
                    }

                    chunkData.Add(data);
                }

                return Optional.Some((IStockBookmark)new MachineStockBookmark(chunkData));
            }
        }

        /// <summary>
        /// A None bookmark does nothing, and a bookmark of another concrete type fails the cast.
        /// Example: with 4 chunks and a 2-entry bookmark, the last two chunks are removed and
        /// entries 0 and 1 are loaded into chunks 0 and 1.
        /// </summary>
        public void LoadFromBookmark(IOptional<IStockBookmark> stockBookmark)
        {
            lock (Simulation.GetSimulationLock())
            {
                if (stockBookmark.HasValue)
                {
                    var machineBookmark = (MachineStockBookmark)stockBookmark.Value;
                    var wantedChunkCount = machineBookmark.ChunkVerifierData.Count();

                    while (m_chunks.Count > wantedChunkCount)
                    {
                        RemoveChunk(m_chunks.Last());
                    }

                    for (int i = 0; i < wantedChunkCount; i++)
                    {
                        var chunkData = machineBookmark.ChunkVerifierData.ElementAt(i);
                        // Data is loaded into an existing chunk at that position, or else into a
                        // new chunk appended to the list.
                        if (chunkData.HasValue)
                        {
                            var stockStream = new MemoryStream(chunkData.Value);

                            if (i < m_chunks.Count)
                            {
                                m_chunks[i].SetStockBinary(stockStream);
                            }
                            else
                            {
                                CreateChunkFromStream(stockStream);
                            }
                        }
                        else if (i == 0)
                        {
                            m_chunks[i].RemoveStock();
                        }
                    }

                    // Reapplies the current target to the loaded chunks and forces recolouring.
                    UpdateTarget();
                    InvalidateColorScheme();
                }
            }
        }

        public override void Triangulate()
        {
            lock (Simulation.GetSimulationLock())
            {
                if (!SimulationImpl.IsInitialized)
                {
                    return;
                }

                // A quality of zero skips tessellation, but a redraw is still requested.
                int triangulationQuality = Simulation.GetTriangulationQuality(TriangulationFrameCacheMode.Disabled);

                if (triangulationQuality != 0)
                {
                    // Writes to the shared simulator options, so it affects every consumer of
                    // these options, not only this stock.
                    options.StockMeshQualityRefreshDelay = TimeSpan.Zero; // deactivate automatic responsive triangulation while triangulation is running
                    options.StockMeshQualityDuringSimulation = triangulationQuality;
                    // Colours are applied before tessellation is forced, so the new triangles
                    // carry the current scheme.
                    UpdateColorScheme();
                    foreach (var chunk in m_chunks)
                    {
                        chunk.ForceTessellation(false);
                    }
                }

                RaiseRedrawRequired();
            }
        }

        /// <summary>
        /// The first chunk that reports a valid surface point decides the result. A tool id of -1
        /// means no tool is attached; otherwise the first tool job with a target stock id supplies
        /// ToolId.
        /// </summary>
        public override Optional<StockSurfaceInfo> TryGetSurfaceInfoAt(Point3d<float> point)
        {
            lock (Simulation.GetSimulationLock())
            {
                foreach (var chunk in m_chunks)
                {
                    var surfacePointInfo = chunk.GetSurfacePointInfo(point);
                    if (!surfacePointInfo.isValid)
                        continue;

                    var stockSurfaceInfo = new StockSurfaceInfo
                    {
                        Collision = surfacePointInfo.isColliding,
                        Deviation = surfacePointInfo.deviation
                    };
                    if (surfacePointInfo.simulationToolId != -1)
                    {
                        foreach (var toolJob in Simulation.SimulationData.MachineOperations[surfacePointInfo.simulationToolId].Tools.Values)
                        {
                            if (toolJob.TargetStockId.HasValue)
                            {
                                stockSurfaceInfo.ToolId = Optional.Some(toolJob.Tool.ToolId);
                                break;
                            }
                        }
                    }

                    return Optional.Some(stockSurfaceInfo);
                }
                return Optional.None<StockSurfaceInfo>();
            }
        }

        /// <summary>
        /// Only tries the lock, so it never blocks. It returns null when the lock is held elsewhere
        /// or no bounding box was accumulated.
        /// </summary>
        protected override Vectorf CalculateInitialMeshCenter()
        {
            using (var tryLock = new AutoLockTry(Simulation.GetSimulationLock()))
            {
                if (tryLock.LockAcquired)
                {
                    BoundingBoxCalculator bb = new BoundingBoxCalculator();
                    foreach (StockNode chunk in m_chunks)
                    {
                        bb.Add(chunk.GetLocalBoundingBox());
                    }
                    if (bb.BoundingBox != null)
                    {
                        return bb.BoundingBox.Center;
                    }
                }
            }
            return null;
        }

        public float Precision
        {
            // Taken from the first chunk only.
            get { return m_chunks.First().Precision; }
        }

        /// <summary>
        /// The threshold for detecting a gouge.
        /// </summary>
        public float GougeThreshold
        {
            get
            {
                return m_chunks.First().GougeThreshold;
            }
            set
            {
                foreach (var node in m_chunks)
                {
                    node.GougeThreshold = value;
                }
            }
        }

        /// <summary>
        /// The threshold for detecting an excess.
        /// </summary>
        public float ExcessThreshold
        {
            get
            {
                return m_chunks.First().ExcessThreshold;
            }
            set
            {
                foreach (var node in m_chunks)
                {
                    node.ExcessThreshold = value;
                }
            }
        }

        /// <summary>
        /// Gets a dictionary where the key is the index of the chunk and the value the GougeReports.
        /// </summary>
        /// <returns>Returns a dictionary where the key is the index of the chunk and the value the GougeReports.</returns>
        public Dictionary<int, List<GougeReport>> GetGougeList()
        {
            // Keys are chunk positions, and chunks without stock are skipped, so keys can have
            // gaps such as {0, 2}.
            Dictionary<int, List<GougeReport>> chunkList = new Dictionary<int, List<GougeReport>>();

            for (int i = 0; i < m_chunks.Count; i++)
            {
                if (m_chunks[i].IsStockSet)
                {
                    chunkList.Add(i, m_chunks[i].GetGougeList());
                }
            }

            return chunkList;
        }
        /// <summary>
        /// Gets a dictionary where the key is the index of the chunk and the value the GougeReports list.
        /// </summary>
        /// <returns>Returns a dictionary where the key is the index of the chunk and the value the GougeReports.</returns>
        public Dictionary<int, List<GougeReport>> GetExcessList()
        {
            // Same keying as GetGougeList, but with each chunk's excess reports.
            Dictionary<int, List<GougeReport>> chunkList = new Dictionary<int, List<GougeReport>>();

            for (int i = 0; i < m_chunks.Count; i++)
            {
                if (m_chunks[i].IsStockSet)
                {
                    chunkList.Add(i, m_chunks[i].GetExcessList());
                }
            }

            return chunkList;
        }

        private void RaiseRedrawRequired()
        {
            RedrawRequired?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes all but the first chunk from the end, then reloads the initial mesh. If that
        /// mesh is missing or empty, the first chunk keeps its current stock.
        /// </summary>
        public void ResetStock()
        {
            lock (Simulation.GetSimulationLock())
            {
                using (new ScopedEditMode(SimulationImpl))
                {
                    while (m_chunks.Count > 1)
                    {
                        RemoveChunk(m_chunks.Last());
                    }
                    InitializeStockMesh();
                }
            }
        }

        /// <summary>
        /// Only marks the scheme stale; recolouring happens in the next UpdateColorScheme, which
        /// Triangulate calls.
        /// </summary>
        public void InvalidateColorScheme()
        {
            m_isColorSchemeValid = false;
        }

        /// <summary>
        /// Loads the machine tree's stock mesh at position Id into the first chunk. The tree is
        /// read before the lock is taken, and a null or triangle-less mesh leaves the chunk
        /// unchanged.
        /// </summary>
        private void InitializeStockMesh()
        {
            var initialMesh = Simulation.SimulationData.MachineTree.Root.FindAll<Streaming.Model.MachineTree.StockNode>()
                .ElementAt(Id.ToNumber())
                .Mesh.Value;

            // If we can't initialize the mesh then just return early
            if (initialMesh == null || initialMesh.TriangleCount == 0)
            {
                return;
            }
            lock (Simulation.GetSimulationLock())
            {
                using (new ScopedEditMode(SimulationImpl))
                {
                    var chunk = m_chunks.First();
                    // Precision is derived from the mesh's bounding box and the configured sample
                    // count.
                    chunk.SetPrecisionFromBoundingBox(initialMesh.BoundingBox, Simulation.SimulationParameters.GetNumSamples(true));
                    if (AdditiveToolUsedInSimulation)
                    {
                        // Extend the machining box upwards to enable torus mills to perform additive work
                        BoundingBoxf machiningBox = new BoundingBoxf(initialMesh.BoundingBox.LowerLeft, initialMesh.BoundingBox.UpperRight);
                        // Grows the box by its own diagonal before the upward extension.
                        machiningBox.Inflate(machiningBox.Diagonal);
                        var maxDelta = Math.Max(machiningBox.DeltaX, Math.Max(machiningBox.DeltaY, machiningBox.DeltaZ));

                        // Raise the upper bound by the maximum dimension so we can cut tori that sit above the stock
                        machiningBox.UpperRight.Z += maxDelta;
                        chunk.SetStockMesh(initialMesh, machiningBox);
                    }
                    else
                    {
                        chunk.SetStockMesh(initialMesh, Simulation.SimulationParameters.GetToolMeshProfileTolerance());
                    }
                    CNCSimNodeUtils.SetStockTolerances(simulator, chunk, Simulation.SimulationParameters.GetCuttingTolerance(),
                        Simulation.SimulationParameters.GetCollisionTolerance());
                }
            }
        }

        /// <summary>
        /// Configures the first chunk once at construction and finds the workpiece geometry node
        /// under its parent. It throws if that node is absent.
        /// </summary>
        private void InitializeNodes()
        {
            var chunk = m_chunks.First();
            chunk.SharpEdgeComputationEnabled = true;
            chunk.CutOffHandlingStrategy = new CutOffHandlingStrategy(CutOffHandlingStrategyType.RefineStockOnSplit);
            chunk.CollisionMarkingEnabled = true;
            chunk.CollisionMarkingColor = Simulation.SimulationParameters.GetCollisionColor();
            chunk.CollisionMarkingFlags = CollisionMarkingFlags.SimulationTool;
            // Hides the target on the chunk.
            chunk.TargetDisplayInfo.Visibility = false;

            chunk.IsClampingRequired = false;

            if (Simulation.SimulationParameters.IsAdaptiveQualityBackgroundEnabled() ||
                Simulation.SimulationParameters.IsAdaptiveQualityOnZoomEnabled())
            {
                chunk.AutoRefineOptions.IsAutoRefineEnabled = true;
                // The delay is truncated to whole milliseconds, for example 1.5 s becomes 1500.
                chunk.AutoRefineOptions.AutoRefineDelay = (int)Simulation.SimulationParameters.GetAdaptiveQualityDelay().TotalMilliseconds;
            }

            CNCSimNodeUtils.SetStockTolerances(simulator, chunk, Simulation.SimulationParameters.GetCuttingTolerance(),
                Simulation.SimulationParameters.GetCollisionTolerance());

            MachineItemNode root = m_chunks.First().Parent;
            WorkpieceNode = root.FindFirstBelow<MachineGeometryNode>(SubtreeSearchType.FromRoot, CNCSimNodeUtils.IsWorkpieceNode)
                ?? throw new InvalidOperationException("Workpiece node not found in machine!");
        }

        /// <summary>
        /// Points in global coordinates are moved into the chunk's local frame through the inverse
        /// global matrix first.
        /// </summary>
        private bool IsPointTouchingChunk(Vectorf point, StockNode stockNode, float tolerance, bool globalCoordinates)
        {
            if (globalCoordinates)
            {
                point = point.TransformedPoint(stockNode.GlobalMatrix.Inverted());
            }

            // Doubles the larger of the two values; for example, tolerance 0.01 and active
            // precision 0.05 give 0.1.
            float precision = Math.Max(tolerance, stockNode.ActivePrecision) * 2.0f;
            return stockNode.IsPointTouching(point, precision);
        }

        /// <summary>
        /// A null or triangle-less target clears the target on every chunk and empties the
        /// workpiece node.
        /// </summary>
        private void UpdateTarget()
        {
            lock (Simulation.GetSimulationLock())
            {
                foreach (StockNode chunk in m_chunks)
                {
                    if (Target != null && Target.TriangleCount > 0)
                    {
                        chunk.SetTarget(Target);
                        WorkpieceNode.SetMeshes(new[] { Target });
                    }
                    else
                    {
                        chunk.SetTarget(null);
                        WorkpieceNode.SetMeshes(Enumerable.Empty<ReadonlyMeshf>());
                    }
                }

                // Makes the next UpdateColorScheme recolour because the target changed.
                m_isTargetValidForTriangulation = false;
            }
        }

        private void UpdateColorScheme()
        {
            SimStreamColorScheme newColorScheme = Simulation.SimulationParameters.GetStockColorScheme();
            // A null scheme leaves every flag untouched, so a pending recolouring stays pending.
            if (newColorScheme != null)
            {
                // On the first call the stored scheme is null, so the scheme counts as changed
                // whenever Equals(null) is false.
                bool schemeChanged = !newColorScheme.Equals(m_currentColorScheme);
                m_currentColorScheme = newColorScheme;
                bool targetChanged = !m_isTargetValidForTriangulation;
                m_isTargetValidForTriangulation = true;

                if (targetChanged || schemeChanged || !m_isColorSchemeValid)
                {
                    m_isColorSchemeValid = true;
                    foreach (StockNode node in Chunks)
                    {
                        CNCSimNodeUtils.SetColorScheme(node, Simulation.SimulationParameters, Simulation.Operations);
                    }
                }
            }
        }

        private void UpdateChunks()
        {
            lock (Simulation.GetSimulationLock())
            {
                // The handler is attached only for the duration of cut-off detection, so only
                // nodes created by that check are adopted as chunks.
                simulator.NodeCreated += Simulator_NodeCreated;

                simulator.CheckForCutOff(m_chunks);

                simulator.NodeCreated -= Simulator_NodeCreated;
            }
        }

        /// <summary>
        /// The first chunk only loses its stock and stays in the list. Other chunks are removed
        /// from the simulator, the list and the tag map.
        /// </summary>
        private void RemoveChunk(StockNode stockNode)
        {
            lock (Simulation.GetSimulationLock())
            {
                if (m_chunks.First() == stockNode)
                {
                    stockNode.RemoveStock();
                    return;
                }
                simulator.RemoveNode(stockNode);
                m_chunks.Remove(stockNode);
                SimulationImpl.NodeTags.Remove(stockNode.Id);
            }
        }

        /// <summary>
        /// Creates a chunk under the first chunk's parent, loads its stock from the stream, then
        /// copies the first chunk's settings onto it.
        /// </summary>
        private void CreateChunkFromStream(Stream stream)
        {
            lock (Simulation.GetSimulationLock())
            {
                using (new ScopedEditMode(SimulationImpl))
                {
                    var newNode = simulator.NodeFactory.CreateStockNode();
                    newNode.Name = m_chunks.First().Name + "_chunk";
                    newNode.Parent = m_chunks.First().Parent;
                    newNode.SetStockBinary(stream);

                    // Appended before ApplySettingsToNewChunk, which still reads its settings from
                    // m_chunks.First().
                    m_chunks.Add(newNode);
                    ApplySettingsToNewChunk(newNode);
                }
            }
        }

        /// <summary>
        /// Nodes that are not StockNodes are ignored; settings are applied before the node joins
        /// the list.
        /// </summary>
        private void Simulator_NodeCreated(object sender, SimulatorEventArgs e)
        {
            if (simulator.GetNodeById(e.NodeId) is StockNode newNode)
            {
                ApplySettingsToNewChunk(newNode);
                m_chunks.Add(newNode);
            }
        }

        /// <summary>
        /// Sets the id on every chunk currently in the list.
        /// </summary>
        public void SetColorId(int id)
        {
            foreach (var chunk in m_chunks)
            {
                chunk.CustomId = id;
            }
        }
    }
}
