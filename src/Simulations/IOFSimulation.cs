/*
 * Drives the CNC engine for IOF data by turning each step between simulation positions into axis
 * value arrays. Normal steps are buffered in a move-commands container and sent to the engine in
 * one batch by Flush, whose results become axis overrun, collision, proximity and tool orientation
 * reports. At each operation change it sets up mounts, transforms, spindle modes, mesh
 * replacements and tools. At each move it applies ignored collision pairs, rollover, thread
 * synchronization, axis channels, clamp commands and stock transfers or cut offs, flushing first
 * whenever a change would affect moves already buffered. Ignored pairs, mounts and loop-specific
 * jaw data persist across steps and are partly reset by InternalResetSimulation, and a snapshot of
 * stock and tool states is published through GetState and StateUpdated.
 */
using MeldeRix.CNCSim;
using MeldeRix.Exceptions;
using MeldeRix.Simulations.Caching;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.WrappingClasses.HelperInterfaces;
using ChannelOptions = MeldeRix.CNCSim.ChannelOptions;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Implements the custom bookmark interfaces through CreateCustomBookmark and
    /// ApplyCustomBookmark, which carry jaw axis values beside the base bookmark, and the
    /// thread-safe state provider through GetState.
    /// </summary>
    public class IOFSimulation : CNCSimSimulation, ICustomBookmarkSupportingSimulation, IBookmarkSupportingSimulation, ISimulationWithRTCPSupport, IThreadSafeStateProvider<IOFSimulationState>
    {
        /// <summary>
        /// Channel 0 gets RapidMode on and channel 1 gets it off in InternalInitializeSimulation;
        /// when the move-commands container is off, DoStep puts every axis on one of the two before
        /// each move and flushes first whenever an axis changes channel.
        /// </summary>
        private const int RAPID_CHANNEL_ID = 0;
        private const int FEED_CHANNEL_ID = 1;

        /// <summary>
        /// Raised by UpdateState right after a new snapshot is stored, on the thread that ran the
        /// step, and only when stock states or the tool dictionary changed; handlers read the new
        /// value with GetState.
        /// </summary>
        public event EventHandler StateUpdated;

        /// <summary>
        /// Set on a Dispose(true) call; once set, later Dispose calls skip simulator teardown and
        /// buffer clearing and only reach the base class.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Guards only the state reference. Each snapshot is built before the lock is taken and is
        /// not changed afterwards, so the lock is held for just one assignment or one read.
        /// </summary>
        private readonly object stateLock = new object();
        private IOFSimulationState state;
        /// <summary>
        /// Tool states of the current operation keyed by tool node name; UpdateToolState assigns a
        /// new dictionary at each operation setup, which UpdateState detects by comparing
        /// references.
        /// </summary>
        private IReadOnlyDictionary<string, IOFToolState> toolState;

        /// <summary>
        /// Forces the next UpdateCollisions call to rebuild the engine's collision pairs even when
        /// the settings mask is unchanged; set after tree, mount, clamp and ignored pair changes
        /// and cleared once the pairs are rebuilt.
        /// </summary>
        private bool m_collisionPairsInvalidated;
        /// <summary>
        /// Holds the axis value arrays and matching simulation positions that DoStep records until
        /// Flush sends them; created in CreateSimulator and cleared after each successful flush, on
        /// engine recreation and on dispose.
        /// </summary>
        private MoveCommandsContainer m_moveCommandContainer;
        /// <summary>
        /// State kept across simulation loops, such as jaw translation axes whose values must be
        /// kept and whether a stock transfer or cut off happened; resets update this object but
        /// never replace it.
        /// </summary>
        private readonly LoopSpecificExtraData m_loopSpecificExtraData;
        private readonly List<AxisValuePair[]> m_bufferedAxisValues = new List<AxisValuePair[]>();
        private List<bool> m_moveFeedRapidMOveFlagBuffer = new List<bool>();
        /// <summary>
        /// Names of nodes whose meshes the previous operation replaced, so SetupNewOperation can
        /// empty the ones the next operation no longer lists.
        /// </summary>
        private readonly List<string> m_lastOperationNodesWithMeshReplacements = new List<string>();
        /// <summary>
        /// Last bounding box computed for each box type; GetBoundingBox returns it when the
        /// simulation lock is busy.
        /// </summary>
        private readonly Dictionary<SimulationBoundingBoxType, BoundingBoxf> m_cachedBoundingBoxes = new Dictionary<SimulationBoundingBoxType, BoundingBoxf>();
        /// <summary>
        /// Pairs excluded from collision checking whenever RecreateCollisionPairs runs. Move
        /// commands add StartIgnore and IgnoreOnlyForCurrentMove entries, StopIgnore commands
        /// remove entries with matching names, and clamp handling adds and removes jaw and stock
        /// pairs.
        /// </summary>
        private readonly List<PairAndKindOfIgnorance> m_ignoredCollisionPairs = new List<PairAndKindOfIgnorance>();
        /// <summary>
        /// Ordered jaw name pairs of arms found colliding with each other by
        /// CheckSteadyRestArmsCollision. While the list is not empty, every UpdateCollisions call
        /// rebuilds the pairs and adds these as collision groups. The list is cleared when any
        /// clamp is disengaged.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> m_steadyRestBetweenArmsCollisionPairs = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Spindle axes currently synchronized to a feed axis for thread cutting.
        /// </summary>
        private readonly List<string> m_threadingRotAxisNodeNames = new List<string>();
        /// <summary>
        /// Bit mask of five collision settings from CalculateCollisionCheckingHash, which ranges
        /// from 0 to 31, so the starting value of -1 never matches and the first UpdateCollisions
        /// call always rebuilds.
        /// </summary>
        private int m_collisionCheckingHash = -1;
        /// <summary>
        /// Decides whether ProcessBufferedResults reports axis limit violations; DoStep flushes
        /// before changing it, so buffered moves are judged with the value in force when they were
        /// recorded.
        /// </summary>
        private bool m_axisOverrunsEnabled = true;
        /// <summary>
        /// Mount entities currently in the machine tree, keyed by mount name. They are kept across
        /// operations so a mount the next operation still uses is retargeted instead of recreated.
        /// The map is cleared when the engine is recreated.
        /// </summary>
        private readonly Dictionary<string, MountInfo> m_mounts = new Dictionary<string, MountInfo>();
        /// <summary>
        /// Tool orientation reports per operation index; a null value records that the operation
        /// was checked and produced none. Replaced with an empty dictionary on every reset.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> m_toolOrientationReportCache = new Dictionary<int, Dictionary<string, string>>();

        /// <summary>
        /// Passes the IOF move length calculator to the base and starts the loop data with empty
        /// jaw lists and false flags. It then creates the engine and the move container, which
        /// Flush and DoStep need from their first call.
        /// </summary>
        public IOFSimulation(DataProvider simData, ISimStreamParameterAdapter simParams,
            IExpensiveComputationHandler expCompHandler, SimulationType simType,
            IInterpolationUtilsProvider interpolationUtilsProvider, INativeEngineAccessor nativeEngineAccessor)
            : base(simData, simData.IOFData.MachineMoveLengthCalculator, simParams, expCompHandler, simType, interpolationUtilsProvider, nativeEngineAccessor)
        {
            m_loopSpecificExtraData = new LoopSpecificExtraData(new List<string>(), new List<string>(), false, false);
            CreateSimulator();
        }

        /// <summary>
        /// Engine teardown and buffer clearing run before base disposal whether or not disposing is
        /// true, as long as the disposed flag is still clear.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposed = true;
                }

                DestroySimulator();
                m_moveCommandContainer.Clear();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the latest published snapshot, or null before the first step has run
        /// UpdateState; the simulation never changes a published snapshot, so callers may keep it
        /// after the lock is released.
        /// </summary>
        public IOFSimulationState GetState()
        {
            lock (stateLock)
            {
                return state;
            }
        }

        public override void UpdateWorkpieceMesh() { }

        /// <summary>
        /// Collects a fresh state from every stock and publishes a new snapshot only when those
        /// states differ by key and value from the current ones, or the tool dictionary is a
        /// different instance. Because UpdateToolState builds a new dictionary per operation, the
        /// first step of each operation always publishes. The event is raised outside the lock.
        /// </summary>
        private void UpdateState()
        {
            Dictionary<StockId, IOFStockState> stockStates = Stocks.ToDictionary(x => x.Id, x => x.GetState());

            // For some reason the Dictionary.Equals() for 'Stocks' starts failing only when
            // running this simulation using Mono and NUnit (e.g. ctest). When running the simulations
            // inside UNIGINE this is not a problem. Using this extension method to compare
            // because it doesn't reproduce the issue like Dictionary.Equals() does with Mono.
            if (state == null ||
                !stockStates.KeysAndValuesEquals(state.Stocks) ||
                toolState != state.Tools
                )
            {
                IOFSimulationState newState = new IOFSimulationState(stockStates, toolState);
                lock (stateLock)
                {
                    state = newState;
                }

                StateUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rebuilds the tool snapshot from the operation's tool list, pairing each tool node found
        /// by name with the stock the tool job targets; a listed name that resolves to a node other
        /// than a ToolNode fails the cast with InvalidCastException.
        /// </summary>
        private void UpdateToolState(int opIdx)
        {
            toolState = SimulationData.IOFData.Operations[opIdx].Tools.ToDictionary(
                x => x.Key,
                x => new IOFToolState((ToolNode)NodeCache.GetNodeByName(x.Key), x.Value.TargetStockId)
                );
        }

        /// <summary>
        /// Moves one axis at once for manual control, bypassing the move buffer and discarding the
        /// engine result, so no reports come from it. Collision pairs are refreshed first. Cutting
        /// is switched off and collision checking on, and both stay so until DoStep compares them
        /// with the next move's flags.
        /// </summary>
        public override void UpdateAxisValue(String axisName, float value)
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

        /// <summary>
        /// True when the move at the given position lists the axis among those with disabled
        /// warnings; only the operation and move indices are read, so callers pass a position
        /// mapped by GetFullPosition.
        /// </summary>
        private bool IgnoreAxisWarnings(SimulationPosition fullSimulationPosition, String axisViolationName)
        {
            if (SimulationData.IOFData.Operations[fullSimulationPosition.OperationIndex][fullSimulationPosition.MoveIndex].AxesWithDisabledWarnings.Contains(axisViolationName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns engine results into reports. Result i belongs to positions[i], and DoStep adds one
        /// position per segment, so consecutive results can share a position. Material removal
        /// triggers tool orientation reports outside Measure runs. Limit violations become overrun
        /// reports when enabled, and collisions become collision or proximity reports at the full
        /// position.
        /// </summary>
        private void ProcessBufferedResults(SetAxesResult[] setAxesResults, IList<SimulationPosition> positions)
        {
            // Caches axis names per node across the whole batch, so each violated axis reads its
            // Name once.
            Dictionary<MachineItemNode, string> cachedNames = new Dictionary<MachineItemNode, string>();

            for (int i = 0; i < setAxesResults.Length; i++)
            {
                if (SimType != SimulationType.Measure && setAxesResults[i].RemovedMaterial)
                {
                    SimulationPosition position = positions[i];

                    LatheToolOrientationReports(position);
                }

                if (m_axisOverrunsEnabled)
                {
                    foreach (var axisLimitViolation in setAxesResults[i].AxisLimitViolations)
                    {
                        SimulationPosition position = positions[i];

                        string viloatedAxisName;
                        if (!cachedNames.TryGetValue(axisLimitViolation.Axis, out viloatedAxisName))
                        {
                            viloatedAxisName = axisLimitViolation.Axis.Name;

                            cachedNames.Add(axisLimitViolation.Axis, viloatedAxisName);
                        }

                        // An overrun is reported only if neither the position GetFullPosition maps
                        // to nor the same move at interpolation factor 1 disables warnings for
                        // that axis. Example: a result at factor 0.4 of move 5 checks the position
                        // mapped from it, then move 5 at factor 1.
                        SimulationPosition getPreviouse = GetFullPosition(position);

                        if (!IgnoreAxisWarnings(getPreviouse,viloatedAxisName))
                        {
                            SimulationPosition getInterpolation = position.GoToInterpolationFactor(1);
                            getInterpolation = GetFullPosition(getInterpolation);

                            if (!IgnoreAxisWarnings(getInterpolation, viloatedAxisName))
                            {
                                AxisLimitType limitType = axisLimitViolation.IsLowerLimitViolated ? AxisLimitType.LowerLimit : AxisLimitType.UpperLimit;

                                FireReport(position, new AxisOverrunReportItem(viloatedAxisName, limitType));
                            }
                        }
                    }
                }

                if (setAxesResults[i].HasCollisions)
                {
                    SimulationPosition position = positions[i];

                    // Collisions are reported at the full position, so a contact inside an
                    // interpolated move is attributed to the completed position before it.
                    position = GetFullPosition(position);

                    foreach (var collisionInfo in setAxesResults[i].Collisions)
                    {
                        var infoObject = collisionInfo;
                        var machinePartTuple = (infoObject.NodePair.Item1.ConvertToMachinePart(), infoObject.NodePair.Item2.ConvertToMachinePart());

                        // IsRealCollision separates actual contact from a breach of the safety
                        // distance alone; the latter is reported as a proximity alert that carries
                        // the distance used.
                        if (infoObject.IsRealCollision)
                        {
                            FireReport(position, new CollisionReportItem(machinePartTuple));
                        }
                        else
                        {
                            FireReport(position, new ProximityAlertReportItem(machinePartTuple, infoObject.SafetyDistance));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends every buffered move to the engine in one call and reports the results. With the
        /// container flag on, the container goes to the engine together with the node cache.
        /// Otherwise its segments are flattened and passed with the rapid flag list. Results are
        /// processed before the buffer is cleared, because their positions are read from the
        /// container.
        /// </summary>
        public override void Flush()
        {
            try
            {
                lock (GetSimulationLock())
                {
                    PushCombinedOperation();
                    try {
                        SetAxesResult[] setAxesResults;
                        if (UbvsIniParams.MoveCommandsContainer)
                        {
                            setAxesResults = NativeEngineAccessor.SetAxes(Simulator, m_moveCommandContainer, NodeCache);
                        }
                        else
                        {
                            setAxesResults = NativeEngineAccessor.SetAxes(Simulator, m_moveCommandContainer.GetAllSegments(), m_moveFeedRapidMOveFlagBuffer);
                        }

                        ProcessBufferedResults(setAxesResults, m_moveCommandContainer.MovePositionBuffer);

                        m_moveCommandContainer.Clear();
                    }
                    catch (InteropException)
                    {
                        if (CollisionToleranceIssue())
                        {
                            return;
                        }
                        else
                        {
                            m_moveCommandContainer.Clear();
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // Pop sits in the outer finally so it runs whether the engine call returns, throws
                // or leaves early through the tolerance path.
                PopCombinedOperation();
            }
        }

        public override void OnSimulationStarting()
        {
            lock (GetSimulationLock())
            {
                base.OnSimulationStarting();
                // Collision pairs are brought up to date after the base start, so settings changed
                // while stopped apply from the first move.
                UpdateCollisions();
            }
        }

        public override void OnSimulationStopped()
        {
            lock (GetSimulationLock())
            {
                try {
                    base.OnSimulationStopped();
                    // Spindles are switched off only when the operation list is complete and the
                    // current position is its last move; a stop in the middle of the program
                    // leaves them spinning.
                    if (Operations.IsComplete && CurrentPosition != null && CurrentPosition.Index == Operations.NumMoves - 1)
                    {
                        Simulator.MachineDefinition.DoForEachBelow<RotationAxisNode>(machineNode => TurnOffSpindle(machineNode));
                    }
                }
                catch (InteropException)
                {
                    if (!CollisionToleranceIssue())
                    {
                        throw;
                    }
                }

                // Reached after a normal stop and after a tolerance-related interop failure was
                // swallowed; any other failure leaves the method before the engine is paused.
                Simulator.Pause();
            }
        }

        /// <summary>
        /// Tries the simulation lock without waiting. When it is free, it unions the boxes of
        /// visible tools of the current operation, mounted stocks and visible machine geometry, and
        /// caches the result under bboxType, which serves only as the cache key. When the lock is
        /// busy, it returns the last cached box of that type, or null if none was computed yet.
        /// </summary>
        public override BoundingBoxf GetBoundingBox(SimulationBoundingBoxType bboxType)
        {
            BoundingBoxCalculator bbCalculator = new BoundingBoxCalculator();

            using (var autoLock = new AutoLockTry(GetSimulationLock()))
            {
                if (autoLock.LockAcquired)
                {
                    if (SimulationParameters.GetTool() != ComponentVisibility.Hide &&
                        (SimulationParameters.GetArborVis() || SimulationParameters.GetHolderVis() || SimulationParameters.GetFluteVis() || SimulationParameters.GetShaftVis()))
                    {
                        // add only tool in pos because bbox is not used in SimTool anywhere
                        if (CurrentPosition != null)
                        {
                            foreach (KeyValuePair<string, ToolJob> toolPair in SimulationData.IOFData.Operations[CurrentPosition.OperationIndex].Tools)
                            {
                                string toolName = toolPair.Key;
                                TransformationMatrixManaged matrix = NodeCache.GetNodeByName(toolName).GlobalVisualMatrix;

                                BoundingBoxf toolBBox = toolPair.Value.Tool.GetBoundingBox();

                                // The tool box is in tool space; its two corners are moved into
                                // world space by the tool node's global visual matrix to form the
                                // added box.
                                toolBBox = new BoundingBoxf(toolBBox.LowerLeft.TransformedPoint(matrix), toolBBox.UpperRight.TransformedPoint(matrix));
                                bbCalculator.Add(toolBBox);
                            }
                        }
                    }

                    // Stocks count only while at least one stock view is shown and a current
                    // position exists, and unmounted stocks are skipped.
                    if (SimulationParameters.GetStockVis() != ComponentVisibility.Hide || SimulationParameters.GetInitialStockVis() != ComponentVisibility.Hide)
                    {
                        if (CurrentPosition != null)
                        {
                            // add mounted stock only
                            foreach (IOFStock stock in Stocks)
                            {
                                if (stock.IsMounted)
                                {
                                    bbCalculator.Add(stock.Node.GetGlobalBoundingBox());
                                }
                            }
                        }
                    }

                    foreach (var node in Simulator.GetAllNodes<MachineGeometryNode>())
                    {
                        // && binds tighter than ||. Workpiece and fixture nodes follow their own
                        // visibility, housing nodes need both housing and machine visibility, and
                        // every other node needs machine visibility.
                        if (node.IsWorkpieceNode() && SimulationParameters.GetWorkpieceVis() != ComponentVisibility.Hide ||
                            node.IsFixtureNode() && SimulationParameters.GetFixtureVis() != ComponentVisibility.Hide ||
                            node.IsMachineHousingNode() && SimulationParameters.GetMachineHousingVis() != ComponentVisibility.Hide && SimulationParameters.GetMachineVis() != ComponentVisibility.Hide ||
                            !node.IsWorkpieceNode() && !node.IsFixtureNode() && !node.IsMachineHousingNode() && SimulationParameters.GetMachineVis() != ComponentVisibility.Hide)
                        {
                            bbCalculator.Add(node.GetGlobalBoundingBox());
                        }
                    }

                    m_cachedBoundingBoxes[bboxType] = bbCalculator.BoundingBox;
                }
            }

            // A box is cached by every successful computation above, so null comes only from a
            // busy lock before any box of this type was stored.
            if (!m_cachedBoundingBoxes.ContainsKey(bboxType))
            {
                return null;
            }
            return m_cachedBoundingBoxes[bboxType];
        }

        /// <summary>
        /// Only verification, collision checking and simulation procedure changes count; other
        /// settings changes leave this simulation unaffected.
        /// </summary>
        public override bool IsAffectedByChangedSettings(SettingsCategoryFlags modifiedCategories)
        {
            return modifiedCategories.HasFlag(SettingsCategoryFlags.Verification) || modifiedCategories.HasFlag(SettingsCategoryFlags.CollisionChecking) ||
                   modifiedCategories.HasFlag(SettingsCategoryFlags.SimulationProcedure);
        }

        /// <summary>
        /// Adds the current jaw axis values from GetJawsAxisValues to the base bookmark, so
        /// ApplyCustomBookmark can put the jaws back.
        /// </summary>
        public IBookmark CreateCustomBookmark(IBookmark originalBookmark)
        {
            return new IOFBookmark(originalBookmark, GetJawsAxisValues());
        }

        /// <summary>
        /// Expects a bookmark made by CreateCustomBookmark, since any other type fails the cast
        /// with InvalidCastException. Restoring the jaws also adds steady rest ignore pairs and
        /// marks collision pairs for rebuilding.
        /// </summary>
        public void ApplyCustomBookmark(IBookmark bookmark)
        {
            SetJawsAxisValues(((IOFBookmark)bookmark).AdditionalAxisValues);
        }

        public SimulationPosition GetBookmarkPosition()
        {
            return GetFullPosition(CurrentPosition);
        }

        /// <summary>
        /// Maps a position strictly inside a move, with a factor other than 0 and 1, to its
        /// previous position if there is one, so reports and bookmarks refer to a completed step.
        /// Example: factor 0.5 returns Previous(), and factors 0 and 1 return the position itself.
        /// </summary>
        private SimulationPosition GetFullPosition(SimulationPosition position)
        {
            if (position.InterpolationFactor != 0 && position.InterpolationFactor != 1)
            {
                return position.Previous().HasValue ? position.Previous().Value : position;
            }

            return position;
        }

        /// <summary>
        /// Hides the base list with a typed view; each element is cast during enumeration, so a
        /// stock that is not an IOFStock throws InvalidCastException when reached.
        /// </summary>
        public new IEnumerable<IOFStock> Stocks => base.Stocks.Cast<IOFStock>();

        public new IOFStock GetStock(StockId stockId)
        {
            return (IOFStock)base.GetStock(stockId);
        }

        public new bool TryGetStock(StockId stockId, out IOFStock stock)
        {
            bool found = base.TryGetStock(stockId, out Stock baseStock);
            stock = (IOFStock)baseStock;

            return found;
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
        /// Configures the engine for IOF runs and returns one IOFStock per stock name in the data.
        /// Options and both channel modes are set before the machine tree is initialized, and
        /// collision pairs and the axis controller are built on the initialized tree. The engine
        /// ini flags are chosen last, so the container flag read for channel assignment is its
        /// value before that last step.
        /// </summary>
        protected override IEnumerable<Stock> InternalInitializeSimulation(bool doNotUseGPU)
        {
            base.InternalInitializeSimulation(doNotUseGPU);

            try
            {
                PushCombinedOperation();
                Options.CutDuringRapidMove = true;
                Options.KeepUnclampedEmptyStockNodes = true;
                Options.StopOnCollision = false;
                Options.SynchronizeVisualAxis = true;
                Options.IncrementalChunkDetectionMode = IncrementalChunkDetectionMode.OneChunk;
                Options.TriangulationInterval = int.MaxValue;
                Options.AutomaticAsynchronousTriangulation = false;
                // Maximum move length and angle come from the IOF data; GetJawAxisClampedValues
                // also uses MaxMoveLength to back chuck jaws off after the engine stops them.
                Options.MaxMoveLength = SimulationData.IOFData.MaxMoveLength;
                Options.MaxMoveAngle = SimulationData.IOFData.MaxMoveAngle;
                Options.ReflectionTextureMode = ReflectionMode.SelfColored;
                Options.IsCollisionCheckingEnabled = true;
                Options.ThreadCountLimit = 1;
                // disable spindle mode transition time, so that the first move's feed rate is at 100% when spindle mode changes
                Options.SpindleModeChangeMinimumAnimationTime = TimeSpan.Zero;
                SetSafetyDistanceOptions();
                // Channel options are read, changed and written back for each channel in turn;
                // RAPID_CHANNEL_ID gets RapidMode on and FEED_CHANNEL_ID gets it off.
                ChannelOptions channelOptions = Simulator.GetChannelOptions(RAPID_CHANNEL_ID);
                channelOptions.RapidMode = true;
                Simulator.SetChannelOptions(channelOptions, RAPID_CHANNEL_ID);

                channelOptions = Simulator.GetChannelOptions(FEED_CHANNEL_ID);
                channelOptions.RapidMode = false;
                Simulator.SetChannelOptions(channelOptions, FEED_CHANNEL_ID);

                CNCSimNodeUtils.InitializeMachine(Simulator, NodeCache, SimulationData.MachineTree, true, false, true, NodeTags);

                if (UbvsIniParams.MoveCommandsContainer)
                {
                    SetChanelIdsForAxes();
                }

                UpdateCollisions();
                InitializeAxisController();
                // Marks every jaw translation axis as one whose value must be kept on the next
                // loop.
                m_loopSpecificExtraData.SetJawTranslationAxisThatWillNotChangeNextLoop(SimulationData.IOFData.AllJawAxisTranslationNames);

                List<Stock> stocks = new List<Stock>();
                foreach (String stockName in SimulationData.IOFData.Stocks.Keys)
                {
                    stocks.Add(new IOFStock(stockName, this, Options) { AdditiveToolUsedInSimulation = SimulationData.IOFData.AdditiveSimulation });
                }

                // GPU simulation is used only when the data asks for it and canUseGPUSimulation
                // allows it. Otherwise linear moves go through the motion container and rapids do
                // not. Moves are then flushed as flat segment lists instead of a commands
                // container.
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
                

                return stocks;
            }
            finally
            {
                PopCombinedOperation();
            }
        }





        /// <summary>
        /// Numbers channels in group order: arm or turret groups first, then spindle groups from
        /// the next free id. Example: two arm groups and one spindle group give channels 0 and 1 to
        /// the arms and 2 to the spindle.
        /// </summary>
        private void SetChanelIdsForAxes()
        {
            List<AxisNode> allAxes = Simulator.MachineDefinition.FindAllBelow<AxisNode>();
            int AssignedChannelId = 0;
            AssignedChannelId = AssignChannelIds(SimulationData.ArmOrTurretAxisGroups, allAxes, AssignedChannelId);
            AssignedChannelId = AssignChannelIds(SimulationData.SpindleAxisGroups, allAxes, AssignedChannelId);
        }

        /// <summary>
        /// For each group, finds the first machine axis in allAxes order that belongs to it and
        /// gives its channel id to every axis under that axis's topmost axis ancestor. The counter
        /// advances once per group even when no axis matches, so ids stay tied to group order.
        /// Returns the next unused id.
        /// </summary>
        protected int AssignChannelIds(IEnumerable<IAxisGroup> axisGroups, List<AxisNode> allAxes, int startChannelId)
        {
            int lastChannelId = startChannelId;
            foreach (IAxisGroup arm in axisGroups)
            {
                HashSet<string> axesInArm = new HashSet<string>(arm.AxesInOrderAsFoundInMachine);
                foreach (AxisNode axisNode in allAxes)
                {
                    if (axesInArm.Contains(axisNode.Name))
                    {
                        foreach (AxisNode axis in GetAllRelatedAxisFromMachine(axisNode))
                        {
                            axis.ChannelId = lastChannelId;
                        }

                        // Only the first matching axis is used, because the whole related subtree
                        // has already been assigned from it.
                        break;
                    }
                }
                lastChannelId++;
            }

            return lastChannelId;
        }

        /// <summary>
        /// Returns every axis below the topmost axis ancestor of the given one, or an empty list
        /// when no root is found.
        /// </summary>
        protected List<AxisNode> GetAllRelatedAxisFromMachine(AxisNode axis)
        {
            var rootAxis = GetTopMostParentOfAxise(axis);
            if (rootAxis != null)
            {
                return rootAxis.FindAllBelow<AxisNode>();
            }
            return new List<AxisNode>();
        }
        /// <summary>
        /// An axis with no axis above it is its own root; otherwise the root is the first axis
        /// above it that has no axis above itself. A null axis gives null.
        /// </summary>
        private AxisNode GetTopMostParentOfAxise(AxisNode axis)
        {
            if (axis == null)
            {
                return null;
            }
            var abovBelow = axis.FindAllAbove<AxisNode>();
            if (abovBelow.Count == 0)
            {
                return axis;
            }
            foreach (var axisNode in abovBelow)
            {
                if (axisNode.FindAllAbove<AxisNode>().Count == 0)
                {
                    return axisNode;
                }
            }
            return null;
        }

        /// <summary>
        /// Empty stocks get no target except in Measure runs, which initialize a target for every
        /// stock.
        /// </summary>
        protected override void InternalInitializeTargets()
        {
            foreach (IOFStock stock in Stocks)
            {
                bool allowInitialization = true;
                if (SimType != SimulationType.Measure && stock.IsEmpty) { allowInitialization = false; }
                if (allowInitialization)
                {
                    stock.InitializeTarget();
                }
            }

        }



        /// <summary>
        /// Returns machine and stocks to the start of a new loop. Outside Measure the order is
        /// fixed: bar-fed stock positions are stored before the axes reset, and the jaw axes to
        /// keep are recorded before SetAxesToInitialPosition reads them. Axes then move with
        /// cutting and collision checking off. Only after that are empty stocks reset and spindle
        /// synchronization and jaw ignore pairs removed. Measure runs reset transforms and axes and
        /// always reset stocks.
        /// </summary>
        protected override void InternalResetSimulation()
        {
            try
            {
                lock (GetSimulationLock())
                {
                    try
                    {
                        if (SimType != SimulationType.Measure)
                        {
                            m_toolOrientationReportCache = new Dictionary<int, Dictionary<string, string>>();

                            foreach (IOFStock stock in Stocks)
                            {
                                stock.ResetWorkpieceTransform();
                            }

                            PushCombinedOperation();
                            // Must run before SetAxesToInitialPosition, because it reads the bar
                            // feed axis values that the reset would return to their initial
                            // values.
                            KeepTheStockInPositionMovedByBarFeedOp();
                            m_loopSpecificExtraData.SetListOfJawAxisNotUpdatedWithValuesFromOperation();
                            m_loopSpecificExtraData.SetJawTranslationAxisThatWillNotChangeNextLoop(SimulationData.IOFData.AllJawAxisTranslationNames);
                            // ResetIfNoMaterialLeft below receives this flag; in Measure runs it
                            // always receives true.
                            m_loopSpecificExtraData.ResetStockAndWorkpiece = ForceStockAndWorkpieceReset;

                            // Axes return without cutting or collision checks, so the way back
                            // neither removes material nor produces collision results.
                            Options.IsCollisionCheckingEnabled = false;
                            Options.IsCuttingEnabled = false;

                            SetAxesToInitialPosition();

                            Options.IsCollisionCheckingEnabled = true;
                            Options.IsCuttingEnabled = true;

                            foreach (IOFStock stock in Stocks)
                            {
                                stock.ResetIfNoMaterialLeft(m_loopSpecificExtraData.ResetStockAndWorkpiece);
                            }

                            SimulationMoveUtils.RemoveAllSpindleSynchDataFromEngine(Stocks, Simulator, NodeCache, m_threadingRotAxisNodeNames);
                            SimulationMoveUtils.RemoveJawsRelatedIgnoredCollisionPairs(NodeCache, m_ignoredCollisionPairs, true);
                            m_collisionPairsInvalidated = true; // because of the m_axisOverrunsEnabled
                        }
                        else
                        {
                            PushCombinedOperation();
                            m_toolOrientationReportCache = new Dictionary<int, Dictionary<string, string>>();
                            foreach (IOFStock stock in Stocks)
                            {
                                stock.ResetWorkpieceTransform();
                            }

                            Options.IsCollisionCheckingEnabled = false;
                            SetAxesToInitialPosition();
                            Options.IsCollisionCheckingEnabled = true;

                            foreach (IOFStock stock in Stocks)
                            {
                                stock.ResetIfNoMaterialLeft(true);
                            }
                        }
                    }
                    catch(InteropException)
                    {
                        if (CollisionToleranceIssue())
                        {
                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        /// <summary>
        /// For each stock held on a bar feed axis with a non-zero value, first trims stocks to one
        /// chunk and drops material no longer touching jaws. If the stock still has volume, its bar
        /// feed position is stored with a sign taken from the axis direction and its offset is
        /// enabled. Otherwise its bar feed data is reset. Example: an axis with X below zero and
        /// value 50 stores -50.
        /// </summary>
        protected void KeepTheStockInPositionMovedByBarFeedOp()
        {
            foreach (IOFStock stock in Stocks)
            {
                // search for all bar feed axis in machine and compare if the bar feed corespondent with current stock
                foreach (TranslationAxisNode axis in Simulator.MachineDefinition.FindAllBelow<TranslationAxisNode>(axis => axis.IsBarFeedTranslationNode()))
                {
                    StockNode stockNode = axis.FindFirstBelow<StockNode>();
                    if (stock.Node == stockNode && axis.Value != 0)
                    {
                        KeepOnlyOneChunkOfMaterialOnStock();
                        KeepNoMaterialOnStockIfThePieceIsNotTouchingJaws();

                        if (stock.Node.GetVolume() > 0)
                        {
                            // Cutting, collision checking and visual axis sync are off only while
                            // the position is stored and the offset enabled, and all three are
                            // switched back on afterwards.
                            Options.IsCollisionCheckingEnabled = false;
                            Options.IsCuttingEnabled = false;
                            Options.SynchronizeVisualAxis = false;
                            stock.KeepBarFeedPositionForRestart((axis.Axis.X < 0 ? -1f : 1f) * axis.Value);
                            stock.UseOffset = true;
                            m_loopSpecificExtraData.TransferStockHappenedInSimulation = true;
                            Options.IsCollisionCheckingEnabled = true;
                            Options.IsCuttingEnabled = true;
                            Options.SynchronizeVisualAxis = true;
                        }
                        else
                        {
                            stock.ResetBarFeedTransformData();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without a stock transfer the engine resets every axis. After a transfer, every axis
        /// except the recorded jaw translation axes is set to its initial value, so jaws that clamp
        /// the transferred stock keep their positions.
        /// </summary>
        protected void SetAxesToInitialPosition()
        {
            if (!m_loopSpecificExtraData.TransferStockHappenedInSimulation)
            {
                Simulator.SetAxesToInitialPosition();
            }
            else
            {
                // reseting all axes to initial position excepting the jaw translation axes that done cut off
                AxisValuePair[] initialAxisValues = Simulator.GetAllNodes<AxisNode>()
                    .Where(x => !m_loopSpecificExtraData.ListOfJawTranslationAxisNotUpdatedWithValuesFromOperation.Contains(x.Name))
                    .Select(x => new AxisValuePair(x.Id, x.InitialValue)).ToArray();

                NativeEngineAccessor.SetAxes_NoResult(Simulator, initialAxisValues);
            }
        }

        /// <summary>
        /// Mount and mesh replacement bookkeeping refers to nodes of the old engine, so both are
        /// cleared before it is destroyed; CreateSimulator builds a new container, so the Clear
        /// afterwards acts on that new, empty container.
        /// </summary>
        protected override void InternalRecreateEngine()
        {
            lock (GetSimulationLock())
            {
                m_lastOperationNodesWithMeshReplacements.Clear();
                m_mounts.Clear();

                DestroySimulator();
                CreateSimulator();
                m_moveCommandContainer.Clear();
            }
        }

        /// <summary>
        /// Tool tip positions are not tracked by this simulation, so both outputs are always None.
        /// </summary>
        protected override void InternalNextStep(SimulationPosition currentPos, SimulationPosition nextPos, out Optional<Vectorf> previousToolTipPos, out Optional<Vectorf> toolTipPos)
        {
            lock (GetSimulationLock())
            {
                DoStep(currentPos, nextPos, false);

                previousToolTipPos = Optional.None<Vectorf>();
                toolTipPos = Optional.None<Vectorf>();
            }
        }

        /// <summary>
        /// A jump sets the axes straight to the move's end values with cutting off and records
        /// nothing in the move buffer.
        /// </summary>
        protected override void InternalJumpTo(SimulationPosition currentPos, SimulationPosition nextPosition)
        {
            lock (GetSimulationLock())
            {
                DoStep(currentPos, nextPosition, true);
            }
        }

        /// <summary>
        /// Creates the engine with cut history kept, marks collision pairs for rebuilding against
        /// the new engine and starts an empty move container.
        /// </summary>
        private void CreateSimulator()
        {
            CreateSimulator(new StartupInfo { NoCutHistory = false });
            m_collisionPairsInvalidated = true;
            m_moveCommandContainer = new MoveCommandsContainer();
        }

        /// <summary>
        /// Returns the part of the move to simulate. When a position lies inside a move and the
        /// step goes forward, it interpolates between the previous move and this one from the start
        /// factor to the end factor. Example: previous at 0.25 of the same move and next at 0.75
        /// give 0.25 to 0.75, and a previous position on another move starts at 0. Backward steps,
        /// the first move of an operation, and the thread offset and shortest path cases return the
        /// whole move.
        /// </summary>
        private MachineMove GetMove(SimulationPosition previousPosition, SimulationPosition nextPosition)
        {
            OperationList<MachineOperation, MachineMove> operationList = SimulationData.IOFData.Operations;
            MachineMove nextMove = operationList[nextPosition.OperationIndex][nextPosition.MoveIndex];
            if (nextPosition.InterpolationFactor != 1 || (previousPosition != null && previousPosition.InterpolationFactor != 1))
            {
                if (previousPosition < nextPosition)
                {
                    if (nextMove.IsSpecialThreadOffsetCommandCaseWhenWeDoNotInterpolateMoves() || nextPosition.MoveIndex == 0)
                    {
                        return nextMove;
                    }
                    MachineMove previousMove = operationList[nextPosition.OperationIndex][nextPosition.MoveIndex - 1];
                    if (nextMove.IsSpecialShortestPathCommandCaseWhenWeDoNotInterpolateMoves(previousMove, operationList[nextPosition.OperationIndex], NodeCache))
                    {
                        return nextMove;
                    }
                    MachineMoveInterpolator interpolator = new MachineMoveInterpolator(previousMove, nextMove);
                    var startIndex = (previousPosition == null || previousPosition.Index != nextPosition.Index ? 0f : previousPosition.InterpolationFactor);
                    var endIndex = (nextPosition.InterpolationFactor);

                    return interpolator.GetInterpolatedMove(startIndex, endIndex);
                }
            }
            return nextMove;
        }

        /// <summary>
        /// Decides whether an interop failure is tolerated. It is true when a tool of the current
        /// operation, or any global tool, has a tool set and fails collision checker validation.
        /// The check uses the tool mesh profile tolerance and the engine's collision detection
        /// tolerance.
        /// </summary>
        private bool CollisionToleranceIssue()
        {
            float collisionTolerance = Simulator.ToleranceOptions.CollisionDetectionTolerance;
            float profileTolerance = SimulationParameters.GetToolMeshProfileTolerance();

            if (CurrentPosition != null && CollisionToleranceIssue(SimulationData.IOFData.Operations[CurrentPosition.OperationIndex].Tools, profileTolerance, collisionTolerance))
            {
                return true;
            }
            if (CollisionToleranceIssue(SimulationData.IOFData.GlobalTools, profileTolerance, collisionTolerance))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tools whose node has no tool set are skipped, and the first failing tool ends the
        /// search.
        /// </summary>
        private bool CollisionToleranceIssue(Dictionary<string, ToolJob> tools, float profTol, float colTol)
        {
            foreach (KeyValuePair<string, ToolJob> tool in tools)
            {
                String toolNodeName = tool.Key;
                if (((ToolNode)NodeCache.GetNodeByName(toolNodeName)).IsToolSet)
                {
                    if (!ToolUtils.ValidateToolForCollisionChecker(tool.Value.Tool.aTool, profTol, colTol))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        

        /// <summary>
        /// Processes one step. Ignored collision pairs and rotation rollover come first, then a new
        /// operation is set up if the operation index changed. Thread commands, tool activity,
        /// engine options, overrun reporting and channels follow, each flushing when it changes
        /// something buffered moves depend on. A jump sets axes at once, while a normal step
        /// handles clamps and stock transfers and appends its segments to the buffer. The axis
        /// controller, stock states and snapshot are updated last.
        /// </summary>
        private void DoStep(SimulationPosition currentPosition, SimulationPosition nextPosition, bool isJump)
        {
            MachineOperation nextOperation = SimulationData.IOFData.Operations[nextPosition.OperationIndex];
            MachineMove move = GetMove(currentPosition, nextPosition);

            ComputeIgnoreCollisionPairCommands(move);
            ComputeShortestAngle(move);

            // Buffered moves are flushed before setup so they still run with the previous
            // operation's mounts, transforms and tools.
            bool setupNewOperation = currentPosition == null || nextPosition.OperationIndex != currentPosition.OperationIndex;
            if (setupNewOperation)
            {
                Flush();
                SetupNewOperation(nextOperation, nextPosition.OperationIndex);
            }
            // The step counts as backward when the current position's index is greater than the
            // next position's.
            ComputeThreadAtributes(move, currentPosition != null && nextPosition != null && currentPosition.Index > nextPosition.Index);

            // Each tool node of the operation is activated from a verify setting: lathe tools use
            // LatheFluteCut and all others TurningFluteCut.
            foreach (KeyValuePair<string, ToolJob> tool in nextOperation.Tools)
            {
                bool isFluteCutActive;
                String toolNodeName = tool.Key;
                if (tool.Value.Tool.Type == UBVSToolType.Lathe)
                {
                    isFluteCutActive = (bool)SimulationData.Settings.Instance.VerifySettings.LatheFluteCut;
                }
                else
                {
                    isFluteCutActive = (bool)SimulationData.Settings.Instance.VerifySettings.TurningFluteCut;
                }

                NodeCache.GetNodeByName(toolNodeName).IsActive = isFluteCutActive;
            }

            // Jumps never cut, and the move's flags can also switch off cutting or collision
            // checking.
            bool doCutting = !isJump && !move.Flags.HasFlag(MoveFlags.NoCutting);
            bool doCollisionChecking = !move.Flags.HasFlag(MoveFlags.NoCollisionChecking);
            // Any change to cutting, collision checking or safety distance options flushes first,
            // so moves already buffered run with the options they were recorded under.
            if (Options.IsCuttingEnabled != doCutting || Options.IsCollisionCheckingEnabled != doCollisionChecking || IsSetSafetyDistanceOptionsRequired())
            {
                Flush();
                SetSafetyDistanceOptions();
                Options.IsCuttingEnabled = doCutting;
                Options.IsCollisionCheckingEnabled = doCollisionChecking;
            }

            // Overruns are reported only outside Measure and Verify runs, and only when both
            // overrun reporting and collision checking are on in the parameters.
            bool overrunsEnabled = SimType != SimulationType.Measure && SimType != SimulationType.Verify &&
                                   SimulationParameters.AreAxisOverrunsEnabled() && SimulationParameters.IsCollisionCheckingEnabled();
            if (m_axisOverrunsEnabled != overrunsEnabled)
            {
                Flush();
                m_axisOverrunsEnabled = overrunsEnabled;
            }

            // Update the channel settings
            List<string> rapidAxes = move.GetAllRapidAxes(SimulationData.ArmOrTurretAxisGroups);

            // Without the container, channels are set on each axis before buffering. Axes listed
            // as rapid go to the rapid channel, except rotation axes carrying a stock, which
            // always use the feed channel. A channel change flushes the buffer first.
            if (!UbvsIniParams.MoveCommandsContainer)
            {
                foreach (AxisNode axis in Simulator.MachineDefinition.FindAllBelow<AxisNode>())
                {
                    bool isRapid = rapidAxes.Contains(axis.Name);
                    if (isRapid)
                    {
                        // the channel for rotation axes with stock parented to it should be FEED
                        if (axis is RotationAxisNode rotAxis && rotAxis.IsHavingStockInChildrens())
                        {
                            isRapid = false;
                        }
                    }
                    int axisChannelID = isRapid ? RAPID_CHANNEL_ID : FEED_CHANNEL_ID;
                    if (axisChannelID != axis.ChannelId)
                    {
                        Flush();
                        axis.ChannelId = axisChannelID;
                    }
                }
            }

            if (isJump)
            {
                // A jump sets the last segment's values in one call and uses only the collision
                // flag of the result, so nothing is reported for it.
                AxisValuePair[] jumpModeAxisValues = NodeCache.ConvertAxisValues(move.Segments.Last().AxisValues);
                if (NativeEngineAccessor.SetAxes(Simulator, jumpModeAxisValues).HasCollisions)
                {
                    Simulator.SetAxes();
                }
            }
            else
            {
                // handle clamp command
                if (move.ClampCommands.Count > 0)
                {
                    // Clamp commands act on the real axis state, so buffered moves are flushed
                    // first. The next operation is checked for bar feed data, which decides
                    // whether released jaws empty their stock, and at the last operation the flag
                    // stays false.
                    Flush();
                    bool nextOperationContainsBarFeedData = false;
                    int opIndex = nextPosition.OperationIndex + 1;
                    if (SimulationData.IOFData.Operations.Count > opIndex)
                    {
                        nextOperationContainsBarFeedData = SimulationData.IOFData.Operations[opIndex].OperationInfo.OpIsContainingBarFeedData;
                    }
                    ExecuteClampCommands(nextPosition, move, nextOperationContainsBarFeedData);
                }

                // Handle explicit cut off. We allow explicit cut off only for code blocks with only one move
                //and the moves from that code block to not contain flute cut information.
                if (move.StockTransferCommand.HasValue)
                {
                    // Rotation axes carrying a spinning stock are set to the move's end values
                    // before the transfer runs, so the buffer is flushed first.
                    Flush();
                    AlignSpindleAxisValuesIfAreSpinning(move);

                    ExecuteStockTransferCommand(move.StockTransferCommand.Value, false);
                }
                else // we create the cut off internally
                {
                    // Without an explicit command, a cut off is detected only at the start of an
                    // operation. A stock clamped in two chucks triggers an internal transfer;
                    // otherwise stocks are trimmed to one chunk and material not touching jaws is
                    // dropped.
                    if (setupNewOperation)
                    {
                        Optional<StockTransferCommand> internalyComputedCommand = TryGetStockTransferCommand();
                        if (internalyComputedCommand.HasValue)
                        {
                            ExecuteStockTransferCommand(internalyComputedCommand.Value, true);
                        }
                        else
                        {
                            KeepOnlyOneChunkOfMaterialOnStock();
                            KeepNoMaterialOnStockIfThePieceIsNotTouchingJaws();
                        }
                    }
                }

                // Each segment contributes one axis value array and one copy of nextPosition,
                // keeping the result list and the position list parallel for
                // ProcessBufferedResults.
                List<AxisValuePair[]> moveCommandBuffer = new List<AxisValuePair[]>(move.Segments.Count);
                List<SimulationPosition> movePositionBuffer = new List<SimulationPosition>();

                List<List<Pair<bool, int>>> moveCommandAxesToChannelIdLookup = move.Segments.Select(s => new List<Pair<bool, int>>()).ToList();

                int segmentIdx = 0;
                foreach (MachineMoveSegment segment in move.Segments)
                {
                    // Apply loop specific data to this segment
                    m_loopSpecificExtraData.ApplyLoopSpecificExtraData(segment);

                    AxisValuePair[] axisValuePairs = NodeCache.ConvertAxisValues(segment.AxisValues);

                    moveCommandBuffer.Add(axisValuePairs);
                    movePositionBuffer.Add(nextPosition);

                    // Compute the rapid status of //similar// sections by reusing the same container
                    if (UbvsIniParams.MoveCommandsContainer)
                    {
                        if (segmentIdx == 0)
                        {
                            foreach (var axisValue in segment.AxisValues)
                            {
                                MachineItemNode node = NodeCache.GetNodeByName(axisValue.Name);
                                bool isRapid = rapidAxes.Contains(axisValue.Name);

                                if (((AxisNode)node).IsAxisHavingStockInChildrens())
                                {
                                    isRapid = false;
                                }

                                moveCommandAxesToChannelIdLookup[segmentIdx].Add(new Pair<bool, int>(isRapid, ((AxisNode)node).ChannelId));
                            }
                        }
                        else
                        {
                            moveCommandAxesToChannelIdLookup[segmentIdx] = moveCommandAxesToChannelIdLookup[0];
                        }
                    }

                    segmentIdx++;
                }

                // The channel lookup is passed only in container mode, because otherwise channels
                // were already set on the axes above.
                var moveCommand = new MoveCommand(new MoveCommandBase(moveCommandBuffer, UbvsIniParams.MoveCommandsContainer ? moveCommandAxesToChannelIdLookup : null));

                m_moveCommandContainer.AddCommand(moveCommand, movePositionBuffer);
            }

            // The controller, stock states and snapshot are updated once per step after the move
            // is buffered, not after it is flushed.
            UpdateAxisController(move);

            foreach (IOFStock stock in Stocks)
            {
                stock.UpdateState();
            }

            UpdateState();
        }

        /// <summary>
        /// If any rotation axis carrying a stock is spinning, sets each such axis named in the
        /// move's last segment to its end value. Collision checking, cutting and visual sync are
        /// switched off in a scoped engine state. The spindle is switched off for that set and
        /// restored to its previous state right after.
        /// </summary>
        private void AlignSpindleAxisValuesIfAreSpinning(MachineMove move)
        {
            bool hasRotationAxisWithRouation = false;
            foreach (RotationAxisNode axisNode in Simulator.MachineDefinition.FindAllBelow<RotationAxisNode>())
            {
                if (axisNode.IsHavingStockInChildrens() && axisNode.SpindleState != SpindleState.Off)
                {
                    hasRotationAxisWithRouation = true;
                    break;
                }
            }

            if (hasRotationAxisWithRouation)
            {
                using (ScopedEngineState scopedEngine = new ScopedEngineState(Simulator, Options))
                {
                    scopedEngine.IsCollisionCheckingEnabled.Value = false;
                    scopedEngine.IsCuttingEnabled.Value = false;
                    scopedEngine.SynchronizeVisualAxis.Value = false;

                    foreach (RotationAxisNode axisNode in Simulator.MachineDefinition.FindAllBelow<RotationAxisNode>())
                    {
                        if (axisNode.IsHavingStockInChildrens())
                        {
                            SpindleState prevState = axisNode.SpindleState;
                            foreach (var axisValue in move.Segments.Last().AxisValues)
                            {
                                if (axisValue.Name == axisNode.Name)
                                {
                                    Simulator.SetSpindleState(axisNode, SpindleState.Off);

                                    AxisValuePair axis = new AxisValuePair(axisNode.Id, axisValue.Value);
                                    NativeEngineAccessor.SetAxes_NoResult(Simulator, new[] { axis });

                                    Simulator.SetSpindleState(axisNode, prevState);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For every mounted stock with material, keeps only the chunk nearest its fixture. If the
        /// stock has a non-empty target mesh and its box neither contains the workpiece box center
        /// nor intersects that box, the workpiece node is swapped for a new empty geometry node and
        /// the old one is removed from the engine.
        /// </summary>
        private void KeepOnlyOneChunkOfMaterialOnStock()
        {
            foreach (IOFStock stock in Stocks)
            {
                if (stock.IsMounted && !stock.IsEmpty)
                {
                    KeepTheClostestPartToTheInputIofStockNode(stock);
                    // The local box is refreshed after trimming, so the global box read next
                    // reflects the remaining material.
                    stock.Node.RefreshLocalBoundingBox();
                    BoundingBoxf stockGlobalBBox = stock.Node.GetGlobalBoundingBox();
                    if (stockGlobalBBox != null && stock.GetTargetMesh() != null && stock.GetTargetMesh().TriangleCount > 0)
                    {
                        BoundingBoxf workpieceGlobalBBox = stock.WorkpieceNode.GetGlobalBoundingBox();
                        if (!stockGlobalBBox.Contains(workpieceGlobalBBox.Center) && !stockGlobalBBox.IsIntersecting(workpieceGlobalBBox))
                        {
                            MachineGeometryNode wpNode = stock.WorkpieceNode;
                            stock.WorkpieceNode = Simulator.NodeFactory.CreateMachineGeometryNode();
                            Simulator.RemoveNode(wpNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A mounted stock with material whose box neither contains the jaw box center nor
        /// intersects the jaw box is treated as no longer held. Its clamping jaws are released from
        /// the loop data, its transform is reset and its meshes are emptied. Stocks without a
        /// fixture box are left as they are.
        /// </summary>
        private void KeepNoMaterialOnStockIfThePieceIsNotTouchingJaws()
        {
            foreach (IOFStock stock in Stocks)
            {
                if (!stock.IsEmpty && stock.IsMounted)
                {
                    stock.Node.RefreshLocalBoundingBox();
                    BoundingBoxf stockGlobalBBox = stock.Node.GetGlobalBoundingBox();

                    if (stockGlobalBBox != null)
                    {
                        BoundingBoxf jawGlobalBBox = stock.Node.GetFixtureBoundingBox();

                        if (jawGlobalBBox != null && !stockGlobalBBox.Contains(jawGlobalBBox.Center) && !stockGlobalBBox.IsIntersecting(jawGlobalBBox))
                        {
                            m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, stock);
                            stock.ResetWorkpieceTransform();
                            stock.InitializeEmptyMesh();
                            stock.SetEmptyTargetMesh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rotation axes named in the move's shortest path commands and present in its last segment
        /// get rollover enabled with middle mapping and the closest strategy. Every other rotation
        /// axis has rollover switched off, so the setting lasts for this move only. The collected
        /// values serve only to tell which axes were configured.
        /// </summary>
        private void ComputeShortestAngle(MachineMove move)
        {
            List<AxisValuePair> axisValuePairs = new List<AxisValuePair>();
            foreach (ShortestPathRotationCommand shortestPathRotationCommand in move.ShortestPathRotationCommands)
            {
                MachineMoveSegment endSegment = move.Segments.Last();
                foreach (string axisNodeName in shortestPathRotationCommand.RotationAxis)
                {
                    RotationAxisNode axisNode = (RotationAxisNode)NodeCache.GetAxisByName(axisNodeName, true);
                    foreach (var axisValue in endSegment.AxisValues)
                    {
                        if (axisValue.Name == axisNodeName)
                        {
                            axisNode.RolloverMapping = RolloverMapping.Middle;
                            axisNode.AmbiguousRolloverStrategy = AmbiguousRolloverStrategy.Closest;
                            axisNode.RolloverEnabled = true;
                            axisValuePairs.Add(new AxisValuePair(axisNode.Id, axisValue.Value));

                            break;
                        }
                    }
                }
            }

            foreach (RotationAxisNode axisNode in Simulator.GetAllNodes<RotationAxisNode>())
            {
                bool doResetUseMiddleofRangeAsZeroAngle = true;

                if (axisValuePairs.Count > 0)
                {
                    foreach (var pair in axisValuePairs)
                    {
                        RotationAxisNode axisNodeFromArray = Simulator.GetNodeById(pair.Id) as RotationAxisNode;
                        if (axisNode == axisNodeFromArray)
                        {
                            doResetUseMiddleofRangeAsZeroAngle = false;
                            break;
                        }
                    }
                }

                if (doResetUseMiddleofRangeAsZeroAngle)
                {
                    if (axisNode.RolloverEnabled == true)
                    {
                        axisNode.RolloverEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// For each thread command on a non-empty stock, sets the threading toolpath matrix,
        /// switches the spindle to its synchronized mode and adds synchronization data if none is
        /// active. A non-zero offset flushes and computes an offset move. A zero offset lifts the
        /// spindle's maximum move angle and removes its value from the last segment.
        /// Synchronization of spindles this move does not use is then removed.
        /// </summary>
        private void ComputeThreadAtributes(MachineMove move, bool backwardMove)
        {
            List<string> axisNodeNames = new List<string>();
            foreach (ThreadCommand threadCommand in move.ThreadCommands)
            {
                RotationAxisNode axis = (RotationAxisNode)NodeCache.GetAxisByName(threadCommand.ThreadSpindleAxis, true);
                if (!SimulationMoveUtils.IsThreadCommandOnEmptyStock(axis))
                {
                    SimulationMoveUtils.SetStockToolpathMatrixForThreading(Stocks, threadCommand.ThreadSpindleAxis, false);
                    axisNodeNames.Add(threadCommand.ThreadSpindleAxis);
                    Simulator.SetSpindleState(axis, SimulationMoveUtils.ConvertSynchronizedSpindleMode(axis.SpindleState));
                    if (!Simulator.AxisSynchronization.IsSpindleSynchronized(axis))
                    {
                        SimulationMoveUtils.AddSpindleSynchDataToEngine(Simulator, NodeCache, threadCommand, m_threadingRotAxisNodeNames);
                    }

                    if (threadCommand.Offset != 0)
                    {
                        Flush();
                        TranslationAxisNode node = (TranslationAxisNode)NodeCache.GetAxisByName(threadCommand.ThreadTranslationAxis, true);
                        // isVerifyRunning is true when the thread's translation axis currently
                        // sits on the rapid channel.
                        Boolean isVerifyRunning = node.ChannelId == RAPID_CHANNEL_ID;
                        SimulationMoveUtils.ComputeThreadOffsetMove(Simulator, NativeEngineAccessor, NodeCache, Options, move, threadCommand, isVerifyRunning);
                    }
                    else
                    {
                        axis.MaxMoveAngle = float.PositiveInfinity;
                        SimulationMoveUtils.RemoveAxisValueFromLastSegment(move, threadCommand.ThreadSpindleAxis);
                    }
                }
            }

            SimulationMoveUtils.RemoveSpindleSynchDataFromEngineAndResetStockToolpathMatrixIfNotUsedInCurrentMove(Stocks, Simulator, NativeEngineAccessor, NodeCache, Options, axisNodeNames, m_threadingRotAxisNodeNames, backwardMove, move);
        }

        /// <summary>
        /// Prepares the machine for a new operation in this order: global tools and transforms on
        /// operation 0, ejected stock removal, mounts, stock workpiece nodes and colors,
        /// transforms, spindle modes, mesh replacements and tools. Collision pairs, a redraw
        /// request and the tool snapshot come last. Everything runs in one combined operation, and
        /// the pop runs even when a step throws.
        /// </summary>
        private void SetupNewOperation(MachineOperation operation, int opIdx)
        {
            try
            {
                PushCombinedOperation();

                if (opIdx == 0)
                {
                    SetGlobalToolsAndTransformInMachine();
                }

                Optional<ClampCommand> firstStockClampCommand = GetFirstStockClampCommand(operation);

                // When the operation's first chuck clamp, arm clamps not counted, opens, the stock
                // held by that chuck loses its material before mounts change.
                if (firstStockClampCommand.HasValue && firstStockClampCommand.Value.State == ClampState.Disengaged)
                {
                    ClearEjectedStock(firstStockClampCommand);
                }

                // Cleared when a mount the operation no longer lists is kept because it holds
                // transferred stock that still has volume; in that case none of the operation's
                // own mounts are applied during this setup.
                bool removeAllMounts = true;

                // Remove existing mounts from machine tree
                if (m_mounts != null)
                {
                    // Iterates over a copy so entries can be removed from the dictionary inside
                    // the loop.
                    foreach (var mountPair in m_mounts.ToArray())
                    {
                        if (!operation.Mounts.ContainsKey(mountPair.Key))
                        {
                            if (m_loopSpecificExtraData.TransferStockHappenedInSimulation)
                            {
                                StockNode stockNode = mountPair.Value.Entity.FindFirstBelow<StockNode>();
                                // The stock is looked up by the name of the first stock node under
                                // the mount entity.
                                if (GetStock(new StockId(stockNode.Name)).Node.GetVolume() > 0)
                                {
                                    removeAllMounts = false;
                                    continue;
                                }
                            }
                            
                            Simulator.Unmount(mountPair.Value, false);
                            m_mounts.Remove(mountPair.Key);
                        }
                    }
                }

                if (removeAllMounts)
                {
                    // Add new mounts to machine tree
                    foreach (var mountPair in operation.Mounts)
                    {
                        var target = NodeCache.GetNodeByName(mountPair.Value);

                        MountInfo mountInfo;
                        // An existing mount is retargeted, and a missing one is created from the
                        // mounting entity of that name; either way it is then mounted.
                        if (m_mounts.TryGetValue(mountPair.Key, out mountInfo))
                        {
                            mountInfo.UpdateTarget(target);
                        }
                        else
                        {
                            mountInfo = new MountInfo(Util.Extensions.SimulatorExtensions.GetMountingEntity(Simulator, mountPair.Key), target);
                            m_mounts.Add(mountPair.Key, mountInfo);
                        }

                        Simulator.Mount(mountInfo, false);
                    }
                }

                foreach (IOFStock stock in Stocks)
                {
                    stock.UpdateLastWorkpieceTransformNode();
                    stock.SetColorId(opIdx);
                }

                // Apply new initial and last transforms to the tree
                foreach (var transformPair in operation.Transforms)
                {
                    var matrix = transformPair.Value;

                    var transformNodes = Simulator.GetNodesByName(transformPair.Key);
                    // A transform name with no node in the machine aborts the setup with
                    // ArgumentException.
                    if (transformNodes.Count() == 0)
                    {
                        throw new ArgumentException("Transform \"" + transformPair.Key + "\" not found in machine!");
                    }

                    foreach (MachineItemNode transformNode in transformNodes)
                    {
                        TransformationNode tNode = (TransformationNode)transformNode;

                        tNode.BaseMatrix = matrix;
                    }
                }

                try
                {
                    // Apply spindle states
                    List<string> allSpindleNodeNames = Stocks.Where(stock => stock.IsMounted).Select(stock => stock.Node.Name).ToList();
                    allSpindleNodeNames.RemoveAll(item => operation.SpindleModes.Keys.ToList().Contains(item));
                    IOFStock appliedStock = allSpindleNodeNames.Count > 0 ? GetStock(new StockId(allSpindleNodeNames.First())) : null;

                    foreach (var spindlePair in operation.SpindleModes)
                    {
                        var stock = GetStock(new StockId(spindlePair.Key));
                        var axisNode = (stock.IsMounted ? (MachineItemNode)stock.Node.FindFirstAbove<TransformationNode>(CNCSimNodeUtils.IsWorkpieceTransformNode) 
                            : appliedStock != null && appliedStock.Node != null ? appliedStock.LastWorkpieceTransformNode : stock.LastWorkpieceTransformNode).FindFirstAbove<RotationAxisNode>();
                        var spindleState = spindlePair.Value.ConvertSpindleMode();

                        Simulator.SetSpindleState(axisNode, spindleState);
                    }
                }
                catch (InteropException)
                {
                    if (!CollisionToleranceIssue())
                    {
                        throw;
                    }
                }

                // Removing mesh replacements from machine
                for (int i = m_lastOperationNodesWithMeshReplacements.Count - 1; i >= 0; i--)
                {
                    if (!operation.MeshReplacements.ContainsKey(m_lastOperationNodesWithMeshReplacements[i]))
                    {
                        string nodeName = m_lastOperationNodesWithMeshReplacements[i];
                        var node = (MachineGeometryNode)NodeCache.GetNodeByName(nodeName);
                        node.SetMeshes(new Meshf[] { });
                        m_lastOperationNodesWithMeshReplacements.RemoveAt(i);
                    }
                }

                // Add mesh replacements to machine
                foreach (var meshReplacementPair in operation.MeshReplacements)
                {
                    if (!m_lastOperationNodesWithMeshReplacements.Contains(meshReplacementPair.Key))
                    {
                        var node = (MachineGeometryNode)NodeCache.GetNodeByName(meshReplacementPair.Key);
                        // An empty replacement mesh leaves the node with no meshes at all.
                        if (meshReplacementPair.Value.TriangleCount > 0)
                        {
                            node.SetMeshes(new[] { meshReplacementPair.Value });
                        }
                        else
                        {
                            node.SetMeshes(new Meshf[] { });
                        }

                        m_lastOperationNodesWithMeshReplacements.Add(meshReplacementPair.Key);
                    }
                }

                // Apply tools
                if (SimulationData.IOFData.AdditiveSimulation)
                {
                    PrepareUsualOrAdditiveTool(opIdx, operation);
                }
                else
                {
                    PrepareUsualTool(opIdx, operation);
                }

                // Mounts, transforms and tools changed the tree, so collision pairs are always
                // rebuilt here.
                m_collisionPairsInvalidated = true;
                UpdateCollisions();
                SimulationData.Settings.FireRedrawRequired();

                UpdateToolState(opIdx);
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        // Get first stock clamp command that is not corresponding with an arm
        private Optional<ClampCommand> GetFirstStockClampCommand(MachineOperation operation)
        {
            // Moves are scanned in order, so an operation with no clamps or only arm clamps gives
            // None.
            for (int i = 0; i < operation.Count; i++)
            {
                MachineMove move = operation[i];
                if (move.ClampCommands.Count > 0)
                {
                    foreach (ClampCommand clampCommand in move.ClampCommands)
                    {
                        if (!ComponentHaveArmOnRotationAxis(clampCommand))
                        {
                            return Optional.Some(clampCommand);
                        }
                    }
                }
            }

            return Optional.None<ClampCommand>();
        }

        /// <summary>
        /// Uses the command's first jaw to find the workpiece transform it belongs to and removes
        /// the material of the stock under it. The optional must hold a value, and a command with
        /// no jaw positions does nothing.
        /// </summary>
        private void ClearEjectedStock(Optional<ClampCommand> clampCommand)
        {
            if (clampCommand.Value.JawPositions.Count > 0)
            {
                AxisValue axisValue = clampCommand.Value.JawPositions[0];
                StockNode stockNode = NodeCache.GetNodeByName(axisValue.Name).FindWorkpieceTransformNode().FindFirstBelow<StockNode>();
                if (stockNode != null)
                {
                    GetStock(new StockId(stockNode.Name)).Node.RemoveStock();
                }
            }
        }

        /// <summary>
        /// Runs for operation 0 only: gives every global tool node its tool with operation index 0
        /// and applies global transforms as base matrices. The tool preparation methods skip global
        /// tools when clearing, so these stay loaded.
        /// </summary>
        private void SetGlobalToolsAndTransformInMachine()
        {
            foreach (KeyValuePair<string, ToolJob> tool in SimulationData.IOFData.GlobalTools)
            {
                String toolNodeName = tool.Key;
                ToolWithMetaData value = tool.Value.Tool;

                ToolNode node = (ToolNode)NodeCache.GetNodeByName(toolNodeName);
                var usageType = tool.Value.Tool.Type == UBVSToolType.Lathe ? SimulationTool.UsageType.LatheCutting : SimulationTool.UsageType.MillCutting;
                SimulationTool toolObject = new SimulationTool(value.aTool, value.ToolInfo.ToolLengthCompensation, usageType, 0);
               
                if (value.visual3DTool.HasValue)
                {
                    SetVisual3DTool(value.visual3DTool.Value, toolObject);
                }
                node.SetTool(toolObject);
                InvalidateNodeDisplayAttributes(toolNodeName);
            }

            foreach (var transform in SimulationData.IOFData.GlobalTransforms)
            {
                TransformationNode transformNode = (TransformationNode)NodeCache.GetNodeByName(transform.Key);
                TransformationMatrixManaged matrix = transform.Value;

                transformNode.BaseMatrix = matrix;
            }
        }

        /// <summary>
        /// Gives each tool of the operation its tool object only when the tool is marked as an
        /// active cutting tool and its node is inactive or has no tool; nodes already active with a
        /// tool keep theirs. Then clears every tool node that is neither active in this operation
        /// nor global.
        /// </summary>
        private void PrepareUsualTool(int opIdx, MachineOperation operation)
        {
            List<ToolNode> allToolNodesInMachine = Simulator.MachineDefinition.FindAllBelow<ToolNode>();

            List<string> activeNodesNames = new List<String>();
            foreach (KeyValuePair<string, ToolJob> tool in operation.Tools)
            {
                String toolNodeName = tool.Key;
                ToolWithMetaData toolValues = tool.Value.Tool;

                ToolNode node = (ToolNode)NodeCache.GetNodeByName(toolNodeName);
                var usageTypeValue = tool.Value.Tool.Type == UBVSToolType.Lathe ? SimulationTool.UsageType.LatheCutting : SimulationTool.UsageType.MillCutting;

                if (toolValues.ToolInfo.ActiveOperationCuttingTool)
                {
                    activeNodesNames.Add(node.Name);
                }
                if (!node.IsActive || !node.IsToolSet)
                {
                    SimulationTool toolObject = new SimulationTool(toolValues.aTool, toolValues.ToolInfo.ToolLengthCompensation, usageTypeValue, opIdx);

                    if (toolValues.ToolInfo.ActiveOperationCuttingTool)
                    {
                        node.ClearTool();
                        if (toolValues.visual3DTool.HasValue)
                        {
                            SetVisual3DTool(toolValues.visual3DTool.Value, toolObject);
                        }
                        node.SetTool(toolObject);
                        InvalidateNodeDisplayAttributes(toolNodeName);
                    }
                }
            }

            foreach (ToolNode toolNode in allToolNodesInMachine)
            {
                if (!activeNodesNames.Contains(toolNode.Name) && !(SimulationData.IOFData.GlobalTools.ContainsKey(toolNode.Name)))
                {
                    toolNode.ClearTool();
                }
            }
        }

        /// <summary>
        /// Deactivates and clears every additive tool node first. A tool is rebuilt unless its node
        /// is in the tree, active and already holds a tool. Active cutting tools that are not
        /// additive go to the node returned by LoadToolInMachineNodeForAdditiveSim. Additive tools
        /// go to an additive node that also receives the cutting part mesh as additive geometry and
        /// is activated. Unused non-global tools are cleared last.
        /// </summary>
        private void PrepareUsualOrAdditiveTool(int opIdx, MachineOperation operation)
        {
            foreach (AdditiveToolNode additiveToolNode in Simulator.MachineDefinition.FindAllBelow<AdditiveToolNode>())
            {
                additiveToolNode.IsActive = false;
                additiveToolNode.ClearTool();
            }

            List<ToolNode> allToolNodesInMachine = Simulator.MachineDefinition.FindAllBelow<ToolNode>();

            List<string> activeNodesNames = new List<String>();
            foreach (KeyValuePair<string, ToolJob> tool in operation.Tools)
            {
                String toolNodeName = tool.Key;
                ToolWithMetaData toolValues = tool.Value.Tool;

                ToolNode node = (ToolNode)NodeCache.GetNodeByName(toolNodeName);
                var usageTypeValue = tool.Value.Tool.Type == UBVSToolType.Lathe ? SimulationTool.UsageType.LatheCutting : SimulationTool.UsageType.MillCutting;

                if (toolValues.ToolInfo.IsAdditive)
                {
                    usageTypeValue = SimulationTool.UsageType.AdditiveTool;
                }

                if (toolValues.ToolInfo.ActiveOperationCuttingTool)
                {
                    activeNodesNames.Add(node.Name);
                }

                bool nodeSetupIsResuable = false;

                if (allToolNodesInMachine.Contains(node) && node.IsActive && node.IsToolSet)
                {
                    nodeSetupIsResuable = true;
                }

                if (!nodeSetupIsResuable)
                {
                    SimulationTool toolObject = new SimulationTool(toolValues.aTool, toolValues.ToolInfo.ToolLengthCompensation, usageTypeValue, opIdx);

                    if (toolValues.visual3DTool.HasValue)
                    {
                        SetVisual3DTool(toolValues.visual3DTool.Value, toolObject);
                    }

                    if (!toolValues.ToolInfo.IsAdditive)
                    {
                        if (toolValues.ToolInfo.ActiveOperationCuttingTool)
                        {
                            node.ClearTool();
                            LoadToolInMachineNodeForAdditiveSim(node, toolValues.ToolInfo.IsAdditive).SetTool(toolObject);
                        }
                    }
                    else
                    {
                        node.ClearTool();
                        var additiveToolNode = LoadToolInMachineNodeForAdditiveSim(node, toolValues.ToolInfo.IsAdditive) as AdditiveToolNode;
                        additiveToolNode.SetTool(toolObject);
                        additiveToolNode.SetAdditiveGeometryMesh(MeldeRix.WrappingClasses.Hybrid.MeshHelper.Convert(toolObject.CuttingPartMesh));
                        additiveToolNode.IsActive = true;
                    }
                }
            }

            // The tree is queried again so the clearing pass sees the tool nodes as they are after
            // loading.
            allToolNodesInMachine = Simulator.MachineDefinition.FindAllBelow<ToolNode>();
            foreach (ToolNode toolNode in allToolNodesInMachine)
            {
                if (!activeNodesNames.Contains(toolNode.Name) && !(SimulationData.IOFData.GlobalTools.ContainsKey(toolNode.Name)))
                {
                    toolNode.ClearTool();
                }
            }
        }

        /// <summary>
        /// Sends the last segment's values of axes known to the controller and not held by the loop
        /// data, and sends nothing when no value qualifies.
        /// </summary>
        private void UpdateAxisController(MachineMove move)
        {
            var axisValues = move.Segments.Last().AxisValues;
            var toSet = new List<AxisValue>(axisValues.Count);
            foreach (var av in axisValues)
            {
                if (AxisController.Contains(av.Name) && m_loopSpecificExtraData.ShouldUpdateValueForAxis(av.Name))
                {
                    toSet.Add(new AxisValue(av.Name, av.Value));
                }
            }

            if (toSet.Count > 0)
            {
                AxisController.SetAxisValues(toSet);
            }
        }

        /// <summary>
        /// Rebuilds collision pairs when ignored or steady rest pairs exist, when the pairs were
        /// invalidated, or when the settings mask changed. Example: collision checking and tool
        /// against stock on with the rest off give 1 + 8 = 9, and turning stock against fixture on
        /// gives 25 and forces a rebuild.
        /// </summary>
        private void UpdateCollisions()
        {
            if (m_ignoredCollisionPairs.Count > 0 || m_steadyRestBetweenArmsCollisionPairs.Count > 0)
            {
                m_collisionPairsInvalidated = true;
            }

            int newHash = CalculateCollisionCheckingHash();
            if (!m_collisionPairsInvalidated && newHash == m_collisionCheckingHash)
            {
                return;
            }


            m_collisionCheckingHash = newHash;

            RecreateCollisionPairs(m_ignoredCollisionPairs);
            m_collisionPairsInvalidated = false;
            // Steady rest groups are added after the rebuild, so they belong to the newly built
            // set of pairs.
            SpecialIOFCollisionChanges();
        }

        private void SpecialIOFCollisionChanges()
        {
            if (m_steadyRestBetweenArmsCollisionPairs.Count > 0)
            {
                ProcessSteadyRestBetweenArmsCollisionPairs();
            }
        }

        /// <summary>
        /// Applies the move's ignore commands unless every one is already stored with the same kind
        /// and names. Applying them flushes first, drops entries meant for the previous move only,
        /// adds and removes entries and rebuilds pairs. A move without commands flushes and
        /// rebuilds only when a previous move's one-move entry was removed.
        /// </summary>
        private void ComputeIgnoreCollisionPairCommands(MachineMove move)
        {
            if (move.IgnoredCollisionPairsCommands.Count > 0)
            {
                if (!AlreadyProcessedIgnoreAllCollisiomPairCommands(move))
                {
                    Flush();
                    RemoveFromIgnoredCollisionPairsWhatWasForPreviousMoveOnly();
                    SetIgnoreCollisionPairCommands(move);
                    UpdateCollisions();
                }
            }
            else
            {
                if (RemoveFromIgnoredCollisionPairsWhatWasForPreviousMoveOnly())
                {
                    Flush();
                    UpdateCollisions();
                }
            }
        }

        /// <summary>
        /// True when every command has a stored entry with the same kind and both names in the same
        /// order, so a swapped pair counts as new; an empty command list also gives true.
        /// </summary>
        private bool AlreadyProcessedIgnoreAllCollisiomPairCommands(MachineMove move)
        {
            if (move.IgnoredCollisionPairsCommands.Count > 0)
            {
                foreach (PairAndKindOfIgnorance newNodePair in move.IgnoredCollisionPairsCommands)
                {
                    bool found = false;
                    foreach (PairAndKindOfIgnorance exnstingIgnoredNodePair in m_ignoredCollisionPairs)
                    {
                        if (exnstingIgnoredNodePair.Kind == newNodePair.Kind && exnstingIgnoredNodePair.ObjectNameOne == newNodePair.ObjectNameOne
                            && exnstingIgnoredNodePair.ObjectNameTwo == newNodePair.ObjectNameTwo)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Removes every IgnoreOnlyForCurrentMove entry, walking backwards so removal does not skip
        /// entries, and reports whether anything was removed.
        /// </summary>
        private bool RemoveFromIgnoredCollisionPairsWhatWasForPreviousMoveOnly()
        {
            bool removedSomething = false;
            for (int i = m_ignoredCollisionPairs.Count - 1; i >= 0; i--)
            {
                if (m_ignoredCollisionPairs[i].Kind == KindOfIgnorance.IgnoreOnlyForCurrentMove)
                {
                    m_ignoredCollisionPairs.RemoveAt(i);
                    removedSomething = true;
                }
            }

            return removedSomething;
        }

        /// <summary>
        /// Adds StartIgnore and IgnoreOnlyForCurrentMove commands first, then removes every stored
        /// entry whose names match a StopIgnore command in the same order, whatever that entry's
        /// kind. A start and a stop for the same pair in one move therefore leave the pair checked.
        /// </summary>
        private void SetIgnoreCollisionPairCommands(MachineMove move)
        {
            if (move.IgnoredCollisionPairsCommands.Count > 0)
            {
                foreach (PairAndKindOfIgnorance nodePair in move.IgnoredCollisionPairsCommands)
                {
                    if (nodePair.Kind == KindOfIgnorance.StartIgnore || nodePair.Kind == KindOfIgnorance.IgnoreOnlyForCurrentMove)
                    {
                        m_ignoredCollisionPairs.Add(nodePair);
                    }
                }

                foreach (PairAndKindOfIgnorance nodePair in move.IgnoredCollisionPairsCommands)
                {
                    if (nodePair.Kind == KindOfIgnorance.StopIgnore)
                    {
                        for (int i = m_ignoredCollisionPairs.Count - 1; i >= 0; i--)
                        {

                            if (nodePair.ObjectNameOne == m_ignoredCollisionPairs[i].ObjectNameOne && nodePair.ObjectNameTwo == m_ignoredCollisionPairs[i].ObjectNameTwo)
                            {
                                m_ignoredCollisionPairs.RemoveAt(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds each recorded jaw pair as a collision group, and the list holds both orders of
        /// every pair.
        /// </summary>
        private void ProcessSteadyRestBetweenArmsCollisionPairs()
        {
            foreach (KeyValuePair<string, string> nodePair in m_steadyRestBetweenArmsCollisionPairs)
            {
                GeometryNode firstNode = (GeometryNode)NodeCache.GetNodeByName(nodePair.Key);
                GeometryNode secondNode = (GeometryNode)NodeCache.GetNodeByName(nodePair.Value);
                var machineNodePair = new NodePair(firstNode, secondNode);
                Simulator.AddCollisionGroups(machineNodePair, false);
            }
        }

        /// <summary>
        /// Walks the tree depth first from the root using a stack and stops descending at the first
        /// manual-control axis on each path. Under each such head, every axis in its subtree, head
        /// included, takes the next id starting from 1. Only listed axes are added, so unlisted
        /// axes leave gaps in the ids.
        /// </summary>
        private void InitializeAxisController()
        {
            var manualControlAxes = SimulationData.IOFData.ManualControlAxes;
            List<string> manualControlAxesLookup = new List<string>(manualControlAxes);

            List<AxisNode> manualControlAxesNodes = new List<AxisNode>();

            Stack<MachineItemNode> bfs = new Stack<MachineItemNode>();
            bfs.Push(Simulator.MachineDefinition);

            while (bfs.Any())
            {
                var n = bfs.Pop();
                string nName = n.Name;

                if (n is AxisNode && manualControlAxesLookup.Contains(nName))
                {
                    manualControlAxesNodes.Add((AxisNode)n);
                }
                else
                {
                    foreach (var c in n.Children)
                    {
                        bfs.Push(c);
                    }
                }
            }

            int channelId = 0;

            foreach (AxisNode head in manualControlAxesNodes)
            {
                head.DoForEachBelow<AxisNode>(x => 
                {
                    int id = ++channelId;
                
                    string name = x.Name;
                    if (manualControlAxesLookup.Contains(name))
                    {
                        AxisInfo info = new AxisInfo(name, x.MinValue, x.MaxValue, x.InitialValue, x is RotationAxisNode, id);
                        AxisController.Add(info);
                    }
                }, SubtreeSearchType.RootAndBelow);
            }
        }

        private void TurnOffSpindle(RotationAxisNode axisNode)
        {
            Simulator.SetSpindleState(axisNode, SpindleState.Off);
        }

        /// <summary>
        /// Records each jaw axis of an engaged chuck clamp as one whose translation must be kept on
        /// the next loop; a command whose jaw list Capacity is one or less records nothing.
        /// </summary>
        private void AddClampLoopData(ClampCommand command)
        {
            if (command.JawPositions.Capacity > 1)
            {
                foreach (AxisValue axisValue in command.JawPositions)
                {
                    m_loopSpecificExtraData.AddToJawTranslationAxisThatWillNotChangeNextLoop(axisValue.Name);
                }
            }
        }

        /// <summary>
        /// True when any jaw of the command moves on a rotation axis; such commands are handled as
        /// arms, which skip the loop data and get the arm-against-arm check.
        /// </summary>
        private bool ComponentHaveArmOnRotationAxis(ClampCommand command)
        {
            foreach (AxisValue axisValue in command.JawPositions)
            {
                MachineItemNode axisNode = NodeCache.GetNodeByName(axisValue.Name);
                if (axisNode is RotationAxisNode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Executes the move's clamp commands in order. After each one, every stock's cut-off
        /// strategy is set to Protect, a cut-off check runs on it, and collision pairs are marked
        /// for rebuilding.
        /// </summary>
        private void ExecuteClampCommands(SimulationPosition simulationPosition, MachineMove move, bool nextOpIsContainingBarFeedData)
        {
            try
            {
                lock (GetSimulationLock())
                {
                    PushCombinedOperation();
                    foreach (ClampCommand command in move.ClampCommands)
                    {
                        bool haveRotationAxis = ComponentHaveArmOnRotationAxis(command);
                        if (command.State == ClampState.Engaged)
                        {
                            ExecuteClampEngaged(command, haveRotationAxis, simulationPosition);
                        }
                        else
                        {
                            ExecuteClampDisengaged(command, haveRotationAxis, nextOpIsContainingBarFeedData);
                        }

                        foreach (IOFStock stock in Stocks)
                        {
                            stock.Node.CutOffHandlingStrategy = new CutOffHandlingStrategy(CutOffHandlingStrategyType.Protect);
                            Simulator.CheckForCutOff(new[] { stock.Node });
                        }

                        m_collisionPairsInvalidated = true;
                    }
                }
            }
            finally
            {
                PopCombinedOperation();
            }
        }

        /// <summary>
        /// Closes the jaws with spindles disabled for the scope. Translation jaws are moved to
        /// their clamped values, and for arms the rotation jaws follow in a second pass. The search
        /// runs with collision checking on, cutting and visual sync off, and every stock safety
        /// distance check off. A command with no jaw positions only marks non-empty stocks to
        /// ignore their initial translation when cloning.
        /// </summary>
        private void ExecuteClampEngaged(ClampCommand command, bool haveRotationAxis, SimulationPosition simulationPosition)
        {
            using (new ScopedDisableSpindles(Simulator))
            {
                List<AxisValuePair> axisValuePair = new List<AxisValuePair>();
                if (command.JawPositions.Any())
                {
                    if (!haveRotationAxis)
                    {
                        AddClampLoopData(command);
                    }

                    using (ScopedEngineState scopedEngine = new ScopedEngineState(Simulator, Options))
                    {
                        scopedEngine.IsCollisionCheckingEnabled.Value = true;
                        scopedEngine.IsCuttingEnabled.Value = false;
                        scopedEngine.SynchronizeVisualAxis.Value = false;

                        scopedEngine.DefaultSafetyDistances.Value = new Caching.SafetyDistances(MeldeRix.CNCSim.SafetyDistances.CreateEmpty());
                        scopedEngine.IsSafetyDistanceCheckArborStockEnabled.Value = false;
                        scopedEngine.IsSafetyDistanceCheckFluteStockEnabled.Value = false;
                        scopedEngine.IsSafetyDistanceCheckHolderStockEnabled.Value = false;
                        scopedEngine.IsSafetyDistanceCheckShaftStockEnabled.Value = false;

                        axisValuePair.AddRange(GetJawAxisClampedValues(command, true, haveRotationAxis, scopedEngine, simulationPosition));
                        if (haveRotationAxis)
                        {
                            axisValuePair.AddRange(GetJawAxisClampedValues(command, false, haveRotationAxis, scopedEngine, simulationPosition));
                        }
                    }
                }
                else
                {
                    foreach (IOFStock stock in Stocks)
                    {
                        if (!stock.IsEmpty)
                        {
                            stock.SetIgnoreWorkpieceInitialTranlationForCloning();
                        }
                    }
                }

                // After rebuilding pairs, each jaw is first set to its clamped value plus twice
                // the collision tolerance and then to the value itself. Example: value 10 and
                // tolerance 0.05 set 10.1 and then 10.
                if (axisValuePair.Any())
                {
                    AxisValuePair[] newVals = new AxisValuePair[axisValuePair.Count];
                    for (int i = 0; i < axisValuePair.Count; i++)
                    {
                        float collTol = SimulationParameters.GetCollisionTolerance();
                        AxisValuePair tmp = axisValuePair[i];
                        newVals[i] = new AxisValuePair(tmp.Id, (float)(tmp.Value + 2 * collTol));
                    }

                    m_collisionPairsInvalidated = true;
                    UpdateCollisions();
                    NativeEngineAccessor.SetAxes_NoResult(Simulator, newVals);
                    NativeEngineAccessor.SetAxes_NoResult(Simulator, axisValuePair.ToArray());
                }
            }
        }

        /// <summary>
        /// Opens the jaws with spindles disabled. Each jaw leaves the loop keep list, and unless
        /// the next operation carries bar feed data, stocks it clamps get empty meshes; the clamp
        /// test runs before the jaws move. Steady rest pairs are cleared, and for chuck commands
        /// jaw-related ignore pairs are removed.
        /// </summary>
        private void ExecuteClampDisengaged(ClampCommand command, bool haveRotationAxis, bool nextOpIsContainingBarFeedData)
        {
            using (new ScopedDisableSpindles(Simulator))
            {
                AxisValuePair[] axisValuePair = new AxisValuePair[command.JawPositions.Count];
                for (int i = 0; i < command.JawPositions.Count; i++)
                {
                    AxisValue av = command.JawPositions[i];
                    axisValuePair[i] = NodeCache.ConvertAxisValue(av);

                    m_loopSpecificExtraData.RemoveFromJawTranslationAxisThatWillNotChangeNextLoop(av.Name);

                    if (!nextOpIsContainingBarFeedData)
                    {
                        foreach (IOFStock stock in Stocks)
                        {
                            if (CNCSimNodeUtils.IsJawClampingStock(NodeCache, av.Name, stock.Node))
                            {
                                stock.InitializeEmptyMesh();
                            }
                        }
                    }
                }

                NativeEngineAccessor.SetAxes_NoResult(Simulator, axisValuePair);
                m_steadyRestBetweenArmsCollisionPairs.Clear();
                if (!haveRotationAxis)
                {
                    SimulationMoveUtils.RemoveJawsRelatedIgnoredCollisionPairs(NodeCache, m_ignoredCollisionPairs, false);
                    m_collisionPairsInvalidated = true;
                }
            }
        }

        /// <summary>
        /// Builds the set of jaw geometry nodes from the stocks' related chuck jaws plus the given
        /// jaw names without duplicates. CNCSimNodeUtils then adds jaw and stock ignore pairs for
        /// each stock, and pairs are marked for rebuilding.
        /// </summary>
        private void FillJawsStockIgnoredCollisionPairs(List<string> jawNames)
        {
            var transformedGeometriesReltedToJaw = new List<MachineItemNode>(Stocks.SelectMany(x => x.GetChuckJawsGeometrysNodesRelatedToUsedSimulationStock()));
            foreach (string jawName in jawNames)
            {
                GeometryNode geometryNode = (GeometryNode)NodeCache.GetNodeByName(jawName);
                if (!transformedGeometriesReltedToJaw.Contains(geometryNode))
                {
                    transformedGeometriesReltedToJaw.Add(geometryNode);
                }
            }
            foreach (IOFStock stock in Stocks)
            {
                CNCSimNodeUtils.AddJawsAndStocksInIgnoredByCollChecking(m_ignoredCollisionPairs, transformedGeometriesReltedToJaw, stock);
            }

            m_collisionPairsInvalidated = true;
        }
        /// <summary>
        /// Only for axes without a workpiece transform below them: the first fixture geometry under
        /// the axis gets a StartIgnore pair with each stock name, unless an identical pair is
        /// already stored.
        /// </summary>
        private void SetIgnoreSteadyRestRelatedCollisionPairs(string axisName)
        {
            AxisNode axisNode = NodeCache.GetAxisByName(axisName, true);
            if (axisNode.FindWorkpieceTransformNode() == null)
            {
                GeometryNode workpieceNode = axisNode.FindFirstBelow<GeometryNode>(x => x.IsFixtureNode());
                if (workpieceNode != null)
                {
                    foreach (string stockName in SimulationData.IOFData.Stocks.Keys)
                    {
                        PairAndKindOfIgnorance pairOfNodesToIgnore = new PairAndKindOfIgnorance() { Kind = KindOfIgnorance.StartIgnore, ObjectNameOne = workpieceNode.Name, ObjectNameTwo = stockName };
                        bool found = false;
                        foreach (PairAndKindOfIgnorance exnstingIgnoredNodePair in m_ignoredCollisionPairs)
                        {
                            if (exnstingIgnoredNodePair.Kind == pairOfNodesToIgnore.Kind && exnstingIgnoredNodePair.ObjectNameOne == pairOfNodesToIgnore.ObjectNameOne
                                && exnstingIgnoredNodePair.ObjectNameTwo == pairOfNodesToIgnore.ObjectNameTwo)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            m_ignoredCollisionPairs.Add(pairOfNodesToIgnore);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects data for one kind of jaw axis: translation jaws when
        /// computeOnlyTranslationJawAxis is true, rotation jaws otherwise. For each jaw it records
        /// the top jaw geometry name once and both the requested and the current axis value. It
        /// adds jaw and stock pairs for mounted stocks with material. Every stock is also marked to
        /// ignore its initial translation when cloning.
        /// </summary>
        private void GatherDataForMakingTheClamp(ClampCommand command, bool computeOnlyTranslationJawAxis,
            out List<string> jawNames, out AxisValuePair[] initialAxisValues, out AxisValuePair[] targetAxisValues, out List<NodePair> collPairs)
        {
            jawNames = new List<string>();
            List<AxisValuePair> initialAxisValuesList = new List<AxisValuePair>();
            List<AxisValuePair> targetAxisValuesList = new List<AxisValuePair>();
            collPairs = new List<NodePair>();
            foreach (AxisValue jawAxisValue in command.JawPositions)
            {
                AxisNode jawAxisNode = NodeCache.GetAxisByName(jawAxisValue.Name, true);
                if (computeOnlyTranslationJawAxis && !(jawAxisNode is TranslationAxisNode) ||
                    !computeOnlyTranslationJawAxis && !(jawAxisNode is RotationAxisNode))
                {
                    continue;
                }

                GeometryNode topJaw = jawAxisNode.FindFirstBelow<GeometryNode>();
                if (topJaw != null && !jawNames.Contains(topJaw.Name))
                {
                    jawNames.Add(topJaw.Name);
                }

                targetAxisValuesList.Add(new AxisValuePair(jawAxisNode.Id, jawAxisValue.Value));
                initialAxisValuesList.Add(new AxisValuePair(jawAxisNode.Id, jawAxisNode.Value));

                foreach (IOFStock stock in Stocks)
                {
                    if (!stock.IsEmpty && stock.IsMounted)
                    {
                        collPairs.Add(new NodePair(topJaw, stock.Node));
                    }

                    stock.SetIgnoreWorkpieceInitialTranlationForCloning();
                }
            }

            initialAxisValues = initialAxisValuesList.ToArray();
            targetAxisValues = targetAxisValuesList.ToArray();

            // For translation jaws, when the command's jaw list Capacity is one and the first jaw
            // already sits at its target, no collision pairs are checked and the jaws are added to
            // the ignore pairs instead.
            if (computeOnlyTranslationJawAxis && command.JawPositions.Capacity == 1)
            {
                if (initialAxisValues[0].Value == targetAxisValues[0].Value)
                {
                    collPairs.Clear();
                    FillJawsStockIgnoredCollisionPairs(jawNames);
                }
            }
        }

        /// <summary>
        /// Records every ordered pair of distinct jaws, so three jaws give six pairs, limits
        /// collision checking to those pairs and sets the final values. A real collision reports
        /// fixture against fixture and keeps the pairs for UpdateCollisions to add as groups;
        /// otherwise they are dropped.
        /// </summary>
        private void CheckSteadyRestArmsCollision(List<string> jawNames, ScopedEngineState scopedEngine, AxisValuePair[] interpolatedAxisValues, SimulationPosition simulationPosition)
        {
            List<NodePair> nodePairs = new List<NodePair>();
            foreach (String jawName1 in jawNames)
            {
                foreach (String jawName2 in jawNames)
                {
                    GeometryNode jawNode1 = (GeometryNode)NodeCache.GetNodeByName(jawName1);
                    GeometryNode jawNode2 = (GeometryNode)NodeCache.GetNodeByName(jawName2);
                    if (jawNode1 != jawNode2)
                    {
                        nodePairs.Add(new NodePair(jawNode1, jawNode2));
                        var pairOfNodesToIgnore = new KeyValuePair<string, string>(jawName1, jawName2);
                        m_steadyRestBetweenArmsCollisionPairs.Add(pairOfNodesToIgnore);
                    }
                }
            }

            scopedEngine.CollisionPairs.Value = nodePairs;
            SetAxesResult collResult = NativeEngineAccessor.SetAxes(Simulator, interpolatedAxisValues);
            if (IsRealCollision(collResult))
            {
                FireReport(simulationPosition, new CollisionReportItem((MachinePart.Fixture, MachinePart.Fixture)));
            }
            else
            {
                m_steadyRestBetweenArmsCollisionPairs.Clear();
            }
        }

        /// <summary>
        /// Resets the jaws to their starting values, then moves them to factor 1, the requested
        /// target; true when that move has no real collision.
        /// </summary>
        private bool ClampAtTargetAxisValues(AxisValuePair[] initialAxisValues, AxisValuePair[] targetAxisValues)
        {
            NativeEngineAccessor.SetAxes_NoResult(Simulator, initialAxisValues);
            AxisValuePair[] axisValuePair;
            CNCSimNodeUtils.InterpolateAxisValues(initialAxisValues, targetAxisValues, 1f, out axisValuePair);
            var collResult = NativeEngineAccessor.SetAxes(Simulator, axisValuePair);
            if (IsRealCollision(collResult))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches between minFactor and maxFactor until they are within 0.01. Each probe resets
        /// the jaws and moves them to currentFactor. A collision sets maxFactor, or ends the search
        /// at once with breakOnFirstCollision, and a free probe sets minFactor. The next probe is
        /// min plus weight times the gap: weight 0.1 from 0.1 gives 0.19, then 0.271. After the
        /// first collision weight becomes 0.95, so probes close in on it.
        /// </summary>
        private void CalculateJawsInterpolationValues(ref float minFactor, float maxFactor, ref float currentFactor, float weight,
                AxisValuePair[] initialAxisValues, AxisValuePair[] targetAxisValues, bool breakOnFirstCollision)
        {
            bool isThereAnyPosistionWithoutCollision = true;

            while (Math.Abs(minFactor - maxFactor) > 0.01f)
            {
                NativeEngineAccessor.SetAxes_NoResult(Simulator, initialAxisValues);
                AxisValuePair[] axisValuePair;
                CNCSimNodeUtils.InterpolateAxisValues(initialAxisValues, targetAxisValues, currentFactor, out axisValuePair);
                SetAxesResult collResult = NativeEngineAccessor.SetAxes(Simulator, axisValuePair);
                if (IsRealCollision(collResult))
                {
                    isThereAnyPosistionWithoutCollision = false;
                    if (breakOnFirstCollision)
                    {
                        break;
                    }

                    weight = 0.95f;
                    maxFactor = currentFactor;
                }
                else
                {
                    minFactor = currentFactor;
                }

                currentFactor = minFactor + ((maxFactor - minFactor) * weight);
            }

            // Without an early stop the result backs off by 0.005 when above 0.005. If no probe
            // collided, the requested target is tried as well, and minFactor becomes 1 when that
            // is free.
            if (!breakOnFirstCollision && minFactor > 0.005f)
            {
                minFactor = minFactor - 0.005f; // we take some exta tolerance
            }

            if (isThereAnyPosistionWithoutCollision)
            {
                // we check if the target position is also working without collision
                SetAxesResult collResult = NativeEngineAccessor.SetAxes(Simulator, targetAxisValues);
                if (!IsRealCollision(collResult))
                {
                    minFactor = 1;
                }
            }
        }

        /// <summary>
        /// Only actual contact counts, so results with safety distance alerts alone return false.
        /// </summary>
        private bool IsRealCollision(SetAxesResult axisResult)
        {
            if (axisResult.HasCollisions)
            {
                return axisResult.Collisions.Any(x => x.IsRealCollision);
            }
            return false;
        }

        /// <summary>
        /// Removes every stored pair that names one of the jaws on either side.
        /// </summary>
        private void RemoveFromIgnoredCollisionPairs(IEnumerable<string> jawNames, List<PairAndKindOfIgnorance> ignoredCollisionPairs)
        {
            foreach (String jawName in jawNames)
            {
                for (int i = ignoredCollisionPairs.Count - 1; i >= 0; i--)
                {
                    if (jawName == ignoredCollisionPairs[i].ObjectNameOne || jawName == ignoredCollisionPairs[i].ObjectNameTwo)
                    {
                        ignoredCollisionPairs.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Computes where jaws of one kind stop when closing; useCustomWeightForAsimtricalAxis is
        /// true for arm commands. If the start values already collide, a fixture against stock
        /// collision is reported and an empty array returned, so no jaw moves. A free target is
        /// returned as is. Otherwise the stop is searched and interpolated. For arms, the arms are
        /// finally checked against each other.
        /// </summary>
        private AxisValuePair[] GetJawAxisClampedValues(ClampCommand command, bool computeOnlyTranslationJawAxis, bool useCustomWeightForAsimtricalAxis,
                                                        ScopedEngineState scopedEngine, SimulationPosition simulationPosition)
        {
            AxisValuePair[] targetAxisValues = new AxisValuePair[0];

            List<string> jawNames;
            AxisValuePair[] initialAxisValues;
            AxisValuePair[] targetAxisValues2;
            List<NodePair> collPairs;
            GatherDataForMakingTheClamp(command, computeOnlyTranslationJawAxis, out jawNames, out initialAxisValues, out targetAxisValues2, out collPairs);
            scopedEngine.CollisionPairs.Value = collPairs;
            SetAxesResult collResult = NativeEngineAccessor.SetAxes(Simulator, initialAxisValues);
            if (IsRealCollision(collResult))
            {
                if (useCustomWeightForAsimtricalAxis)
                {
                    RemoveFromIgnoredCollisionPairs(jawNames, m_ignoredCollisionPairs);
                }

                FireReport(simulationPosition, new CollisionReportItem((MachinePart.Fixture, MachinePart.Stock)));
            }
            else
            {
                // Nothing is searched when the first jaw already sits at its target, so the result
                // then stays empty.
                if (initialAxisValues.Any() && initialAxisValues[0].Value != targetAxisValues2[0].Value)
                {
                    // Chuck jaws let the engine stop at a collision, and the chuck branch below
                    // reads the axes back as the stop position; arms keep moving.
                    scopedEngine.StopOnCollision.Value = !useCustomWeightForAsimtricalAxis;

                    if (!ClampAtTargetAxisValues(initialAxisValues, targetAxisValues2))
                    {
                        // we forget about the custome weight and use binary search
                        float minFactor = 0f;
                        float maxFactor = 1f;
                        float weight = 0.1f;
                        float currentFactor = minFactor + ((maxFactor - minFactor) * weight);
                        bool breakAtFirstCollision = true;

                        AxisValuePair[] newInitialValues = new AxisValuePair[initialAxisValues.Length];
                        AxisValuePair[] newTargetValues = new AxisValuePair[initialAxisValues.Length];

                        // For arms, a coarse search from factor 0 with weight 0.1 stops at the
                        // first collision. The fine range runs from the last free factor to 0.1
                        // past the colliding factor, capped at 1.
                        if (useCustomWeightForAsimtricalAxis)
                        {
                            CalculateJawsInterpolationValues(ref minFactor, maxFactor, ref currentFactor, weight,
                                                                initialAxisValues, targetAxisValues2, breakAtFirstCollision);

                            if (minFactor != 1)
                            {
                                CNCSimNodeUtils.InterpolateAxisValues(initialAxisValues, targetAxisValues2, minFactor, out newInitialValues);
                                CNCSimNodeUtils.InterpolateAxisValues(initialAxisValues, targetAxisValues2, (currentFactor + 0.1f) < 1 ? currentFactor + 0.1f : 1, out newTargetValues);
                            }

                        }
                        else
                        {
                            // For chucks, the fine range runs from a point backed off by
                            // MaxMoveLength plus twice the collision tolerance, against the
                            // direction of motion, to where the engine stopped. Example: start 50,
                            // target 20, MaxMoveLength 1, tolerance 0.01 and a stop at 25.3 give
                            // 26.32 to 25.3.
                            float motion = initialAxisValues[0].Value - targetAxisValues2[0].Value;
                            float MAX_VALUE = Options.MaxMoveLength;
                            float toleranceForMoveLen = Simulator.ToleranceOptions.CollisionDetectionTolerance;
                            float moveForward = MAX_VALUE + 2 * toleranceForMoveLen;

                            for (int i = 0; i < initialAxisValues.Length; i++)
                            {
                                AxisValuePair initialAxisValue = initialAxisValues[i];
                                float setAxisValue = ((AxisNode)Simulator.GetNodeById(initialAxisValue.Id)).Value;
                                // last updated value that will update the position of the machine
                                newTargetValues[i] = new AxisValuePair(initialAxisValue.Id, setAxisValue);

                                // new value from where we will compute the intersections
                                // we recosider our value with aprox. 2 * tolerance + MoveLen
                                setAxisValue = motion > 0 ? setAxisValue + moveForward : setAxisValue - moveForward;
                                newInitialValues[i] = new AxisValuePair(initialAxisValue.Id, setAxisValue);
                            }

                            scopedEngine.StopOnCollision.Value = false;
                        }

                        // The fine search starts at 0.001 with weight 0.05 and no early stop, and
                        // the last free factor gives the returned values. For chucks, the jaws are
                        // then added to the ignore pairs.
                        if (newInitialValues.Any())
                        {
                            // search for the end poisition in the new range
                            minFactor = 0f;
                            maxFactor = 1f;
                            currentFactor = 0.001f;
                            weight = 0.05f;
                            breakAtFirstCollision = false;

                            CalculateJawsInterpolationValues(ref minFactor, maxFactor, ref currentFactor, weight,
                                                                newInitialValues, newTargetValues, breakAtFirstCollision);
                            // last postion from where we do the cloning or no cloning
                            CNCSimNodeUtils.InterpolateAxisValues(newInitialValues, newTargetValues, minFactor, out targetAxisValues);

                            if (!useCustomWeightForAsimtricalAxis)
                            {
                                FillJawsStockIgnoredCollisionPairs(jawNames);
                            }
                        }
                    }

                    // When no stop was computed, the requested target is used and chuck jaw ignore
                    // pairs are removed.
                    if (!targetAxisValues.Any())
                    {
                        // final position
                        targetAxisValues = targetAxisValues2;
                        if (!useCustomWeightForAsimtricalAxis)
                        {
                            SimulationMoveUtils.RemoveJawsRelatedIgnoredCollisionPairs(NodeCache, m_ignoredCollisionPairs, false);
                            m_collisionPairsInvalidated = true;
                        }
                    }
                }

                if (useCustomWeightForAsimtricalAxis && !computeOnlyTranslationJawAxis)
                {
                    // we should check collision between jaws because doesnt work with interpolatin above
                    CheckSteadyRestArmsCollision(jawNames, scopedEngine, targetAxisValues, simulationPosition);
                }
            }

            return targetAxisValues;
        }

        /// <summary>
        /// Moves material between stocks for a transfer or cut off, with visual axis sync off for
        /// the whole call. An explicit command with material in the target, or with both stocks
        /// empty, skips the cut-off check. Otherwise the source is split: a single piece goes to
        /// the target only for explicit commands, two pieces are shared between source and target,
        /// and any other count throws. A transfer is always recorded in the loop data.
        /// </summary>
        private void ExecuteStockTransferCommand(StockTransferCommand stockTransferCommand, bool internalyComputedCommand)
        {
            Options.SynchronizeVisualAxis = false;

            try
            {

                PushCombinedOperation();
                IOFStock source = null;
                IOFStock target = null;
                foreach (IOFStock stock in Stocks)
                {
                    if (stock.Id.ToName().Equals(stockTransferCommand.Source))
                    {
                        source = stock;
                    }
                    if (stock.Id.ToName().Equals(stockTransferCommand.Target))
                    {
                        target = stock;
                    }
                }

                // This can not happen
                if (target == null)
                {
                    throw new InvalidOperationException("Target for stock transfer not found.");
                }

                bool hasToCutOff = false;
                if (!internalyComputedCommand)
                {
                    // With material already in the target, it is emptied if no real jaw clamps it,
                    // and a source that still has material aborts with
                    // DestinationNeedsToBeEmptyException. The target is then trimmed to its piece
                    // nearest the fixture, and the source's jaws are released.
                    if (!target.IsEmpty)
                    {
                        if (!IsStockClampedByRealJaws(target))
                        {
                            target.InitializeEmptyMesh();
                            target.SetEmptyTargetMesh();
                        }

                        if (!source.IsEmpty)
                        {
                            throw new DestinationNeedsToBeEmptyException("The destination chuck needs to be empty before a part transfer or a part cut off.");
                        }

                        // keep only the part from spot where triangulation stoped afterlast volumetric update
                        // we keep the origin stock and volumetricaly remove material on the root from here
                        KeepTheClostestPartToTheInputIofStockNode(target);
                        //jaws are mouted on the stock so they need to be removed because stock will be moved
                        m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, source);
                        hasToCutOff = true;
                    }
                    else if (source.IsEmpty)
                    {
                        hasToCutOff = true;
                        m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, source);
                    }
                }

                if (!hasToCutOff)
                {
                    // Cut-off detection runs on the source with the Closest strategy while the
                    // handler collects every stock node it creates, with the original node first
                    // in the list.
                    CutoffHandler cutoffHandler = new CutoffHandler(source.Node);

                    source.Node.CutOffHandlingStrategy = new CutOffHandlingStrategy(CutOffHandlingStrategyType.Closest);
                    cutoffHandler.Attach(Simulator);

                    Simulator.CheckForCutOff(new[] { source.Node });
                    cutoffHandler.Detach(Simulator);

                    if (cutoffHandler.Nodes.Count > 2)
                    {
                        // More than two pieces are reduced to the two largest active ones by
                        // volume.
                        cutoffHandler.Nodes = cutoffHandler.Nodes.Where(x => x.IsActive).OrderByDescending(x => x.GetVolume()).Take(2).ToList();
                    }

                    if (cutoffHandler.Nodes.Count == 1)
                    {
                        // one piece cut off
                        if (!internalyComputedCommand)
                        {
                            AssociateOnePieceStockCutOff(source, target, cutoffHandler.Nodes[0]);
                        }
                    }
                    else if (cutoffHandler.Nodes.Count == 2)
                    {
                        // two piece cut off
                        m_loopSpecificExtraData.SetJawTranslationAxisThatWillNotChangeNextLoop(SimulationData.IOFData.AllJawAxisTranslationNames);

                        // The piece nearest the target's fixture goes to the target and the other
                        // stays with the source. When the target has no fixture box, the source
                        // instead keeps the piece nearest its own fixture.
                        BoundingBoxf sourceBBox = target.Node.GetFixtureBoundingBox();
                        if (sourceBBox == null)
                        {
                            BoundingBoxf targetBBox = source.Node.GetFixtureBoundingBox();
                            StockNode sourceStockNodeFromCutHandler = cutoffHandler.GetClosestNode(targetBBox.Center);
                            StockNode targetStockNodeFromCutHandler = cutoffHandler.GetOtherNode(sourceStockNodeFromCutHandler);

                            AssociateOnePieceStockCutOffInOneSpindleMachine(source, target, sourceStockNodeFromCutHandler, targetStockNodeFromCutHandler);
                        }
                        else
                        {
                            StockNode sourceStockNodeFromCutHandler = cutoffHandler.GetClosestNode(sourceBBox.Center);
                            StockNode targetStockNodeFromCutHandler = cutoffHandler.GetOtherNode(sourceStockNodeFromCutHandler);

                            if (sourceStockNodeFromCutHandler == targetStockNodeFromCutHandler)
                            {
                                throw new InvalidOperationException("Unable to identify cut off part.");
                            }

                            // The source switches to the piece meant for it when it is not already
                            // on that node.
                            if (source.Node.Id != targetStockNodeFromCutHandler.Id)
                            {
                                source.Node = targetStockNodeFromCutHandler;
                            }

                            AssociateTwoPieceStockCutOff(source, target, targetStockNodeFromCutHandler, sourceStockNodeFromCutHandler, !internalyComputedCommand);
                        }

                        // Marks the cut off for the next loop and drops jaw-related ignore pairs.
                        m_loopSpecificExtraData.CutOffHappenedInLastLoop = true;
                        SimulationMoveUtils.RemoveJawsRelatedIgnoredCollisionPairs(NodeCache, m_ignoredCollisionPairs, false);
                        m_collisionPairsInvalidated = true; // because we change the ignored collision pairs
                    }
                    else
                    {
                        throw new InvalidOperationException("Unexpected number of chunks after cut off.");
                    }
                }

                // in case the stock bbox is bigger or smaller
                m_collisionPairsInvalidated = true;

                m_loopSpecificExtraData.TransferStockHappenedInSimulation = true;
            }
            finally
            {
                Options.SynchronizeVisualAxis = true;
                PopCombinedOperation();
            }
        }

        /// <summary>
        /// Runs a cut-off check on the stock and, when it splits, keeps the piece nearest the
        /// stock's fixture center. The original node is first in the handler's list, so
        /// GetOtherNode returns it whenever a new piece is nearest; the stock then switches to that
        /// piece and the original is removed. All other new pieces are removed too.
        /// </summary>
        private void KeepTheClostestPartToTheInputIofStockNode(IOFStock inputStock)
        {
            CutoffHandler cutoffHandler = new CutoffHandler(inputStock.Node);

            inputStock.Node.CutOffHandlingStrategy = new CutOffHandlingStrategy(CutOffHandlingStrategyType.Closest);
            cutoffHandler.Attach(Simulator);

            Simulator.CheckForCutOff(new[] { inputStock.Node });
            cutoffHandler.Detach(Simulator);

            //there is more then ont stock node
            if (cutoffHandler.Nodes.Count > 1)
            {
                BoundingBoxf fixtureBBox = inputStock.Node.GetFixtureBoundingBox();
                StockNode nodeClostestToFixture = cutoffHandler.GetClosestNode(fixtureBBox.Center);
                StockNode nodeFurtherToFixture = cutoffHandler.GetOtherNode(nodeClostestToFixture);
                StockNode initialInputStockNode = inputStock.Node;


                if (nodeFurtherToFixture.Id == inputStock.Node.Id)
                {
                    inputStock.Node = nodeClostestToFixture;
                    Simulator.RemoveNode(initialInputStockNode);
                }

                // delete all othe pieces that are not deleted
                foreach (StockNode stockNode in cutoffHandler.Nodes)
                {
                    if (stockNode.Id != nodeClostestToFixture.Id && stockNode.Id != initialInputStockNode.Id)
                    {
                        Simulator.RemoveNode(stockNode);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when real jaws clamp the target. If the piece touches the target's fixture
        /// box, it becomes the target's stock: source jaws are released, the source gets a new
        /// stock node with its old workpiece transform, and the target's old node is removed. When
        /// the source has a target mesh, the target also takes the source's workpiece node and
        /// offsets, and the source gets a new empty one. A piece that does not touch leaves the
        /// target emptied.
        /// </summary>
        private void AssociateOnePieceStockCutOff(IOFStock source, IOFStock target, StockNode stockNode)
        {
            if (IsStockClampedByRealJaws(target))
            {
                // if they are far away
                // the same piece cut yet
                BoundingBoxf targetBbox = target.Node.GetFixtureBoundingBox();
                if (stockNode.GetGlobalBoundingBox().IsIntersecting(targetBbox))
                {
                    //jaws are mouted on the stock so they need to be removed because stock will be moved in next move
                    m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, source);

                    TransformationMatrixManaged workpieceTransformInSource = source.GetWorkpieceTransform();
                    // remove and delete the first workpiece archived
                    source.ResetWorkpieceTransform();
                    source.Node = Simulator.NodeFactory.CreateStockNode();
                    // stock states copy middles so they are in sinc
                    source.SetWorkpieceTransform(workpieceTransformInSource);

                    StockNode removedNode = target.Node;
                    // stock states copy middles so they are in sinc
                    target.Node = stockNode;
                    Simulator.RemoveNode(removedNode);

                    if (source.GetTargetMesh() != null)
                    {
                        // this is the mesh that should be tracked
                        MachineGeometryNode workpieceNode = target.WorkpieceNode;
                        // we want to replace the workpiece
                        MachineGeometryNode replacingNode = source.WorkpieceNode;
                        // in the user story stock will stay in the same place and workpiece will move to the jaws position
                        source.WorkpieceNode = Simulator.NodeFactory.CreateMachineGeometryNode();
                        target.WorkpieceNode = replacingNode;
                        Simulator.RemoveNode(workpieceNode);

                        target.WorkpieceOffsetFromLeftEdgeOfStock = source.WorkpieceOffsetFromLeftEdgeOfStock;
                        target.WorkpieceOffsetFromRightEdgeOfStock = source.WorkpieceOffsetFromRightEdgeOfStock;
                    }
                }
                else
                {
                    // jaws will retain the piece
                    m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, target);
                    target.InitializeEmptyMesh();
                    target.SetEmptyTargetMesh();
                }
            }
        }

        /// <summary>
        /// Single-spindle split: the source keeps the piece nearest its fixture. Its target mesh is
        /// cloned with the offset from that piece's box center to the fixture center, captured
        /// before the node swap. Example: a fixture center at z 100 and a piece center at z 60 give
        /// 40 along z. The target takes the other piece and is emptied.
        /// </summary>
        private void AssociateOnePieceStockCutOffInOneSpindleMachine(IOFStock source, IOFStock target, StockNode sourceStockNodeFromCutHandler, StockNode targetStockNodeFromCutHandler)
        {
            // everithing will be moved in initial psotion center
            BoundingBoxf fixtureBBox = source.Node.GetFixtureBoundingBox();

            source.Node = sourceStockNodeFromCutHandler;
            source.CloneTarget(fixtureBBox.Center - sourceStockNodeFromCutHandler.GetGlobalBoundingBox().Center);

            StockNode removedNode = target.Node;
            target.Node = targetStockNodeFromCutHandler;
            Simulator.RemoveNode(removedNode);

            target.InitializeEmptyMesh();
            target.SetEmptyTargetMesh();
        }

        /// <summary>
        /// Assigns the two cut-off pieces: the target receives targetStockNodeFromCutHandler and
        /// the source sourceStockNodeFromCutHandler. Workpiece nodes are then swapped, cloned or
        /// emptied depending on whether each piece still touches its own fixture box and whether
        /// cloning is requested. Initial mesh centers of both stocks are reset at the end.
        /// </summary>
        private void AssociateTwoPieceStockCutOff(IOFStock source, IOFStock target, StockNode sourceStockNodeFromCutHandler, StockNode targetStockNodeFromCutHandler,
                                              bool cloneWorkpiece)
        {
            // The target's fixture box is read before the target switches nodes.
            BoundingBoxf targetBBox = target.Node.GetFixtureBoundingBox();

            //its bounding box is not computed and returns null
            targetStockNodeFromCutHandler.RefreshLocalBoundingBox();
            var toChuckCutWorkpieceGlobalBBox = targetStockNodeFromCutHandler.GetGlobalBoundingBox();

            StockNode last = target.Node;
            target.Node = targetStockNodeFromCutHandler;
            Simulator.RemoveNode(last);
            // needs to be executed before null check in targetMesh down since not the same no matter if mesh null or not
            bool targetMeshIsNotNull = source.GetTargetMesh() != null;
            // needs to be backed up before to assign cut part to the source node, otherwise rename and remove needs to be done
            MachineGeometryNode nodetoBeRemoved = source.WorkpieceNode;
            String toBeRemovedNodeName = nodetoBeRemoved.Name;
            source.Node = sourceStockNodeFromCutHandler;
            var cloneDirection = CNCSimNodeUtils.GetCloneDirection(sourceStockNodeFromCutHandler, targetStockNodeFromCutHandler);
            // Material is left on the chuck when the target piece's box intersects the target's
            // fixture box.
            bool isThereMatIleftOnTheChuck = toChuckCutWorkpieceGlobalBBox.IsIntersecting(targetBBox);

            if (isThereMatIleftOnTheChuck)
            {
                if (targetMeshIsNotNull)
                {
                    MachineGeometryNode targetNode = target.WorkpieceNode;
                    String targetWpName = targetNode.Name;
                    bool doCloneOnMountedStock = cloneWorkpiece;

                    // it should clone pieces from translarional axis and from double translational axis in combo with rotational axis
                    // if translarional axis is and it will be changed in the next step keep the current piece because 
                    // finishinf operation for multiple chucks need to keep all material on the workpiece and not the cut off part
                    if (!doCloneOnMountedStock)
                    {
                        // Without a cloning request, the workpiece is still handed to the target
                        // unless the source piece hangs below a translation axis that is not a bar
                        // feed axis.
                        var sourceParentAxis = source.Node.FindAllAbove<TranslationAxisNode>();
                        bool isWorkpieceAttachedToTranslationalAxes = false;
                        if (sourceParentAxis.Count > 0)
                        {
                            foreach (var translationAxis in sourceParentAxis)
                            {
                                if (!translationAxis.IsBarFeedTranslationNode())
                                {
                                    isWorkpieceAttachedToTranslationalAxes = true;
                                }
                            }
                        }

                        if (!isWorkpieceAttachedToTranslationalAxes)
                        {
                            doCloneOnMountedStock = true;
                        }
                    }

                    if (doCloneOnMountedStock)
                    {
                        // The target takes the source's workpiece node under the target's old
                        // workpiece name, the source gets a fresh node, and the target's old node
                        // is removed.
                        MachineGeometryNode machineReplacingNode = source.WorkpieceNode;
                        source.WorkpieceNode = Simulator.NodeFactory.CreateMachineGeometryNode();
                        target.WorkpieceNode = machineReplacingNode;
                        target.WorkpieceNode.Name = targetWpName;
                        Simulator.RemoveNode(targetNode);
                    }

                    // An unclamped target is emptied, while a clamped one shares the source's
                    // toolpath offset and both stocks use it.
                    if (!IsStockClampedByRealJaws(target))
                    {

                        target.InitializeEmptyMesh();
                        target.SetEmptyTargetMesh();
                    }
                    else
                    {
                        // cloning was already been done not we need to set the use offset because 
                        // we keep the remaining sstock in the same position for the feture operations
                        source.UseOffset = true;
                        target.ToolpathOffsetData = source.ToolpathOffsetData;
                        target.UseOffset = true;
                    }
                }
            }
            else
            {
                // cut of is far away and jaws are not touching it so the mesh has to be removed
                m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, target);
                target.InitializeEmptyMesh();
                target.SetEmptyTargetMesh();
            }
            // if the two bounding boxes are just an edge away, it cannot be cloned
            BoundingBoxf sourceFixtureBBox = source.Node.GetFixtureBoundingBox();
            sourceStockNodeFromCutHandler.RefreshLocalBoundingBox();
            // Cloning runs only when the source piece touches its fixture and cloning is
            // requested. With material left on the chuck, the fresh node from the swap above
            // receives the clone; otherwise a new node is created first and the old one removed
            // after. The clone takes the old workpiece name.
            if (sourceStockNodeFromCutHandler.GetGlobalBoundingBox().IsIntersecting(sourceFixtureBBox))
            {
                if (cloneWorkpiece)
                {
                    // only if clone is enabled, or else we need to preview the material removal
                    if (targetMeshIsNotNull)
                    {
                        // Order matters we need to create and remove. if clone is actually done.
                        // Cloning the mesh needs to happen before the mount changei, otherwise it is linked to the new transform.
                        // We therefore need to create a fresh node for the old transform.
                        if (!isThereMatIleftOnTheChuck)
                        {
                            source.WorkpieceNode = Simulator.NodeFactory.CreateMachineGeometryNode();
                        }
                        source.CloneTarget(cloneDirection);
                        source.WorkpieceNode.Name = toBeRemovedNodeName;
                        if (!isThereMatIleftOnTheChuck)
                        {
                            Simulator.RemoveNode(nodetoBeRemoved);
                        }
                    }
                }
            }
            else
            {
                // A source piece that does not touch its fixture has its jaws released and its
                // meshes emptied.
                m_loopSpecificExtraData.RemoveJawsThatClampingEmptyStock(NodeCache, source);
                source.InitializeEmptyMesh();
                source.SetEmptyTargetMesh();
            }

            source.ResetInitialMeshCenter();
            target.ResetInitialMeshCenter();
        }

        /// <summary>
        /// True when any jaw translation axis clamps the stock's node.
        /// </summary>
        private bool IsStockClampedByRealJaws(IOFStock stock)
        {
            foreach (String jawName in SimulationData.IOFData.AllJawAxisTranslationNames)
            {
                if (CNCSimNodeUtils.IsJawClampingStock(NodeCache, jawName, stock.Node))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks an internal transfer, with the last non-empty stock clamped in two chucks as the
        /// source. The target is the first mounted stock other than stock_no_geo whose name differs
        /// from the source. If only the source qualifies, a mounted stock_no_geo is used. If the
        /// target still equals the source, no command is returned.
        /// </summary>
        private Optional<StockTransferCommand> TryGetStockTransferCommand()
        {
            Optional<StockTransferCommand> stockTransferCommand = Optional.None<StockTransferCommand>();

            foreach (IOFStock stock in Stocks)
            {
                if (!stock.IsEmpty)
                {
                    Optional<StockTransferCommand> foundCommand = GetTransferCommandIfStockClampedInTwoChucks(stock);
                    if (foundCommand.HasValue)
                    {
                        stockTransferCommand = foundCommand;
                    }
                }
            }

            if (stockTransferCommand.HasValue)
            {
                foreach (IOFStock stock in Stocks)
                {
                    if (stock.IsMounted && stock.Id.ToName() != "stock_no_geo")
                    {
                        stockTransferCommand.Value.Target = stock.Id.ToName();
                        if (stockTransferCommand.Value.Target != stockTransferCommand.Value.Source)
                        {
                            break;
                        }
                    }
                }

                if (stockTransferCommand.Value.Target != "")
                {
                    if (stockTransferCommand.Value.Target == stockTransferCommand.Value.Source)
                    {
                        foreach (IOFStock stock in Stocks)
                        {
                            if (stock.IsMounted && stock.Id.ToName() == "stock_no_geo")
                            {
                                stockTransferCommand.Value.Target = "stock_no_geo";
                                break;
                            }
                        }
                    }
                    if (stockTransferCommand.Value.Target == stockTransferCommand.Value.Source)
                    {
                        stockTransferCommand = Optional.None<StockTransferCommand>();
                    }
                }
                else
                {
                    stockTransferCommand = Optional.None<StockTransferCommand>();
                }
            }

            return stockTransferCommand;
        }

        /// <summary>
        /// Counts distinct chucks, by the name of the node with the workpiece transform, whose jaws
        /// touch the stock, and returns a command with this stock as source at the second distinct
        /// chuck.
        /// </summary>
        private Optional<StockTransferCommand> GetTransferCommandIfStockClampedInTwoChucks(IOFStock stock)
        {
            List<String> clampedJaws = new List<String>(2);

            foreach (String jawName in SimulationData.IOFData.AllJawAxisTranslationNames)
            {
                String nameOfChuckWithWorkpieceTransform;

                if (CNCSimNodeUtils.IsJawClampingTouchingStock(NodeCache, jawName, stock,
                    out nameOfChuckWithWorkpieceTransform))
                {
                    if (!clampedJaws.Contains(nameOfChuckWithWorkpieceTransform))
                    {
                        clampedJaws.Add(nameOfChuckWithWorkpieceTransform);
                    }

                    if (clampedJaws.Count > 1)
                    {
                        var StockTransferCommand = new StockTransferCommand();
                        StockTransferCommand.Source = stock.Id.ToName();

                        return StockTransferCommand;
                    }
                }
            }
            return Optional.None<StockTransferCommand>();
        }

        /// <summary>
        /// Packs five collision settings into bits 0 to 4: collision checking, tool against
        /// fixture, tool against workpiece, tool against stock and stock against fixture.
        /// </summary>
        private int CalculateCollisionCheckingHash()
        {
            bool[] options = {SimulationParameters.IsCollisionCheckingEnabled(), SimulationParameters.IsToolAgainstFixtureEnabled(),
                              SimulationParameters.IsToolAgainstWorkpieceEnabled(), SimulationParameters.IsToolAgainstStockEnabled(),
                              SimulationParameters.IsStockAgainstFixtureEnabled() };

            int hash = 0;
            for (int i = 0; i < options.Length; i++)
            {
                if (options[i])
                {
                    hash |= 1 << i;
                }
            }

            return hash;
        }

        /// <summary>
        /// Collects the stock nodes a cut-off check creates. The list starts with the checked node,
        /// and while attached every node the engine creates is added; Attach and Detach must
        /// bracket CheckForCutOff.
        /// </summary>
        private class CutoffHandler
        {
            public CutoffHandler(StockNode stockNode)
            {
                Nodes = new List<StockNode> {stockNode};
            }

            public void Attach(Simulator simulator)
            {
                if (simulator == null)
                {
                    throw new InvalidOperationException();
                }
                simulator.NodeCreated += Simulator_NodeCreated;
            }

            public void Detach(Simulator simulator)
            {
                simulator.NodeCreated -= Simulator_NodeCreated;
            }

            private void Simulator_NodeCreated(object sender, SimulatorEventArgs e)
            {
                // Every created node is cast to StockNode, so any other node type created while
                // attached throws InvalidCastException.
                Nodes.Add((StockNode)((Simulator)sender).GetNodeById(e.NodeId));
            }

            public List<StockNode> Nodes
            {
                get;
                set;
            }

            /// <summary>
            /// Returns the first node in list order other than the given one, or null when the list
            /// holds only that node.
            /// </summary>
            public StockNode GetOtherNode(StockNode alreadyFoundNode)
            {
                return Nodes.FirstOrDefault(x => x != alreadyFoundNode);
            }

            /// <summary>
            /// Returns the node nearest the point, or null when no node has a bounding box. For
            /// each node the point is moved into node space and a surface point is searched,
            /// passing the squared distance to the box center; when no surface point is found, that
            /// box distance is used.
            /// </summary>
            public StockNode GetClosestNode(Vectorf point)
            {
                StockNode closestNode = null;
                float closestDistanceSq = float.MaxValue;
                foreach (StockNode node in Nodes)
                {
                    node.RefreshLocalBoundingBox();
                    if (node.GetGlobalBoundingBox() != null)
                    {
                        Vectorf localPoint = point.TransformedPoint(node.GlobalMatrix.Inverted());
                        float boundingBoxDistanceSq = ~(point - node.GetGlobalBoundingBox().Center);
                        var endPoint = node.GetSurfacePointInfo(localPoint, boundingBoxDistanceSq);

                        float distanceSq;
                        if (endPoint.isValid)
                        {
                            distanceSq = ~(new Vectorf(endPoint.surfacePoint) - localPoint);
                        }
                        else
                        {
                            distanceSq = boundingBoxDistanceSq;
                        }

                        if (distanceSq < closestDistanceSq)
                        {
                            closestDistanceSq = distanceSq;
                            closestNode = node;
                        }
                    }
                }
                return closestNode;
            }
        }

        /// <summary>
        /// For each axis directly under the machine root, looks at fixture geometry leaves below it
        /// and records the value of the nearest axis above each leaf. Axes with a workpiece
        /// transform below them are skipped. Several leaves on one axis write the same entry.
        /// </summary>
        private Dictionary<String, float> GetJawsAxisValues()
        {
            Dictionary<string, float> jawAxisWithValues = new Dictionary<string, float>();
            foreach (AxisNode stationNode in Simulator.MachineDefinition.Children.OfType<AxisNode>())
            {
                foreach (MachineGeometryNode geoNode in
                    stationNode.FindAllBelow<MachineGeometryNode>(x => x.IsFixtureNode()))
                {
                    if (!geoNode.ChildrenIds.Any())
                    {
                        AxisNode jawAxis = geoNode.FindFirstAbove<AxisNode>();
                        if (jawAxis != null && jawAxis.FindFirstBelow<TransformationNode>(x => x.IsWorkpieceTransformNode()) == null)
                        {
                            jawAxisWithValues[jawAxis.Name] = jawAxis.Value;
                        }
                    }
                }
            }

            return jawAxisWithValues;
        }

        /// <summary>
        /// Writes each value straight to the axis node rather than through the engine move path and
        /// adds steady rest ignore pairs for it; collision pairs are marked for rebuilding when any
        /// value was set.
        /// </summary>
        private void SetJawsAxisValues(IReadOnlyDictionary<string, float> jawsAxisValues)
        {
            foreach (KeyValuePair<string, float> nameValuePair in jawsAxisValues)
            {
                NodeCache.GetAxisByName(nameValuePair.Key, true).Value = nameValuePair.Value;
                SetIgnoreSteadyRestRelatedCollisionPairs(nameValuePair.Key);
            }

            if (jawsAxisValues.Any())
            {
                m_collisionPairsInvalidated = true;
            }
        }

        /// <summary>
        /// Fires tool orientation reports at the given position when tool orientation checks and
        /// collision checking are both on. Reports are computed once per operation, keyed by
        /// CurrentPosition's operation index, and replayed from the cache afterwards; a cached null
        /// means none. The call repeats for every result that removed material.
        /// </summary>
        private void LatheToolOrientationReports(SimulationPosition simulationPosition)
        {
            if (SimulationParameters.AreToolOrientationsEnabled() && SimulationParameters.IsCollisionCheckingEnabled())
            {
                Dictionary<string, string> report;

                if (!m_toolOrientationReportCache.TryGetValue(CurrentPosition.OperationIndex, out report))
                {
                    MachineOperation operation = SimulationData.IOFData.Operations[CurrentPosition.OperationIndex];

                    var reports = CNCSimNodeUtils.GetToolOrientationSesnsesReports(NodeCache, operation, Stocks, SimulationData.IOFData);
                    if (reports.Count > 0)
                    {
                        foreach (var reportPair in reports)
                        {
                            FireReport(simulationPosition, new ToolOrientationReportItem(reportPair.Key, reportPair.Value));
                        }
                        m_toolOrientationReportCache.Add(CurrentPosition.OperationIndex, reports);
                    }
                    else
                    {
                        m_toolOrientationReportCache.Add(CurrentPosition.OperationIndex, null);
                    }
                }
                else
                {
                    if (report != null)
                    {
                        foreach(var reportPair in report)
                        {
                            FireReport(simulationPosition, new ToolOrientationReportItem(reportPair.Key, reportPair.Value));
                        }           
                    }
                }
            }
        }
    }
}
