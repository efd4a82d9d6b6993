using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Base of all simulations. The public steps (NextStep, JumpTo, ResetSimulation,
    /// InitializeSimulation, InitializeTargets, RecreateEngine) take the simulation lock and call
    /// the Internal* methods the subclasses implement. The position reached furthest by stepping
    /// is the maximum position: stocks hold the state of that position, and positions before it
    /// are shown from captured triangulation frames.
    /// </summary>
    public abstract class Simulation : SimStreamRefineNotifier, ISimulation, IDisposable
    {
        private readonly object m_simulationLock = new object();
        private readonly object m_reportLock = new object();
        private IReadOnlyList<Stock> m_stocks = new Stock[0];
        private SimulationPosition m_currentPosition;
        private SimulationPosition m_maxSimulationPosition;
        private List<ReportItem> m_pendingReports = new List<ReportItem>();
        private readonly Queue<int> m_capturedSteps = new Queue<int>();
        private readonly QueueDispatcher m_ownDispatcher;

        protected bool useGPUSimulation;
        protected bool canUseGPUSimulation;
        protected readonly Stopwatch renderSimWatch = new Stopwatch();

        protected Simulation(DataProvider simData,
            IMoveLengthCalculator<IOperation<IMove>, IMove> moveLengthCalculator,
            ISimStreamParameterAdapter simParams,
            IExpensiveComputationHandler expCompHandler,
            SimulationType simType)
        {
            SimulationData = simData;
            MoveLengthCalculator = moveLengthCalculator;
            SimulationParameters = simParams;
            ExpensiveComputationHandler = expCompHandler;
            SimType = simType;
            IsAutoStartEnabled = simParams.IsEnabledAutoStart();
            m_ownDispatcher = new QueueDispatcher(GetType().Name, ExceptionHandler.GlobalInstance);
            SimulationThreadDispatcher = m_ownDispatcher;
        }

        ~Simulation()
        {
            Dispose(false);
        }

        public event EventHandler Initialized;
        public event EventHandler TargetsInitialized;
        public event EventHandler<ReportEventArgs> Report;
        public event EventHandler<EventArgs> ResetReport;
        public event EventHandler<GenericEventArgs> SignalEvent;
        public event EventHandler BeforeResetSimulation;
        public event EventHandler AfterResetSimulation;

        /// <summary>
        /// Raised by InvalidateNodeDisplayAttributes, so the display attributes of the node are
        /// applied again.
        /// </summary>
        public event EventHandler<NodeIdEventArgs> NodeDisplayAttributesInvalidated;

        public SimulationType SimType { get; }

        public DataProvider SimulationData { get; }

        public ISimStreamParameterAdapter SimulationParameters { get; }

        public IMoveLengthCalculator<IOperation<IMove>, IMove> MoveLengthCalculator { get; }

        public IOperationList<IOperation<IMove>, IMove> Operations => MoveLengthCalculator.Settings.OperationList;

        public IExpensiveComputationHandler ExpensiveComputationHandler { get; }

        /// <summary>
        /// A queue dispatcher of the simulation's own unless another one is set.
        /// </summary>
        public IDispatcher SimulationThreadDispatcher { get; set; }

        public bool IsAutoStartEnabled { get; set; }

        public bool ForceStockAndWorkpieceReset { protected get; set; }

        /// <summary>
        /// True from the end of InitializeSimulation until RecreateEngine.
        /// </summary>
        public bool IsInitialized { get; private set; }

        public object SavingStockLock { get; } = new object();

        public SimulationPosition CurrentPosition => m_currentPosition;

        /// <summary>
        /// True when the current position is the furthest one simulated, so the stocks hold the
        /// state of the current position.
        /// </summary>
        public bool IsAtMaxStep
        {
            get
            {
                SimulationPosition current = m_currentPosition;
                return current != null && current.Equals(m_maxSimulationPosition);
            }
        }

        public IEnumerable<Stock> Stocks => m_stocks;

        protected IEnumerable<StockId> StockIds => m_stocks.Select(x => x.Id);

        /// <summary>
        /// Whether the user's setting decides if the pair is collision checked.
        /// </summary>
        protected virtual bool IsToolAgainstStockAdjustable => true;
        protected virtual bool IsToolAgainstWorkpieceAdjustable => true;
        protected virtual bool IsToolAgainstFixtureAdjustable => true;
        protected virtual bool IsStockAgainstFixtureAdjustable => true;

        public object GetSimulationLock()
        {
            return m_simulationLock;
        }

        /// <summary>
        /// Returns null when no stock has the id.
        /// </summary>
        public Stock GetStock(StockId stockId)
        {
            TryGetStock(stockId, out Stock stock);
            return stock;
        }

        public bool TryGetStock(StockId stockId, out Stock stock)
        {
            stock = m_stocks.FirstOrDefault(x => x.Id == stockId);
            return stock != null;
        }

        /// <summary>
        /// The simulation type and the settings that are fixed when a simulation is created.
        /// </summary>
        public string GetCategory()
        {
            return SimType + ";CollisionCheckingBetweenMoves=" + SimulationParameters.IsCollisionCheckingBetweenMovesEnabled();
        }

        /// <summary>
        /// 0 asks for no triangulation, 1 for high quality and 2 for the faster one. Captured frames
        /// use the replay capture quality of the settings.
        /// </summary>
        public int GetTriangulationQuality(TriangulationFrameCacheMode mode)
        {
            switch (mode)
            {
                case TriangulationFrameCacheMode.Capture:
                    return SimulationData.Settings.Instance.VerifySettings.ReplayCaptureQuality;
                case TriangulationFrameCacheMode.Replay:
                    return 0;
                default:
                    return 1;
            }
        }

        public void InitializeSimulation(bool doNotUseGPU)
        {
            lock (m_simulationLock)
            {
                List<Stock> stocks = InternalInitializeSimulation(doNotUseGPU).ToList();
                m_stocks = stocks;
                SetPositions(null);
                // Set before the stocks initialize, since they load their meshes only into an
                // initialized simulation.
                IsInitialized = true;
                foreach (Stock stock in stocks)
                {
                    stock.Initialize();
                }
            }

            Initialized?.Invoke(this, EventArgs.Empty);
        }

        public void InitializeTargets()
        {
            lock (m_simulationLock)
            {
                InternalInitializeTargets();
            }

            TargetsInitialized?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The simulation has to be initialized again afterwards.
        /// </summary>
        public void RecreateEngine()
        {
            lock (m_simulationLock)
            {
                InternalRecreateEngine();
                IsInitialized = false;
                SetPositions(null);
            }
        }

        /// <summary>
        /// Simulates the move from the current position to nextPosition. The result carries the
        /// reports fired since the previous step, including those of the flush.
        /// </summary>
        public SimulationStepResult NextStep(SimulationPosition nextPosition, bool forceFlush)
        {
            Optional<Vectorf> previousToolTipPos;
            Optional<Vectorf> toolTipPos;

            lock (m_simulationLock)
            {
                InternalNextStep(m_currentPosition, nextPosition, out previousToolTipPos, out toolTipPos);

                m_currentPosition = nextPosition;
                if (m_maxSimulationPosition == null || nextPosition > m_maxSimulationPosition)
                {
                    m_maxSimulationPosition = nextPosition;
                }

                if (forceFlush)
                {
                    Flush();
                }
            }

            List<ReportItem> reports;
            lock (m_reportLock)
            {
                reports = m_pendingReports;
                m_pendingReports = new List<ReportItem>();
            }

            var collisionPairs = new SimpleSortedList<(MachinePart part1, MachinePart part2)>();
            foreach (CollisionReportItem collision in reports.OfType<CollisionReportItem>())
            {
                collisionPairs.Add(collision.Parts);
            }

            IOperation<IMove> operation = Operations[nextPosition.OperationIndex];
            return new SimulationStepResult(operation, operation[nextPosition.MoveIndex],
                collisionPairs.Count > 0,
                reports.OfType<ProximityAlertReportItem>().Any(),
                reports.OfType<AxisOverrunReportItem>().Any(),
                reports.OfType<ToolOrientationReportItem>().Any(),
                collisionPairs, toolTipPos, previousToolTipPos);
        }

        /// <summary>
        /// Moves to the position without simulating the moves in between. A position behind the
        /// maximum is shown from the captured frames when the stocks are triangulated.
        /// </summary>
        public void JumpTo(SimulationPosition position)
        {
            lock (m_simulationLock)
            {
                InternalJumpTo(m_currentPosition, position);

                m_currentPosition = position;
                if (m_maxSimulationPosition == null || position > m_maxSimulationPosition)
                {
                    m_maxSimulationPosition = position;
                }
            }
        }

        /// <summary>
        /// Goes back before the first move; the result has no operation and no move.
        /// </summary>
        public SimulationStepResult ResetSimulation()
        {
            BeforeResetSimulation?.Invoke(this, EventArgs.Empty);

            lock (m_simulationLock)
            {
                InternalResetSimulation();
                SetPositions(null);
            }

            lock (m_reportLock)
            {
                m_pendingReports = new List<ReportItem>();
            }

            ResetReport?.Invoke(this, EventArgs.Empty);
            AfterResetSimulation?.Invoke(this, EventArgs.Empty);

            return new SimulationStepResult(null, null, false, false, false, false,
                new SimpleSortedList<(MachinePart part1, MachinePart part2)>(), Optional.None<Vectorf>(), Optional.None<Vectorf>());
        }

        /// <summary>
        /// Used when a bookmark is applied: the stocks then hold the state of this position.
        /// </summary>
        public void SetMaxSimulationPosition(SimulationPosition simulationPosition)
        {
            lock (m_simulationLock)
            {
                m_maxSimulationPosition = simulationPosition;
            }
        }

        public void DeleteCapturedFramesAfter(int stepIdx)
        {
            lock (m_simulationLock)
            {
                foreach (Stock stock in m_stocks)
                {
                    stock.DeleteCapturedFramesAfter(stepIdx);
                }

                int[] kept = m_capturedSteps.Where(x => x <= stepIdx).ToArray();
                m_capturedSteps.Clear();
                foreach (int step in kept)
                {
                    m_capturedSteps.Enqueue(step);
                }
            }
        }

        public virtual void Flush()
        {
        }

        public virtual void OnSimulationStarting()
        {
        }

        public virtual void OnSimulationStopped()
        {
        }

        public virtual bool IsAffectedByChangedSettings(SettingsCategoryFlags flags)
        {
            return false;
        }

        public void Triangulate()
        {
            using (ExpensiveComputationHandler.EnterExpensiveArea(false))
            {
                TriangulateStocks();
            }
        }

        public void TriangulateAsNonExpensiveJob()
        {
            TriangulateStocks();
        }

        public void FireSignalEvent(string message)
        {
            SignalEvent?.Invoke(this, new GenericEventArgs(message));
        }

        public void InvalidateNodeDisplayAttributes(string nodeId)
        {
            NodeDisplayAttributesInvalidated?.Invoke(this, new NodeIdEventArgs(nodeId));
        }

        public abstract bool SetUseGPUSimulationFlag(bool flag, bool gpuOnly);

        public abstract BoundingBoxf GetBoundingBox(SimulationBoundingBoxType bboxType);

        public abstract void UpdateWorkpieceMesh();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_ownDispatcher.Dispose();
            }
        }

        /// <summary>
        /// May be called from any thread. The report is kept for the result of the next step.
        /// </summary>
        protected void FireReport(SimulationPosition position, ReportItem reportItem)
        {
            lock (m_reportLock)
            {
                m_pendingReports.Add(reportItem);
            }

            Report?.Invoke(this, new ReportEventArgs(position, reportItem));
        }

        /// <summary>
        /// Creates the engine's objects for the session and returns the stocks.
        /// </summary>
        protected abstract IEnumerable<Stock> InternalInitializeSimulation(bool doNotUseGPU);

        protected virtual void InternalInitializeTargets()
        {
            foreach (Stock stock in m_stocks)
            {
                stock.InitializeTarget();
            }
        }

        protected abstract void InternalRecreateEngine();

        protected abstract void InternalResetSimulation();

        /// <summary>
        /// currentPos is null on the first step after initialization or reset.
        /// </summary>
        protected abstract void InternalNextStep(SimulationPosition currentPos, SimulationPosition nextPos,
            out Optional<Vectorf> previousToolTipPos, out Optional<Vectorf> toolTipPos);

        protected abstract void InternalJumpTo(SimulationPosition currentPos, SimulationPosition newPosition);

        /// <summary>
        /// At the maximum position the stocks capture their frame, so later jumps back can show it;
        /// behind it they show the captured frame. At most GetTriangulationCaptureLimit frames are
        /// kept, and a limit of 0 turns capturing off.
        /// </summary>
        private void TriangulateStocks()
        {
            lock (m_simulationLock)
            {
                if (UbvsIniParams.ShowDebugUi)
                {
                    renderSimWatch.Start();
                }

                SimulationPosition position = m_currentPosition;
                int captureLimit = SimulationParameters.GetTriangulationCaptureLimit();
                bool replay = position != null && captureLimit > 0 && position < m_maxSimulationPosition;
                bool capture = position != null && captureLimit > 0 && !replay;

                foreach (Stock stock in m_stocks)
                {
                    if (replay)
                    {
                        stock.GoToCachedTriangulationFrame(position.Index);
                    }
                    else if (capture)
                    {
                        stock.Capture(position.Index);
                    }
                    else
                    {
                        stock.Triangulate();
                    }
                }

                if (capture && !m_capturedSteps.Contains(position.Index))
                {
                    m_capturedSteps.Enqueue(position.Index);
                    if (m_capturedSteps.Count > captureLimit)
                    {
                        m_capturedSteps.Dequeue();
                        foreach (Stock stock in m_stocks)
                        {
                            stock.DeleteCapturedFramesBefore(m_capturedSteps.Peek());
                        }
                    }
                }

                if (UbvsIniParams.ShowDebugUi)
                {
                    renderSimWatch.Stop();
                }
            }
        }

        private void SetPositions(SimulationPosition position)
        {
            m_currentPosition = position;
            m_maxSimulationPosition = position;
            m_capturedSteps.Clear();
        }
    }
}
