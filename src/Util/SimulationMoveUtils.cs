/*
 * Sets up and tears down thread cutting in the simulator by coupling a rotation axis to a
 * translation axis through a spindle synchronization that uses the command's pitch. A caller-owned
 * list holds the names of coupled rotation axes: AddSpindleSynchDataToEngine fills it and the
 * remove methods empty it. While an axis is coupled, stocks under it can hold a threading matrix
 * shown in StockToolPath mode, and removing the coupling clears that matrix. Per move, the last
 * segment can be adjusted for thread offsets, and couplings the move no longer names are dropped,
 * optionally followed by a replayed backward move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Media.Media3D;
using MeldeRix.CNCSim;
using MeldeRix.Rendering;
using MeldeRix.Simulations;
using MeldeRix.Simulations.Caching;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using SimulatorOptions = MeldeRix.Simulations.Caching.SimulatorOptions;

namespace MeldeRix.Util
{
    /// <summary>
    /// Holds no state of its own; everything it changes is passed in, chiefly the list of coupled
    /// spindle axis names, the simulator's AxisSynchronization and the SimulatorOptions flags.
    /// </summary>
    public static class SimulationMoveUtils
    {
        //This is needed in case the thread is being cut using reverse spindle method where we (interpolate) do not have enough data on the toolpath
        public static bool IsSpecialThreadOffsetCommandCaseWhenWeDoNotInterpolateMoves(this MachineMove move)
        {
            // Returns true at the first thread command with a nonzero Offset; a move with no
            // thread commands, or with only zero offsets, gives false.
            foreach (var threadCommand in move.ThreadCommands)
            {
                if (threadCommand.Offset != 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the search below the axis finds no stock node or every stock found has a
        /// volume of exactly zero; the first stock with any other volume gives false.
        /// </summary>
        public static bool IsThreadCommandOnEmptyStock(RotationAxisNode rotAxis)
        {
            var stock = rotAxis.FindAllBelow<StockNode>(SubtreeSearchType.OnlyStructureNodes);
            if (stock.Count > 0)
            {
                foreach (var node in stock)
                {
                    if (node.GetVolume() != 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only mounted stocks under the named spindle axis are touched; a matrix is only set
        /// while they hold no threading matrix yet.
        /// </summary>
        public static void SetStockToolpathMatrixForThreading(IEnumerable<IOFStock> Stocks, string ThreadSpindleAxis, bool setWithNull)
        {
            foreach (var stock in Stocks)
            {
                if (stock.IsMounted)
                {
                    // Uses the nearest rotation axis above the stock; a stock with none above it
                    // is left untouched.
                    var rotAxis = stock.Node.FindFirstAbove<RotationAxisNode>();

                    // A call with setWithNull true always clears the matrix and sets the display
                    // mode to None; a set call leaves an already set matrix alone.
                    if (rotAxis != null && rotAxis.Name == ThreadSpindleAxis && (setWithNull || stock.StockToolpathMatrixForThreadingMove == null))
                    {
                        if (setWithNull)
                        {
                            stock.StockToolpathMatrixForThreadingMove = null;
                            stock.WorkpieceNode.DisplayInfo.SpinningSynchronizedDisplayMode = SpinningSynchronizedDisplayMode.None;
                        }
                        else
                        {
                            // The stored matrix is the stock node's GlobalMatrix as it stands at
                            // this call, and because a non-null matrix blocks later set calls, it
                            // stays until a clear call.
                            stock.StockToolpathMatrixForThreadingMove = stock.Node.GlobalMatrix;
                            stock.WorkpieceNode.DisplayInfo.SpinningSynchronizedDisplayMode = SpinningSynchronizedDisplayMode.StockToolPath;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as the IOFStock overload, but with no mount check, and the axis lookup and
        /// matrix come from the first chunk; each stock needs at least one chunk, as ElementAt(0)
        /// throws on an empty sequence.
        /// </summary>
        public static void SetStockToolpathMatrixForThreading(IEnumerable<MachineSimulationStock> Stocks, string ThreadSpindleAxis, bool setWithNull)
        {
            foreach (var stock in Stocks)
            {
                //Take a look at GeometryCreationUtil.ComputeStockNodeForEachStock(), because we create only one chunk, for the moment, so I thought taking
                //the only or the first stock node is fine.
                var rotAxis = stock.Chunks.ElementAt(0).FindFirstAbove<RotationAxisNode>();

                if (rotAxis != null && rotAxis.Name == ThreadSpindleAxis && (setWithNull || stock.StockToolpathMatrixForThreadingMove == null))
                {
                    if (setWithNull)
                    {
                        stock.StockToolpathMatrixForThreadingMove = null;
                        stock.WorkpieceNode.DisplayInfo.SpinningSynchronizedDisplayMode = SpinningSynchronizedDisplayMode.None;
                    }
                    else
                    {
                        //Take a look at GeometryCreationUtil.ComputeStockNodeForEachStock(), because we create only one chunk, for the moment, so I thought taking
                        //the only or the first stock node is fine.
                        stock.StockToolpathMatrixForThreadingMove = stock.Chunks.ElementAt(0).GlobalMatrix;
                        stock.WorkpieceNode.DisplayInfo.SpinningSynchronizedDisplayMode = SpinningSynchronizedDisplayMode.StockToolPath;
                    }
                }
            }
        }

        /// <summary>
        /// Couples the command's spindle axis to its translation axis with the command's pitch and
        /// records the spindle name in threadingRotAxisNodeNames, the list the remove methods later
        /// walk; both looked-up axes are used with no null check.
        /// </summary>
        public static void AddSpindleSynchDataToEngine(Simulator simulator, NodeCache nodeCache, ThreadCommand threadCommand, List<string> threadingRotAxisNodeNames)
        {
            var rotAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(threadCommand.ThreadSpindleAxis);

            // The spindle's MaxMoveAngle limit is lifted here; the per-move remove method sets it
            // back to null when it ends this coupling.
            rotAxisNode.MaxMoveAngle = float.PositiveInfinity;
            // Keeps each spindle name once even when several thread commands use the same axis, so
            // each coupling is torn down once.
            if (!threadingRotAxisNodeNames.Contains(threadCommand.ThreadSpindleAxis))
            {
                threadingRotAxisNodeNames.Add(threadCommand.ThreadSpindleAxis);
            }

            var syncOptions = new SpindleSynchronizationOptions();
            syncOptions.SetPitch(threadCommand.Pitch);

            var transAxisNode = nodeCache.GetAxisByName<TranslationAxisNode>(threadCommand.ThreadTranslationAxis);
            transAxisNode.MaxMoveLength = null;

            // The remove methods find this translation axis again through SyncOn.Id, to clear its
            // MaxMoveLength when the coupling ends.
            syncOptions.SyncOn = transAxisNode;

            simulator.AxisSynchronization.AddSpindleSynchronization(rotAxisNode, syncOptions);
        }

        /// <summary>
        /// Acts only on the move's last segment and only when that segment has no value for the
        /// thread spindle axis; otherwise it changes nothing. The spindle must already be coupled,
        /// since the step angle comes from its synchronization options.
        /// </summary>
        public static void ComputeThreadOffsetMove(Simulator simulator, INativeEngineAccessor nativeEngineAccessor, NodeCache nodeCache, SimulatorOptions options, MachineMove move, ThreadCommand threadCommand, bool airMove)
        {
            // Last() throws on a move with no segments, so the move needs at least one.
            MachineMoveSegment segment = move.Segments.Last();
            bool segmentContainsThreadSpindleAxis = false;
            foreach (var axisValue in segment.AxisValues)
            {
                if (axisValue.Name == threadCommand.ThreadSpindleAxis)
                {
                    segmentContainsThreadSpindleAxis = true;
                    break;
                }
            }

            var threadSpindleAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(threadCommand.ThreadSpindleAxis);
            if (!segmentContainsThreadSpindleAxis)
            {
                if (!airMove)
                {
                    threadSpindleAxisNode.MaxMoveAngle = null;
                    var oldThreadSpindleAxisAngle = threadSpindleAxisNode.Value;//That is the actual angle of the ThreadSpindleAxis before commanding the simulation for new orientation based on the offset.
                    var threadAngle = simulator.AxisSynchronization.GetSpindleSynchronizationOptions(threadSpindleAxisNode).DeltaAngle;
                    // Cutting case: the spindle target becomes the current angle plus Offset steps
                    // of DeltaAngle; with the axis at 30, DeltaAngle 90 and Offset 2 the segment
                    // gets 30 + 2 * 90 = 210.
                    var newThreadSpindleAxisAngle = oldThreadSpindleAxisAngle + threadCommand.Offset * threadAngle;
                    var axisValue = new AxisValue(threadCommand.ThreadSpindleAxis, newThreadSpindleAxisAngle);
                    segment.AxisValues.Add(axisValue);
                }
                else//If airmove we need to compute and force update of stock according to the offset
                {
                    // Air move case: the engine turns the spindle straight to minus Offset steps
                    // with cutting and visual axis sync off, and the segment then targets 0; with
                    // DeltaAngle 90 and Offset 2 the engine goes to -180 and the segment to 0.
                    threadSpindleAxisNode.MaxMoveAngle = float.PositiveInfinity;
                    var threadAngle = simulator.AxisSynchronization.GetSpindleSynchronizationOptions(threadSpindleAxisNode).DeltaAngle;
                    var offsetThreadSpindleAxisAngle = threadCommand.Offset * threadAngle;
                    // Both options are switched off around the engine call and set to true after
                    // it, whatever they held before.
                    options.IsCuttingEnabled = false;
                    options.SynchronizeVisualAxis = false;
                    bool rapid = move.Flags.HasFlag(MoveFlags.Rapid);
                    nativeEngineAccessor.SetAxes(simulator, new[] { new AxisValuePair(threadSpindleAxisNode.Id, -offsetThreadSpindleAxisAngle) }, rapid);
                    options.IsCuttingEnabled = true;
                    options.SynchronizeVisualAxis = true;
                    var axisValue = new AxisValue(threadCommand.ThreadSpindleAxis, 0);
                    segment.AxisValues.Add(axisValue);
                }
            }
        }

        //Now we also have rapid moves, such rapid moves should not influence the threading execution
        public static void RemoveAxisValueFromLastSegment(MachineMove move, string axisname)
        {
            MachineMoveSegment segment = move.Segments.Last();
            // Walks backwards so RemoveAt does not shift entries not yet visited, and removes
            // every value with that name, not only the first.
            for (int i = segment.AxisValues.Count - 1; i >= 0; i--)
            {
                if (segment.AxisValues[i].Name == axisname)
                {
                    segment.AxisValues.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Takes the first value for the axis in the move's last segment and turns the engine axis
        /// straight to it with cutting and visual sync off; a segment with no such value changes
        /// nothing.
        /// </summary>
        public static void ProcessBackwardMove(Simulator simulator, INativeEngineAccessor nativeEngineAccessor, NodeCache nodeCache, SimulatorOptions options, string rotAxisName, MachineMove move)
        {
            //we need to move this axis in opposite direction, that is why we temporarily enable rolloverEnabled
            Optional<float> oldRotAxisAngle = Optional.None<float>();
            var lastSegment = move.Segments.Last();
            var axisValues = lastSegment.AxisValues;
            foreach (var axisValue in axisValues)
            {
                if (axisValue.Name == rotAxisName)
                {
                    oldRotAxisAngle = axisValue.Value;
                    break;
                }
            }

            if (oldRotAxisAngle.HasValue)
            {
                options.IsCuttingEnabled = false;
                options.SynchronizeVisualAxis = false;//also the visual axis, this safes computing time
                var rotAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(rotAxisName);
                // Rollover is forced on only for this one engine call and then put back to its
                // earlier setting, while the two options are set to true afterwards regardless of
                // their earlier values.
                bool oldRolloverEnabled = rotAxisNode.RolloverEnabled;
                rotAxisNode.RolloverEnabled = true;
                bool rapid = move.Flags.HasFlag(MoveFlags.Rapid);
                nativeEngineAccessor.SetAxes_NoResult(simulator, new[] { new AxisValuePair(rotAxisNode.Id, oldRotAxisAngle.Value) }, rapid);
                rotAxisNode.RolloverEnabled = oldRolloverEnabled;

                options.IsCuttingEnabled = true;//Need this towards the end of this function 
                options.SynchronizeVisualAxis = true;
            }
        }

        /// <summary>
        /// Ends each recorded coupling whose spindle name is missing from
        /// threadRotAxisNodeNamesFromCurrentMove: it clears the spindle's angle limit, the
        /// threading matrix of stocks under it and the SyncOn axis length limit, then removes the
        /// coupling and drops the name. Names whose axis is no longer coupled stay in the list.
        /// </summary>
        public static void RemoveSpindleSynchDataFromEngineAndResetStockToolpathMatrixIfNotUsedInCurrentMove(IEnumerable<MachineSimulationStock> Stocks, Simulator simulator, INativeEngineAccessor nativeEngineAccessor, NodeCache nodeCache, SimulatorOptions options,
            List<string> threadRotAxisNodeNamesFromCurrentMove, List<string> threadingRotAxisNodeNames, bool backwardMove, MachineMove move)
        {
            // Runs from the end so RemoveAt leaves the indices still to visit unchanged.
            for (int i = threadingRotAxisNodeNames.Count - 1; i >= 0; i--)
            {
                var threadSpindleAxisName = threadingRotAxisNodeNames[i];
                if (!threadRotAxisNodeNamesFromCurrentMove.Contains(threadSpindleAxisName))
                {
                    var threadSpindleAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(threadSpindleAxisName);

                    if (simulator.AxisSynchronization.IsSpindleSynchronized(threadSpindleAxisNode))
                    {
                        threadSpindleAxisNode.MaxMoveAngle = null;
                        SetStockToolpathMatrixForThreading(Stocks, threadingRotAxisNodeNames[i], true);
                        // The SyncOn axis is read from the synchronization options before
                        // RemoveSpindleSynchronization drops them.
                        var oldTransAxisNode = (TranslationAxisNode)simulator.GetNodeById(simulator.AxisSynchronization.GetSpindleSynchronizationOptions(threadSpindleAxisNode).SyncOn.Id);
                        oldTransAxisNode.MaxMoveLength = null;
                        simulator.AxisSynchronization.RemoveSpindleSynchronization(threadSpindleAxisNode);
                        threadingRotAxisNodeNames.RemoveAt(i);

                        if (backwardMove)
                        {
                            // The backward move runs only after this axis is uncoupled, once for
                            // each axis removed in this call.
                            ProcessBackwardMove(simulator, nativeEngineAccessor, nodeCache, options, threadSpindleAxisName, move);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as the MachineSimulationStock overload; only the stock type differs, and with
        /// it the matrix-clearing overload, which here skips unmounted stocks.
        /// </summary>
        public static void RemoveSpindleSynchDataFromEngineAndResetStockToolpathMatrixIfNotUsedInCurrentMove(IEnumerable<IOFStock> Stocks, Simulator simulator, INativeEngineAccessor nativeEngineAccessor, NodeCache nodeCache, SimulatorOptions options,
            List<string> threadRotAxisNodeNamesFromCurrentMove, List<string> threadingRotAxisNodeNames, bool backwardMove, MachineMove move)
        {
            for (int i = threadingRotAxisNodeNames.Count - 1; i >= 0; i--)
            {
                var threadSpindleAxisName = threadingRotAxisNodeNames[i];
                if (!threadRotAxisNodeNamesFromCurrentMove.Contains(threadSpindleAxisName))
                {
                    var threadSpindleAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(threadSpindleAxisName);

                    if (simulator.AxisSynchronization.IsSpindleSynchronized(threadSpindleAxisNode))
                    {
                        threadSpindleAxisNode.MaxMoveAngle = null;
                        SetStockToolpathMatrixForThreading(Stocks, threadingRotAxisNodeNames[i], true);
                        var oldTransAxisNode = (TranslationAxisNode)simulator.GetNodeById(simulator.AxisSynchronization.GetSpindleSynchronizationOptions(threadSpindleAxisNode).SyncOn.Id);
                        oldTransAxisNode.MaxMoveLength = null;
                        simulator.AxisSynchronization.RemoveSpindleSynchronization(threadSpindleAxisNode);
                        threadingRotAxisNodeNames.RemoveAt(i);

                        if (backwardMove)
                        {
                            if (backwardMove)
                            {
                                ProcessBackwardMove(simulator, nativeEngineAccessor, nodeCache, options, threadSpindleAxisName, move);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties threadingRotAxisNodeNames entirely; for names whose axis is still coupled it
        /// clears the stock matrices and removes the coupling, but unlike the per-move version it
        /// leaves MaxMoveAngle and MaxMoveLength as they are and runs no backward move.
        /// </summary>
        public static void RemoveAllSpindleSynchDataFromEngine(IEnumerable<IOFStock> Stocks, Simulator simulator, NodeCache nodeCache, List<string> threadingRotAxisNodeNames)
        {
            for (int i = threadingRotAxisNodeNames.Count - 1; i >= 0; i--)
            {
                var threadSpindleAxisName = threadingRotAxisNodeNames[i];
                var threadSpindleAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(threadSpindleAxisName);
                if (simulator.AxisSynchronization.IsSpindleSynchronized(threadSpindleAxisNode))
                {
                    SetStockToolpathMatrixForThreading(Stocks, threadingRotAxisNodeNames[i], true);
                    simulator.AxisSynchronization.RemoveSpindleSynchronization(threadSpindleAxisNode);
                }
                threadingRotAxisNodeNames.RemoveAt(i);
            }
        }

        /// <summary>
        /// Same steps as the IOFStock overload, for MachineSimulationStock lists.
        /// </summary>
        public static void RemoveAllSpindleSynchDataFromEngine(IEnumerable<MachineSimulationStock> Stocks, Simulator simulator, NodeCache nodeCache, List<string> threadingRotAxisNodeNames)
        {
            for (int i = threadingRotAxisNodeNames.Count - 1; i >= 0; i--)
            {
                var threadSpindleAxisName = threadingRotAxisNodeNames[i];
                var threadSpindleAxisNode = nodeCache.GetAxisByName<RotationAxisNode>(threadSpindleAxisName);
                if (simulator.AxisSynchronization.IsSpindleSynchronized(threadSpindleAxisNode))
                {
                    SetStockToolpathMatrixForThreading(Stocks, threadingRotAxisNodeNames[i], true);
                    simulator.AxisSynchronization.RemoveSpindleSynchronization(threadSpindleAxisNode);
                }
                threadingRotAxisNodeNames.RemoveAt(i);
            }
        }

        /// <summary>
        /// Maps directions crosswise: Clockwise gives CCW and CounterClockwise gives CW, Off gives
        /// Stop, and any other value throws ArgumentException.
        /// </summary>
        public static SpindleState ConvertSpindleMode(this SpindleMode spindleMode)
        {
            switch (spindleMode)
            {
                case SpindleMode.Off:
                    return SpindleState.Stop;
                case SpindleMode.Clockwise:
                    return SpindleState.CCW;
                case SpindleMode.CounterClockwise:
                    return SpindleState.CW;
                default:
                    throw new ArgumentException("Unknown", "spindleMode");
            }
        }

        /// <summary>
        /// Turns a plain running state into its synchronized form; Stop and states already
        /// synchronized come back unchanged, so applying it twice gives the same result as once.
        /// </summary>
        public static SpindleState ConvertSynchronizedSpindleMode(SpindleState spindleState)
        {
            switch (spindleState)
            {
                case SpindleState.Stop:
                    return SpindleState.Stop;
                case SpindleState.CCW:
                    return SpindleState.CCWSYN;
                case SpindleState.CW:
                    return SpindleState.CWSYN;
                case SpindleState.CWSYN:
                case SpindleState.CCWSYN:
                    return spindleState;
                default:
                    throw new ArgumentException("Unknown", "spindleMode");
            }
        }

        /// <summary>
        /// Removes ignored collision pairs whose first object resolves to a fixture geometry node:
        /// every such pair when removeAllFixtures is true, else only those whose fixture has a
        /// workpiece transform node above it. Pairs are judged by ObjectNameOne alone.
        /// </summary>
        public static void RemoveJawsRelatedIgnoredCollisionPairs(NodeCache nodeCache, List<PairAndKindOfIgnorance> ignoredCollisionPairs, bool removeAllFixtures)
        {
            // Runs backwards so RemoveAt does not skip the next pair.
            for (int i = ignoredCollisionPairs.Count - 1; i >= 0; i--)
            {
                // A node that is not a GeometryNode yields null through the as cast, and its pair
                // is kept.
                GeometryNode? fixtureNode = nodeCache.GetNodeByName(ignoredCollisionPairs[i].ObjectNameOne) as GeometryNode;
                if (fixtureNode != null && fixtureNode.IsFixtureNode())
                {
                    if (removeAllFixtures)
                    {
                        ignoredCollisionPairs.RemoveAt(i);
                    }
                    else if (fixtureNode.FindFirstAbove<TransformationNode>(CNCSimNodeUtils.IsWorkpieceTransformNode) != null)
                    {
                        ignoredCollisionPairs.RemoveAt(i);
                    }
                }
            }
        }

    }
}
