/*
 * Computes, for every segment of every move in a stream of machining operations, a length used to
 * pace playback, together with running totals of length and duration, by driving a kinematic
 * simulator and watching how far tracked machine nodes travel. Walk keeps one
 * RelevantMovementValues entry per tracked simulator node id: tool, tailstock, fixture and
 * bar-feed carriers are measured by the distance between positions, and rotation axes by the
 * change in angle. The walker runs SetUpAsync once to build the simulator and take starting
 * positions, then for each operation OperationBeginAsync, ProcessMoveAsync per move and
 * OperationCompleteAsync, and finally Complete, Cancel or Exception to settle the awaited results.
 * The first segment of each operation only re-baselines the entries, and every later segment
 * compares against the positions left by the segment before it. Per-move and per-operation results
 * go into result tables keyed by operation and move index.
 */
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix
{
    /// <summary>
    /// Walker that owns its settings type and creates a Walk for each run; the Start overload below
    /// is the way to supply the machine model and the length limits.
    /// </summary>
    public class MachineMoveLengthCalculator : TypedAsyncOperationWalker<MachineOperation, MachineMove, MachineMoveLengthCalculator.MySettings, MachineMoveLengthCalculator.Walk, IMoveLengthCalculatorData>, IMachineMoveLengthCalculator, IMoveLengthCalculator<MachineOperation, MachineMove>
    {
        /// <summary>
        /// Tolerance shared by two checks: squared displacements up to this value count as no
        /// movement, and angle-derived lengths below it are replaced by a fallback.
        /// </summary>
        public const float MW_MATH_TOL_FLOAT = 1e-6f;

        public MachineMoveLengthCalculator(MySettings settings) : base(settings) { }

        protected override Walk CreateTypedWalk(MySettings settings)
            => new Walk(settings);

        /// <summary>
        /// The base class's Start receives a callback that copies these four values into
        /// MySettings, and Walk reads them from there during setup and during every segment.
        /// </summary>
        public void Start(Streaming.Model.MachineTree.MachineTree machineTree, bool iofFlavour, float maxMoveLength, float maxMoveAngle)
        {
            Start(new Action<MySettings>(x =>
            {
                x.MachineTree = machineTree;
                x.IofFlavour = iofFlavour;
                x.MaxMoveLength = maxMoveLength;
                x.MaxMoveAngle = maxMoveAngle;
            }));
        }

        /// <summary>
        /// Settings for one run: the operation list, exception handler and engine accessor come in
        /// through the constructor, and the four mutable properties are filled by the Start
        /// callback.
        /// </summary>
        public class MySettings : OperationWalkerSettings<MachineOperation, MachineMove>
        {
            public MySettings(IOperationList<MachineOperation, MachineMove> operationList, IExceptionHandler exceptionHandler, Simulations.INativeEngineAccessor nativeEngineAccessor)
                : base(operationList, exceptionHandler, 0)
            {
                NativeEngineAccessor = nativeEngineAccessor;
            }

            /// <summary>
            /// Machine model that CreateEngine loads into a new simulator during SetUpAsync.
            /// </summary>
            public Streaming.Model.MachineTree.MachineTree MachineTree { get; set; }
            /// <summary>
            /// When true, only tools whose name contains "fake" are tracked as full tool positions,
            /// first fixture moves are not re-baselined, and a segment with no detected movement
            /// falls back to a tenth of MaxMoveLength instead of a tiny value.
            /// </summary>
            public bool IofFlavour { get; set; }
            /// <summary>
            /// Copied into the simulator options, and also the scale that turns angle changes into
            /// lengths and the base of both tenth-of-maximum fallbacks.
            /// </summary>
            public float MaxMoveLength { get; set; }
            /// <summary>
            /// Angle that counts as one MaxMoveLength when an angle change is converted to a
            /// length; it is also copied into the simulator options.
            /// </summary>
            public float MaxMoveAngle { get; set; }
            /// <summary>
            /// Sets axis values on the simulator for each segment; it is fixed at construction,
            /// unlike the properties filled by Start.
            /// </summary>
            public Simulations.INativeEngineAccessor NativeEngineAccessor { get; }
        }

        /// <summary>
        /// State for a single pass over the operations; all fields are reset or created in
        /// SetUpAsync and OperationBeginAsync, so one instance must not serve two passes at the
        /// same time.
        /// </summary>
        public class Walk : MoveLengthCalculatorWalk<MachineOperation, MachineMove>
        {
            /// <summary>
            /// Created in CreateEngine and disposed in TearDown, so it only exists between
            /// SetUpAsync and TearDown.
            /// </summary>
            private CNCSim.Simulator simulator;
            /// <summary>
            /// Looks up machine nodes by name and converts segment axis values for the simulator;
            /// it is built on top of the simulator and disposed before it.
            /// </summary>
            private Simulations.NodeCache nodeCache;
            /// <summary>
            /// Mounts made in the current operation, kept so OperationCompleteAsync can undo
            /// exactly those mounts and then empty the list.
            /// </summary>
            private readonly List<Simulations.MountInfo> mountInfos = new List<Simulations.MountInfo>();
            /// <summary>
            /// Keyed by simulator node id: a translation axis carrying a tool or tailstock, a
            /// rotation axis, a fixture node or a bar-feed axis; the first entry added under an id
            /// wins.
            /// </summary>
            private Dictionary<int, RelevantMovementValues> relevantAxisValues;
            /// <summary>
            /// Sum of move lengths over the whole run, reported with every move result.
            /// </summary>
            private double length;
            /// <summary>
            /// Sum of move lengths within the current operation, cleared in OperationBeginAsync and
            /// reported in OperationCompleteAsync.
            /// </summary>
            private double currentOperationLength;
            /// <summary>
            /// Duration of the current operation, which starts at the operation's startup duration
            /// rather than at zero.
            /// </summary>
            private TimeSpan currentOperationDuration;
            /// <summary>
            /// Total duration over the run, including every operation's startup duration; it
            /// becomes the awaited duration result in Complete.
            /// </summary>
            private TimeSpan duration;
            private TimeSpan rapidDuration;
            /// <summary>
            /// Sum of the durations of moves whose MoveInfo type is Feed or Exit; reported
            /// cumulatively with each move result.
            /// </summary>
            private TimeSpan inCutDuration;

            public Walk(MySettings settings) : base(settings) { }
            /// <summary>
            /// The base holds the MySettings given to the constructor, so the downcast always
            /// succeeds.
            /// </summary>
            protected MySettings Settings => (MySettings)base.Settings;

            /// <summary>
            /// Segments are handled in order because each one measures movement against the
            /// positions recorded by the one before it. For each segment the axes are set first,
            /// then the tracked nodes are either re-baselined (first segment of move 0) or
            /// measured, then the largest movement becomes the segment's MaxLength, and finally the
            /// per-segment flags and lengths are cleared for the next segment.
            /// </summary>
            public override Task ProcessMoveAsync(MachineOperation operation, int opIdx, MachineMove move, int moveIdx, CancellationToken token)
            {
                // Apply our simulation to each move, and collect the length of this move
                bool isRapid = ((MoveFlags)move.Flags).HasFlag(MoveFlags.Rapid);
                double lengthOfThisMovement = 0;
                for (int i = 0; i < move.Segments.Count; i++)
                {
                    token.ThrowIfCancellationRequested();

                    // The simulator must hold the segment's axis values before any node matrix or
                    // axis value is read below, because those reads describe where the machine is
                    // at the end of this segment.
                    Settings.NativeEngineAccessor.SetAxes_NoResult(simulator, nodeCache.ConvertAxisValuesCancelOperation(move.Segments[i].AxisValues), isRapid);
                    // Only segment 0 of move 0 takes this branch, which records current positions
                    // and angles without measuring anything, so the first segment of an operation
                    // always gets length 0.
                    if (IsTheFirstAxisChangeInCurrentOperation(moveIdx, i))
                    {
                        SetRelevantPositionForFirstMoveOfToolsInToolJobs(operation, relevantAxisValues);
                        SetRelevantPositionForFirstMoveOfAngles(relevantAxisValues);
                        SetRelevantPositionForFirstMoveOfTailstock(relevantAxisValues);
                        SetRelevantPositionForFirstMoveOfBarFeed(relevantAxisValues);
                        // Fixture entries are re-baselined after tools, tailstock and bar feed, so
                        // entries whose ToolName was set by the tool pass are skipped here.
                        if (!Settings.IofFlavour)
                        {
                            SetRelevantPositionForFirstFixtureMove(relevantAxisValues);
                        }
                    }
                    else
                    {
                        // Tool-job tools are measured first and marked as computed, so the next
                        // call leaves their entries alone and measures every other tracked node.
                        CalculatePositionsAndMaximumLengthForToolsInToolJobs(operation, relevantAxisValues);
                        CalculatePositionsAndMaximumLengthForStreamWithNoToolInToolJobs(relevantAxisValues);
                        CalculateAnglesAndLengthAngles(relevantAxisValues);
                    }

                    // Largest movement among all tracked entries for this segment, with the
                    // fallbacks applied in GetMaximumLength.
                    double maxMoveLengthDueToWholeSegment = GetMaximumLength(relevantAxisValues, move, moveIdx, i);

                    move.Segments[i].MaxLength = maxMoveLengthDueToWholeSegment;
                    lengthOfThisMovement += maxMoveLengthDueToWholeSegment;

                    // Without this reset, a segment in which nothing moved would reuse the
                    // previous segment's lengths, and the computed flags would stop the entries
                    // from being measured again.
                    ResetMovementAxisOnlyFlagAndLength(relevantAxisValues);
                }

                // Example: a move at index 3 with no segments has length 0 and is raised to 1e-6,
                // while move 0 stays at 0 because its first segment is never measured.
                if (lengthOfThisMovement == 0 && moveIdx != 0)
                {
                    // Small (but not 0) move length makes it so the segments of a zero-length move can be played in simulator without raising an exception (that can happen
                    // when lengthOfThisMovement = 0, i.e. AtResolution play speed). This small length does not have any practical consequence in CSE
                    lengthOfThisMovement = 1e-6;
                }

                length += lengthOfThisMovement;
                currentOperationLength += lengthOfThisMovement;

                // Move duration is the sum of the segments' own durations; it does not depend on
                // the lengths computed above.
                TimeSpan moveDuration = new TimeSpan();
                for (int i = 0; i < move.Segments.Count; i++)
                {
                    moveDuration += move.Segments[i].Duration;
                }
                currentOperationDuration += moveDuration;
                duration += moveDuration;
                if ((move.Flags & MoveFlags.Rapid) != 0)
                {
                    rapidDuration += moveDuration;
                }
                // Feed and Exit moves count as in-cut; a move without MoveInfo never does.
                bool isInCut = false;
                if (move.MoveInfo.HasValue)
                {
                    var moveType = move.MoveInfo.Value.type;
                    if (moveType == Streaming.Model.Enums.MoveType.Feed || moveType == Streaming.Model.Enums.MoveType.Exit)
                    {
                        inCutDuration += moveDuration;
                        isInCut = true;
                    }
                }

                // Keyed by (operation index, move index); length, duration and inCutDuration are
                // the running totals after this move, including the startup durations of
                // operations so far.
                MoveLengthResultTable.SetResult(Tuple.Create(opIdx, moveIdx), new MoveLengthData(lengthOfThisMovement, moveDuration, length, duration, inCutDuration, isInCut));

                return Task.CompletedTask;
            }
            /// <summary>
            /// Resets the totals and builds a new simulator on each run; the per-operation counters
            /// are reset in OperationBeginAsync instead.
            /// </summary>
            public override Task SetUpAsync(CancellationToken token)
            {
                relevantAxisValues = new Dictionary<int, RelevantMovementValues>();
                length = 0;
                duration = new TimeSpan();
                rapidDuration = new TimeSpan();
                inCutDuration = new TimeSpan();
                // The engine has to exist before the initial positions are read, because
                // GetRelevantInitialPositions looks up simulator nodes.
                CreateEngine(Settings.MachineTree);
                GetRelevantInitialPositions(relevantAxisValues);
                return Task.CompletedTask;
            }
            /// <summary>
            /// The node cache is disposed before the simulator it was built on.
            /// </summary>
            public override void TearDown()
            {
                nodeCache.Dispose();
                simulator.Dispose();
                relevantAxisValues.Clear();
            }

            /// <summary>
            /// The startup duration counts in both the run total and the operation total, but it
            /// adds nothing to length.
            /// </summary>
            public override Task OperationBeginAsync(MachineOperation operation, int opIdx, CancellationToken token)
            {
                currentOperationLength = 0;
                duration += operation.StartupDuration;
                currentOperationDuration = operation.StartupDuration;
                // Mount all mount pairs in this operation
                foreach (KeyValuePair<string, string> mount in operation.Mounts)
                {
                    // The mounting side is resolved on the simulator by key and the mounted side
                    // through the node cache by value; a pair where either lookup returns null is
                    // skipped without error.
                    var mountingItem = Util.Extensions.SimulatorExtensions.GetMountingEntity(simulator, mount.Key);
                    var mountedItem = nodeCache.GetNodeByName(mount.Value);
                    if (mountingItem != null && mountedItem != null)
                    {
                        var mountInfo = new Simulations.MountInfo(mountingItem, mountedItem);
                        simulator.Mount(mountInfo, true);
                        mountInfos.Add(mountInfo);
                    }
                }
                return Task.CompletedTask;
            }
            /// <summary>
            /// Stores the operation's length and duration, then removes every mount made in
            /// OperationBeginAsync, so no mount carries over into the next operation.
            /// </summary>
            public override Task OperationCompleteAsync(MachineOperation operation, int opIdx, CancellationToken token)
            {

                var x = new OperationLengthData(currentOperationLength, currentOperationDuration);
                OperationLengthResultTable.SetResult(opIdx, x);
                // Unmount all mount pairs in this operation
                foreach (Simulations.MountInfo mountInfo in mountInfos)
                {
                    simulator.Unmount(mountInfo, true);
                }
                // Clearing the list keeps the next operation from unmounting items it never
                // mounted.
                mountInfos.Clear();
                return Task.CompletedTask;
            }
            /// <summary>
            /// Settles the duration and rapid-duration results and closes both result tables;
            /// inCutDuration is only reported through the per-move results.
            /// </summary>
            public override void Complete()
            {
                DurationTaskSource.SetResult(duration);
                RapidDurationTaskSource.SetResult(rapidDuration);
                OperationLengthResultTable.Complete();
                MoveLengthResultTable.Complete();
            }
            /// <summary>
            /// Only the two duration results are cancelled here; the result tables are not
            /// completed.
            /// </summary>
            public override void Cancel()
            {
                DurationTaskSource.SetCanceled();
                RapidDurationTaskSource.SetCanceled();
            }
            /// <summary>
            /// The same exception faults both duration results.
            /// </summary>
            public override void Exception(Exception e)
            {
                DurationTaskSource.SetException(e);
                RapidDurationTaskSource.SetException(e);
            }

            /// <summary>
            /// Collision checking, cutting, spindle animation time and visual axis sync are turned
            /// off, since only node positions are needed; the segment limits come from the
            /// settings.
            /// </summary>
            private void CreateEngine(Streaming.Model.MachineTree.MachineTree machineTree)
            {
                simulator = new CNCSim.Simulator();
                nodeCache = new Simulations.NodeCache(simulator);
                CNCSimNodeUtils.InitializeMachine(simulator, nodeCache, machineTree, true, true, true);

                CNCSim.SimulatorOptions options = simulator.Options;
                options.IsCollisionCheckingEnabled = false;
                options.IsCuttingEnabled = false;
                options.SpindleModeChangeMinimumAnimationTime = TimeSpan.Zero;
                options.SynchronizeVisualAxis = false;
                options.MaxMoveLength = Settings.MaxMoveLength;
                options.MaxMoveAngle = Settings.MaxMoveAngle;
            }

            /// <summary>
            /// True only for segment 0 of move 0; for any other move or segment it returns false.
            /// </summary>
            private bool IsTheFirstAxisChangeInCurrentOperation(int moveIndexInOperation, int segmentIndexInMove)
            {
                if (moveIndexInOperation > 0 || segmentIndexInMove > 0)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Returns the largest tip-position movement when one exists, otherwise the largest
            /// angle change converted to a length. If both are 0 and this is not the operation's
            /// first segment, it returns MaxMoveLength / 10 in IofFlavour or 1e-12 otherwise; for
            /// example, with MaxMoveLength 5 a motionless IofFlavour segment gets 0.5.
            /// </summary>
            private double GetMaximumLength(Dictionary<int, RelevantMovementValues> relevantAxisvalues, MachineMove move, int moveIdx, int segmentIdx)
            {
                double lengthUsingTipPosition = 0;
                foreach (var relevantPositiontoCalculate in relevantAxisvalues)
                {
                    if (relevantPositiontoCalculate.Value.LengthUsingTipPosition > lengthUsingTipPosition)
                    {
                        lengthUsingTipPosition = relevantPositiontoCalculate.Value.LengthUsingTipPosition;
                    }
                }
                // Once any tracked node has moved, angle changes are ignored for this segment.
                if (lengthUsingTipPosition != 0)
                {
                    return lengthUsingTipPosition;
                }
                if (lengthUsingTipPosition == 0)
                {
                    lengthUsingTipPosition = CalculateMaxLengthUsingAngleValues(relevantAxisvalues);
                }
                // The first segment of an operation is exempt, so it keeps length 0 and the
                // operation's length does not grow just from re-baselining.
                if (lengthUsingTipPosition == 0 && !IsTheFirstAxisChangeInCurrentOperation(moveIdx, segmentIdx))
                {
                    if (Settings.IofFlavour)
                    {
                        //in this case we want to assume that the maximumLength is a tenth of the complete move
                        lengthUsingTipPosition = (Settings.MaxMoveLength / 10.0f);
                    }
                    else
                    {
                        //in this case we want to assume that the maximumLength is a very small number (something < 1mm)
                        lengthUsingTipPosition = 0.000000000001;
                    }
                }
                return lengthUsingTipPosition;
            }

            /// <summary>
            /// Leaves TipPosition and Angle as they are, because those are the reference values the
            /// next segment is measured against.
            /// </summary>
            private void ResetMovementAxisOnlyFlagAndLength(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    relevantPositiontoCalculate.Value.MovementValuesComputed = false;
                    relevantPositiontoCalculate.Value.LengthUsingTipPosition = 0;
                    relevantPositiontoCalculate.Value.LengthUsingAngle = 0;
                }
            }

            /// <summary>
            /// Moves the entry's reference point to the node's current global origin and stores the
            /// distance from the previous reference point as this segment's length.
            /// </summary>
            private void CalculatePositionsAndMaximumLength(CNCSim.MachineItemNode node, bool considerOnlyTranslation, RelevantMovementValues relVal)
            {
                TransformationMatrixManaged matrix = node.GlobalMatrix;
                if (considerOnlyTranslation)
                {
                    // With the flag set, only the translation part of the global matrix is used to
                    // place the point.
                    matrix = matrix.GetTranslationPart();
                }
                // Transforming the zero vector gives the node's origin in global coordinates.
                Vectorf posToTest = TransformationMatrixManaged.TransformPoint(matrix, new Vectorf());
                Vectorf dist = posToTest - new Vectorf(relVal.TipPosition);
                // A squared distance of at most 1e-6, which is a distance of at most about 0.001,
                // is stored as 0 so numerical noise does not count as movement; above that the
                // value of ~dist is stored.
                float lengthUsingTipPosition = (dist.LengthSq > MW_MATH_TOL_FLOAT) ? ~dist : 0;
                relVal.LengthUsingTipPosition = lengthUsingTipPosition;
                // The new position becomes the reference for the next segment, and the flag stops
                // this entry from being measured a second time in the same segment.
                relVal.TipPosition = posToTest;
                relVal.MovementValuesComputed = true;
            }

            /// <summary>
            /// Chooses which node stands for the entry: bar-feed axes use their own translation,
            /// tool carriers use their tools, and other nodes use a tailstock geometry found below
            /// them or else the node itself.
            /// </summary>
            private void CalculatePositionsAndMaximumLengthIfNotComputed(int key, RelevantMovementValues relevantValue)
            {
                if (relevantValue.MovementValuesComputed)
                {
                    return;
                }
                var node = simulator.GetNodeById(key);
                // Returns without measuring when the node's runtime type is one a RotationAxisNode
                // can be assigned to; rotation entries are measured through their angle in
                // CalculateAnglesAndLengthAngles instead.
                if (node.GetType().IsAssignableFrom(typeof(CNCSim.RotationAxisNode)))
                {
                    return;
                }
                // Bar-feed axes are measured by their own translation before any tool search.
                if (CNCSimNodeUtils.IsBarFeedTranslationNode(node))
                {
                    CalculatePositionsAndMaximumLength(node, true, relevantValue);
                    return;
                }
                // With several qualifying tools under one node, each call measures against the
                // TipPosition left by the previous call and overwrites the length, so the last
                // qualifying tool sets the result.
                List<CNCSim.ToolNode> toolnodes = node.FindAllBelow<CNCSim.ToolNode>();
                if (toolnodes.Count > 0)
                {
                    foreach (var toolnode in toolnodes)
                    {
                        if (toolnode.FindFirstAbove<CNCSim.TranslationAxisNode>() != null)
                        {
                            // In IofFlavour only tools named with "fake" get a full-matrix
                            // position; other tools count only when they sit on a tailstock, and
                            // then only by translation.
                            if (!Settings.IofFlavour || toolnode.Name.Contains("fake"))
                            {
                                CalculatePositionsAndMaximumLength(toolnode, false, relevantValue);
                            }
                            else if (toolnode.FindFirstAbove<CNCSim.MachineGeometryNode>() is CNCSim.MachineGeometryNode geometryNode && CNCSimNodeUtils.IsTailStockNode(geometryNode))
                            {
                                CalculatePositionsAndMaximumLength(toolnode, true, relevantValue);
                            }
                        }
                    }
                }
                else
                {
                    // A node without tools is measured at the first tailstock geometry below it,
                    // or at itself if there is none.
                    CNCSim.MachineItemNode geometryNode = node.FindFirstBelow<CNCSim.MachineGeometryNode>(CNCSim.SubtreeSearchType.AllDescendants, CNCSimNodeUtils.IsTailStockNode);
                    if (geometryNode == null)
                    {
                        geometryNode = node;
                    }
                    CalculatePositionsAndMaximumLength(geometryNode, true, relevantValue);
                }
            }

            /// <summary>
            /// Adds an entry with the node's current origin as reference and no length yet;
            /// Dictionary.Add throws on a duplicate key, so every caller checks ContainsKey first.
            /// </summary>
            private void CalculateAndAddRelevantPosition(int key, CNCSim.MachineItemNode node, bool considerOnlyTranslation, Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                TransformationMatrixManaged matrix = node.GlobalMatrix;
                if (considerOnlyTranslation)
                {
                    matrix = matrix.GetTranslationPart();
                }
                Vectorf posToTest = TransformationMatrixManaged.TransformPoint(matrix, new Vectorf());
                RelevantMovementValues relValue = new RelevantMovementValues
                {
                    TipPosition = posToTest,
                    MovementValuesComputed = false,
                    LengthUsingTipPosition = 0
                };
                relevantAxisvalues.Add(key, relValue);
            }

            /// <summary>
            /// Visits every entry, but entries already measured by the tool-job pass in this
            /// segment are skipped inside the called method.
            /// </summary>
            private void CalculatePositionsAndMaximumLengthForStreamWithNoToolInToolJobs(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                //for the stream with no tools in toolJobs we need to consider every fixture positions
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    CalculatePositionsAndMaximumLengthIfNotComputed(relevantPositiontoCalculate.Key, relevantPositiontoCalculate.Value);
                }
            }

            /// <summary>
            /// Only entries with an Angle are visited; the explicit cast assumes such a key belongs
            /// to a rotation axis node. Example: a stored angle of 10 and a current axis value of
            /// 40 give LengthUsingAngle 30, and 40 becomes the new stored angle.
            /// </summary>
            private void CalculateAnglesAndLengthAngles(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    if (relevantPositiontoCalculate.Value.Angle.HasValue)
                    {
                        CNCSim.RotationAxisNode rotAxisNode = (CNCSim.RotationAxisNode)simulator.GetNodeById(relevantPositiontoCalculate.Key);
                        if (rotAxisNode != null)
                        {
                            relevantPositiontoCalculate.Value.LengthUsingAngle = Math.Abs(relevantPositiontoCalculate.Value.Angle.Value - rotAxisNode.Value);
                            relevantPositiontoCalculate.Value.Angle = Optional.Some(rotAxisNode.Value);
                        }
                    }
                }
            }

            /// <summary>
            /// Scales the largest angle change into a length with MaxMoveLength / MaxMoveAngle.
            /// Example: a change of 30 with MaxMoveLength 2 and MaxMoveAngle 10 gives 30 * 2 / 10 =
            /// 6.
            /// </summary>
            private float CalculateMaxLengthUsingAngleValues(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                double lengthUsingAngle = 0;
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    if (relevantPositiontoCalculate.Value.Angle.HasValue && relevantPositiontoCalculate.Value.LengthUsingAngle > lengthUsingAngle)
                    {
                        lengthUsingAngle = relevantPositiontoCalculate.Value.LengthUsingAngle;
                    }
                }
                float lengthUsingAngleConverted = (float)(lengthUsingAngle * Settings.MaxMoveLength) / Settings.MaxMoveAngle;
                // A real rotation whose scaled length falls below the tolerance still gets
                // MaxMoveLength / 10, so a rotation-only segment is never treated as motionless.
                if (lengthUsingAngleConverted < MW_MATH_TOL_FLOAT && lengthUsingAngle > 0)
                {
                    //If the lengthUsingAngleConverted calculated using MaxAngle is smaller than MW_MATH_TOL_FLOAT, but the angle changed, we are going to
                    //arbitrarily assume that the move lenght is 1/10th of the MaxMoveLength
                    lengthUsingAngleConverted = Settings.MaxMoveLength / 10.0f;
                }
                return lengthUsingAngleConverted;
            }

            /// <summary>
            /// Records the current full-matrix origin of each tool in the operation's tool jobs on
            /// the entry of its carrying translation axis, and tags the entry with the tool's name;
            /// tools without such an entry are ignored.
            /// </summary>
            private void SetRelevantPositionForFirstMoveOfToolsInToolJobs(MachineOperation operation, Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<string, ToolJob> toolProperties in operation.Tools)
                {
                    var np = nodeCache.GetNodeByName(toolProperties.Key);
                    if (np != null)
                    {
                        Vectorf posToTest = TransformationMatrixManaged.TransformPoint(np.GlobalMatrix, new Vectorf());
                        var transnode = np.FindFirstAbove<CNCSim.TranslationAxisNode>();
                        // The ToolName set here is what
                        // CalculatePositionsAndMaximumLengthForToolsInToolJobs matches on, and it
                        // also makes SetRelevantPositionForFirstFixtureMove skip this entry.
                        if (transnode != null && relevantAxisvalues.TryGetValue(transnode.Id, out var p))
                        {
                            p.MovementValuesComputed = false;
                            p.TipPosition = posToTest;
                            p.ToolName = np.Name;
                        }
                    }
                }
            }
            /// <summary>
            /// For tools that sit on tailstock geometry, rebases the tailstock axis entry to the
            /// tool's translation-only origin and clears ToolName, so tool-job measuring no longer
            /// claims that entry.
            /// </summary>
            private void SetRelevantPositionForFirstMoveOfTailstock(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    List<CNCSim.ToolNode> toolNodes = simulator.GetNodeById(relevantPositiontoCalculate.Key).FindAllBelow<CNCSim.ToolNode>();
                    if (toolNodes.Count > 0)
                    {
                        foreach (var tool in toolNodes)
                        {
                            // Tools named with "fake" are skipped only in IofFlavour; without
                            // IofFlavour every tool is considered.
                            if (!tool.Name.Contains("fake") || !Settings.IofFlavour)
                            {
                                var geometryNode = tool.FindFirstAbove<CNCSim.GeometryNode>();
                                if (geometryNode != null && CNCSimNodeUtils.IsTailStockNode(geometryNode))
                                {
                                    var transnode = geometryNode.FindFirstAbove<CNCSim.TranslationAxisNode>();
                                    // Only an existing entry is updated; no entries are created
                                    // after setup.
                                    if (transnode != null && relevantAxisvalues.TryGetValue(transnode.Id, out var realtiveValues))
                                    {
                                        TransformationMatrixManaged matrix = tool.GlobalMatrix.GetTranslationPart();
                                        Vectorf posToTest = TransformationMatrixManaged.TransformPoint(matrix, new Vectorf());
                                        realtiveValues.MovementValuesComputed = false;
                                        realtiveValues.TipPosition = posToTest;
                                        realtiveValues.ToolName = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Rebases every entry that has no ToolName to its node's full-matrix origin; entries
            /// from tailstock and bar feed qualify because their ToolName was just cleared.
            /// </summary>
            private void SetRelevantPositionForFirstFixtureMove(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    // At the first segment every MovementValuesComputed flag has already been
                    // cleared by the reset after the previous segment, so in practice the ToolName
                    // check decides.
                    if (!relevantPositiontoCalculate.Value.MovementValuesComputed && relevantPositiontoCalculate.Value.ToolName == null)
                    {
                        var node = simulator.GetNodeById(relevantPositiontoCalculate.Key);
                        if (node != null && relevantAxisvalues.TryGetValue(node.Id, out var realtiveValues))
                        {
                            Vectorf posToTest = TransformationMatrixManaged.TransformPoint(node.GlobalMatrix, new Vectorf());
                            realtiveValues.MovementValuesComputed = false;
                            realtiveValues.TipPosition = posToTest;
                        }
                    }
                }
            }
            /// <summary>
            /// Rebases each bar-feed axis entry to its translation-only origin and clears its
            /// ToolName.
            /// </summary>
            private void SetRelevantPositionForFirstMoveOfBarFeed(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    var node = simulator.GetNodeById(relevantPositiontoCalculate.Key);
                    if (CNCSimNodeUtils.IsBarFeedTranslationNode(node) && relevantAxisvalues.TryGetValue(node.Id, out var realtiveValues))
                    {
                        TransformationMatrixManaged matrix = node.GlobalMatrix.GetTranslationPart();
                        Vectorf posToTest = TransformationMatrixManaged.TransformPoint(matrix, new Vectorf());
                        realtiveValues.MovementValuesComputed = false;
                        realtiveValues.TipPosition = posToTest;
                        realtiveValues.ToolName = null;
                    }
                }
            }

            /// <summary>
            /// Stores each rotation axis's current value so the next segment's angle change is
            /// measured from the start of this operation rather than from the previous operation.
            /// </summary>
            private void SetRelevantPositionForFirstMoveOfAngles(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                foreach (KeyValuePair<int, RelevantMovementValues> relevantPositiontoCalculate in relevantAxisvalues)
                {
                    if (relevantPositiontoCalculate.Value.Angle.HasValue)
                    {
                        CNCSim.RotationAxisNode rotAxisNode = (CNCSim.RotationAxisNode)simulator.GetNodeById(relevantPositiontoCalculate.Key);
                        relevantPositiontoCalculate.Value.Angle = Optional.Some(rotAxisNode.Value);
                    }
                }
            }

            /// <summary>
            /// Builds the tracked entries once per run in three passes: tools with their
            /// translation axes and the rotation axes below those axes, then tailstock and fixture
            /// geometry, then bar-feed axes. An id already present is never replaced, so earlier
            /// passes take priority.
            /// </summary>
            private void GetRelevantInitialPositions(Dictionary<int, RelevantMovementValues> relevantAxisvalues)
            {
                //for tools positions
                foreach (var tool in simulator.GetAllNodes<CNCSim.ToolNode>())
                {
                    var transnode = tool.FindFirstAbove<CNCSim.TranslationAxisNode>();
                    if (transnode != null)
                    {
                        int transnodeId = transnode.Id;
                        // Only the first qualifying tool found under a translation axis supplies
                        // that entry's starting position; in IofFlavour only tools named with
                        // "fake" qualify.
                        if (!relevantAxisvalues.ContainsKey(transnodeId) && (tool.Name.Contains("fake") || !Settings.IofFlavour))
                        {
                            CalculateAndAddRelevantPosition(transnodeId, tool, false, relevantAxisvalues);

                            // Rotation axes under a tracked tool carrier are tracked by angle,
                            // starting from their initial value rather than their current one.
                            foreach (var rotAxis in transnode.FindAllBelow<CNCSim.RotationAxisNode>())
                            {
                                if (rotAxis != null)
                                {
                                    int rotAxisId = rotAxis.Id;
                                    if (!relevantAxisvalues.ContainsKey(rotAxisId))
                                    {
                                        CalculateAndAddRelevantPosition(rotAxisId, rotAxis, true, relevantAxisvalues);
                                        relevantAxisvalues[rotAxisId].Angle = Optional.Some(rotAxis.InitialValue);
                                        relevantAxisvalues[rotAxisId].LengthUsingAngle = 0;
                                    }
                                }
                            }
                        }
                    }
                }

                // The same geometry node can be registered both as a tailstock, under its
                // translation axis, and as a fixture, under its rotation axis or its own id.
                foreach (var tailstock in simulator.GetAllNodes<CNCSim.MachineGeometryNode>())
                {
                    if (CNCSimNodeUtils.IsTailStockNode(tailstock))
                    {
                        // The tailstock entry is keyed by the translation axis above the geometry,
                        // so tailstock lookups elsewhere go through that axis id.
                        int tailStockId = tailstock.FindFirstAbove<CNCSim.TranslationAxisNode>().Id;
                        if (!relevantAxisvalues.ContainsKey(tailStockId))
                        {
                            CalculateAndAddRelevantPosition(tailStockId, tailstock, true, relevantAxisvalues);
                        }
                    }
                    if (CNCSimNodeUtils.IsFixtureNode(tailstock))
                    {
                        // A fixture on a rotation axis is keyed by that axis, so several fixtures
                        // on one axis share one entry.
                        var rotAxis = tailstock.FindFirstAbove<CNCSim.RotationAxisNode>();
                        int fixtureNodeId = tailstock.Id;
                        if (rotAxis != null)
                        {
                            fixtureNodeId = rotAxis.Id;
                        }

                        if (!relevantAxisvalues.ContainsKey(fixtureNodeId))
                        {
                            var realtiveAxis = tailstock.FindAllAbove<CNCSim.TranslationAxisNode>();
                            // Outside IofFlavour, a fixture with translation axes above it is
                            // tracked by full-matrix position; otherwise a rotation axis means
                            // tracking by angle, and a fixture with neither a rotation axis nor
                            // translation axes above it is not tracked.
                            if (realtiveAxis.Count > 0 && !Settings.IofFlavour)
                            {
                                CalculateAndAddRelevantPosition(fixtureNodeId, tailstock, false, relevantAxisvalues);
                            }
                            else if (rotAxis != null)
                            {
                                CalculateAndAddRelevantPosition(fixtureNodeId, tailstock, true, relevantAxisvalues);
                                relevantAxisvalues[fixtureNodeId].Angle = Optional.Some(rotAxis.InitialValue);
                                relevantAxisvalues[fixtureNodeId].LengthUsingAngle = 0;
                            }
                            else if (realtiveAxis.Count > 0)
                            {
                                CalculateAndAddRelevantPosition(fixtureNodeId, tailstock, true, relevantAxisvalues);
                            }
                        }
                    }
                }
                // Bar-feed axes are tracked by their own translation-only position.
                foreach (var barfeed in simulator.GetAllNodes<CNCSim.TranslationAxisNode>())
                {
                    if (CNCSimNodeUtils.IsBarFeedTranslationNode(barfeed))
                    {
                        int barfeedTransNodeId = barfeed.Id;
                        if (!relevantAxisvalues.ContainsKey(barfeedTransNodeId))
                        {
                            CalculateAndAddRelevantPosition(barfeedTransNodeId, barfeed, true, relevantAxisvalues);
                        }
                    }
                }
            }

            /// <summary>
            /// Measures each tool-job tool by translation only, but only where the carrying axis
            /// entry still carries that tool's name from the operation's first segment.
            /// </summary>
            private void CalculatePositionsAndMaximumLengthForToolsInToolJobs(MachineOperation operation, Dictionary<int, RelevantMovementValues> relevantPos)
            {
                foreach (KeyValuePair<string, ToolJob> toolProperties in operation.Tools)
                {
                    var np = nodeCache.GetNodeByName(toolProperties.Key);
                    if (np != null)
                    {
                        CNCSim.TranslationAxisNode transNode = np.FindFirstAbove<CNCSim.TranslationAxisNode>();
                        // The ToolName check skips entries that a tailstock or bar-feed pass has
                        // taken over, since those passes clear the name.
                        if (transNode != null && relevantPos.TryGetValue(transNode.Id, out var valToUpdate) && valToUpdate.ToolName == np.Name)
                        {
                            CalculatePositionsAndMaximumLength(np, true, valToUpdate);
                        }
                    }
                }
            }

            /// <summary>
            /// Mutable per-node record that the measuring methods update in place through the
            /// dictionary's values.
            /// </summary>
            private class RelevantMovementValues
            {
                /// <summary>
                /// Reference position that the next measured segment compares against.
                /// </summary>
                public Point3d<float> TipPosition { get; set; }
                /// <summary>
                /// Present only for entries tracked by angle; holds the axis value after the last
                /// segment or re-baseline.
                /// </summary>
                public Optional<float> Angle { get; set; }
                /// <summary>
                /// Set only for entries claimed by a tool in the current operation's tool jobs;
                /// null otherwise.
                /// </summary>
                public string ToolName { get; set; }
                /// <summary>
                /// Set when an entry was measured in the current segment, so a later pass in the
                /// same segment skips it; cleared after every segment.
                /// </summary>
                public bool MovementValuesComputed { get; set; }
                /// <summary>
                /// Distance the tracked point moved in the current segment, or 0 below the
                /// tolerance.
                /// </summary>
                public double LengthUsingTipPosition { get; set; }
                /// <summary>
                /// Absolute angle change in the current segment, converted to a length later in
                /// CalculateMaxLengthUsingAngleValues.
                /// </summary>
                public double LengthUsingAngle { get; set; }
            }
        }
    }
}
