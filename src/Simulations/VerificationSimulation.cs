/*
 * Verifies material removal on one or more stocks as a simulation steps through operations and
 * moves. On each step, InternalNextStep loads the next operation's tool parts into the
 * MultiVerifier when the tool changes. It then gets from/to frames through the frame calculator
 * and frame cache and buffers one cut per stock: batched linear moves, split arcs, threading,
 * block drills and wire holders. Flush sends the batched moves, simulates the buffered cuts and
 * turns merged results into collision and proximity reports grouped by move id. Tool-part counts
 * per operation give the index of the active tool in the verifier's tool list, and a flag-keyed
 * cache stops tool behaviour being re-sent. Cutoff and clamp checks run after a flush when a move
 * asks for them; they delete, move or clear stock chunks.
 */
using MeldeRix.AbstractRendering;
using MeldeRix.Exceptions;
using MeldeRix.ExperimentalMoves;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using MeldeRix.Util.Profiling;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MeldeRix.Simulations
{
    public class VerificationSimulation : CollisionCheckingSimulation, IBookmarkSupportingSimulation
    {
        /// <summary>
        /// Guards the managed cleanup in Dispose(bool) so it runs once; base.Dispose is still
        /// called on every call.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Position in the verifier's tool list of the first part of the current tool. Block-drill
        /// and wire-holder parts are addressed as offsets from it. Recomputed from
        /// m_operationAddedToolCount on every tool change.
        /// </summary>
        private int m_currentToolIndex;
        /// <summary>
        /// Both stopwatches only run while ShowDebugUi is set, and OnSimulationStarting resets
        /// them. They add up time across calls and are read through the Ellapsed properties.
        /// </summary>
        private readonly Stopwatch bufferCutsSimWatch = new();
        private readonly Stopwatch bufferMovesSimWatch = new();

        /// <summary>
        /// Set whenever a cut has been buffered since the last Flush. Flush simulates buffered cuts
        /// and reads results only when it is true, then clears it.
        /// </summary>
        private bool m_bufferedMoves;

        /// <summary>
        /// Handed to the SimStreamAbstractRenderer created for each stock in CreateStock.
        /// </summary>
        private readonly IVertexDataConverter m_vertexDataConverter;

        /// <summary>
        /// Null before the first tool is loaded, after a reset, and while an operation without a
        /// tool is active. InternalNextStep compares its ToolId with the next operation's tool to
        /// detect a tool change.
        /// </summary>
        private ToolWithMetaData m_currentTool;
        /// <summary>
        /// Indexed by operation index: the number of tool parts added to the verifier when that
        /// operation's tool was loaded, or 0 for padded operations. For example, a mill tool adds
        /// 1, a wire with a lower holder adds 3, and a block drill with 4 drills adds 5.
        /// </summary>
        private readonly List<int> m_operationAddedToolCount = new();

        private BookmarkRegister m_bookmarkRegister;
        /// <summary>
        /// True when OldWayThreading is off and true thread cutting is on. Threading moves then use
        /// BufferThreadMove with rotary angles instead of BufferedThreadCut with pitch and offset.
        /// Recomputed at initialization and pushed to the calculator and the cache.
        /// </summary>
        private bool m_newThreadingApi;
        /// <summary>
        /// The calculator supplies a walk per operation and move. The cache turns a walk plus a
        /// step into frames for a given tool part. Both are built with the threading flag, so it
        /// must be computed first.
        /// </summary>
        private readonly VerifyMoveFrameCalculator m_frameCalculator;
        private readonly VerifyMoveFrameCache m_frameCache;

        public MultiVerifier Verifier { get; private set; }

        /// <summary>
        /// Forwards to the MultiVerifier's verifier for the given component.
        /// </summary>
        public WelrivikVerification this[LatheComponents idx] => Verifier[idx];

        /// <summary>
        /// Pending linear moves per stock while BatchBufferMoves is on. InternalBufferedCutBatched
        /// fills it, and SendBufferLinearMoves hands each list to the verifier and empties it.
        /// </summary>
        Dictionary<LatheComponents, List<LinearMove>> linearMoves = new Dictionary<LatheComponents, List<LinearMove>>();

        /// <summary>
        /// Key is (undercut checked, forced collision check, behind checked), as built in
        /// UpdateToolbehaviour. It is cleared on settings changes and in ResetVerifier, so the next
        /// update sends a fresh behaviour.
        /// </summary>
        private readonly ObjectCache<VerifierToolBehavior, (bool, bool, bool)> toolBehaviorCache = new ObjectCache<VerifierToolBehavior, (bool, bool, bool)>();

        /// <summary>
        /// The bookmark register and the threading flag are set up before the frame calculator and
        /// cache, because both take the flag. CreateEngine runs last and creates the MultiVerifier
        /// that later methods rely on.
        /// </summary>
        public VerificationSimulation(DataProvider simData, ISimStreamParameterAdapter simParams, IExpensiveComputationHandler expCompHandler, INativeVerifyMoveFunctions nativeVerifyMoveFunctions, IVertexDataConverter vertexDataConverter)
            : base(simData, simParams, expCompHandler, SimulationType.Verify, nativeVerifyMoveFunctions)
        {
            m_bufferedMoves = false;
            m_vertexDataConverter = vertexDataConverter;
            m_bookmarkRegister = new BookmarkRegister(this);
            m_newThreadingApi = (!UbvsIniParams.OldWayThreading && SimulationParameters.GetTrueThreadCutting());

            m_frameCalculator = new VerifyMoveFrameCalculator(new VerifyMoveFrameCalculator.AdapterToVerifyOperations(Operations, ExceptionHandler.GlobalInstance, nativeVerifyMoveFunctions, m_newThreadingApi));
            m_frameCache = new VerifyMoveFrameCache(nativeVerifyMoveFunctions, m_newThreadingApi);

            SimulationData.Settings.SimulationSettingsChanged += Settings_SimulationSettingsChanged;
            CreateEngine();
        }

        /// <summary>
        /// Runs the disposal path with disposing false, so the event, engine and calculator cleanup
        /// is skipped and only the flag and base disposal run.
        /// </summary>
        ~VerificationSimulation()
        {
            Dispose(false);
        }

        /// <summary>
        /// With disposing true, unhooks the settings event, then destroys the engine. That resets
        /// every component's verifier and disposes the MultiVerifier. The frame calculator is
        /// disposed afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    SimulationData.Settings.SimulationSettingsChanged -= Settings_SimulationSettingsChanged;
                    DestroyEngine();

                    m_frameCalculator.Dispose();
                    m_bookmarkRegister = null;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Settings may change what SimulationParameters returns for a tool behaviour, so the cache
        /// is cleared to force the next UpdateToolbehaviour to re-send it.
        /// </summary>
        private void Settings_SimulationSettingsChanged(object sender, EventArgs e)
        {
            toolBehaviorCache.Clear();
        }

        /// <summary>
        /// The base flush and the pending linear-move batches are pushed first, so they are
        /// included in the buffered-cut simulation below.
        /// </summary>
        public override void Flush()
        {
            base.Flush();
            SendBufferLinearMoves();

            if (m_bufferedMoves)
            {
                if (UbvsIniParams.ShowDebugUi)
                {
                    bufferCutsSimWatch.Start();
                }

                // On the GPU path the simulation runs inside an expensive-computation area tagged
                // as a GPU buffered cut.
                if (useGPUSimulation)
                {
                    using (ExpensiveComputationHandler.EnterExpensiveArea(false, ExpensiveComputationJobType.GPUSimBufferedCut, this))
                    {
                        Verifier.SimulateBufferedCutsIfHasStock();
                    }
                }
                else
                {
                    Verifier.SimulateBufferedCutsIfHasStock();
                }

                if (UbvsIniParams.ShowDebugUi)
                {
                    bufferCutsSimWatch.Stop();
                }

                // Cleared before the results are read, so a failure while reporting does not make
                // the next Flush simulate again.
                m_bufferedMoves = false;

                // Non-OK results are folded together with Merge while their MoveId stays the same,
                // and each finished group is reported once. OK entries are skipped and do not
                // break a group. For example, results for ids 3.0 (bit 1), 3.0 OK, 3.0 (bit 8) and
                // 5.0 (bit 2) give one report at 3.0 and one at 5.0.
                var results = Verifier.GetBufferedVerificationResults();

                if (results != null)
                {
                    MergedBufferedResult mergedResult = null;

                    for (int i = 0; i < results.Count; i++)
                    {
                        MergedBufferedResult result = results[i];

                        if (result.MergedResult != VerificationResult.VERIFY_MERGED_BUFFERED_RESULT_OK)
                        {
                            // A new MoveId closes the previous group, which is reported before the
                            // new one starts.
                            if (mergedResult != null && mergedResult.MoveId != result.MoveId)
                            {
                                ReportCollision(mergedResult);
                                mergedResult = null;
                            }

                            if (mergedResult == null)
                            {
                                mergedResult = result;
                            }
                            else
                            {
                                mergedResult.Merge(result);
                            }
                        }
                    }

                    // The last open group has no later id to close it, so it is reported here.
                    if (mergedResult != null)
                    {
                        ReportCollision(mergedResult);
                    }
                }
            }
        }

        /// <summary>
        /// Re-applies tolerances and display settings to every verifier instance, then re-applies
        /// the current tool's behaviour without a forced collision check. The behaviour is only
        /// sent if that flag combination is not cached.
        /// </summary>
        public override void OnSimulationStarting()
        {
            base.OnSimulationStarting();

            if (UbvsIniParams.ShowDebugUi)
            {
                bufferCutsSimWatch.Reset();
                bufferMovesSimWatch.Reset();
            }

            // Profiler and render timing are reset on every start, not only in debug mode.
            InstalledProfiler.GetInstance().Reset();

            renderSimWatch.Reset();

            foreach (WelrivikVerification verifier in Verifier.AllInstances)
            {
                UpdateParameters(verifier);
            }

            UpdateToolbehaviour(m_currentTool, false);
        }

        /// <summary>
        /// Looks only at the first verify operation. The Count check means FirstOrDefault returns
        /// an element there.
        /// </summary>
        public bool FirstOperationIsWire()
        {
            if (SimulationData.VerifyOperations.Count > 0)
            {
                var firstOp = SimulationData.VerifyOperations.FirstOrDefault();
                if (firstOp.Tool != null)
                {
                    if (firstOp.Tool.Value.Type == UBVSToolType.Wire)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any verify operation uses a block-drill tool; false for an empty list.
        /// </summary>
        public bool OperationsContainsDrillBlockTools()
        {
            foreach (var verifyOperation in SimulationData.VerifyOperations)
            {
                if (verifyOperation.Tool != null)
                {
                    if (verifyOperation.Tool.Value.Type == UBVSToolType.BlockDrill)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Under the simulation lock, chooses between ending and stopping. If all operations are
        /// loaded and the position is the last move, spindle mode goes to automatic and the
        /// verifier is told the simulation ended. Otherwise it is told the simulation stopped and
        /// the stock spindle auto mode is reset.
        /// </summary>
        public override void OnSimulationStopped()
        {
            base.OnSimulationStopped();
            lock (GetSimulationLock())
            {
                if (Operations.IsComplete && CurrentPosition != null && CurrentPosition.Index == Operations.NumMoves - 1)
                {
                    UpdateSpindleMode(null, null);
                    Verifier.OnSimulationEnded();
                }
                else
                {
                    Verifier.OnSimulationStopped();
                    Verifier.ResetStockSpindleAutoMode();
                }
            }
        }

        public override bool IsAffectedByChangedSettings(SettingsCategoryFlags flags)
        {
            // Besides the base categories, backplot, collision checking, verification and
            // procedure settings affect this simulation.
            const SettingsCategoryFlags verificationSettings = SettingsCategoryFlags.Backplot
                | SettingsCategoryFlags.CollisionChecking
                | SettingsCategoryFlags.Verification
                | SettingsCategoryFlags.SimulationProcedure;

            return base.IsAffectedByChangedSettings(flags)
                || (verificationSettings & flags) != 0;
        }

        /// <summary>
        /// Unites the base box with the transformed mesh boxes of kinematic components that are not
        /// workpieces or fixtures. For the Stock box type only stock components are added. For the
        /// Visible type, stocks are left out when stock visibility is Hide.
        /// </summary>
        public override BoundingBoxf GetBoundingBox(SimulationBoundingBoxType bboxType)
        {
            BoundingBoxCalculator boundingBoxCalculator = new BoundingBoxCalculator();

            BoundingBoxf boundingBox = base.GetBoundingBox(bboxType);
            if (boundingBox is not null)
            {
                boundingBoxCalculator.Add(boundingBox);
            }

            foreach (var kin in SimulationData.Kinematics.Items)
            {
                if (kin.IsWorkpiece == false && kin.IsFixture == false
                    && (bboxType != SimulationBoundingBoxType.Stock || kin.IsStock || kin.IsFixture)
                    && (bboxType != SimulationBoundingBoxType.Visible || kin.IsStock == false || SimulationParameters.GetStockVis() != ComponentVisibility.Hide))
                {
                    // Each mesh box is moved by the component's current transform before it is
                    // added, so the result follows machine positions.
                    BoundingBoxf bbf = Util.Extensions.BoundingBoxExtensions.Transformed(kin.Mesh.BoundingBox, GetTransform(kin.Comp));
                    boundingBoxCalculator.Add(bbf);
                }
            }

            return boundingBoxCalculator.BoundingBox;
        }

        public long BufferCutsEllapsedMilliseconds => bufferCutsSimWatch.ElapsedMilliseconds;
        public long BufferMovesEllapsedMilliseconds => bufferMovesSimWatch.ElapsedMilliseconds;


        #region Type-narrowing overloads

        /// <summary>
        /// The stocks are created by CreateStock as VerificationSimulationStock, which lets the
        /// cast succeed for them.
        /// </summary>
        public new IEnumerable<VerificationSimulationStock> Stocks => base.Stocks.Cast<VerificationSimulationStock>();

        public new VerificationSimulationStock GetStock(StockId stockId)
        {
            return (VerificationSimulationStock)base.GetStock(stockId);
        }

        /// <summary>
        /// A null record from the base casts to null without error, so a missing stock gives false
        /// and a null out value.
        /// </summary>
        public bool TryGetStock(StockId stockId, out VerificationSimulationStock stock)
        {
            bool found = base.TryGetStock(stockId, out var record);
            stock = (VerificationSimulationStock)record;
            return found;
        }

        #endregion

        #region IBookmarkSupportingSimulation implementation

        /// <summary>
        /// The explicit interface members return the narrowed stocks and the register made in the
        /// constructor.
        /// </summary>
        IEnumerable<IBookmarkSupportingStock> IBookmarkSupportingSimulation.Stocks => Stocks;

        IBookmarkSupportingStock IBookmarkSupportingSimulation.GetStock(StockId stockId) => GetStock(stockId);

        public IBookmarkRegister BookmarkRegister => m_bookmarkRegister;

        #endregion

        #region Engine management

        /// <summary>
        /// The old MultiVerifier is destroyed and a new one created under the simulation lock, so
        /// no step runs against a half-built engine.
        /// </summary>
        protected override void InternalRecreateEngine()
        {
            base.InternalRecreateEngine();
            lock (GetSimulationLock())
            {
                DestroyEngine();
                CreateEngine();
            }
        }

        /// <summary>
        /// Re-initializes each stock's mesh but keeps its render options and section planes. They
        /// are captured before InitStockMesh and set back afterwards. Tool state is then emptied,
        /// so the next step reloads the tool from scratch.
        /// </summary>
        protected override void InternalResetSimulation()
        {
            base.InternalResetSimulation();
            lock (GetSimulationLock())
            {
                foreach (VerificationSimulationStock stock in Stocks)
                {
                    WelrivikVerification verifier = Verifier[stock.Id.ToLatheComponent()];

                    // Drops the renderer's cached frames so nothing drawn from the old stock
                    // remains.
                    verifier.myAbstractRenderer.ResetFrameCache();

                    var currentRenderOptions = verifier.RenderOptions;

                    var primarySectionPlane = SectionPlaneDefinition.GetPrimarySectionPlaneForLegacyImpl(verifier);
                    var secondarySectionPlane = SectionPlaneDefinition.GetSecondarySectionPlaneForLegacyImpl(verifier);

                    // The stock is marked empty when the kinematics has no mesh for it.
                    // InitStockMesh throws StockTooThinException if the verifier rejects the
                    // mesh's box.
                    stock.SetIsEmpty(!InitStockMesh(stock.Id.ToLatheComponent()));

                    primarySectionPlane.SetPrimarySectionPlaneForLegacyImpl(verifier);
                    secondarySectionPlane.SetSecondarySectionPlaneForLegacyImpl(verifier);

                    verifier.RenderOptions = currentRenderOptions;
                }

                // A null tool makes the next InternalNextStep take the tool-change path. The empty
                // tool list and the cleared counts keep tool indices starting from zero.
                m_currentTool = null;
                Verifier.SetTools(new List<Tool>(), new List<int>());
                m_operationAddedToolCount.Clear();
            }
        }

        #endregion

        /// <summary>
        /// A move cuts only if it has move data and carries neither the NoCollisionChecking nor the
        /// NoCutting flag.
        /// </summary>
        public static bool ShouldCut(VerifyMove toMove)
        {
            return toMove.MoveData.HasValue && (toMove.Flags & MoveFlags.NoCollisionChecking) == 0 && (toMove.Flags & MoveFlags.NoCutting) == 0;
        }

        /// <summary>
        /// Per step: updates spindle mode, handles a tool change, buffers the from→to cut for every
        /// stock with the current tool, then runs cutoff and clamp checks if the target move asks
        /// for them. Cuts are buffered, not simulated here; Flush simulates them.
        /// </summary>
        protected override void InternalNextStep(SimulationPosition currentPos, SimulationPosition nextPos, out Optional<Vectorf> previousToolTipPos, out Optional<Vectorf> toolTipPos)
        {
            base.InternalNextStep(currentPos, nextPos, out previousToolTipPos, out toolTipPos);

            UpdateSpindleMode(currentPos, nextPos);

            VerifyOperation operation = GetOperation(nextPos);
            // A tool change is taken when no tool is loaded, the operation has no tool, or the
            // ToolId differs. Operations without a tool therefore take this path on every step.
            if (m_currentTool == null || !operation.Tool.HasValue || operation.Tool.Value.ToolId != m_currentTool.ToolId)
            {
                // On the CPU path a full Flush simulates and reports the old tool's cuts before
                // tools are added. On the GPU path only the base and linear-move batches are sent;
                // the buffered-cut simulation waits for a Flush when the position is waiting for
                // moves.
                if (!useGPUSimulation)
                {
                    Flush();
                }
                else
                {
                    base.Flush();
                    SendBufferLinearMoves();
                }

                int numToolsAdded;
                ToolWithMetaData tool = null;
                if (operation.Tool.HasValue)
                {
                    tool = operation.Tool.Value;
                    int id = tool.ToolId;
                    //If the tool is a wire, we need to add the holder as well
                    if (tool.Type == UBVSToolType.Wire)
                    {
                        // A wire loads its wire, then the holder as the upper holder, and
                        // optionally the holder again as the lower holder. Later cuts use index
                        // offsets +1 for the upper holder and +2 for the lower, so this order must
                        // match.
                        Verifier.EnableFreeMemoryOnToolChangeOptimization(false);
                        Verifier.AddTool(tool.aTool, id);
                        Verifier.AddTool(tool.HolderTool, id);
                        numToolsAdded = 2;
                        if (tool.UseWireLowerHolder)
                        {
                            Verifier.AddTool(tool.HolderTool, id);
                            numToolsAdded++;
                        }
                    }
                    else if (tool.Type == UBVSToolType.BlockDrill)
                    {
                        // Drills are added in the dictionary's enumeration order, followed by the
                        // holder. Drill k is later cut as m_currentToolIndex + k and the holder as
                        // m_currentToolIndex + count, which relies on the same enumeration order.
                        foreach (var blockDrillTool in tool.BlockDrillTools.Values)
                        {
                            Verifier.AddTool(blockDrillTool.Tool, id);
                        }
                        Verifier.AddTool(tool.BlockDrillHolder, id);
                        numToolsAdded = tool.BlockDrillTools.Count + 1;
                    }
                    else
                    {
                        Verifier.AddTool(tool.aTool, id);
                        numToolsAdded = 1;
                    }

                    // Pads skipped operations with 0 so that the list index equals the operation
                    // index.
                    while (m_operationAddedToolCount.Count < nextPos.OperationIndex)
                    {
                        m_operationAddedToolCount.Add(0);
                    }

                    // time to add some metadata!
                    if (m_operationAddedToolCount.Count <= nextPos.OperationIndex)
                    {
                        m_operationAddedToolCount.Add(numToolsAdded);
                    }

                    // For an additive tool, each stock without an additive mesh is converted once,
                    // using the tool's flute length as the shaft length. A non-additive tool
                    // converts any additive mesh back.
                    if (tool.ToolInfo.IsAdditive)
                    {
                        foreach (var stockId in StockIds)
                        {
                            WelrivikVerification verifier = Verifier[stockId.ToLatheComponent()];
                            if (!verifier.HasAdditiveMesh)
                            {
                                float shaft = (float)tool.aTool.GetFluteLength(); // Shaft is the length of the additive simmesh

                                verifier.AdjustMeshForAdditive(SimulationParameters.GetInitialStockToleranceReadOnly(), shaft);
                            }
                        }
                    }
                    else
                    {
                        foreach (var stockId in StockIds)
                        {
                            WelrivikVerification verifier = Verifier[stockId.ToLatheComponent()];
                            if (verifier.HasAdditiveMesh)
                            {
                                verifier.AdjustBackMeshFromAdditive(SimulationParameters.GetInitialStockToleranceReadOnly());
                            }
                        }
                    }
                }
                // May be null when the operation has no tool; then no cutting happens below.
                m_currentTool = tool;

                // Sums the counts of operations 0..OperationIndex and subtracts the last non-zero
                // count, which gives where the most recently added tool group starts. With counts
                // [1,0,3] at operation 2: sum 4, last non-zero 3, index 1, so the wire is at 1 and
                // its holders at 2 and 3. With [1,0] at operation 1: sum 1, last 1, index 0.
                int toolOffset = 0;
                int previousToolCount = 0;
                foreach (int item in m_operationAddedToolCount.Take(nextPos.OperationIndex + 1))
                {
                    if (item != 0)
                    {
                        previousToolCount = item;
                    }

                    toolOffset += item;
                }

                m_currentToolIndex = toolOffset - previousToolCount;
            }

            // With GPU simulation, buffered cuts are simulated only when the position reports it
            // is waiting for moves.
            if (useGPUSimulation)
            {
                if (nextPos.WaitingForMoves())
                {
                    Flush();
                }
            }

            VerifyMove toMove = GetMove(nextPos);

            if (m_currentTool != null)
            {
                // On the first step there is no previous position, so the from move is the same as
                // the to move.
                if (currentPos == null)
                {
                    currentPos = nextPos;
                }

                VerifyMove fromMove = GetMove(currentPos);

                // Cutting needs data on the from move and a to move that passes ShouldCut.
                if (fromMove.MoveData != null && ShouldCut(toMove))
                {
                    bool isRapidMove = toMove.Flags.HasFlag(MoveFlags.Rapid);
                    bool isWire = m_currentTool.Type == UBVSToolType.Wire;
                    bool isBlockDrill = m_currentTool.Type == UBVSToolType.BlockDrill;
                    bool isCircularMove = toMove.Flags.HasFlag(MoveFlags.Arc);
                    bool isThreadingMove = toMove.Flags.HasFlag(MoveFlags.Threading);

                    // The walk for this operation and move is what the frame cache uses below to
                    // produce frames for every tool part and stock.
                    m_frameCalculator.WaitAndGetSession(nextPos.OperationIndex, nextPos.MoveIndex, out VerifyMoveFrameCalculator.Walk walk);

                    // Sets the tool behaviour before cutting, with the move's ForceCollisionCheck
                    // flag as part of the cache key.
                    UpdateToolbehaviour(m_currentTool, toMove.Flags.HasFlag(MoveFlags.ForceCollisionCheck));

                    // Interpolated indices serve as move ids in the verifier. ReportCollision
                    // turns them back into positions with FromInterpolatedIndex.
                    float fromMoveID = currentPos.InterpolatedIndex;
                    float toMoveID = nextPos.InterpolatedIndex;

                    // Pending batched moves are sent before the operation number changes, so they
                    // are processed under the operation they came from.
                    if (Verifier.Operation != nextPos.OperationIndex)
                    {
                        SendBufferLinearMoves();
                        Verifier.Operation = nextPos.OperationIndex;
                    }

                    // Moves that are not batched set MoveID and RapidMode on the verifier
                    // directly. Batched linear moves carry their own id and rapid flag inside each
                    // LinearMove instead.
                    if (isCircularMove || isThreadingMove || isBlockDrill || isWire || !UbvsIniParams.BatchBufferMoves)
                    {
                        //Flush linear moves currenlty buffered when a cicular move occurs. We need the buffered moves
                        //to complete and process before we can cut arc moves.
                        if (isCircularMove || isThreadingMove)
                        {
                            SendBufferLinearMoves();
                        }

                        Verifier.MoveID = toMoveID;
                        Verifier.RapidMode = isRapidMove;
                    }

                    // The plain tool index. Block-drill and wire-holder branches change it
                    // temporarily and set it back.
                    Verifier.CurrentCutTool = m_currentToolIndex;

                    // An exception for one stock is reported with the operation number and move
                    // index, and the loop carries on with the remaining stocks.
                    foreach (var stock in Stocks)
                    {
                        LatheComponents stockId = stock.Id.ToLatheComponent();
                        VerifyMoveFrameCache.Step step = new(fromMoveID, toMoveID, fromMove, toMove);

                        try
                        {
                            WelrivikVerification verifier = Verifier[stockId];
#nullable enable
                            // isSameMove marks a step inside one interpolated move. It is passed
                            // to the arc data, which gives center, normal, sweep, height change
                            // and radius change for this stock. Only the start frame is needed,
                            // because the arc itself defines the rest of the path.
                            if (isCircularMove)
                            {
                                bool isSameMove = currentPos.MoveIndex == nextPos.MoveIndex;
                                var arcData = toMove.GetArcDataForVerification(stockId, fromMove, isSameMove);
                                Vectorf circleCenter = arcData.Center;
                                Vectorf circlePlaneNormal = arcData.Normal;
                                float sweepAngle = arcData.SweepAngle;

                                m_frameCache.GetNormalFrames(walk, stockId, step, 0, out Frame fromFrame, out Frame _);
                                SplitAndBufferCircularCut(verifier, fromFrame, circleCenter, circlePlaneNormal, sweepAngle, arcData.HeightChange, arcData.RadiusChange);

                                m_bufferedMoves = true;
                            }
                            else if (isThreadingMove)
                            {
                                // The old API cuts with the thread pitch and offset from the
                                // move's ThreadingData. The new one uses the rotary angles of the
                                // from and to moves.
                                m_frameCache.GetThreadingFrames(walk, stockId, step, 0, out var startFrame, out var stopFrame);

                                if (!m_newThreadingApi)
                                {
                                    ThreadingData td = toMove.MoveData.Value.ThreadingData.Value;

                                    if (UbvsIniParams.ShowDebugUi)
                                    {
                                        bufferMovesSimWatch.Start();
                                    }

                                    verifier.BufferedThreadCut(startFrame, stopFrame, td.Pitch, td.Offset, SimulationParameters.GetTrueThreadCutting());

                                    if (UbvsIniParams.ShowDebugUi)
                                    {
                                        bufferMovesSimWatch.Stop();
                                    }
                                }
                                else
                                {
                                    float startAngle = fromMove.MoveData.Value.RotaryData.Value.Angle;
                                    float endAngle = toMove.MoveData.Value.RotaryData.Value.Angle;

                                    if (UbvsIniParams.ShowDebugUi)
                                    {
                                        bufferMovesSimWatch.Start();
                                    }

                                    verifier.BufferThreadMove(startFrame, stopFrame, startAngle, endAngle, SimulationParameters.GetTrueThreadCutting());

                                    if (UbvsIniParams.ShowDebugUi)
                                    {
                                        bufferMovesSimWatch.Stop();
                                    }
                                }

                                m_bufferedMoves = true;
                            }
                            else if (isBlockDrill)
                            {
                                // Each drill is cut as tool m_currentToolIndex + k. Drills not
                                // listed in ActiveBlockDrills are buffered in rapid mode with a Z
                                // shift of DisabledDrillZOffset; active ones get no shift. The
                                // holder is cut last with the normal frames at index count.
                                // RapidMode and CurrentCutTool are restored so the next stock and
                                // move start clean.
                                int blockDrillIndex = 0;

                                bool savedRapidMode = verifier.RapidMode;

                                foreach (var blockDrillTuple in m_currentTool.BlockDrillTools)
                                {
                                    int blockDrillId = blockDrillTuple.Key;

                                    verifier.RapidMode = !toMove.ActiveBlockDrills.Contains(blockDrillId);
                                    float blockDrillZOffsetAdjustment = toMove.ActiveBlockDrills.Contains(blockDrillId) ? 0 : m_currentTool.DisabledDrillZOffset;

                                    m_frameCache.GetBlockDrillFrames(walk, stockId, step, blockDrillIndex, blockDrillTuple.Value.Offset, blockDrillZOffsetAdjustment,
                                        out Frame blockDrillFrom, out Frame blockDrillTo);
                                    verifier.CurrentCutTool = m_currentToolIndex + blockDrillIndex++;
                                    InternalBufferedCut(stockId, blockDrillFrom, blockDrillTo);
                                }

                                verifier.RapidMode = savedRapidMode;

                                m_frameCache.GetNormalFrames(walk, stockId, step, blockDrillIndex, out Frame normalFrom, out Frame normalTo);
                                verifier.CurrentCutTool = m_currentToolIndex + blockDrillIndex;
                                InternalBufferedCut(stockId, normalFrom, normalTo);
                                verifier.CurrentCutTool = m_currentToolIndex;

                                m_bufferedMoves = true;
                            }
                            else
                            {
                                // A plain tool goes through the batched linear path, which falls
                                // back to a direct cut when batching is off.
                                m_frameCache.GetNormalFrames(walk, stockId, step, 0, out Frame normalFrom, out Frame normalTo);
                                InternalBufferedCutBatched(stockId, normalFrom, normalTo, isRapidMove, toMoveID);
                                m_bufferedMoves = true;
                            }

                            // After the wire cut, the holders are cut only if the holder behaviour
                            // checks collisions, checks safety distance or removes material. The
                            // frame index is 0 for rapid moves and 1 otherwise, and the lower
                            // holder uses the next index. Tool offsets +1 and +2 match the order
                            // in which the parts were added.
                            if (isWire)
                            {
                                int holderId = isRapidMove ? 0 : 1;
                                var holder = Verifier.ToolBehavior.Holder;
                                if (holder.IsCollisionChecked || holder.IsSafetyDistanceChecked || holder.RemovesMaterial)
                                {
                                    m_frameCache.GetWireUpperHolderFrames(walk, stockId, step, holderId, out Frame upperFrom, out Frame upperTo);
                                    verifier.CurrentCutTool = m_currentToolIndex + 1;
                                    InternalBufferedCut(stockId, upperFrom, upperTo);

                                    if (m_currentTool.UseWireLowerHolder)
                                    {
                                        m_frameCache.GetWireLowerHolderFrames(walk, stockId, step, holderId + 1, out Frame lowerFrom, out Frame lowerTo);
                                        verifier.CurrentCutTool = m_currentToolIndex + 2;
                                        InternalBufferedCut(stockId, lowerFrom, lowerTo);
                                    }
                                    verifier.CurrentCutTool = m_currentToolIndex;
                                }
                                m_bufferedMoves = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.GlobalInstance.ReportException(new ErrorCutOnMoveException(GetOperation(nextPos).OperationInfo.OperationNo, nextPos.MoveIndex, ex));
                        }
#nullable disable
                    }
                }
            }

            // Cutoff and clamp checks read the verifier's current stock, so every buffered cut is
            // flushed first.
            if (toMove.PerformCutoffCheck)
            {
                Flush();
                PerformCutoffCheck(toMove);
            }

            if (toMove.PerformClampCheck)
            {
                Flush();
                PerformClampCheck(toMove);
            }
        }

        /// <summary>
        /// A jump can cross operations, so the spindle mode is updated from the two positions.
        /// </summary>
        protected override void InternalJumpTo(SimulationPosition curPos, SimulationPosition newPosition)
        {
            base.InternalJumpTo(curPos, newPosition);
            UpdateSpindleMode(curPos, newPosition);
        }

        #region Engine management

        /// <summary>
        /// Creates one verifier per stock component, sized by the kinematic stock's box or a zero
        /// box if there is none. It sets up renderer, parameters, label handler and optional
        /// auto-refine, and registers the verifier before InitStockMesh, which looks it up through
        /// Verifier[stockComp].
        /// </summary>
        protected override CollisionCheckingSimulationStock CreateStock(LatheComponents stockComp)
        {
            BoundingBoxf bbf = new(new Vectorf(), new Vectorf());
            if (SimulationData.Kinematics.Stocks.ContainsKey(stockComp))
            {
                bbf = SimulationData.Kinematics.Stocks[stockComp].BoundingBox;
            }

            WelrivikVerification verifier = new WelrivikVerification(stockComp);
            verifier.InitializeVerifier();
            verifier.myAbstractRenderer = new SimStreamAbstractRenderer(verifier, bbf, SimulationParameters, SimulationData, m_vertexDataConverter);
            verifier.myAbstractRenderer.InvokeRequired += AbstractRenderer_InvokeRequired;

            UpdateParameters(verifier);

            verifier.myLabelHandler = SimulationParameters.CreateLabelHandler(verifier);

            if (SimulationParameters.IsAdaptiveQualityBackgroundEnabled())
            {
                // Auto-refine only runs when adaptive quality in the background is enabled, using
                // the configured delay in whole milliseconds.
                verifier.StartAutoRefine((int)SimulationParameters.GetAdaptiveQualityDelay().TotalMilliseconds);
            }

            Verifier.RegisterVerifier(verifier, stockComp);

            VerificationSimulationStock stock = new VerificationSimulationStock(stockComp, this);
            stock.SetIsEmpty(!InitStockMesh(stockComp));

            return stock;
        }

        protected override IEnumerable<Stock> InternalInitializeSimulation(bool doNotUseGPU)
        {
            var stocks = base.InternalInitializeSimulation(doNotUseGPU);
            // The threading flag can change between runs, so it is recomputed and pushed to the
            // calculator before Start and to the cache.
            m_newThreadingApi = (!UbvsIniParams.OldWayThreading && SimulationParameters.GetTrueThreadCutting());
            m_frameCalculator.UpdateNewThreadingApiFlag(m_newThreadingApi);
            m_frameCalculator.Start(stocks.Select(x => x.Id.ToLatheComponent()).ToArray());
            m_frameCache.UpdateNewThreadingApiFlag(m_newThreadingApi);

            if (!doNotUseGPU)
            {
                // GPU simulation becomes possible when any of the three lowest bits of the
                // reported support value is set. The raw value is also sent as a signal event.
                var gpuSupport = Verifier.GetGpuSimSupport();
                canUseGPUSimulation = ((int)gpuSupport & 7) > 0;
                FireSignalEvent("GpuSupport=" + gpuSupport.ToString());
            }
            return stocks;
        }

        /// <summary>
        /// The quality-draw events are forwarded as simulation events. DestroyEngine unhooks them.
        /// </summary>
        private void CreateEngine()
        {
            Verifier = new MultiVerifier();
            Verifier.QualityDrawUpdate += Verifier_QualityDrawUpdate;
            Verifier.QualityDrawProgressUpdate += Verifier_QualityDrawProgressUpdate;
        }

        /// <summary>
        /// Without a kinematic stock mesh, any existing stock is cleared and false is returned.
        /// Otherwise precision and data model are set from the mesh box before CanSetStock is
        /// asked, and the mesh is set with the initial stock tolerance.
        /// </summary>
        private bool InitStockMesh(LatheComponents stockComp)
        {
            WelrivikVerification verifier = Verifier[stockComp];

            if (!SimulationData.Kinematics.Stocks.ContainsKey(stockComp))
            {
                if (verifier.HasStock())
                {
                    verifier.ClearStock();
                }

                return false;
            }

            Meshf stockMesh = SimulationData.Kinematics.Stocks[stockComp];

            UpdatePrecision(verifier, stockMesh.BoundingBox);
            if (!verifier.CanSetStock(stockMesh.BoundingBox))
            {
                throw new StockTooThinException("Stock incorrect for Verifier");
            }
            verifier.SetMesh(stockMesh, SimulationParameters.GetInitialStockToleranceReadOnly());
            return true;
        }

        /// <summary>
        /// Unhooks events and resets every component and the tool state before disposing the
        /// MultiVerifier and dropping the reference.
        /// </summary>
        private void DestroyEngine()
        {
            Verifier.QualityDrawUpdate -= Verifier_QualityDrawUpdate;
            Verifier.QualityDrawProgressUpdate -= Verifier_QualityDrawProgressUpdate;

            ResetVerifier();

            if (Verifier != null)
            {
                Verifier.Dispose();
                Verifier = null;
            }
        }

        /// <summary>
        /// Clearing the tool, the behaviour cache and the counts makes the next step reload tools
        /// and re-send behaviour against the reset verifiers.
        /// </summary>
        private void ResetVerifier()
        {
            foreach (var part in Verifier.AllComponents)
            {
                Verifier[part].Reset();
            }
            m_currentTool = null;
            toolBehaviorCache.Clear();
            m_operationAddedToolCount.Clear();
        }
        #endregion

        /// <summary>
        /// Sends each stock's pending batch. Other methods call it before a change to the
        /// operation, spindle mode or behaviour so that queued moves are cut under the old state.
        /// </summary>
        private void SendBufferLinearMoves()
        {
            foreach (var stock in Stocks)
            {
                LatheComponents stockId = stock.Id.ToLatheComponent();
                SendBufferLinearMoves(stockId);
            }
        }

        /// <summary>
        /// Does nothing while batching is off. A stock with a list gets it sent and emptied, and
        /// ForceRapidMode is turned off.
        /// </summary>
        private void SendBufferLinearMoves(LatheComponents stockId)
        {
            if (UbvsIniParams.BatchBufferMoves)
            {
                if (UbvsIniParams.ShowDebugUi)
                {
                    bufferMovesSimWatch.Start();
                }
                if (linearMoves.ContainsKey(stockId))
                {
                    Verifier[stockId].ExperimentalMethods.BufferLinearMoves(linearMoves[stockId]);
                    linearMoves[stockId].Clear();
                    Verifier.ForceRapidMode = false;
                }
                if (UbvsIniParams.ShowDebugUi)
                {
                    bufferMovesSimWatch.Stop();
                }
            }
        }

        /// <summary>
        /// With batching on, the move is only queued with its frames, rapid flag and id. It reaches
        /// the verifier when SendBufferLinearMoves runs.
        /// </summary>
        private void InternalBufferedCutBatched(LatheComponents stockId, Frame from, Frame to, bool isRapidMove, float moveId)
        {
            if (UbvsIniParams.BatchBufferMoves == false)
            {
                InternalBufferedCut(stockId, from, to);
                return;
            }
            if (UbvsIniParams.ShowDebugUi)
            {
                bufferMovesSimWatch.Start();
            }
            if (!linearMoves.ContainsKey(stockId))
            {
                linearMoves[stockId] = new List<LinearMove>();
            }

            linearMoves[stockId].Add(new LinearMove()
            {
                start = from,
                end = to,
                rapid = isRapidMove,
                moveID = moveId
            });
            if (UbvsIniParams.ShowDebugUi)
            {
                bufferMovesSimWatch.Stop();
            }
        }

        /// <summary>
        /// Buffers a cut right away on the stock's verifier with whatever CurrentCutTool, MoveID
        /// and RapidMode are set at that moment.
        /// </summary>
        private void InternalBufferedCut(LatheComponents stockId, Frame from, Frame to)
        {
            if (UbvsIniParams.ShowDebugUi)
            {
                bufferMovesSimWatch.Start();
            }

            Verifier[stockId].BufferedCut(from, to);

            if (UbvsIniParams.ShowDebugUi)
            {
                bufferMovesSimWatch.Stop();
            }
        }

        /// <summary>
        /// Splits an arc of at least 135 degrees into up to 4 equal sweeps, as long as its radius
        /// measure plus any positive radius change reaches 16 times the average precision. Other
        /// arcs are buffered as one cut. The comparison uses the signed sweep, so a negative sweep
        /// is buffered as one cut.
        /// </summary>
        private void SplitAndBufferCircularCut(WelrivikVerification stock, Frame startFrame, Vectorf circleCenter, Vectorf circlePlaneNormal, float sweepAngle, float heightChange, float radiusChange)
        {
            const float angleSplitMin = 135.0f;
            const float precisionScalingFactor = 16.0f;
            const int maxCircleSplits = 4;

            if (sweepAngle >= angleSplitMin)
            {
                Vectorf projectPlaneDirection;
                const float tolerance = 1e-12f;
                // If ~ of the normal is below the tolerance, the Z axis serves as the plane
                // direction; otherwise the normal is divided by that value.
                float projectPlanteLengthDir = ~circlePlaneNormal;
                if (projectPlanteLengthDir < tolerance)
                {
                    projectPlaneDirection = new Vectorf(0, 0, 1);
                }
                else
                {
                    projectPlaneDirection = (circlePlaneNormal / projectPlanteLengthDir);
                }

                Vectorf circleToCenterDir = (startFrame.Position - circleCenter);

                // planeCenter is the circle center moved by perpendicularVector, and centerVec is
                // the rest of the start offset. The split pieces rotate centerVec around
                // planeCenter.
                Vectorf perpendicularVector = ((circleToCenterDir * projectPlaneDirection) * projectPlaneDirection);
                Vectorf planeCenter = circleCenter + perpendicularVector;
                Vectorf centerVec = circleToCenterDir - perpendicularVector;
                float perpNormSqrd = ~centerVec;

                if ((perpNormSqrd + Math.Max(0, radiusChange)) >= Verifier.AveragePrecision * precisionScalingFactor)
                {
                    // numSplits = min(ceil(|sweep| / 135 * 2), 4). For 135 degrees: 2 splits of
                    // 67.5. For 180: 2.67 rounds up to 3 splits of 60. For 300: 4.44 gives 5,
                    // capped to 4 splits of 75.
                    int numSplits = Math.Min((int)Math.Ceiling(Math.Abs(sweepAngle) / angleSplitMin * 2), maxCircleSplits);
                    float circleSplitSize = sweepAngle / numSplits;
                    float radiusChangePerSplit = radiusChange / numSplits;
                    float changeInHeightPerSplit = heightChange / numSplits;

                    Vectorf changeInHeight = projectPlaneDirection * heightChange;

                    for (int i = 0; i < numSplits; i++)
                    {
                        Frame from;

                        if (i == 0)
                        {
                            from = startFrame;
                        }
                        else
                        {
                            // Piece i starts at fraction i/numSplits: the height offset is scaled,
                            // centerVec is grown by the same fraction of radiusChange divided by
                            // perpNormSqrd and rotated by that fraction of the sweep. The start
                            // orientation is kept.
                            float changePercentage = (float)i / numSplits;
                            from = new Frame(planeCenter + changeInHeight * changePercentage + new Quaternion(sweepAngle * changePercentage, projectPlaneDirection) * (centerVec * (1 + radiusChange / perpNormSqrd * changePercentage)), startFrame.Orientation);
                        }

                        if (UbvsIniParams.ShowDebugUi)
                        {
                            bufferMovesSimWatch.Start();
                        }

                        stock.BufferedCircularSweepCut(from, planeCenter, projectPlaneDirection, circleSplitSize, changeInHeightPerSplit, radiusChangePerSplit);

                        if (UbvsIniParams.ShowDebugUi)
                        {
                            bufferMovesSimWatch.Stop();
                        }
                    }
                    return;
                }
            }

            if (UbvsIniParams.ShowDebugUi)
            {
                bufferMovesSimWatch.Start();
            }

            stock.BufferedCircularSweepCut(startFrame, circleCenter, circlePlaneNormal, sweepAngle, heightChange, radiusChange);

            if (UbvsIniParams.ShowDebugUi)
            {
                bufferMovesSimWatch.Stop();
            }
        }

        /// <summary>
        /// Precision comes from the stock's box and must be set before CanSetStock and SetMesh in
        /// InitStockMesh.
        /// </summary>
        private void UpdatePrecision(WelrivikVerification aVerifier, BoundingBoxf stockMeshBoundingBox)
        {
            aVerifier.Precision = SimulationParameters.GetPrecision(stockMeshBoundingBox, false);
            aVerifier.DataModel = SimulationParameters.GetDataModel();
        }

        /// <summary>
        /// Tolerances are only assigned when they differ from the current parameters. Collision
        /// colouring is forced to mark just the colliding tool element, and the verifier's tool
        /// display is turned off.
        /// </summary>
        private void UpdateParameters(WelrivikVerification aVerifier)
        {
            if (aVerifier.CollisionTolerance != SimulationParameters.GetCollisionTolerance())
            {
                aVerifier.CollisionTolerance = SimulationParameters.GetCollisionTolerance();
            }
            if (aVerifier.CuttingTolerance != SimulationParameters.GetCuttingTolerance())
            {
                aVerifier.CuttingTolerance = SimulationParameters.GetCuttingTolerance();
            }
            if (aVerifier.HolderCollisionTolerance != SimulationParameters.GetHolderCollisionTolerance())
            {
                aVerifier.HolderCollisionTolerance = SimulationParameters.GetHolderCollisionTolerance();
            }
            if (aVerifier.SafetyDistance != SimulationParameters.GetProximityAlertTolerance())
            {
                aVerifier.SafetyDistance = SimulationParameters.GetProximityAlertTolerance();
            }

            CollisionColorMode collisionColor = aVerifier.InternalVerifier.GetCollisionColorMode();
            if (!collisionColor.MarkCollidingToolElementOnly)
            {
                collisionColor.MarkCollidingToolElementOnly = true;
                aVerifier.InternalVerifier.SetCollisionColorMode(collisionColor);
            }
            if (aVerifier.ToolVisibility != false)
            {
                aVerifier.ToolVisibility = false;
            }
        }

        /// <summary>
        /// A null next position means the run ended, so the spindle goes automatic. A null current
        /// position means the start, so it goes manual. Otherwise the next operation's mode is
        /// applied at move 0 or when the mode changes, after sending pending batches so they are
        /// cut under the previous mode.
        /// </summary>
        private void UpdateSpindleMode(SimulationPosition currentPos, SimulationPosition nextPosition)
        {
            if (nextPosition == null)
            {
                Verifier.StockSpindleMode = VerifierStockSpindleMode.VERIFIER_AUTOMATIC_SPINDLE_MODE;
                return;
            }
            if (currentPos == null)
            {
                Verifier.StockSpindleMode = VerifierStockSpindleMode.VERIFIER_MANUAL_SPINDLE_MODE;
                return;
            }

            if (currentPos.MoveIndex == 0 || GetOperation(currentPos).StockSpindleMode != GetOperation(nextPosition).StockSpindleMode)
            {
                SendBufferLinearMoves();
                Verifier.StockSpindleMode = GetOperation(nextPosition).StockSpindleMode;
            }
        }

        /// <summary>
        /// Undercut checking is on for lathe tools. Additive tools check behind and not undercut. A
        /// key missing from the cache sends pending batches, fetches and sets the new behaviour and
        /// stores it.
        /// </summary>
        private void UpdateToolbehaviour(ToolWithMetaData twmd, bool forceCollisionCheck)
        {
            if (twmd == null) { return; }

            bool isBehindCollisionChecked = false;
            bool isUndercutCollisionChecked = twmd.Type == UBVSToolType.Lathe;

            if (twmd.ToolInfo.IsAdditive)
            {
                isBehindCollisionChecked = true;
                isUndercutCollisionChecked = false;
            }

            var key = (isUndercutCollisionChecked, forceCollisionCheck, isBehindCollisionChecked);
            if (!toolBehaviorCache.HasValueForState(key))
            {
                SendBufferLinearMoves();
                var newBehaviour = SimulationParameters.GetToolbehaviour(isUndercutCollisionChecked, forceCollisionCheck, isBehindCollisionChecked);
                Verifier.ToolBehavior = newBehaviour;

                toolBehaviorCache.SetValue(newBehaviour, key);
            }

        }

        /// <summary>
        /// For each non-empty stock, chuck collision meshes are set up for the duration of the
        /// using block and checked with chunk reporting off. When the check returns false, the
        /// stock is cleared and marked empty.
        /// </summary>
        private void PerformClampCheck(VerifyMove toMove)
        {
            foreach (var stock in Stocks)
            {
                if (stock.IsEmpty == false)
                {
                    WelrivikVerification verifier = Verifier[stock.Id.ToLatheComponent()];

                    using (new AutoChuckCollisionMeshes(SimulationData, verifier, toMove, stock.Id.ToLatheComponent()))
                    {
                        verifier.CollidingChunksEnabled = false;
                        if (!verifier.CheckCollisionMeshes())
                        {
                            if (verifier.HasStock())
                            {
                                verifier.ClearStock();
                            }
                            stock.SetIsEmpty(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies the chunks of each stock by which chuck they touch and applies the move's
        /// strategy. KeepNone deletes the chunks held by either chuck, and KeepStock deletes the
        /// chunks held by neither. KeepStock and KeepBoth move the chunks held by the opposite
        /// side's chuck to the other stock. The stock is marked empty when its count drops to 0.
        /// </summary>
        private void PerformCutoffCheck(VerifyMove toMove)
        {
            // A stock that has just received chunks is skipped for the rest of this call, so they
            // are not classified again straight away.
            List<LatheComponents> touchedStocks = new List<LatheComponents>(); //Keep track of which stocks have been altered by a chunk split operation this move

            foreach (var stockId in StockIds)
            {
                if (!touchedStocks.Contains(stockId.ToLatheComponent()))
                {
                    WelrivikVerification verifier = Verifier[stockId.ToLatheComponent()];
                    int chunks = verifier.GetChunks(out IEnumerable<int> ids);
                    List<int> except = new List<int>(ids);

                    if (chunks != 0)
                    {
                        List<int> unreferencedChunks = except;
                        List<int> leftChunks = new List<int>(); //Chunks that intersect with the left clamp
                        List<int> rightChunks = new List<int>(); //Chunks that intersect with the right clamp

                        using (AutoChuckCollisionMeshes autoChuckCollisionMeshes = new AutoChuckCollisionMeshes(SimulationData, verifier, toMove, stockId.ToLatheComponent()))
                        {
                            verifier.CollidingChunksEnabled = true;
                            // Reports hitting the left chuck or its jaws go to leftChunks and all
                            // other meshes to rightChunks. A reported chunk is removed from the
                            // unreferenced list.
                            if (verifier.CheckCollisionMeshes())
                            {
                                var reports = verifier.InternalVerifier.GetCollidingMeshesExt();
                                foreach (var report in reports)
                                {
                                    LatheComponents meshType = autoChuckCollisionMeshes.CollisionMeshes[report.MeshId];
                                    if (meshType == LatheComponents.LeftChuck || meshType == LatheComponents.LeftChuckJaws)
                                    {
                                        leftChunks.Add(report.ChunkId);
                                    }
                                    else
                                    {
                                        rightChunks.Add(report.ChunkId);
                                    }
                                    unreferencedChunks.Remove(report.ChunkId);
                                }
                            }
                        }

                        if (toMove.CutoffStrategy == LatheCutOffKeepPartStock.KeepNone)
                        {
                            chunks -= verifier.DeleteChunks(leftChunks);
                            chunks -= verifier.DeleteChunks(rightChunks);
                        }
                        else if (toMove.CutoffStrategy == LatheCutOffKeepPartStock.KeepStock)
                        {
                            chunks -= verifier.DeleteChunks(unreferencedChunks);
                        }

                        if (toMove.CutoffStrategy == LatheCutOffKeepPartStock.KeepStock || toMove.CutoffStrategy == LatheCutOffKeepPartStock.KeepBoth)
                        {
                            // Chunks move to the stock on the other side: from LeftStock the
                            // right-chuck chunks go to RightStock, and from any other stock the
                            // left-chuck chunks go to LeftStock. The receiver takes the sender's
                            // precision before the split.
                            StockId activeStockId = stockId;
                            List<int> targetList;
                            bool stockTargetFound;
                            VerificationSimulationStock stockBackTarget;
                            if (activeStockId.ToLatheComponent() == LatheComponents.LeftStock)
                            {
                                stockTargetFound = TryGetStock(new StockId(LatheComponents.RightStock), out stockBackTarget);
                                targetList = rightChunks;
                            }
                            else
                            {
                                stockTargetFound = TryGetStock(new StockId(LatheComponents.LeftStock), out stockBackTarget);
                                targetList = leftChunks;
                            }
                            if (stockTargetFound && targetList.Count > 0)
                            {
                                WelrivikVerification verifierFrontStock = Verifier[activeStockId.ToLatheComponent()];
                                WelrivikVerification verifierBackStock = Verifier[stockBackTarget.Id.ToLatheComponent()];
                                verifierBackStock.Precision = verifierFrontStock.Precision;
                                verifierFrontStock.SplitOffChunksById(targetList, verifierBackStock.InternalVerifier);
                                stockBackTarget.SetIsEmpty(false);
                                verifierBackStock.myAbstractRenderer.InvalidateSectionPlaneRenderer();
                                touchedStocks.Add(stockBackTarget.Id.ToLatheComponent());
                                // With 3 chunks (one left-held, one right-held, one free),
                                // KeepStock on LeftStock deletes the free chunk and moves the
                                // right-held one. That leaves 1, so the stock is not marked empty.
                                chunks -= targetList.Count;
                            }
                        }

                        if (chunks == 0)
                        {
                            GetStock(stockId).SetIsEmpty(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a merged result code into reports at the move's position. Bits 1, 2, 4 and 8
        /// are collisions of flute, shaft, arbor and holder with the stock. Bits 16, 32, 64 and 128
        /// are proximity alerts for the same parts, reported only when that part's collision bit is
        /// clear. For example, 33 gives a flute collision and a shaft proximity alert.
        /// </summary>
        private void ReportCollision(MergedBufferedResult result)
        {
            // The safety distance in proximity reports comes from the first verifier instance.
            float safetyDistance = Verifier.AllInstances.First().SafetyDistance;
            SimulationPosition pos = SimulationPosition.FromInterpolatedIndex(Operations, result.MoveId);

            if (((int)result.MergedResult & 1) == 1)
            {
                FireReport(pos, new CollisionReportItem((MachinePart.Stock, MachinePart.Flute)));
            }
            else if (((int)result.MergedResult & 16) == 16)
            {
                FireReport(pos, new ProximityAlertReportItem((MachinePart.Stock, MachinePart.Flute), safetyDistance));
            }

            if (((int)result.MergedResult & 2) == 2)
            {
                FireReport(pos, new CollisionReportItem((MachinePart.Stock, MachinePart.Shaft)));
            }
            else if (((int)result.MergedResult & 32) == 32)
            {
                FireReport(pos, new ProximityAlertReportItem((MachinePart.Stock, MachinePart.Shaft), safetyDistance));
            }

            if (((int)result.MergedResult & 4) == 4)
            {
                FireReport(pos, new CollisionReportItem((MachinePart.Stock, MachinePart.Arbor)));
            }
            else if (((int)result.MergedResult & 64) == 64)
            {
                FireReport(pos, new ProximityAlertReportItem((MachinePart.Stock, MachinePart.Arbor), safetyDistance));
            }

            if (((int)result.MergedResult & 8) == 8)
            {
                FireReport(pos, new CollisionReportItem((MachinePart.Stock, MachinePart.Holder)));
            }
            else if (((int)result.MergedResult & 128) == 128)
            {
                FireReport(pos, new ProximityAlertReportItem((MachinePart.Stock, MachinePart.Holder), safetyDistance));
            }
        }

        private void Verifier_QualityDrawUpdate(object sender, QualityDrawEventArgs args)
        {
            FireQualityDrawUpdate(args.Manual, args.Status);
        }

        private void Verifier_QualityDrawProgressUpdate(object sender, QualityDrawProgressEventArgs args)
        {
            FireQualityDrawProgressUpdate(args.Manual, args.Progress);
        }

        private void AbstractRenderer_InvokeRequired(object sender, InvokeRequiredEventArgs args)
        {
            // Renderer work that needs a particular thread is passed to the simulation thread
            // dispatcher.
            SimulationThreadDispatcher.InvokeIfRequired(args.Action);
        }

        /// <summary>
        /// GPU use is granted only when initialization found support. The verifier is told the
        /// effective value, which is also returned.
        /// </summary>
        public override bool SetUseGPUSimulationFlag(bool value, bool gpuOnly)
        {
            useGPUSimulation = value && canUseGPUSimulation;
            Verifier.EnableGPUSimulation(useGPUSimulation, gpuOnly);

            return useGPUSimulation;
        }
    }
}
