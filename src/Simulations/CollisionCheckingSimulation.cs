/*
 * Runs tool-versus-fixture and tool-versus-workpiece collision checking for a machining simulation
 * on top of a CollisionChecker. Fixtures, workpieces and every tool in use are registered as
 * checker objects, and each tool object is paired with every fixture and workpiece id known when
 * it is added. For each simulation step, InternalNextStep and MoveToPosition turn the moves into
 * lists of from/to transforms for all objects. These lists go, together with check commands, onto
 * a background AsyncJobQueue, whose handler applies them and runs the check under m_collCheckLock.
 * Collision and proximity events are mapped to machine parts through m_partIdMap and reported for
 * the position of the latest check command. Any main-thread code that changes checker objects
 * first calls InternalFlush to drain the queue and then takes the same lock; Create and Destroy
 * bracket the lifetime of the queue and the checker.
 */
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Verify;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace MeldeRix.Simulations
{
    using QuadrupleFloat = System.ValueTuple<float, float, float, float>;

    /// <summary>
    /// Events from the checker are handled on the queue's worker thread, so every field they read
    /// is written under m_collCheckLock, or before a flush.
    /// </summary>
    public class CollisionCheckingSimulation : Simulation
    {
        /// <summary>
        /// Set once Dispose has run. Flush and InternalNextStep then throw ObjectDisposedException,
        /// and a second Dispose does not run Destroy again.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Supplies the tool, wire-holder and block-drill matrices for a VerifyMove. These drive
        /// both the checker transforms and the tool bounding box.
        /// </summary>
        protected readonly INativeVerifyMoveFunctions nativeVerifyMoveFunctions;

        /// <summary>
        /// Created in Create and nulled in Destroy. SetFixturesEnabled and SetWorkpiecesEnabled run
        /// from the constructor before Create, which is why several methods test it for null.
        /// </summary>
        private CollisionChecker m_collisionChecker = null;

        private bool m_collisionCheckingEnabled;
        private bool m_stopConditionsEnabled;
        private bool m_proximityAlertsEnabled;
        /// <summary>
        /// Copied by the worker from each CallCollCheck and read by the event handlers, so
        /// reporting follows the most recent queued check rather than the current settings.
        /// </summary>
        private bool m_reportCollisions;
        private bool m_reportProximityAlerts;

        /// <summary>
        /// Cached enable states: the Set methods touch checker objects only when the value changes,
        /// and newly added objects take these states.
        /// </summary>
        private bool m_enableToolAgainstFixture;
        private bool m_enableToolAgainstWorkpiece;

        /// <summary>
        /// Both become true once an object of that kind is added and are reset by Create.
        /// InternalNextStep moves nothing while neither pairing that is switched on has an object.
        /// </summary>
        private bool m_hasWorkpiece;
        private bool m_hasFixture;

        /// <summary>
        /// Read once in the constructor. It is given to the CollisionChecker and decides whether a
        /// first placement also queues a second change whose from and to are the same transform.
        /// </summary>
        private readonly bool m_betweenMoveChecking;

        /// <summary>
        /// The last position sent to the checker. MoveToPosition interpolates from it, and null
        /// means nothing has been sent since Create.
        /// </summary>
        private SimulationPosition m_curCollisionCheckedSimulationPosition = null;
        /// <summary>
        /// Machine transforms last applied to fixtures and workpieces. These are the "from" side of
        /// their next change; while null, a default-constructed matrix is used instead.
        /// </summary>
        private IDictionary<LatheComponents, TransformationMatrixManaged> m_curMachinePosition = null;
        /// <summary>
        /// The tool component whose objects are currently enabled, or null when no tool is checked.
        /// </summary>
        private ToolCollCheckComponent m_curCollCheckedTool = null;
        /// <summary>
        /// Caches one component per tool, so returning to a tool re-enables its existing checker
        /// objects instead of adding new ones.
        /// </summary>
        private Dictionary<ToolWithMetaData, ToolCollCheckComponent> m_toolCompMap = null;
        /// <summary>
        /// Maps a checker object id to its machine part, so the ids in collision and proximity
        /// events can become report tuples.
        /// </summary>
        private Dictionary<int, MachinePart> m_partIdMap = null;
        /// <summary>
        /// Fixture component to checker id; AddToolCollisionPairs pairs tools with the ids from
        /// Values1.
        /// </summary>
        private readonly DualDictionary<LatheComponents, int> m_fixtureIds;
        /// <summary>
        /// Workpiece component to checker id. It survives Destroy and Create, and InitObjects
        /// re-adds objects for the keys it still holds.
        /// </summary>
        private readonly Dictionary<LatheComponents, int> m_workpieceIds;

        /// <summary>
        /// The worker queue whose ProcessItem handler applies commands. InternalFlush waits on its
        /// FinishedAllJobs handle.
        /// </summary>
        AsyncJobQueue<CollisionCheckerCommand> m_collCheckThread = null;
        /// <summary>
        /// Handed to the queue when it is built; Flush rethrows whatever it holds as an
        /// AggregateException.
        /// </summary>
        ExceptionCache m_collCheckThreadExceptionCache = null;
        /// <summary>
        /// Serialises every use of m_collisionChecker between the caller's thread and the worker.
        /// </summary>
        private readonly object m_collCheckLock;

        /// <summary>
        /// Written by the worker just before each check, so collision and proximity reports carry
        /// the position of the check that raised them.
        /// </summary>
        SimulationPosition m_collisionSimulationPoition = null;

        public CollisionCheckingSimulation(DataProvider simData, ISimStreamParameterAdapter simParams,
            IExpensiveComputationHandler expCompHandler, SimulationType simType, INativeVerifyMoveFunctions nativeVerifyMoveFunctions)
            : base(simData, simData.VerifyMoveLengthCalculator, simParams, expCompHandler, simType)
        {
            this.nativeVerifyMoveFunctions = nativeVerifyMoveFunctions;

            m_partIdMap = new Dictionary<int, MachinePart>();

            // Readonly and read only here, unlike the other flags, which OnSimulationStarting
            // reads again before each run.
            m_betweenMoveChecking = simParams.IsCollisionCheckingBetweenMovesEnabled();
            m_collisionCheckingEnabled = simParams.IsCollisionCheckingEnabled();
            m_stopConditionsEnabled = simParams.GetStopConditionsEnabled();
            m_proximityAlertsEnabled = simParams.AreProximityAlertsEnabled();
            m_collCheckLock = new object();

            m_fixtureIds = new DualDictionary<LatheComponents, int>();
            m_workpieceIds = new Dictionary<LatheComponents, int>();

            // Set before the checker exists, so only the flags change; InitObjects adds the
            // fixtures and workpieces enabled by them.
            SetWorkpiecesEnabled(SimulationParameters.IsToolAgainstWorkpieceEnabled());
            SetFixturesEnabled(SimulationParameters.IsToolAgainstFixtureEnabled());

            // Builds the queue and the checker. Fixtures and workpieces are added later, when
            // InternalInitializeSimulation calls InitObjects.
            Create();
        }

        /// <summary>
        /// On the finalizer path Dispose(false) only marks the object disposed and calls the base;
        /// Destroy, which blocks on the worker, runs only from an explicit Dispose.
        /// </summary>
        ~CollisionCheckingSimulation()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Destroy();
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Drops every workpiece object, then lets InternalInitializeTargets re-add those valid for
        /// the current mesh type and pair them with the tools.
        /// </summary>
        public override void UpdateWorkpieceMesh()
        {
            RemoveAllCollisionCheckingAgainstWorkpiece();
            InternalInitializeTargets();
        }

        /// <summary>
        /// The flush comes first, so no queued ObjectChanged can refer to an id while it is being
        /// removed.
        /// </summary>
        private void RemoveAllCollisionCheckingAgainstWorkpiece()
        {
            if (m_collisionChecker != null)
                InternalFlush();

            lock (m_collCheckLock)
            {
                if (m_collisionChecker != null)
                {
                    // Only components still present in the kinematics are removed from the
                    // checker. The id map is cleared in any case, so the next initialization adds
                    // fresh objects.
                    foreach (LatheComponents component in SimulationData.Kinematics.Workpieces.Keys)
                    {
                        if (m_workpieceIds.ContainsKey(component))
                        {
                            m_collisionChecker.RemoveObject(m_workpieceIds[component]);
                        }
                    }
                }

                m_workpieceIds.Clear();
            }
        }

        /// <summary>
        /// Drains the queue, then surfaces worker failures: a null list from the cache means no
        /// exception was recorded.
        /// </summary>
        public override void Flush()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            InternalFlush();

            lock (m_collCheckLock)
            {
                System.Collections.Generic.IList<Exception> exceptions = m_collCheckThreadExceptionCache.GetCachedExceptions();

                if (exceptions != null)
                    throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Stopping lets the worker queue stop keeping its background thread alive; starting turns
        /// this back on.
        /// </summary>
        public override void OnSimulationStopped()
        {
            base.OnSimulationStopped();

            KeepBackgroundThreadRunning = false;
        }

        /// <summary>
        /// Settings are read again here, so changes made between runs apply. The Set methods push
        /// the new enable states to existing checker objects only when a value actually changes.
        /// </summary>
        public override void OnSimulationStarting()
        {
            base.OnSimulationStarting();

            KeepBackgroundThreadRunning = true;

            m_collisionCheckingEnabled = SimulationParameters.IsCollisionCheckingEnabled();
            m_proximityAlertsEnabled = SimulationParameters.AreProximityAlertsEnabled();
            m_stopConditionsEnabled = SimulationParameters.GetStopConditionsEnabled();
            SetWorkpiecesEnabled(SimulationParameters.IsToolAgainstWorkpieceEnabled());
            SetFixturesEnabled(SimulationParameters.IsToolAgainstFixtureEnabled());
        }

        /// <summary>
        /// True if the base is interested or any of the three categories overlaps the flags; for
        /// example, flags carrying CollisionChecking alone return true.
        /// </summary>
        public override bool IsAffectedByChangedSettings(SettingsCategoryFlags flags)
        {
            SettingsCategoryFlags interestedInChangesOf =
                SettingsCategoryFlags.Backplot |
                SettingsCategoryFlags.CollisionChecking |
                SettingsCategoryFlags.SimulationProcedure;

            return base.IsAffectedByChangedSettings(flags) || ((interestedInChangesOf & flags) != 0);
        }

        /// <summary>
        /// Stock boxes include only stock and fixture items and leave out the tool. Visible boxes
        /// skip any stock, workpiece or fixture whose visibility setting is Hide. Each mesh box is
        /// transformed by its component's current machine transform.
        /// </summary>
        public override BoundingBoxf GetBoundingBox(SimulationBoundingBoxType bboxType)
        {
            BoundingBoxCalculator bboxCalculator = new BoundingBoxCalculator();

            foreach (var entry in SimulationData.Kinematics.Items)
            {
                if (bboxType != SimulationBoundingBoxType.Stock || entry.IsStock || entry.IsFixture)
                {
                    if (bboxType != SimulationBoundingBoxType.Visible ||
                        !(entry.IsStock && SimulationParameters.GetInitialStockVis() == ComponentVisibility.Hide ||
                        entry.IsWorkpiece && SimulationParameters.GetWorkpieceVis() == ComponentVisibility.Hide ||
                        entry.IsFixture && SimulationParameters.GetFixtureVis() == ComponentVisibility.Hide))
                    {
                        BoundingBoxf bb = Util.Extensions.BoundingBoxExtensions.Transformed(entry.Mesh.BoundingBox, GetTransform(entry.Comp));
                        bboxCalculator.Add(bb);
                    }
                }
            }
            // For Visible the tool box is asked for with visibleItemsOnly set, so a hidden tool
            // adds nothing; a null tool box is skipped.
            if (bboxType != SimulationBoundingBoxType.Stock)
            {
                BoundingBoxf toolBbox = GetToolBoundingBox(bboxType == SimulationBoundingBoxType.Visible);
                if (toolBbox != null)
                {
                    bboxCalculator.Add(toolBbox);
                }
            }

            return bboxCalculator.BoundingBox;
        }

        /// <summary>
        /// With a current position, returns that move's machine transform for the component. Before
        /// the first step, every component gets the default stock position.
        /// </summary>
        internal TransformationMatrixManaged GetTransform(LatheComponents comp)
        {
            if (CurrentPosition != null)
            {
                VerifyMove verifyMove = GetMove(CurrentPosition);
                return verifyMove.MachinePosition[comp];
            }
            else
            {
                return SimulationData.DefaultStockPosition.Cast();
            }
        }

        /// <summary>
        /// InitObjects runs first, so fixture ids exist before any stock is created.
        /// </summary>
        protected override IEnumerable<Stock> InternalInitializeSimulation(bool doNotUseGPU)
        {
            InitObjects();

            List<Stock> stocks = new List<Stock>();

            //Stock
            foreach (var stock in SimulationData.Kinematics.Stocks)
            {
                stocks.Add(CreateStock(stock.Key));
            }

            foreach (var fixture in SimulationData.Kinematics.Fixtures)
            {
                // LeftStock is only the starting value of the ref argument. A stock is created for
                // whatever component GetStockAtChuck leaves in it, but only when the call returns
                // true and the kinematics have no stock for that component.
                LatheComponents stockComp = LatheComponents.LeftStock;
                if (KinematicTree.GetStockAtChuck(fixture.Key, ref stockComp) && !SimulationData.Kinematics.Stocks.ContainsKey(stockComp))
                {
                    stocks.Add(CreateStock(stockComp));
                }
            }

            return stocks;
        }

        /// <summary>
        /// Registers only the workpieces whose component is listed for the configured workpiece
        /// mesh type, then adds pairs between the current tool and the fixtures and workpieces.
        /// </summary>
        protected override void InternalInitializeTargets()
        {
            base.InternalInitializeTargets();
            List<LatheComponents> validComponentTypes = WorkpieceUtils.GetLatheComponentModels(SimulationParameters.GetWorkpieceMeshType());

            foreach (LatheComponents item in SimulationData.Kinematics.Workpieces.Keys)
            {
                if (validComponentTypes.Contains(item))
                {
                    EnableCollisionCheckingAgainstWorkpiece(item);
                }
            }

            if (m_curCollCheckedTool != null)
            {
                if (m_toolCompMap.ContainsKey(m_curCollCheckedTool.Tool))
                    AddToolCollisionPairs(m_curCollCheckedTool.ToolId);
            }
        }

        /// <summary>
        /// Returns the requested flag unchanged and ignores gpuOnly; this class keeps no GPU state.
        /// </summary>
        public override bool SetUseGPUSimulationFlag(bool flag, bool gpuOnly)
        {
            return flag;
        }

        /// <summary>
        /// The flush drains the queue first, so Destroy, which also waits on FinishedAllJobs, does
        /// so while no queued job still needs m_collCheckLock. Unlike a reset, no objects are
        /// re-added here.
        /// </summary>
        protected override void InternalRecreateEngine()
        {
            if (m_collisionChecker != null)
                InternalFlush();

            lock (m_collCheckLock)
            {
                Destroy();
                Create();
            }
        }

        /// <summary>
        /// Same teardown as recreating the engine, followed by re-adding fixtures and workpieces.
        /// Create cleared m_hasFixture and m_hasWorkpiece, and these calls set them again.
        /// </summary>
        protected override void InternalResetSimulation()
        {
            if (m_collisionChecker != null)
                InternalFlush();

            lock (m_collCheckLock)
            {
                Destroy();
                Create();
                InitObjects();
                InitializeTargets();
            }
        }

        protected override void InternalNextStep(SimulationPosition currentPos, SimulationPosition nextPos,
            out Optional<Vectorf> previousToolTipPos, out Optional<Vectorf> toolTipPos)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            // currentPos is null on the first step, so curOp and curMv stay null and every later
            // use is guarded.
            VerifyOperation curOp = currentPos == null ? null : GetOperation(currentPos);
            VerifyMove curMv = currentPos == null ? null : GetMove(currentPos);

            VerifyOperation nextOp = GetOperation(nextPos);
            VerifyMove nextMv = GetMove(nextPos);

            // The CenterPoint fixture is switched on or off for each move from UseCenterPoint.
            // SetFixturesEnabled leaves it alone, so this is the only place its state changes
            // after it is added.
            if (m_enableToolAgainstFixture)
            {
                InternalFlush();

                lock(m_collCheckLock)
                {
                    foreach (var comp in SimulationData.Kinematics.Items)
                    {
                        if (comp.IsFixture && comp.Comp == LatheComponents.CenterPoint)
                        {
                            m_collisionChecker.EnableObject(m_fixtureIds[comp.Comp], nextMv.UseCenterPoint);
                        }
                    }
                }
            }

            // Replaces fixture in collison checker if its not available
            if (currentPos == null || currentPos.OperationIndex != nextPos.OperationIndex)
            {
                // Fixtures are rebuilt on the first step, or when either operation carries mesh
                // replacements. This applies the next operation's replacements, or restores
                // kinematic meshes; for example, if operation 3 replaced a fixture and operation 4
                // has none, the original mesh comes back.
                if (curOp == null || curOp.MeshReplacements.Count > 0 || nextOp.MeshReplacements.Count > 0)
                {
                    UpdateCollisionCheckerObjectsFixture(nextOp.MeshReplacements);
                }

                // Rebuilt fixtures get new ids without tool pairs, so the current tool is paired
                // again.
                if (m_curCollCheckedTool != null && m_toolCompMap.ContainsKey(m_curCollCheckedTool.Tool))
                    AddToolCollisionPairs(m_curCollCheckedTool.ToolId);
            }

            if (!nextMv.Flags.HasFlag(MoveFlags.NoCollisionChecking) && m_collisionCheckingEnabled)
            {
                if ((m_enableToolAgainstWorkpiece && m_hasWorkpiece) || (m_enableToolAgainstFixture && m_hasFixture))
                {
                    if (currentPos != null)
                    {
                        // If the checker was last placed somewhere else, the current position is
                        // sent first without reporting, so the checked motion starts from
                        // currentPos.
                        if (!currentPos.Equals(m_curCollisionCheckedSimulationPosition))
                        {
                            MoveToPosition(currentPos, curOp, curMv, false, false);
                        }
                    }
                    // Proximity alerts are reported only when collision checking and alerts are
                    // both switched on.
                    MoveToPosition(nextPos, nextOp, nextMv, m_collisionCheckingEnabled, m_collisionCheckingEnabled && m_proximityAlertsEnabled);
                }
            }

            // Tool-tip positions in the WCS are computed only for stop conditions; otherwise both
            // outputs are None.
            if (m_stopConditionsEnabled)
            {
                toolTipPos = VerifyMoveUtil.GetPositionInWCS(nextOp, nextMv);

                if (currentPos != null)
                {
                    previousToolTipPos = VerifyMoveUtil.GetPositionInWCS(curOp, curMv);
                }
                else
                    previousToolTipPos = Optional.None<Vectorf>();
            }
            else
            {
                previousToolTipPos = Optional.None<Vectorf>();
                toolTipPos = Optional.None<Vectorf>();
            }
        }

        protected override void InternalJumpTo(SimulationPosition curPos, SimulationPosition newPosition)
        {
        }

        /// <summary>
        /// Returns null when there is no current position, the operation has no tool, the move has
        /// no MoveData, the tool has no box, or (for visible items) the tool is hidden. A lathe
        /// tool counts as visible when its turning holder or its insert is shown; any other tool
        /// needs its holder, arbor, flute or shaft shown.
        /// </summary>
        protected BoundingBoxf GetToolBoundingBox(bool visibleItemsOnly)
        {
            var currentPosition = CurrentPosition;
            if (currentPosition == null)
                return null;

            VerifyOperation curOp = GetOperation(currentPosition);
            if (!curOp.Tool.HasValue) // Current move has nothing to do with tool so we can't calculate a bounding box containing the tool
                return null;

            ToolWithMetaData curTool = curOp.Tool.Value;
            if (visibleItemsOnly)
            {
                if (SimulationParameters.GetTool() == ComponentVisibility.Hide)
                    return null;

                if (curTool.Type == UBVSToolType.Lathe)
                {
                    if (!SimulationParameters.GetHolderTurningVis() && !SimulationParameters.GetInserterVis())
                        return null;
                }
                else
                {
                    if (!SimulationParameters.GetHolderVis() && !SimulationParameters.GetArborVis() && !SimulationParameters.GetFluteVis() && !SimulationParameters.GetShaftVis())
                        return null;
                }
            }

            VerifyMove curMove = GetMove(currentPosition);
            if (!curMove.MoveData.HasValue)
                return null;

            if (curTool.GetBoundingBox() is null)
			{
                return null;
            }         

            // The tool's local box is moved into place by the same tool matrix that the checker
            // uses for this move.
            return Util.Extensions.BoundingBoxExtensions.Transformed(curTool.GetBoundingBox(), nativeVerifyMoveFunctions.GetToolMatrix(curMove));
        }

        /// <summary>
        /// Factory hook that subclasses can override to supply their own stock type.
        /// </summary>
        protected virtual CollisionCheckingSimulationStock CreateStock(LatheComponents stockComp)
        {
            return new CollisionCheckingSimulationStock(stockComp, this);
        }

        /// <summary>
        /// Forwards to the worker queue, which exists only between Create and Destroy.
        /// </summary>
        internal bool KeepBackgroundThreadRunning
        {
            get
            {
                return m_collCheckThread.KeepBackgroundThreadRunning;
            }
            set
            {
                m_collCheckThread.KeepBackgroundThreadRunning = value;
            }
        }

        /// <summary>
        /// Clears per-run state and unhooks the checker events before disposing of it, so no event
        /// reaches this object afterwards. m_fixtureIds and m_workpieceIds are kept.
        /// </summary>
        private void Destroy()
        {
            if (m_collCheckThread != null)
            {
                m_collCheckThread.ProcessItem -= new AsyncJobQueue<CollisionCheckerCommand>.AsyncJobQueueProcessHandler(CollisionCheckerThread_ProcessItem);
                // Blocks until the worker has finished its queued jobs before the queue is
                // disposed.
                m_collCheckThread.FinishedAllJobs.WaitOne();
                m_collCheckThread.Dispose();
                m_collCheckThread = null;
            }

            m_partIdMap = null;

            m_curCollisionCheckedSimulationPosition = null;
            m_curMachinePosition = null;

            m_curCollCheckedTool = null;
            m_toolCompMap = null;

            if (m_collisionChecker != null)
            {
                m_collisionChecker.CollisionCheckFailed -= new CollisionChecker.CollisionCheckFailedHandler(CollisionCheckerThread_CollisionCheckFailed);
                m_collisionChecker.InProximity -= new CollisionChecker.ProximityEventHandler(CollisionCheckerThread_OnInProximity);
                m_collisionChecker.Dispose();
                m_collisionChecker = null;
            }
        }

        private void Create()
        {
            // Each queue gets a fresh exception cache, so Flush reports only failures from the
            // current queue.
            m_collCheckThreadExceptionCache = new ExceptionCache();
            m_collCheckThread = new AsyncJobQueue<CollisionCheckerCommand>(m_collCheckThreadExceptionCache);
            m_collCheckThread.ProcessItem += new AsyncJobQueue<CollisionCheckerCommand>.AsyncJobQueueProcessHandler(CollisionCheckerThread_ProcessItem);

            m_collisionChecker = new CollisionChecker(SimulationParameters.GetCollisionTolerance(), null, m_betweenMoveChecking, m_betweenMoveChecking);

            m_collisionChecker.CollisionCheckFailed += new CollisionChecker.CollisionCheckFailedHandler(CollisionCheckerThread_CollisionCheckFailed);
            m_collisionChecker.InProximity += new CollisionChecker.ProximityEventHandler(CollisionCheckerThread_OnInProximity);
            m_toolCompMap = new Dictionary<ToolWithMetaData, ToolCollCheckComponent>();
            m_partIdMap = new Dictionary<int, MachinePart>();
            // New checker, no objects yet; InitObjects and the target setup set these flags again.
            m_hasWorkpiece = m_hasFixture = false;
        }

        /// <summary>
        /// Fixtures are added first, using their kinematic meshes. Workpieces are re-added for
        /// whatever components m_workpieceIds already holds: on the first call these keys come from
        /// the previous setup, and after a reset they still hold the earlier registrations.
        /// </summary>
        private void InitObjects()
        {
            UpdateCollisionCheckerObjectsFixture(null);

            lock (m_collCheckLock)
            {
                // Copying the keys keeps the loop independent of the writes to m_workpieceIds
                // inside it.
                LatheComponents[] intitialWorkpieces = m_workpieceIds.Keys.ToArray();
                foreach (LatheComponents component in intitialWorkpieces)
                {
                    m_hasWorkpiece = true;
                    int id = m_collisionChecker.AddObject(SimulationData.Kinematics.Workpieces[component]);
                    m_workpieceIds[component] = id;
                    m_partIdMap[id] = MachinePart.Workpiece;
                    m_collisionChecker.EnableObject(id, GetWorkpiecesEnabled());
                }
            }
        }

        /// <summary>
        /// Each fixture is removed, if known, and added again with either its replacement mesh or
        /// its kinematic mesh. The new id takes the current fixture enable state, and callers must
        /// add tool pairs afterwards.
        /// </summary>
        private void UpdateCollisionCheckerObjectsFixture(Dictionary<LatheComponents, Meshf> meshReplacements)
        {
            InternalFlush();

            lock (m_collCheckLock)
            {
                foreach (var entry in SimulationData.Kinematics.Items)
                {
                    if (entry.IsFixture)
                    {
                        m_hasFixture = true;
                        Meshf fixtureMesh = null;

                        // With a null dictionary the call is skipped; a missing key leaves
                        // fixtureMesh null. Either way the kinematic mesh is used.
                        meshReplacements?.TryGetValue(entry.Comp, out fixtureMesh);

                        if (fixtureMesh == null)
                            fixtureMesh = entry.Mesh;

                        if (m_fixtureIds.ContainsKey(entry.Comp))
                        {
                            m_collisionChecker.RemoveObject(m_fixtureIds[entry.Comp]);
                        }

                        int id = m_collisionChecker.AddObject(fixtureMesh);
                        m_fixtureIds[entry.Comp] = id;
                        m_partIdMap[id] = MachinePart.Fixture;
                        m_collisionChecker.EnableObject(id, GetFixturesEnabled());
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the worker. A batch of object changes is applied in order under one lock; a
        /// check command records its position and flags, then runs the check. Any other command
        /// type throws, and Flush later reports that exception from the cache handed to this queue.
        /// </summary>
        private void CollisionCheckerThread_ProcessItem(object sender, CollisionCheckerCommand command)
        {
            BufferedObjectChangeCommand boc = command as BufferedObjectChangeCommand;
            if (boc != null)
            {
                lock (m_collCheckLock)
                {
                    foreach (var cmd in boc.commands)
                    {
                        m_collisionChecker.ObjectChanged(cmd.id, cmd.from, cmd.to);
                    }
                }
            }
            else
            {
                CallCollCheck cc = command as CallCollCheck;
                if (cc != null)
                {
                    lock (m_collCheckLock)
                    {
                        // These fields are set under the same lock as CheckCollision, so handlers
                        // raised during this check see this command's position and flags.
                        m_collisionSimulationPoition = cc.simulationPosition;
                        m_reportCollisions = cc.reportCollisions;
                        m_reportProximityAlerts = cc.reportProximityAlerts;

                        // CheckCollision receives false when collisions are to be reported and
                        // true otherwise.
                        if (m_reportCollisions)
                            m_collisionChecker.CheckCollision(false);
                        else
                            m_collisionChecker.CheckCollision(true);
                    }
                }
                else
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Both ids are turned into machine parts and sent, as a (first, second) pair, as a
        /// collision report for the position of the current check.
        /// </summary>
        private void CollisionCheckerThread_CollisionCheckFailed(CollisionInformation collisionInformation, uint depth)
        {
            if (m_reportCollisions)
            {
                var report = (m_partIdMap[collisionInformation.FirstId], m_partIdMap[collisionInformation.SecondId]);
                var collisionItem = new CollisionReportItem(report);
                FireReport(m_collisionSimulationPoition, collisionItem);
            }
        }

        private void CollisionCheckerThread_OnInProximity(CollisionProximityInformation collisionProximityInformation)
        {
            if (m_reportProximityAlerts)
            {
                var report = (m_partIdMap[collisionProximityInformation.FirstId], m_partIdMap[collisionProximityInformation.SecondId]);
                // The threshold is narrowed from double to float for the report item.
                var proximityReport = new ProximityAlertReportItem(report, (float)collisionProximityInformation.Threshold);
                FireReport(m_collisionSimulationPoition, proximityReport);
            }
        }

        private void InternalFlush()
        {
            // Make sure any items added since FinishedAllJobs was last signaled will also signal that it's completed all jobs
            m_collCheckThread.FinishedAllJobs.WaitOne();
        }

        /// <summary>
        /// Acts only when the tool differs by reference from the current one. It drains the queue,
        /// disables the old tool's objects, and, if the tool passes validation, reuses or builds
        /// its component. A tool that fails validation leaves no current tool, so no tool changes
        /// are queued.
        /// </summary>
        private void EnableNewToolCollisionCheck(ToolWithMetaData tool)
        {
            if (m_curCollCheckedTool == null || !ReferenceEquals(m_curCollCheckedTool.Tool, tool))
            {
                InternalFlush();

                if (m_curCollCheckedTool != null)
                {
                    DisableToolCollCheckComponent(m_curCollCheckedTool);
                    m_curCollCheckedTool = null;
                }

                TolerancesSet tolerances = SimulationData.Settings.Instance.Tolerances;
                if (ToolUtils.ValidateToolForCollisionChecker(tool.aTool, tolerances.CollisionCheckerToolProfileTolerance, (float)tolerances.CollisionTolerance))
                {
                    ToolCollCheckComponent comp;
                    if (!m_toolCompMap.TryGetValue(tool, out comp))
                    {
                        comp = new ToolCollCheckComponent(tool);
                        AddToolToCollisionChecking(comp);
                        m_toolCompMap.Add(tool, comp);
                    }

                    EnableToolCollCheckComponent(comp);
                    m_curCollCheckedTool = comp;
                }
            }
        }

        private void MoveToPosition(SimulationPosition simulationPosition, VerifyOperation operation, VerifyMove move, bool reportCollisions, bool reportProximityAlerts)
        {
            // Any move without a tool or MoveData disables the current tool, so its objects stop
            // taking part until a tool move follows.
            if (operation.Tool.HasValue && move.MoveData.HasValue)
            {
                ToolWithMetaData tool = operation.Tool.Value;

                if (tool.ToolInfo.IsAdditive)
                {
                    EnableNewAdditiveToolCollisionCheck(tool, move);
                }
                else
                {
                    EnableNewToolCollisionCheck(tool);
                }
            }
            else if (m_curCollCheckedTool != null)
            {
                InternalFlush();
                DisableToolCollCheckComponent(m_curCollCheckedTool);
                m_curCollCheckedTool = null;
            }

            // Reporting needs a previous checked position to move from. Within one operation, when
            // both moves have MoveData, the motion is split into interpolated steps; across
            // operations only the end position is checked.
            if (reportCollisions && !move.Flags.HasFlag(MoveFlags.NoCollisionChecking) && m_curCollisionCheckedSimulationPosition != null)
            {
                VerifyMove prevMove = GetMove(m_curCollisionCheckedSimulationPosition);
                IEnumerable<VerifyMove> interpolatedMoves;
                if ((simulationPosition.OperationIndex == m_curCollisionCheckedSimulationPosition.OperationIndex)
                    && prevMove.MoveData.HasValue && move.MoveData.HasValue)
                {
                    // Equal move indices tell the interpolator that both ends are the same move.
                    bool samePosition = simulationPosition.MoveIndex == m_curCollisionCheckedSimulationPosition.MoveIndex;
                    VerifyMoveInterpolator interpolator = new VerifyMoveInterpolator(prevMove, move, samePosition);

                    int numArcSegments = 1; // if arc segments are zero it means turn off interpolation
                    if (move.MoveData.Value.ArcData.HasValue)
                        numArcSegments = interpolator.GetNumArcSegments(SimulationParameters.GetArcInterpolationTolerance(), true);

                    // Example: an arc needing 8 segments yields 8 interpolated moves. A straight
                    // move uses one segment, and each yielded move queues one change batch and one
                    // check command.
                    interpolatedMoves = interpolator.GetInterpolatedMoves(numArcSegments);
                }
                else
                {
                    interpolatedMoves = new[] { move }; //cant interpolate so we just use the end position
                }

                foreach (VerifyMove interpMove in interpolatedMoves)
                {
                    // Each call advances the stored tool and machine transforms, so consecutive
                    // interpolated moves chain, each starting where the previous one ended.
                    List<ObjectPositionChange> posChanges = GetAllPositionChanges(operation, interpMove);

                    m_collCheckThread.EnqueueItem(new BufferedObjectChangeCommand(posChanges));
                    m_collCheckThread.EnqueueItem(new CallCollCheck(simulationPosition, reportCollisions, reportProximityAlerts));
                }
            }
            else
            {
                // No reprot collison but still check and move so user can stop at a collision
                var posibleCollisionChange = GetAllPositionChanges(operation, move);
                m_collCheckThread.EnqueueItem(new BufferedObjectChangeCommand(posibleCollisionChange));
                m_collCheckThread.EnqueueItem(new CallCollCheck(simulationPosition, false, false));
            }

            // Recorded after queuing, so the next call interpolates from this position even before
            // the worker has processed it.
            m_curCollisionCheckedSimulationPosition = simulationPosition;
        }

        /// <summary>
        /// Builds one change per tool object and per registered fixture or workpiece, taking the
        /// "from" side from the stored last transforms. Every call updates those stored transforms,
        /// so calls must follow the order in which the commands are queued.
        /// </summary>
        private List<ObjectPositionChange> GetAllPositionChanges(VerifyOperation operation, VerifyMove move)
        {
            List<ObjectPositionChange> changes = new List<ObjectPositionChange>();

            if (m_curCollCheckedTool != null)
            {
                TransformationMatrixManaged prevTransform = new TransformationMatrixManaged();

                // A null LastToolPosition marks a first placement since the tool was enabled. This
                // one test also decides how the wire holders and block drills start.
                bool existPrevPosition = m_curCollCheckedTool.LastToolPosition != null;

                TransformationMatrixManaged transform = nativeVerifyMoveFunctions.GetToolMatrix(move);

                if (!existPrevPosition)
                {
                    // A first placement moves from a default-constructed matrix. With between-move
                    // checking, a second change from the target to itself follows.
                    changes.Add(new ObjectPositionChange(m_curCollCheckedTool.ToolId, prevTransform, transform));

                    if (m_betweenMoveChecking)
                    {
                        changes.Add(new ObjectPositionChange(m_curCollCheckedTool.ToolId, transform, transform));
                    }
                }
                else
                {
                    changes.Add(new ObjectPositionChange(m_curCollCheckedTool.ToolId, m_curCollCheckedTool.LastToolPosition, transform));
                }

                m_curCollCheckedTool.LastToolPosition = transform;

                // Wire EDM tools also move an upper and a lower holder, and each keeps its own
                // last transform.
                if (m_curCollCheckedTool.Tool.Type == UBVSToolType.WedmControllerDefined)
                {
                    TransformationMatrixManaged wireTransformUpper = nativeVerifyMoveFunctions.GetWireHolderMatrix(move, true);
                    TransformationMatrixManaged wireTransformLower = nativeVerifyMoveFunctions.GetWireHolderMatrix(move, false);

                    if (!existPrevPosition)
                    {
                        changes.Add(new ObjectPositionChange(m_curCollCheckedTool.WireUpperHolderId, prevTransform, wireTransformUpper));
                        changes.Add(new ObjectPositionChange(m_curCollCheckedTool.WireLowerHolderId, prevTransform, wireTransformLower));

                        if (m_betweenMoveChecking)
                        {
                            changes.Add(new ObjectPositionChange(m_curCollCheckedTool.WireUpperHolderId, wireTransformUpper, wireTransformUpper));
                            changes.Add(new ObjectPositionChange(m_curCollCheckedTool.WireLowerHolderId, wireTransformLower, wireTransformLower));
                        }
                    }
                    else
                    {
                        changes.Add(new ObjectPositionChange(m_curCollCheckedTool.WireUpperHolderId, m_curCollCheckedTool.LastUpperWirePosition, wireTransformUpper));
                        changes.Add(new ObjectPositionChange(m_curCollCheckedTool.WireLowerHolderId, m_curCollCheckedTool.LastLowerWirePosition, wireTransformLower));
                    }

                    m_curCollCheckedTool.LastUpperWirePosition = wireTransformUpper;
                    m_curCollCheckedTool.LastLowerWirePosition = wireTransformLower;
                }

                // Each block drill, keyed as in BlockDrillTools, gets its own matrix and last
                // transform, stored in the dictionary created only for block-drill components.
                if (m_curCollCheckedTool.Tool.Type == UBVSToolType.BlockDrill)
                {
                    foreach (int key in m_curCollCheckedTool.Tool.BlockDrillTools.Keys)
                    {
                        TransformationMatrixManaged blockDrilTransform = nativeVerifyMoveFunctions.GetBlockDrillMatrix(move, operation.Tool.Value, key);

                        if (!existPrevPosition)
                        {
                            changes.Add(new ObjectPositionChange(m_curCollCheckedTool.BlockDrillIds[key], prevTransform, blockDrilTransform));
                            if (m_betweenMoveChecking)
                            {
                                changes.Add(new ObjectPositionChange(m_curCollCheckedTool.BlockDrillIds[key], blockDrilTransform, blockDrilTransform));
                            }
                        }
                        else
                        {
                            changes.Add(new ObjectPositionChange(m_curCollCheckedTool.BlockDrillIds[key], m_curCollCheckedTool.LastDrillPosition[key], blockDrilTransform));
                        }

                        m_curCollCheckedTool.LastDrillPosition[key] = blockDrilTransform;
                    }
                }
            }

            var machinePosition = move.MachinePosition;

            foreach (KinematicNode listItem in SimulationData.Kinematics.Items)
            {
                LatheComponents comp = listItem.Comp;

                // Stock items have no checker object and are skipped.
                if (listItem.IsStock)
                {
                    continue;
                }

                // Workpieces not registered, for example those invalid for the mesh type, are
                // skipped. Every remaining item is looked up in m_fixtureIds.
                if (listItem.IsWorkpiece && !m_workpieceIds.ContainsKey(listItem.Comp))
                {
                    continue;
                }

                int id = listItem.IsWorkpiece ? m_workpieceIds[listItem.Comp] : m_fixtureIds[listItem.Comp];
                // The first call after Create moves fixtures and workpieces from a
                // default-constructed matrix.
                TransformationMatrixManaged prevTransform = m_curMachinePosition != null ? m_curMachinePosition[comp] : new TransformationMatrixManaged() { };
                TransformationMatrixManaged transform = machinePosition[comp];
                changes.Add(new ObjectPositionChange(id, prevTransform, transform));
            }

            m_curMachinePosition = machinePosition;

            return changes;
        }

        /// <summary>
        /// Adds the workpiece object if it is missing, sets it to the workpiece enable state, and
        /// places it at once. It then pairs it with every cached tool and wire holder, so tools
        /// added earlier also check against it.
        /// </summary>
        private void EnableCollisionCheckingAgainstWorkpiece(LatheComponents compType)
        {
            InternalFlush();

            lock (m_collCheckLock)
            {
                m_hasWorkpiece = true;
                int id;
                if (!m_workpieceIds.ContainsKey(compType))
                {
                    id = m_collisionChecker.AddObject(SimulationData.Kinematics.Workpieces[compType]);
                    m_workpieceIds.Add(compType, id);
                    m_partIdMap[id] = MachinePart.Workpiece;
                }
                id = m_workpieceIds[compType];

                m_collisionChecker.EnableObject(id, GetWorkpiecesEnabled());

                // The queue has just been drained and the lock is held, so the workpiece is moved
                // straight to the machine transform of the last checked position instead of
                // through the queue.
                if (m_curCollisionCheckedSimulationPosition != null)
                {
                    TransformationMatrixManaged prevTransform = new TransformationMatrixManaged() { };
                    VerifyMove verifyMove = GetMove(m_curCollisionCheckedSimulationPosition);
                    TransformationMatrixManaged transform = verifyMove.MachinePosition[compType];
                    m_collisionChecker.ObjectChanged(id, prevTransform, transform);
                }

                double tolerance = SimulationParameters.GetProximityAlertTolerance();
                foreach (ToolCollCheckComponent toolComp in m_toolCompMap.Values)
                {
                    m_collisionChecker.AddCollisionPair(toolComp.ToolId, id, tolerance);
                    if (toolComp.Tool.Type == UBVSToolType.WedmControllerDefined)
                    {
                        m_collisionChecker.AddCollisionPair(toolComp.WireUpperHolderId, id, tolerance);
                        m_collisionChecker.AddCollisionPair(toolComp.WireLowerHolderId, id, tolerance);
                    }
                }
            }
        }

        /// <summary>
        /// The lower wire holder takes part only when the tool uses it; block drills enable every
        /// drill object.
        /// </summary>
        private void EnableToolCollCheckComponent(ToolCollCheckComponent tool)
        {
            lock (m_collCheckLock)
            {
                m_collisionChecker.EnableObject(tool.ToolId, true);
                if (tool.Tool.Type == UBVSToolType.WedmControllerDefined)
                {
                    m_collisionChecker.EnableObject(tool.WireUpperHolderId, true);
                    m_collisionChecker.EnableObject(tool.WireLowerHolderId, tool.Tool.UseWireLowerHolder);
                }
                if (tool.Tool.Type == UBVSToolType.BlockDrill)
                {
                    foreach (int key in tool.BlockDrillIds.Values)
                        m_collisionChecker.EnableObject(key, true);
                }
            }
        }

        private void DisableToolCollCheckComponent(ToolCollCheckComponent tool)
        {
            // Clearing the last transforms makes the next enable start with a first placement. The
            // drill transforms are not cleared, but the null LastToolPosition already selects the
            // first-placement branch for the drills.
            tool.LastToolPosition = null;
            tool.LastUpperWirePosition = null;
            tool.LastLowerWirePosition = null;

            lock (m_collCheckLock)
            {
                m_collisionChecker.EnableObject(tool.ToolId, false);
                if (tool.Tool.Type == UBVSToolType.WedmControllerDefined)
                {
                    m_collisionChecker.EnableObject(tool.WireUpperHolderId, false);
                    m_collisionChecker.EnableObject(tool.WireLowerHolderId, false);
                }
                if (tool.Tool.Type == UBVSToolType.BlockDrill)
                {
                    foreach (int key in tool.BlockDrillIds.Values)
                        m_collisionChecker.EnableObject(key, false);
                }
            }
        }

        /// <summary>
        /// Wire EDM tools register the wire, passing WireDiameter as the profile tolerance, and two
        /// objects from the same holder tool. Block drills register the holder as ToolId plus one
        /// object per drill key. All other tools register one object.
        /// </summary>
        private void AddToolToCollisionChecking(ToolCollCheckComponent tool)
        {
            if (tool.Tool.Type == UBVSToolType.WedmControllerDefined)
            {
                tool.ToolId = AddToolToCollisionChecking(tool.Tool.aTool, tool.Tool.WireDiameter);
                tool.WireUpperHolderId = AddToolToCollisionChecking(tool.Tool.HolderTool, SimulationParameters.GetCollisionCheckerHolderToolProfileTolerance());
                tool.WireLowerHolderId = AddToolToCollisionChecking(tool.Tool.HolderTool, SimulationParameters.GetCollisionCheckerHolderToolProfileTolerance());
            }
            else if (tool.Tool.Type == UBVSToolType.BlockDrill)
            {
                tool.ToolId = AddToolToCollisionChecking(tool.Tool.BlockDrillHolder, SimulationParameters.GetCollisionCheckerToolProfileTolerance());
                foreach (var drill in tool.Tool.BlockDrillTools)
                {
                    tool.BlockDrillIds.Add(drill.Key, AddToolToCollisionChecking(drill.Value.Tool, SimulationParameters.GetCollisionCheckerToolProfileTolerance()));
                }
            }
            else
            {
                tool.ToolId = AddToolToCollisionChecking(tool.Tool.aTool, SimulationParameters.GetCollisionCheckerToolProfileTolerance());
            }
        }

        /// <summary>
        /// The new tool object is paired only with the fixtures and workpieces registered at this
        /// moment.
        /// </summary>
        private int AddToolToCollisionChecking(Tool tool, double profileTolerance)
        {
            lock (m_collCheckLock)
            {
                int id = m_collisionChecker.AddObject(tool, profileTolerance);

                m_partIdMap[id] = MachinePart.Tool;

                AddToolCollisionPairs(id);

                return id;
            }
        }

        /// <summary>
        /// Reads the proximity tolerance on each call and pairs the id with every fixture id and
        /// every workpiece id.
        /// </summary>
        private void AddToolCollisionPairs(int id)
        {
            lock (m_collCheckLock)
            {
                double tolerance = SimulationParameters.GetProximityAlertTolerance();
                foreach (int fixtureId in m_fixtureIds.Values1)
                {
                    m_collisionChecker.AddCollisionPair(id, fixtureId, tolerance);
                }
                foreach (int workpieceId in m_workpieceIds.Values)
                {
                    m_collisionChecker.AddCollisionPair(id, workpieceId, tolerance);
                }
            }
        }

        /// <summary>
        /// CenterPoint is skipped because InternalNextStep sets its state for each move. When
        /// called from the constructor, only the flag changes.
        /// </summary>
        private void SetFixturesEnabled(bool enabled)
        {
            if (enabled != m_enableToolAgainstFixture)
            {
                m_enableToolAgainstFixture = enabled;

                if (m_collisionChecker != null)
                    InternalFlush();

                lock(m_collCheckLock)
                {
                    if (m_collisionChecker != null)
                    {
                        foreach (var entry in SimulationData.Kinematics.Items)
                        {
                            if (entry.IsFixture)
                            {
                                if(entry.Comp != LatheComponents.CenterPoint)
                                    m_collisionChecker.EnableObject(m_fixtureIds[entry.Comp], enabled);
                            }
                        }
                    }
                }
            }
        }

        private bool GetFixturesEnabled()
        {
            return m_enableToolAgainstFixture;
        }

        /// <summary>
        /// Updates every registered workpiece object; workpieces added later take the flag through
        /// GetWorkpiecesEnabled.
        /// </summary>
        private void SetWorkpiecesEnabled(bool enabled)
        {
            if (enabled != m_enableToolAgainstWorkpiece)
            {
                m_enableToolAgainstWorkpiece = enabled;

                if (m_collisionChecker != null)
                    InternalFlush();

                lock(m_collCheckLock)
                {
                    if (m_collisionChecker != null)
                    {
                        foreach (var entry in m_workpieceIds.Values)
                        {
                            m_collisionChecker.EnableObject(entry, enabled);
                        }
                    }
                }
            }
        }

        private bool GetWorkpiecesEnabled()
        {
            return m_enableToolAgainstWorkpiece;
        }

        /// <summary>
        /// Indexes the operation list directly, so the position must carry a valid OperationIndex.
        /// </summary>
        protected VerifyOperation GetOperation(SimulationPosition simulationPosition)
        {
            return SimulationData.VerifyOperations[simulationPosition.OperationIndex];
        }

        protected VerifyMove GetMove(SimulationPosition simulationPosition)
        {
            return VerifyMoveUtil.GetMove(SimulationData.VerifyOperations, simulationPosition);
        }

        /// <summary>
        /// Additive tools keep two meshes, one with and one without the non-cutting geometry, and
        /// rapid moves use the one without it. When the same tool changes mode, its component is
        /// kept and its ToolId is switched; the component is rebuilt only if the mesh for that mode
        /// was never created.
        /// </summary>
        private void EnableNewAdditiveToolCollisionCheck(ToolWithMetaData tool, VerifyMove move)
        {
            bool disableNonCuttingPart = move.Flags.HasFlag(MoveFlags.Rapid);

            // Example: the current tool holds Some(false) and the next move is rapid. This stores
            // Some(true) and returns true, which forces the switch below even though the tool is
            // unchanged.
            bool sameToolDifferentPartsActive = UpdateCurrentToolState(disableNonCuttingPart);

            if ((m_curCollCheckedTool == null || !ReferenceEquals(m_curCollCheckedTool.Tool, tool)) || sameToolDifferentPartsActive)
            {
                m_collisionChecker.ForceStaticModeForPairsWithoutTools = false;

                InternalFlush();

                // On a mode change the component stays current while its old objects are disabled;
                // for a different tool, the current one is cleared.
                DisableCurrentToolCollisionCheck(sameToolDifferentPartsActive);

                TolerancesSet tolerances = SimulationData.Settings.Instance.Tolerances;
                if (ToolUtils.ValidateToolForCollisionChecker(tool.aTool, tolerances.CollisionCheckerToolProfileTolerance, (float)tolerances.CollisionTolerance))
                {
                    var comp = GetOrCreateToolComponent(tool, disableNonCuttingPart, sameToolDifferentPartsActive);
                    EnableToolCollCheckComponent(comp);
                    m_curCollCheckedTool = comp;
                }
            }
        }

        /// <summary>
        /// Returns true only when the current component already holds a mode and that mode differs
        /// from the requested one; in that case it also stores the new mode. A component with no
        /// stored mode never triggers a switch.
        /// </summary>
        private bool UpdateCurrentToolState(bool disableNonCuttingPart)
        {
            if (m_curCollCheckedTool != null)
            {
                if (m_curCollCheckedTool.DisableNonCuttingPart.HasValue && m_curCollCheckedTool.DisableNonCuttingPart.Value != disableNonCuttingPart)
                {
                    m_curCollCheckedTool.DisableNonCuttingPart = Optional.Some(disableNonCuttingPart);
                    return true;
                }
            }
            return false;
        }

        private void DisableCurrentToolCollisionCheck(bool sameToolDifferentPartsActive)
        {
            if (m_curCollCheckedTool != null)
            {
                DisableToolCollCheckComponent(m_curCollCheckedTool);
                if (!sameToolDifferentPartsActive)
                {
                    m_curCollCheckedTool = null;
                }
            }
        }

        /// <summary>
        /// A cached component is returned unchanged unless the mode changed. Otherwise the
        /// component reuses the id built earlier for that mode, or has a new mesh object added and
        /// is stored in the cache.
        /// </summary>
        private ToolCollCheckComponent GetOrCreateToolComponent(ToolWithMetaData tool, bool disableNonCuttingPart, bool sameToolDifferentPartsActive)
        {
            ToolCollCheckComponent comp;
            if (!m_toolCompMap.TryGetValue(tool, out comp) || sameToolDifferentPartsActive)
            {
                bool addToCollisionChecking = true;

                if (comp != null)
                {
                    addToCollisionChecking = UpdateComponentToolId(comp, disableNonCuttingPart);
                    comp.DisableNonCuttingPart = Optional.Some(disableNonCuttingPart);
                }
                if (addToCollisionChecking)
                {
                    comp = CreateOrUpdateComponent(tool, disableNonCuttingPart, comp);
                }
            }

            return comp;
        }

        /// <summary>
        /// True means no object exists yet for the requested mode. For example, the first rapid
        /// move after cutting finds no disabled-part id, so a new mesh is built; later rapid moves
        /// reuse it.
        /// </summary>
        private bool UpdateComponentToolId(ToolCollCheckComponent component, bool disableNonCuttingPart)
        {
            if (component.DisableNonCuttingPart.HasValue)
            {
                if (disableNonCuttingPart && component.AdditiveToolDisabledNonCuttingPartId.HasValue)
                {
                    component.ToolId = component.AdditiveToolDisabledNonCuttingPartId.Value;
                    return false;
                }
                else if (!disableNonCuttingPart && component.AdditiveToolWithNonCuttingPartId.HasValue)
                {
                    component.ToolId = component.AdditiveToolWithNonCuttingPartId.Value;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A new component starts with the requested mode. In every case a new mesh object is
        /// added, and the component enters the map only if the tool is not cached yet.
        /// </summary>
        private ToolCollCheckComponent CreateOrUpdateComponent(ToolWithMetaData tool, bool disableNonCuttingPart, ToolCollCheckComponent component)
        {
            if (component == null)
            {
                component = new ToolCollCheckComponent(tool) { DisableNonCuttingPart = Optional.Some(disableNonCuttingPart) };
            }

            AddAdditiveToolToCollisionChecking(component);
            if (!m_toolCompMap.ContainsKey(tool))
            {
                m_toolCompMap.Add(tool, component);
            }
            return component;
        }

        /// <summary>
        /// The mesh is built at the collision tolerance. Its id goes into the slot that matches the
        /// mode, and a component without a stored mode is treated as keeping its non-cutting part.
        /// </summary>
        private void AddAdditiveToolToCollisionChecking(ToolCollCheckComponent tool)
        {
            ToolMeshType meshType = ToolMeshType.AllAdditive;
            if (tool.DisableNonCuttingPart.HasValue && tool.DisableNonCuttingPart.Value)
            {
                meshType = ToolMeshType.NoNonCuttingGeometry;
            }

            Meshf toolMesh = new Meshf(MeshHelper.CreateToolMeshF(tool.Tool.aTool, SimulationParameters.GetCollisionTolerance(), meshType));

            tool.ToolId = AddToolToCollisionChecking(toolMesh);
            if (tool.DisableNonCuttingPart.HasValue && tool.DisableNonCuttingPart.Value)
            {
                tool.AdditiveToolDisabledNonCuttingPartId = Optional.Some(tool.ToolId);
            }
            else
            {
                tool.AdditiveToolWithNonCuttingPartId = Optional.Some(tool.ToolId);
            }
        }

        /// <summary>
        /// Same registration as for profile tools, but from a prepared mesh: the object is recorded
        /// as a tool and paired with the current fixtures and workpieces.
        /// </summary>
        private int AddToolToCollisionChecking(Meshf toolMesh)
        {
            lock (m_collCheckLock)
            {
                int id = m_collisionChecker.AddObject(toolMesh);

                m_partIdMap[id] = MachinePart.Tool;

                AddToolCollisionPairs(id);

                return id;
            }
        }

        /// <summary>
        /// Common base for queued work; the worker tells the two kinds apart by type.
        /// </summary>
        private class CollisionCheckerCommand
        {
            public CollisionCheckerCommand()
            {
            }
        }

        /// <summary>
        /// One object's move from one transform to another, passed unchanged to ObjectChanged.
        /// </summary>
        private class ObjectPositionChange
        {
            public readonly int id;
            public readonly TransformationMatrixManaged from;
            public readonly TransformationMatrixManaged to;

            public ObjectPositionChange(int id, TransformationMatrixManaged from, TransformationMatrixManaged to)
            {
                this.id = id;
                this.from = from;
                this.to = to;
            }
        }

        /// <summary>
        /// Holds a whole move's changes, so the worker applies them together before the following
        /// check command.
        /// </summary>
        private class BufferedObjectChangeCommand : CollisionCheckerCommand
        {
            public readonly List<ObjectPositionChange> commands;

            public BufferedObjectChangeCommand(List<ObjectPositionChange> commands)
            {
                this.commands = commands;
            }
        }

        /// <summary>
        /// Asks the worker to run a check and says which report kinds that check may raise.
        /// </summary>
        private class CallCollCheck : CollisionCheckerCommand
        {
            public readonly SimulationPosition simulationPosition;
            public readonly bool reportCollisions;
            public readonly bool reportProximityAlerts;

            public CallCollCheck(SimulationPosition simulationPosition, bool reportCollisions, bool reportProximityAlerts)
            {
                this.simulationPosition = simulationPosition;
                this.reportCollisions = reportCollisions;
                this.reportProximityAlerts = reportProximityAlerts;
            }
        }

        /// <summary>
        /// Holds the checker ids and last transforms of all objects belonging to one tool, so
        /// enabling, disabling and moving treat them as a unit.
        /// </summary>
        private class ToolCollCheckComponent
        {
            public readonly ToolWithMetaData Tool;
            public TransformationMatrixManaged LastToolPosition = null;
            public TransformationMatrixManaged LastUpperWirePosition = null;
            public TransformationMatrixManaged LastLowerWirePosition = null;
            /// <summary>
            /// Created only for block-drill tools and null for all others.
            /// </summary>
            public Dictionary<int, TransformationMatrixManaged> LastDrillPosition = null;
            public int ToolId;
            /// <summary>
            /// One id for each additive mode. ToolId points at whichever of the two is in use.
            /// </summary>
            public Optional<int> AdditiveToolDisabledNonCuttingPartId;
            public Optional<int> AdditiveToolWithNonCuttingPartId;
            public int WireUpperHolderId;
            public int WireLowerHolderId;
            public Dictionary<int, int> BlockDrillIds;
            /// <summary>
            /// Holds a value only for additive tools; None means the mode has never been set.
            /// </summary>
            public Optional<bool> DisableNonCuttingPart;

            public ToolCollCheckComponent(ToolWithMetaData tool)
            {
                Tool = tool;
                BlockDrillIds = new Dictionary<int, int>();
                if (tool.Type == UBVSToolType.BlockDrill)
                    LastDrillPosition = new Dictionary<int, TransformationMatrixManaged>();
            }
        }
    }
}
