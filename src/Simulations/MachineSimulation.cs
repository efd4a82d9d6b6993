/*
 * Runs the posted machine operations on the native engine, step by step or by jumps. DoStep picks
 * the move, which is cut between two interpolation factors when stepping partially, and prepares
 * the operation, threading and engine options. It then buffers the move's segments, together with
 * one position per segment, in the move command container until Flush sends them in one SetAxes
 * call and turns the results into overrun, collision and proximity reports. Operation switches,
 * option changes and jumps call Flush first, so segments already buffered run under the settings
 * they were buffered with. Calls that touch the engine take the simulation lock and work inside
 * combined operations, while the published stock and tool snapshot sits behind its own lock so
 * GetState can be read from other threads. Collision pairs are rebuilt lazily by UpdateCollisions,
 * either when marked invalid or when the bit mask of collision settings changes.
 */
using MeldeRix.CNCSim;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.WrappingClasses.HelperInterfaces;
using MeldeRix.Util.Extensions;
using StockNode = MeldeRix.CNCSim.StockNode;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Machine simulation of the posted moves (DataProvider.MachineOperations) on the native
    /// engine. Like the IOF simulation, moves are buffered in a move command container and sent to
    /// the engine in one batch by Flush, so any change to engine options or collision pairs must
    /// call Flush first.
    /// </summary>
    public class MachineSimulation : CNCSimSimulation, IBookmarkSupportingSimulation, ISimulationWithRTCPSupport, IThreadSafeStateProvider<MachineSimulationState>, IRedrawRequiredNotifier
    {
        /// <summary>
        /// InternalInitializeSimulation puts channel 0 in rapid mode and channel 1 in feed mode.
        /// </summary>
        private const int RAPID_CHANNEL_ID = 0;
        private const int FEED_CHANNEL_ID = 1;

        /// <summary>
        /// Raised by UpdateState after a new snapshot is stored and stateLock is released, on the
        /// thread that called UpdateState.
        /// </summary>
        public event EventHandler StateUpdated;

        /// <summary>
        /// Raised when the outermost edit mode ends, so the edited stocks and nodes get drawn.
        /// </summary>
        public event EventHandler RedrawRequired;

        /// <summary>
        /// Set only by an explicit Dispose, as described on Dispose(bool).
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Guards only the reading and replacing of the state reference and is separate from the
        /// simulation lock, so GetState never waits for a running step or Flush.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Replaced as a whole by UpdateState, so a reference returned by GetState is one
        /// consistent snapshot.
        /// </summary>
        private MachineSimulationState state;
        /// <summary>
        /// Rebuilt as a new dictionary by UpdateToolState for each new operation. UpdateState
        /// compares it by reference, so every rebuild counts as a change even when the contents are
        /// equal.
        /// </summary>
        private IReadOnlyDictionary<string, MachineSimulationToolState> toolState = new Dictionary<string, MachineSimulationToolState>();

        /// <summary>
        /// Nesting count of PushEditMode calls; RedrawRequired fires only when PopEditMode brings
        /// it back to zero.
        /// </summary>
        private int m_editModeDepth;
        /// <summary>
        /// Set by CreateSimulator, InternalResetSimulation and SetupNewOperation, and cleared only
        /// by UpdateCollisions after it rebuilds the pairs.
        /// </summary>
        private bool m_collisionPairsInvalidated;
        /// <summary>
        /// Holds segments buffered by DoStep, with a parallel list of positions, until Flush. It is
        /// cleared after every Flush even when that Flush fails, and also on reset and on dispose.
        /// </summary>
        private MoveCommandsContainer m_moveCommandContainer;
        /// <summary>
        /// Names of the nodes whose meshes the previously set up operation replaced;
        /// SetupNewOperation compares this list with the new operation's replacements.
        /// </summary>
        private readonly List<string> m_lastOperationNodesWithMeshReplacements = new List<string>();
        /// <summary>
        /// Last box computed for each type, returned by GetBoundingBox when the simulation lock
        /// cannot be taken at once.
        /// </summary>
        private readonly Dictionary<SimulationBoundingBoxType, BoundingBoxf> m_cachedBoundingBoxes = new Dictionary<SimulationBoundingBoxType, BoundingBoxf>();
        /// <summary>
        /// Spindle axes currently synchronized to a feed axis for thread cutting.
        /// </summary>
        private readonly List<string> m_threadingRotAxisNodeNames = new List<string>();
        /// <summary>
        /// Starts at -1, a value the settings bit mask never produces, so the first
        /// UpdateCollisions always rebuilds.
        /// </summary>
        private int m_collisionCheckingHash = -1;
        /// <summary>
        /// Changed only by DoStep, after a Flush, so results already buffered are filtered under
        /// the setting they were buffered with.
        /// </summary>
        private bool m_axisOverrunsEnabled = true;

        public MachineSimulation(DataProvider simData, ISimStreamParameterAdapter simParams,
            IExpensiveComputationHandler expCompHandler, SimulationType simType,
            IInterpolationUtilsProvider interpolationUtilsProvider, INativeEngineAccessor nativeEngineAccessor)
            : base(simData, simData.MachineMoveLengthCalculator, simParams, expCompHandler, simType, interpolationUtilsProvider, nativeEngineAccessor)
        {
            // Creates the engine and the move command container; Dispose and Flush depend on the
            // container being there.
            CreateSimulator();
        }

        /// <summary>
        /// The flag is set only when disposing is true, so a finalizer call does not block a later
        /// explicit Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposed = true;
                }

                // Runs on both the explicit path and the finalizer path, dropping buffered
                // segments without sending them.
                DestroySimulator();
                m_moveCommandContainer.Clear();
            }

            // The base class is called on every invocation, including repeated ones.
            base.Dispose(disposing);
        }

        public MachineSimulationState GetState()
        {
            lock (stateLock)
            {
                // Returns the reference under the lock; the snapshot it points to is never
                // modified afterwards.
                return state;
            }
        }

        public override void UpdateWorkpieceMesh() { }

        /// <summary>
        /// Publishes a new snapshot and raises StateUpdated only when a stock state or the tool
        /// dictionary instance differs from the last snapshot.
        /// </summary>
        private void UpdateState(IEnumerable<MachineSimulationStock> stocks)
        {
            // Takes one state per stock, keyed by stock id; ToDictionary throws if two stocks
            // share an id.
            Dictionary<StockId, MachineSimulationStockState> stockStates = stocks.ToDictionary(x => x.Id, x => x.GetState());

            // The first call always publishes. After that, stock states are compared entry by
            // entry, but tools only by dictionary reference.
            if (state == null ||
                !stockStates.KeysAndValuesEquals(state.Stocks) ||
                toolState != state.Tools)
            {
                // The snapshot is built outside the lock, so only the assignment is done while
                // holding stateLock.
                MachineSimulationState newState = new MachineSimulationState(stockStates, toolState);
                lock (stateLock)
                {
                    state = newState;
                }

                StateUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        private void UpdateToolState(int opIdx)
        {
            // One tool state per tool node named by the operation; the cast throws if a name
            // resolves to a node that is not a ToolNode.
            toolState = SimulationData.MachineOperations[opIdx].Tools.ToDictionary(
                x => x.Key,
                x => new MachineSimulationToolState((ToolNode)NodeCache.GetNodeByName(x.Key)));
        }

        /// <summary>
        /// Edit modes nest. Node changes made inside one count as one combined operation, so the
        /// view does not synchronize half-edited nodes.
        /// </summary>
        internal void PushEditMode()
        {
            // The combined operation is pushed before the depth grows, and PopEditMode reverses
            // both steps in the opposite order.
            PushCombinedOperation();
            ++m_editModeDepth;
        }

        internal void PopEditMode()
        {
            --m_editModeDepth;
            PopCombinedOperation();
            if (m_editModeDepth == 0)
            {
                RedrawRequired?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sets one axis at once, bypassing the move buffer and without flushing it. Cutting is
        /// turned off and collision checking on, and the SetAxes result is discarded, so no report
        /// is produced.
        /// </summary>
        public override void UpdateAxisValue(string axisName, float value)
        {
            lock (GetSimulationLock())
            {
                UpdateCollisions();
                Options.IsCuttingEnabled = false;
                Options.IsCollisionCheckingEnabled = true;

                AxisValuePair axisValuePair = new AxisValuePair(NodeCache.GetAxisByName(axisName, true).Id, value);
                NativeEngineAccessor.SetAxes_NoResult(Simulator, new[] { axisValuePair });
            }
        }

        private bool IgnoreAxisWarnings(SimulationPosition fullSimulationPosition, string axisViolationName)
        {
            // Looks up the move at the position's operation and move index and checks the axis
            // against that move's list of axes with disabled warnings.
            return SimulationData.MachineOperations[fullSimulationPosition.OperationIndex][fullSimulationPosition.MoveIndex]
                .AxesWithDisabledWarnings.Contains(axisViolationName);
        }

        /// <summary>
        /// setAxesResults and positions are parallel lists: result i belongs to positions[i].
        /// </summary>
        private void ProcessBufferedResults(SetAxesResult[] setAxesResults, IList<SimulationPosition> positions)
        {
            // Each result is matched by index to the position DoStep stored for that segment, so
            // there must be one result per buffered segment.
            for (int i = 0; i < setAxesResults.Length; i++)
            {
                SimulationPosition position = positions[i];

                // Turning overruns off only skips limit violations; collisions and proximity
                // alerts below are still reported.
                if (m_axisOverrunsEnabled)
                {
                    foreach (var axisLimitViolation in setAxesResults[i].AxisLimitViolations)
                    {
                        // Example: a segment buffered at factor 0.4 of move 5 is silenced if the
                        // previous full position's move or the end of move 5 disables warnings for
                        // the axis. When neither does, the overrun is reported at the buffered
                        // position itself.
                        string violatedAxisName = axisLimitViolation.Axis.Name;

                        // As in the IOF simulation, a violation is reported only if neither the
                        // move's full position nor its end disables warnings for the axis.
                        if (!IgnoreAxisWarnings(GetFullPosition(position), violatedAxisName) &&
                            !IgnoreAxisWarnings(GetFullPosition(position.GoToInterpolationFactor(1)), violatedAxisName))
                        {
                            AxisLimitType limitType = axisLimitViolation.IsLowerLimitViolated ? AxisLimitType.LowerLimit : AxisLimitType.UpperLimit;
                            FireReport(position, new AxisOverrunReportItem(violatedAxisName, limitType));
                        }
                    }
                }

                if (setAxesResults[i].HasCollisions)
                {
                    // Collisions and proximity alerts are reported at the full position, unlike
                    // overruns, which use the buffered position.
                    SimulationPosition fullPosition = GetFullPosition(position);

                    foreach (var collisionInfo in setAxesResults[i].Collisions)
                    {
                        var machinePartTuple = (collisionInfo.NodePair.Item1.ConvertToMachinePart(), collisionInfo.NodePair.Item2.ConvertToMachinePart());

                        // A contact that is not real is within the safety distance, so it is
                        // reported as a proximity alert carrying that distance.
                        if (collisionInfo.IsRealCollision)
                        {
                            FireReport(fullPosition, new CollisionReportItem(machinePartTuple));
                        }
                        else
                        {
                            FireReport(fullPosition, new ProximityAlertReportItem(machinePartTuple, collisionInfo.SafetyDistance));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends every buffered segment to the engine as one SetAxes call, then processes the
        /// results.
        /// </summary>
        public override void Flush()
        {
            try
            {
                lock (GetSimulationLock())
                {
                    // The combined operation is opened inside the lock but closed by the outer
                    // finally, after the lock has been released.
                    PushCombinedOperation();
                    try
                    {
                        SetAxesResult[] setAxesResults;
                        // Chooses between passing the whole container and passing flat segment
                        // lists with parallel rapid flags. The non-GPU path in
                        // InternalInitializeSimulation sets this flag to false.
                        if (UbvsIniParams.MoveCommandsContainer)
                        {
                            setAxesResults = NativeEngineAccessor.SetAxes(Simulator, m_moveCommandContainer, NodeCache);
                        }
                        else
                        {
                            setAxesResults = NativeEngineAccessor.SetAxes(Simulator, m_moveCommandContainer.GetAllSegments(), m_moveCommandContainer.GetAllSegmentsIsRapid());
                        }

                        ProcessBufferedResults(setAxesResults, m_moveCommandContainer.MovePositionBuffer);
                    }
                    finally
                    {
                        // Clearing in finally means segments whose SetAxes call or report
                        // processing threw are not sent again by the next Flush.
                        m_moveCommandContainer.Clear();
                    }
                }
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        public override void OnSimulationStarting()
        {
            lock (GetSimulationLock())
            {
                base.OnSimulationStarting();
                // Rebuilds collision pairs if they were invalidated or the collision settings
                // changed since the last run.
                UpdateCollisions();
            }
        }

        public override void OnSimulationStopped()
        {
            lock (GetSimulationLock())
            {
                base.OnSimulationStopped();
                // Pauses the engine after the base class has handled the stop.
                Simulator.Pause();
            }
        }

        /// <summary>
        /// Combines the bounding boxes of the current tools, mounted stocks and visible machine
        /// geometry. If the lock is busy, the last box cached for this type is returned, and null
        /// if none was cached.
        /// </summary>
        public override BoundingBoxf GetBoundingBox(SimulationBoundingBoxType bboxType)
        {
            BoundingBoxCalculator bbCalculator = new BoundingBoxCalculator();

            // AutoLockTry does not wait for the lock. When the lock is busy, nothing is computed
            // and the cached box is used.
            using (var autoLock = new AutoLockTry(GetSimulationLock()))
            {
                if (autoLock.LockAcquired)
                {
                    // Tool boxes come from the tools of the current position's operation and are
                    // skipped before the first position or when tools are hidden.
                    if (CurrentPosition != null && SimulationParameters.GetTool() != ComponentVisibility.Hide)
                    {
                        foreach (KeyValuePair<string, ToolJob> toolPair in SimulationData.MachineOperations[CurrentPosition.OperationIndex].Tools)
                        {
                            TransformationMatrixManaged matrix = NodeCache.GetNodeByName(toolPair.Key).GlobalVisualMatrix;
                            BoundingBoxf toolBBox = toolPair.Value.Tool.GetBoundingBox();
                            // Only the two corner points of the tool box are transformed into
                            // global coordinates.
                            bbCalculator.Add(new BoundingBoxf(toolBBox.LowerLeft.TransformedPoint(matrix), toolBBox.UpperRight.TransformedPoint(matrix)));
                        }
                    }

                    // Stocks count when either stock or initial stock visibility is on, and
                    // unmounted stocks are skipped.
                    if (SimulationParameters.GetStockVis() != ComponentVisibility.Hide || SimulationParameters.GetInitialStockVis() != ComponentVisibility.Hide)
                    {
                        foreach (MachineSimulationStock stock in Stocks)
                        {
                            if (stock.IsMounted)
                            {
                                foreach (StockNode chunk in stock.Chunks)
                                {
                                    bbCalculator.Add(chunk.GetGlobalBoundingBox());
                                }
                            }
                        }
                    }

                    // Machine geometry is included according to its kind: workpiece, fixture,
                    // housing (which also needs machine visibility) or any other node (which needs
                    // machine visibility).
                    foreach (var node in Simulator.GetAllNodes<MachineGeometryNode>())
                    {
                        // Same visibility cases as the IOF simulation.
                        if (node.IsWorkpieceNode() && SimulationParameters.GetWorkpieceVis() != ComponentVisibility.Hide ||
                            node.IsFixtureNode() && SimulationParameters.GetFixtureVis() != ComponentVisibility.Hide ||
                            node.IsMachineHousingNode() && SimulationParameters.GetMachineHousingVis() != ComponentVisibility.Hide && SimulationParameters.GetMachineVis() != ComponentVisibility.Hide ||
                            !node.IsWorkpieceNode() && !node.IsFixtureNode() && !node.IsMachineHousingNode() && SimulationParameters.GetMachineVis() != ComponentVisibility.Hide)
                        {
                            bbCalculator.Add(node.GetGlobalBoundingBox());
                        }
                    }

                    // The cache is updated only on a successful lock, so a busy call returns the
                    // box from an earlier call.
                    m_cachedBoundingBoxes[bboxType] = bbCalculator.BoundingBox;
                }
            }

            return m_cachedBoundingBoxes.TryGetValue(bboxType, out BoundingBoxf boundingBox) ? boundingBox : null;
        }

        public override bool IsAffectedByChangedSettings(SettingsCategoryFlags modifiedCategories)
        {
            // Only verification, collision checking or simulation procedure changes affect this
            // simulation.
            return modifiedCategories.HasFlag(SettingsCategoryFlags.Verification) || modifiedCategories.HasFlag(SettingsCategoryFlags.CollisionChecking) ||
                   modifiedCategories.HasFlag(SettingsCategoryFlags.SimulationProcedure);
        }

        /// <summary>
        /// A position inside a move (factor strictly between 0 and 1) maps to the previous full
        /// position if one exists, otherwise to itself.
        /// </summary>
        private SimulationPosition GetFullPosition(SimulationPosition position)
        {
            // Example: factor 0.5 gives the previous position, or the same position when there is
            // none; factors 0 and 1 are already full positions and are returned as they are.
            if (position.InterpolationFactor != 0 && position.InterpolationFactor != 1)
            {
                return position.Previous().HasValue ? position.Previous().Value : position;
            }

            return position;
        }

        /// <summary>
        /// Casts every base stock, which throws if the base class holds a stock of another type.
        /// </summary>
        public new IEnumerable<MachineSimulationStock> Stocks => base.Stocks.Cast<MachineSimulationStock>();

        public new MachineSimulationStock GetStock(StockId stockId)
        {
            return (MachineSimulationStock)base.GetStock(stockId);
        }

        protected override IBookmarkSupportingStock GetBookmarkSupportingStock(StockId stockId)
        {
            return GetStock(stockId);
        }

        protected override IEnumerable<IBookmarkSupportingStock> GetBookmarkSupportingStocks()
        {
            return Stocks;
        }

        /// <summary>
        /// Builds the machine from the machine tree and one stock per stock node, numbered as the
        /// stream numbers them (by their order in the machine tree).
        /// </summary>
        protected override IEnumerable<Stock> InternalInitializeSimulation(bool doNotUseGPU)
        {
            // The base class runs first and its return value is not used; the stocks are built
            // below.
            base.InternalInitializeSimulation(doNotUseGPU);

            try
            {
                PushCombinedOperation();
                // The simulation continues past collisions so that ProcessBufferedResults can
                // report each one.
                Options.StopOnCollision = false;
                Options.SynchronizeVisualAxis = true;
                Options.ReflectionTextureMode = ReflectionMode.SelfColored;
                Options.IsCollisionCheckingEnabled = true;
                SetSafetyDistanceOptions();

                var channelOptions = Simulator.GetChannelOptions(RAPID_CHANNEL_ID);
                channelOptions.RapidMode = true;
                Simulator.SetChannelOptions(channelOptions, RAPID_CHANNEL_ID);

                channelOptions = Simulator.GetChannelOptions(FEED_CHANNEL_ID);
                channelOptions.RapidMode = false;
                Simulator.SetChannelOptions(channelOptions, FEED_CHANNEL_ID);

                // The machine nodes must be built before UpdateCollisions and the stock node
                // search below, since both work on those nodes.
                CNCSimNodeUtils.InitializeMachine(Simulator, NodeCache, SimulationData.MachineTree, false, false, false, NodeTags);

                UpdateCollisions();

                // One stock per StockNode under the machine definition, numbered by its stock id.
                List<MachineSimulationStock> stocks = Simulator.MachineDefinition.FindAllBelow<StockNode>()
                    .Select(node => new MachineSimulationStock(node, CNCSimNodeUtils.GetStockId(node).ToNumber(), this, Options))
                    .ToList();

                // The GPU path is used only when the data asks for it and canUseGPUSimulation
                // allows it. Otherwise the engine flags are set for CPU processing, including
                // MoveCommandsContainer set to false, which makes Flush pass flat segment lists.
                if (SimulationData.GPUSimulation && canUseGPUSimulation)
                {
                    SetIniFlagsForGPU();
                }
                else
                {
                    UbvsIniParams.LinearMovesProcessedWithMotionContainer = true;
                    UbvsIniParams.RapidInsideMotionContainer = false;
                    UbvsIniParams.MoveCommandsContainer = false;
                }

                // Every stock refreshes its own state before the first snapshot is published.
                foreach (MachineSimulationStock stock in stocks)
                {
                    stock.UpdateState();
                }
                UpdateState(stocks);

                return stocks;
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        protected override void InternalInitializeTargets()
        {
            foreach (MachineSimulationStock stock in Stocks)
            {
                // Each stock sets up its own target.
                stock.InitializeTarget();
            }
        }

        /// <summary>
        /// Returns the machine to its initial axis values with cutting and collisions off, releases
        /// synchronized spindles and rebuilds every stock from its initial mesh.
        /// </summary>
        protected override void InternalResetSimulation()
        {
            try
            {
                lock (GetSimulationLock())
                {
                    PushCombinedOperation();
                    // Buffered segments are dropped without being sent, so they produce no
                    // reports.
                    m_moveCommandContainer.Clear();

                    // Cutting and collision checking are both off while the axes return to their
                    // initial position, so the return neither removes material nor reports
                    // collisions; both are turned on again right after.
                    Options.IsCollisionCheckingEnabled = false;
                    Options.IsCuttingEnabled = false;
                    Simulator.SetAxesToInitialPosition();
                    Options.IsCollisionCheckingEnabled = true;
                    Options.IsCuttingEnabled = true;

                    // Releases every spindle recorded in m_threadingRotAxisNodeNames from
                    // synchronization.
                    SimulationMoveUtils.RemoveAllSpindleSynchDataFromEngine(Stocks, Simulator, NodeCache, m_threadingRotAxisNodeNames);

                    foreach (MachineSimulationStock stock in Stocks)
                    {
                        // Each stock is rebuilt and recentred before its state is taken for the
                        // new snapshot.
                        stock.ResetStock();
                        stock.ResetInitialMeshCenter();
                        stock.UpdateState();
                    }

                    // Pairs are rebuilt on the next UpdateCollisions, for example when the
                    // simulation starts or a new operation is set up.
                    m_collisionPairsInvalidated = true;
                    UpdateState(Stocks);
                }
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        /// <summary>
        /// Mesh replacement bookkeeping is cleared, because it refers to nodes of the engine being
        /// destroyed.
        /// </summary>
        protected override void InternalRecreateEngine()
        {
            lock (GetSimulationLock())
            {
                m_lastOperationNodesWithMeshReplacements.Clear();

                // The new engine comes with a new move container, so segments buffered in the old
                // one are discarded.
                DestroySimulator();
                CreateSimulator();
            }
        }

        protected override void InternalNextStep(SimulationPosition currentPos, SimulationPosition nextPos, out Optional<Vectorf> previousToolTipPos, out Optional<Vectorf> toolTipPos)
        {
            lock (GetSimulationLock())
            {
                // Steps are buffered, not sent at once, and no tool tip positions are returned.
                DoStep(currentPos, nextPos, false);

                previousToolTipPos = Optional.None<Vectorf>();
                toolTipPos = Optional.None<Vectorf>();
            }
        }

        protected override void InternalJumpTo(SimulationPosition currentPos, SimulationPosition nextPosition)
        {
            lock (GetSimulationLock())
            {
                // A jump sets the final axis values directly and does not cut.
                DoStep(currentPos, nextPosition, true);
            }
        }

        private void CreateSimulator()
        {
            // A new engine needs its collision pairs built and a new, empty move buffer.
            CreateSimulator(new StartupInfo { NoCutHistory = false });
            m_collisionPairsInvalidated = true;
            m_moveCommandContainer = new MoveCommandsContainer();
        }

        /// <summary>
        /// Returns the move itself, or for partial stepping the part of it between the two
        /// interpolation factors; with RTCP on, the part is cut along the tool tip path. Thread
        /// offset moves and a first move in an operation are never split.
        /// </summary>
        private MachineMove GetMove(SimulationPosition previousPosition, SimulationPosition nextPosition)
        {
            OperationList<MachineOperation, MachineMove> operationList = SimulationData.MachineOperations;
            MachineMove nextMove = operationList[nextPosition.OperationIndex][nextPosition.MoveIndex];
            // Interpolation is needed only when the next position or the previous one lies inside
            // a move. Moving back, or staying at the same position, returns the whole move.
            if (nextPosition.InterpolationFactor != 1 || (previousPosition != null && previousPosition.InterpolationFactor != 1))
            {
                if (previousPosition < nextPosition)
                {
                    if (nextMove.IsSpecialThreadOffsetCommandCaseWhenWeDoNotInterpolateMoves() || nextPosition.MoveIndex == 0)
                    {
                        return nextMove;
                    }
                    // The previous move gives the start point for interpolation, which is why move
                    // index 0 returns the whole move.
                    MachineMove previousMove = operationList[nextPosition.OperationIndex][nextPosition.MoveIndex - 1];
                    MachineMoveInterpolator interpolator = new MachineMoveInterpolator(previousMove, nextMove);
                    // Example: from move 7 at 0.3 to move 7 at 0.8 the part between 0.3 and 0.8 is
                    // returned; from move 6 at 1 to move 7 at 0.5 the part between 0 and 0.5 is
                    // returned.
                    var startIndex = (previousPosition == null || previousPosition.Index != nextPosition.Index ? 0f : previousPosition.InterpolationFactor);
                    var endIndex = nextPosition.InterpolationFactor;

                    return IsRtcpOn(nextMove)
                        ? interpolator.GetRTCPInterpolatedMove(startIndex, endIndex, this)
                        : interpolator.GetInterpolatedMove(startIndex, endIndex);
                }
            }
            return nextMove;
        }

        private static bool IsRtcpOn(MachineMove move)
        {
            // RTCP counts as on only when every optional level is present and the state is not
            // Off; missing info counts as off.
            return move.PostedMoveInfo.HasValue && move.PostedMoveInfo.Value.RtcpInfo.HasValue &&
                   move.PostedMoveInfo.Value.RtcpInfo.Value.RtcpState.HasValue &&
                   move.PostedMoveInfo.Value.RtcpInfo.Value.RtcpState.Value != RtcpMode.Off;
        }

        /// <summary>
        /// One simulation step: operation setup, thread setup and option changes (each with a
        /// Flush), then the segments are buffered, or set at once for a jump.
        /// </summary>
        private void DoStep(SimulationPosition currentPosition, SimulationPosition nextPosition, bool isJump)
        {
            MachineOperation nextOperation = SimulationData.MachineOperations[nextPosition.OperationIndex];
            MachineMove move = GetMove(currentPosition, nextPosition);

            // A new operation begins when there is no current position or the operation index
            // changes. Flushing first makes segments of the previous operation run with its own
            // tools and meshes.
            bool setupNewOperation = currentPosition == null || nextPosition.OperationIndex != currentPosition.OperationIndex;
            if (setupNewOperation)
            {
                Flush();
                SetupNewOperation(nextOperation, nextPosition.OperationIndex);
            }
            // A step counts as backward when the current index is greater than the next index.
            ComputeThreadAtributes(move, currentPosition != null && currentPosition.Index > nextPosition.Index);

            // Jumps never cut; otherwise each move's flags decide whether it cuts and whether
            // collisions are checked.
            bool doCutting = !isJump && !move.Flags.HasFlag(MoveFlags.NoCutting);
            bool doCollisionChecking = !move.Flags.HasFlag(MoveFlags.NoCollisionChecking);
            // Changing options while segments are buffered would apply the new options to them, so
            // the buffer is flushed before the change.
            if (Options.IsCuttingEnabled != doCutting || Options.IsCollisionCheckingEnabled != doCollisionChecking || IsSetSafetyDistanceOptionsRequired())
            {
                Flush();
                SetSafetyDistanceOptions();
                Options.IsCuttingEnabled = doCutting;
                Options.IsCollisionCheckingEnabled = doCollisionChecking;
            }

            // Overruns are reported only when both overrun checking and collision checking are
            // enabled in the settings.
            bool overrunsEnabled = SimulationParameters.AreAxisOverrunsEnabled() && SimulationParameters.IsCollisionCheckingEnabled();
            if (m_axisOverrunsEnabled != overrunsEnabled)
            {
                Flush();
                m_axisOverrunsEnabled = overrunsEnabled;
            }

            if (isJump)
            {
                // A jump sends only the last segment's axis values at once, and its result is not
                // turned into reports.
                Flush();
                AxisValuePair[] jumpModeAxisValues = NodeCache.ConvertAxisValues(move.Segments.Last().AxisValues);
                if (NativeEngineAccessor.SetAxes(Simulator, jumpModeAxisValues).HasCollisions)
                {
                    Simulator.SetAxes();
                }
            }
            else
            {
                // Each segment becomes one axis value array, with the target position repeated
                // once per segment so the positions stay parallel to the results Flush receives.
                List<AxisValuePair[]> moveCommandBuffer = move.Segments.Select(segment => NodeCache.ConvertAxisValues(segment.AxisValues)).ToList();
                List<SimulationPosition> movePositionBuffer = Enumerable.Repeat(nextPosition, moveCommandBuffer.Count).ToList();

                var moveCommand = new MoveCommand(new MoveCommandBase(moveCommandBuffer, move.Flags.HasFlag(MoveFlags.Rapid)));
                m_moveCommandContainer.AddCommand(moveCommand, movePositionBuffer);
            }

            foreach (MachineSimulationStock stock in Stocks)
            {
                stock.UpdateState();
            }

            // A new snapshot is considered after every step, but UpdateState publishes only if
            // something changed.
            UpdateState(Stocks);
        }

        /// <summary>
        /// Sets up synchronized spindles for thread commands, except on empty stock, the same way
        /// as the IOF simulation. Synchronization data for spindles this move does not thread is
        /// removed afterwards.
        /// </summary>
        private void ComputeThreadAtributes(MachineMove move, bool backwardMove)
        {
            // Collects the spindles this move threads, so the cleanup call at the end can release
            // spindles that are not used here.
            List<string> axisNodeNames = new List<string>();
            foreach (ThreadCommand threadCommand in move.ThreadCommands)
            {
                RotationAxisNode axis = (RotationAxisNode)NodeCache.GetAxisByName(threadCommand.ThreadSpindleAxis, true);
                // Thread commands on empty stock are ignored entirely.
                if (!SimulationMoveUtils.IsThreadCommandOnEmptyStock(axis))
                {
                    SimulationMoveUtils.SetStockToolpathMatrixForThreading(Stocks, threadCommand.ThreadSpindleAxis, false);
                    axisNodeNames.Add(threadCommand.ThreadSpindleAxis);
                    Simulator.SetSpindleState(axis, SimulationMoveUtils.ConvertSynchronizedSpindleMode(axis.SpindleState));
                    // Synchronization data is added only while the spindle is not yet
                    // synchronized, so later moves on the same spindle reuse it.
                    if (!Simulator.AxisSynchronization.IsSpindleSynchronized(axis))
                    {
                        SimulationMoveUtils.AddSpindleSynchDataToEngine(Simulator, NodeCache, threadCommand, m_threadingRotAxisNodeNames);
                    }

                    // A nonzero offset flushes and computes the offset move against the engine.
                    // With no offset, the spindle's step angle is unbounded and its value is taken
                    // out of the move's last segment.
                    if (threadCommand.Offset != 0)
                    {
                        Flush();
                        SimulationMoveUtils.ComputeThreadOffsetMove(Simulator, NativeEngineAccessor, NodeCache, Options, move, threadCommand, move.Flags.HasFlag(MoveFlags.Rapid));
                    }
                    else
                    {
                        axis.MaxMoveAngle = float.PositiveInfinity;
                        SimulationMoveUtils.RemoveAxisValueFromLastSegment(move, threadCommand.ThreadSpindleAxis);
                    }
                }
            }

            // Also receives the backward flag and the move, and removes synchronization for
            // spindles that are not in axisNodeNames.
            SimulationMoveUtils.RemoveSpindleSynchDataFromEngineAndResetStockToolpathMatrixIfNotUsedInCurrentMove(Stocks, Simulator, NativeEngineAccessor, NodeCache, Options, axisNodeNames, m_threadingRotAxisNodeNames, backwardMove, move);
        }

        /// <summary>
        /// Prepares the machine for an operation: its mesh replacements and tools. The collision
        /// pairs are then rebuilt, since tool nodes changed.
        /// </summary>
        private void SetupNewOperation(MachineOperation operation, int opIdx)
        {
            try
            {
                PushCombinedOperation();

                // Removing mesh replacements of the last operation
                for (int i = m_lastOperationNodesWithMeshReplacements.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so RemoveAt does not shift entries that are still to
                    // be checked. Nodes the new operation no longer replaces get an empty mesh
                    // array and leave the list.
                    if (!operation.MeshReplacements.ContainsKey(m_lastOperationNodesWithMeshReplacements[i]))
                    {
                        var node = (MachineGeometryNode)NodeCache.GetNodeByName(m_lastOperationNodesWithMeshReplacements[i]);
                        node.SetMeshes(new Meshf[] { });
                        m_lastOperationNodesWithMeshReplacements.RemoveAt(i);
                    }
                }

                // Add mesh replacements to machine
                foreach (var meshReplacementPair in operation.MeshReplacements)
                {
                    // Nodes already in the list from the last operation are not set again.
                    if (!m_lastOperationNodesWithMeshReplacements.Contains(meshReplacementPair.Key))
                    {
                        var node = (MachineGeometryNode)NodeCache.GetNodeByName(meshReplacementPair.Key);
                        // A replacement with zero triangles sets an empty mesh array on the node.
                        node.SetMeshes(meshReplacementPair.Value.TriangleCount > 0 ? new[] { meshReplacementPair.Value } : new Meshf[] { });
                        m_lastOperationNodesWithMeshReplacements.Add(meshReplacementPair.Key);
                    }
                }

                PrepareTools(opIdx, operation);

                foreach (MachineSimulationStock stock in Stocks)
                {
                    // Stocks take the operation index as their colour id, matching the tool id
                    // given in PrepareTools.
                    stock.SetColorId(opIdx);
                }

                // Tools changed, so the pairs are forced to rebuild even if the settings hash did
                // not change.
                m_collisionPairsInvalidated = true;
                UpdateCollisions();
                SimulationData.Settings.FireRedrawRequired();

                // The tool state is rebuilt last; since it is a new dictionary, the next
                // UpdateState publishes a snapshot.
                UpdateToolState(opIdx);
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        /// <summary>
        /// Loads each tool of the operation on its tool node, with the operation index as the
        /// simulation tool id so cuts are coloured per operation. Tool nodes the operation does not
        /// use are cleared.
        /// </summary>
        private void PrepareTools(int opIdx, MachineOperation operation)
        {
            foreach (KeyValuePair<string, ToolJob> tool in operation.Tools)
            {
                ToolWithMetaData toolValues = tool.Value.Tool;
                ToolNode node = (ToolNode)NodeCache.GetNodeByName(tool.Key);
                // Lathe tools cut as lathe tools, and every other tool type as a milling tool.
                var usageType = toolValues.Type == UBVSToolType.Lathe ? SimulationTool.UsageType.LatheCutting : SimulationTool.UsageType.MillCutting;

                SimulationTool toolObject = new SimulationTool(toolValues.aTool, toolValues.ToolInfo.ToolLengthCompensation, usageType, opIdx);
                if (toolValues.visual3DTool.HasValue)
                {
                    SetVisual3DTool(toolValues.visual3DTool.Value, toolObject);
                }

                // Each tool node is cleared before its new tool is set.
                node.ClearTool();
                node.SetTool(toolObject);
                InvalidateNodeDisplayAttributes(tool.Key);
            }

            // Tool nodes not named by the operation lose their tools, so tools from earlier
            // operations neither cut nor collide.
            foreach (ToolNode toolNode in Simulator.MachineDefinition.FindAllBelow<ToolNode>())
            {
                if (!operation.Tools.ContainsKey(toolNode.Name))
                {
                    toolNode.ClearTool();
                }
            }
        }

        /// <summary>
        /// Collision pairs are rebuilt when marked invalid or when the collision settings changed.
        /// </summary>
        private void UpdateCollisions()
        {
            int newHash = CalculateCollisionCheckingHash();
            // Nothing is rebuilt unless the pairs are marked invalid or a collision setting
            // changed since the last rebuild.
            if (!m_collisionPairsInvalidated && newHash == m_collisionCheckingHash)
            {
                return;
            }

            m_collisionCheckingHash = newHash;

            // Machine simulations get no ignore commands, so every relevant pair is checked.
            RecreateCollisionPairs(new List<PairAndKindOfIgnorance>());
            m_collisionPairsInvalidated = false;
        }

        /// <summary>
        /// One bit per collision setting, in list order.
        /// </summary>
        private int CalculateCollisionCheckingHash()
        {
            // The order of this array fixes which bit each setting takes, so reordering it changes
            // every hash.
            bool[] options = {SimulationParameters.IsCollisionCheckingEnabled(), SimulationParameters.IsToolAgainstFixtureEnabled(),
                              SimulationParameters.IsToolAgainstWorkpieceEnabled(), SimulationParameters.IsToolAgainstStockEnabled(),
                              SimulationParameters.IsStockAgainstFixtureEnabled() };

            int hash = 0;
            for (int i = 0; i < options.Length; i++)
            {
                if (options[i])
                {
                    // Example: collision checking and tool against stock on, all others off, gives
                    // bits 0 and 3, so 1 + 8 = 9. Five flags give at most 31 and never a negative
                    // value.
                    hash |= 1 << i;
                }
            }

            return hash;
        }
    }
}
