/*
 * Builds and draws the toolpath of one operation as a growing list of slice renderers, so the path
 * appears while its moves are still arriving. A background preprocessing pass creates segment
 * caches that fetch line, point and orientation geometry from the creator properties. It then
 * advances one move per loop pass through feature iterators, whose callbacks wrap ranges of cached
 * geometry in slice renderers. Those slices go into one list for the toolpath and one for tool
 * contact points, each guarded by its own lock because the drawing, bounding-box and section
 * methods read the lists while preprocessing still adds to them. The creator properties must be
 * set before preprocessing runs, and Options must be set before drawing.
 */
using MeldeRix.Extensions;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix.Rendering.Toolpath
{
    /// <summary>
    /// One instance covers a single operation, picked by index from the shared operation list, and
    /// MoveIdxOffset holds the count of moves that come before it.
    /// </summary>
    public class SlicingToolpathRenderer : Renderer, IToolpathRenderer
    {
        /// <summary>
        /// The full operation list is kept so that the link renderer can read the previous
        /// operation's last move.
        /// </summary>
        private readonly IOperationList<IOperation<IMove>, IMove> operations;
        /// <summary>
        /// Default colour index for ToolNumber mode; streamAndToolColorIndexs can replace it per
        /// stream.
        /// </summary>
        private readonly int toolColorIdx;

        private readonly ToolpathAnalysisOptions toolpathAnalysisState;
        private readonly IOptional<ArmOrTurretAxisGroup> armOrTurretAxisGroup;
        /// <summary>
        /// Maps a stream id to a tool colour index. It is consulted only when it is non-empty and
        /// an arm or turret group is present.
        /// </summary>
        private readonly Dictionary<int, int> streamAndToolColorIndexs;

        /// <summary>
        /// Holds a single box tagged with the (start, stop, visibleOnly) key it was computed for.
        /// </summary>
        private readonly ObjectCache<BoundingBoxf, Tuple<int, int, bool>> boundingBoxCache = new ObjectCache<BoundingBoxf, Tuple<int, int, bool>>();
        /// <summary>
        /// Toolpath slices: lines, points, tool vectors, wire vectors, quick-verify groups and the
        /// optional link to the previous operation. They are added from the preprocessing task and
        /// read by drawing, so every access takes slicesLock.
        /// </summary>
        private readonly List<ToolpathSliceRenderer> slices = new List<ToolpathSliceRenderer>();
        /// <summary>
        /// Line slices built from tool contact point geometry, guarded by slicesTCPLock and drawn
        /// separately under their own visibility setting.
        /// </summary>
        private readonly List<ToolpathSliceRenderer> slicesTCP = new List<ToolpathSliceRenderer>();
        private readonly object slicesLock = new object();
        private readonly object slicesTCPLock = new object();
        /// <summary>
        /// Slice count at the time the cached box was stored. A new slice makes the cached box
        /// stale even when the key is unchanged.
        /// </summary>
        private int boundingBoxSliceCount;

        public SlicingToolpathRenderer(IOperationList<IOperation<IMove>, IMove> operations,
                                       int opIdx,
                                       int toolColorIdx,
                                       int numMovesBeforeThis,
                                       ISimStreamParameterAdapter parameters,
                                       IPickingColorTable pickingColorTable,
                                       ToolpathAnalysisOptions toolpathAnalysisState,
                                       IOptional<ArmOrTurretAxisGroup> armOrTurretAxisGroup,
                                       Dictionary<int, int> streamAndToolColorIndexs)
        {
            this.operations = operations;
            OperationIndex = opIdx;
            this.toolColorIdx = toolColorIdx;
            MoveIdxOffset = numMovesBeforeThis;
            Parameters = parameters;
            PickingColorTable = pickingColorTable;
            this.toolpathAnalysisState = toolpathAnalysisState;
            this.armOrTurretAxisGroup = armOrTurretAxisGroup;
            this.streamAndToolColorIndexs = streamAndToolColorIndexs;
            Operation = operations[opIdx];

            // Preprocessing reads Operation.Tool.Value without checking it, so an operation
            // without a tool is rejected here instead.
            if (!Operation.Tool.HasValue)
            {
                throw new ArgumentException("Operation must have tool.", "operation");
            }
        }
        public ISimStreamParameterAdapter Parameters { get; set; }

        public RenderingOptions Options { get; set; }

        /// <summary>
        /// Together with PositionToStopAfter this sets the move window used by the section methods,
        /// and it forms part of the bounding-box cache key.
        /// </summary>
        public int PositionToStartFrom { get; set; }

        public int PositionToStopAfter { get; set; }

        /// <summary>
        /// Get the toolpath of a section of the operation
        /// </summary>
        public IEnumerable<Geometry3dView> GetToolpathSection()
        {
            lock (slicesLock)
            {
                List<Geometry3dView> geometry3D = new List<Geometry3dView>();

                // Only line slices carry per-move geometry. Point, vector and quick-verify slices
                // are skipped.
                var lines = slices.OfType<ToolpathSliceLinesRenderer>();

                foreach (var subline in lines)
                {
                    // Clamps the requested window to this slice's move range. For a slice covering
                    // 10..20 with a window of 0..15, this gives start 10 and stop 15.
                    int startIdx = Math.Max(this.PositionToStartFrom, subline.FirstIndex);
                    int stopIdx = Math.Min(subline.LastIndex, this.PositionToStopAfter);

                    int lineWidth = subline.DisplayAttributes.LineWidth;
                    Color color = subline.DisplayAttributes.Color;

                    // Starting one past the clamped start handles moves 11..15 in that example,
                    // because a line slice from firstIndex to lastIndex holds the segments that
                    // end at moves firstIndex+1 through lastIndex.
                    for (int idx = startIdx + 1; idx <= stopIdx; idx++)
                    {
                        IMove move = Operation[idx];
                        Optional<Geometry3d> geometry3d = this.LineCreator.GetGeometry(OperationIndex, idx, false);

                        if (geometry3d.HasValue)
                        {
                            // Rapid moves are dropped unless the parameters ask for them to be
                            // shown. Non-rapid moves with geometry are always kept.
                            if (!move.Flags.HasFlag(MoveFlags.Rapid) || this.Parameters.GetshowRapidMoves())
                            {
                                geometry3D.Add(new Geometry3dView(geometry3d.Value, color, lineWidth));
                            }
                        }
                    }
                }

                return geometry3D;
            }
        }

        /// <summary>
        /// Get the tool contact points of a section of the operation
        /// </summary>
        public IEnumerable<Geometry3dView> GetToolContactPointsSection()
        {
            lock (slicesTCPLock)
            {
                List<Geometry3dView> geometry3D = new List<Geometry3dView>();

                // Same walk as GetToolpathSection, but over the contact-point slices, and it asks
                // the line creator for contact-point geometry by passing true.
                var lines = slicesTCP.OfType<ToolpathSliceLinesRenderer>();

                foreach (var subline in lines)
                {
                    int startIdx = Math.Max(this.PositionToStartFrom, subline.FirstIndex);
                    int stopIdx = Math.Min(subline.LastIndex, this.PositionToStopAfter);

                    int lineWidth = subline.DisplayAttributes.LineWidth;
                    Color color = subline.DisplayAttributes.Color;

                    for (int idx = startIdx + 1; idx <= stopIdx; idx++)
                    {
                        IMove move = Operation[idx];
                        Optional<Geometry3d> geometry3d = this.LineCreator.GetGeometry(OperationIndex, idx, true);

                        if (geometry3d.HasValue)
                        {
                            if (!move.Flags.HasFlag(MoveFlags.Rapid) || this.Parameters.GetshowRapidMoves())
                            {
                                geometry3D.Add(new Geometry3dView(geometry3d.Value, color, lineWidth));
                            }
                        }
                    }
                }

                return geometry3D;
            }
        }

        /// <summary>
        /// The result is cached under the start position, the stop position and the visibleOnly
        /// flag. The box is computed again when the number of slices has changed since the
        /// cached value was stored.
        /// </summary>
        public BoundingBoxf GetBoundingBox(bool visibleOnly)
        {
            var key = Tuple.Create(PositionToStartFrom, PositionToStopAfter, visibleOnly);
            // Recomputes when the key differs from the one stored, or when preprocessing has added
            // slices since the box was cached.
            if (!this.boundingBoxCache.HasValueForState(key) || this.boundingBoxSliceCount != this.slices.Count)
            {
                lock (slicesLock)
                {
                    // Unions every slice's box, not only line slices, so points, vectors and the
                    // link all count. The same key is then stored with the new slice count.
                    BoundingBoxCalculator calculator = new BoundingBoxCalculator();

                    foreach (ToolpathSliceRenderer slice in slices)
                    {
                        calculator.Add(slice.GetBoundingBox(visibleOnly));
                    }

                    this.boundingBoxCache.SetValue(calculator.BoundingBox, key);
                    this.boundingBoxSliceCount = slices.Count;
                }
            }

            return this.boundingBoxCache.GetValueOrDefault(null);
        }

        public IToolpathLineCreator LineCreator { get; set; }

        public IToolpathPointCreator PointCreator { get; set; }

        public IToolpathLineCreator UpperWireHolderLineCreator { get; set; }

        public IToolpathPointCreator UpperWireHolderPointCreator { get; set; }

        public IToolpathVectorCreator VectorCreator { get; set; }

        public IToolpathWireVectorCreator WireVectorCreator { get; set; }

        public IQuickVerifyCreator QuickVerifyCreator { get; set; }

        public IEnumerable<ToolpathSliceRenderer> Items => slices;

        public IPickingColorTable PickingColorTable { get; }

        public IOperation<IMove> Operation { get; }

        public int OperationIndex { get; }

        public int MoveIdxOffset { get; }

        protected override void InternalDoRendering()
        {
            // Toolpath slices and contact-point slices are drawn independently, each only when its
            // visibility parameter is Show.
            if (Parameters.GetToolpathVis() == ComponentVisibility.Show)
            {
                InternalCommonRendering(slicesLock, slices);
            }

            if (Parameters.GetToolContactPointVis() == ComponentVisibility.Show)
            {
                InternalCommonRendering(slicesTCPLock, slicesTCP);
            }
        }

        /// <summary>
        /// The slices parameter is either the toolpath list or the contact-point list, and locker
        /// must be the lock that belongs to that list.
        /// </summary>
        private void InternalCommonRendering(object locker, List<ToolpathSliceRenderer> slices)
        {
            lock (locker)
            {
                ToolpathSliceLinesRendererBase activeItem = null;
                // In position-identification mode the picked line slice is looked up through the
                // picking colour table. Only that slice is drawn, and only if it is in this list.
                if (Options.IdentifyToolpathPosition)
                {
                    activeItem = (ToolpathSliceLinesRendererBase)PickingColorTable.GetItem(Options.ToolpathLine.Value);
                }

                foreach (ToolpathSliceRenderer slice in slices)
                {
                    // With DrawToolpathLinesOnly set, point, vector and quick-verify slices are
                    // left out.
                    if (Options.DrawToolpathLinesOnly == false || slice is ToolpathSliceLinesRendererBase)
                    {
                        if ((Options.IdentifyToolpathPosition == false) || (slice == activeItem))
                        {
                            slice.Draw();
                        }
                    }
                }
            }
        }

        protected override async Task InternalPreprocessObjectAsync(CancellationToken cancellationToken)
        {
            // Polls every 100 ms until the operation holds at least two moves. If the operation
            // completes with one move or none, preprocessing ends without creating any slice.
            while (Operation.Count <= 1)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Operation.IsComplete && Operation.Count <= 1)
                {
                    return;
                }

                await Task.Delay(100).ConfigureAwait(false);
            }

            var tool = Operation.Tool.Value;
            var isWire = tool.Type == UBVSToolType.Wire;

            // Each cache wraps an async fetch for a move range. The final false selects ordinary
            // toolpath lines, while the contact-point cache below passes true.
            var lineCache = new LineSegmentCache((from, to, token) => LineCreator.GetPolylinesAsync(OperationIndex, from, to, false, token));
            // Contact-point lines exist only for VerifyOperation. For any other operation
            // slicesTCP stays empty.
            var tcpLineCache = Operation is VerifyOperation ? new LineSegmentCache((from, to, token) => LineCreator.GetPolylinesAsync(OperationIndex, from, to, true, token)) : null;
            var pointCache = PointCreator != null ? new VectorSegmentCache((from, to, token) => PointCreator.GetPointsAsync(OperationIndex, from, to, token)) : null;
            var orientationCache = VectorCreator != null ? new VectorSegmentCache((from, to, token) => VectorCreator.GetOrientationsAsync(OperationIndex, from, to, token)) : null;
            // The upper wire holder caches are built only for wire tools.
            var wireLineCache = isWire && UpperWireHolderPointCreator != null ? new LineSegmentCache((from, to, token) => UpperWireHolderLineCreator.GetPolylinesAsync(OperationIndex, from, to, false, token)) : null;
            var wirePointCache = isWire && UpperWireHolderPointCreator != null ? new VectorSegmentCache((from, to, token) => UpperWireHolderPointCreator.GetPointsAsync(OperationIndex, from, to, token)) : null;

            // Line iterators also receive a per-move attribute callback. The numeric first
            // arguments are passed through to FeatureIterator as they stand.
            var toolpathIterator = new FeatureIterator(4369, (from, to, lda) => CreateLinesRenderer(from, to, lda, lineCache.Segments), idx => GetLineDisplayAttributes(idx, false, lineCache.Segments));
            var tcpIterator = tcpLineCache != null ? new FeatureIterator(4369, (from, to, lda) => CreateTCPLinesRenderer(from, to, lda, tcpLineCache.Segments), idx => GetLineDisplayAttributes(idx, true, tcpLineCache.Segments)) : null;
            var pointsIterator = pointCache != null ? new FeatureIterator(87381, (from, to, _) => CreatePointsRenderer(from, to, pointCache.Segments)) : null;
            // Tool vectors need both point and orientation caches and apply only to non-wire
            // tools. Wire tools use the wire vector iterator instead.
            var vectorIterator = !isWire && pointCache != null && orientationCache != null ? new FeatureIterator(43690, (from, to, _) => CreateVectorRenderer(from, to, pointCache.Segments, orientationCache.Segments, cancellationToken)) : null;
            var wireVectorIterator = isWire && WireVectorCreator != null ? new FeatureIterator(43690, (from, to, _) => CreateWireVectorRenderer(from, to)) : null;
            var wireToolpathIterator = wireLineCache != null ? new FeatureIterator(4369, (from, to, lda) => CreateLinesRenderer(from, to, lda, wireLineCache.Segments), idx => GetLineDisplayAttributes(idx, false, lineCache.Segments)) : null;
            var wirePointsIterator = wirePointCache != null ? new FeatureIterator(87381, (from, to, _) => CreatePointsRenderer(from, to, wirePointCache.Segments)) : null;
            // The same value, 174, is also passed on as the largest group size used by
            // CreateQuickVerifyRenderer.
            var quickVerifyIterator = QuickVerifyCreator != null ? new FeatureIterator(174, (from, to, _) => CreateQuickVerifyRenderer(from, to, tool, 174)) : null;

            // Null entries are removed so that the loops below touch only the caches and iterators
            // that apply to this tool and operation.
            var allCaches = new ISegmentCache[] { lineCache, tcpLineCache, pointCache, orientationCache, wireLineCache, wirePointCache }.Where(x => x != null).ToArray();
            var allFeatures = new[] { toolpathIterator, tcpIterator, pointsIterator, vectorIterator, wireVectorIterator, wireToolpathIterator, wirePointsIterator, quickVerifyIterator }.Where(x => x != null).ToArray();

            foreach (var c in allCaches)
            {
                // This preload fills the caches for the moves already present, so the link
                // renderer below can read the first point and the attributes of move 0.
                await c.PreloadAsync(Operation.Count, cancellationToken).ConfigureAwait(false);
            }

            // A dashed link to the previous operation is drawn only for verify operations that
            // have point geometry.
            if (Operation is VerifyOperation && pointCache != null)
            {
                await TryCreateLinkRendererAsync(pointCache.Segments, lineCache.Segments, cancellationToken).ConfigureAwait(false);
            }

            // toIndex advances by one move each pass, starting at 1.
            int toIndex = 0;
            bool isLast;

            do
            {
                cancellationToken.ThrowIfCancellationRequested();

                toIndex++;
                var isCompleteSnapshot = Operation.IsComplete; //we capture here to avoid raising KW
                // isLast becomes true once the next index reaches Count. For example, with Count 5
                // it is true when toIndex reaches 4.
                isLast = (toIndex + 1) >= Operation.Count;
                // At the apparent end of a streaming operation, this waits until the operation
                // completes, the line creator reports the next index as finished, or more moves
                // arrive and clear isLast.
                while (isLast && !isCompleteSnapshot && !((IToolpathCreator)LineCreator).HasFinished(OperationIndex, toIndex + 1))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    await Task.Delay(100).ConfigureAwait(false);
                    isCompleteSnapshot = Operation.IsComplete; //here we need to recapture it
                    isLast = (toIndex + 1) >= Operation.Count;

                }

                foreach (var c in allCaches)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The caches are topped up to the current Count every pass, since Count can
                    // grow while the loop runs.
                    await c.PreloadAsync(Operation.Count, cancellationToken).ConfigureAwait(false);
                }

                bool newData = false;

                foreach (var f in allFeatures)
                {
                    // The non-short-circuit | makes sure every iterator is incremented on each
                    // pass, even after an earlier one has reported new data.
                    newData = newData | f.Increment(isLast);
                }

                if (newData)
                {
                    // A redraw context update is requested only on passes that produced new
                    // slices.
                    TriggerUpdateContext();
                }

            }
            while (!isLast);
        }

        protected override void InternalFreeResources()
        {
            // Each list is released under its own lock so that the release does not overlap
            // drawing or the addition of new slices.
            lock (slicesLock)
            {
                foreach (ToolpathSliceRenderer slice in slices)
                {
                    slice.Release();
                }
            }

            lock (slicesTCPLock)
            {
                foreach (ToolpathSliceRenderer sliceTCP in slicesTCP)
                {
                    sliceTCP.Release();
                }
            }
        }

        protected override void InternalUpdateContext()
        {
        }

        /// <summary>
        /// Adds the collision-check rule on top of the analysis-mode colour. A null result means no
        /// attributes for that move.
        /// </summary>
        private LineDisplayAttributes GetLineDisplayAttributes(int moveIdx, bool isPointOnSurface, List<Optional<Vectorf[]>> lines)
        {
            var attribs = GetLineDisplayAttributesCore(moveIdx, isPointOnSurface, lines);
            if (attribs == null)
            {
                return null;
            }

            // The rest of this method changes only this new instance, not the object the core
            // method returned.
            var copiedAttribs = new LineDisplayAttributes(attribs);

            var move = Operation[moveIdx];

            // Moves flagged both NoCollisionChecking and NoCutting are dashed when the parameter
            // allows them to be shown, and get null otherwise. Moves with only one of the two
            // flags are left unchanged.
            if (move.Flags.HasFlag(MoveFlags.NoCollisionChecking) && move.Flags.HasFlag(MoveFlags.NoCutting))
            {
                if (Parameters.ShouldDisplayNotCollisionCheckedMoves())
                {
                    copiedAttribs.LineStyle = LineStyle.Dashed;
                }
                else
                {
                    copiedAttribs = null;
                }
            }

            return copiedAttribs;
        }

        /// <summary>
        /// Picks the display attributes for a single move according to the analysis mode. The lines
        /// list is read only in SegmentLength mode.
        /// </summary>
        private LineDisplayAttributes GetLineDisplayAttributesCore(int moveIdx, bool isPointOnSurface, List<Optional<Vectorf[]>> lines)
        {

            var move = Operation[moveIdx];

            switch (toolpathAnalysisState.Mode)
            {
                case ToolpathAnalysisMode.Default:
                    // Falls back to colouring by flags unless advanced display with received
                    // colours is enabled and the move carries a specified move type.
                    if (!(Parameters.GetIsAdvancedToolpathDisplayEnabled() && Parameters.ShouldUseReceivedColors()) || move.MoveInfo.HasValue == false || move.MoveInfo.Value.type == MoveType.Unspecified)
                    {
                        MachineMove machineMove = move as MachineMove;
                        // For machine moves with an arm or turret group, a move counts as rapid
                        // when this group's stream is among its rapid streams. In that branch the
                        // Rapid flag itself is not checked.
                        if (machineMove != null && armOrTurretAxisGroup.HasValue)
                        {
                            if (machineMove.RapidStreams.Contains(armOrTurretAxisGroup.Value.StreamId))
                            {
                                return Parameters.GetRapidMoveColor();
                            }
                            else
                            {
                                if (move.Flags.HasFlag(MoveFlags.Arc))
                                {
                                    if (move.Flags.HasFlag(MoveFlags.CounterClockwise))
                                    {
                                        return Parameters.GetCounterClockwiseArcMoveColor();
                                    }

                                    return Parameters.GetClockwiseArcMoveColor();
                                }
                            }
                        }
                        else if (move.Flags.HasFlag(MoveFlags.Rapid))
                        {
                            return Parameters.GetRapidMoveColor();
                        }
                        else if (move.Flags.HasFlag(MoveFlags.Arc))
                        {
                            if (move.Flags.HasFlag(MoveFlags.CounterClockwise))
                            {
                                return Parameters.GetCounterClockwiseArcMoveColor();
                            }
                            else
                            {
                                return Parameters.GetClockwiseArcMoveColor();
                            }
                        }

                        // Linear feed moves take a separate colour when contact-point lines are
                        // being coloured.
                        if (isPointOnSurface)
                        {
                            return Parameters.GetLinearFeedMoveColorTCP();
                        }

                        return Parameters.GetLinearFeedMoveColor();
                    }

                    // In advanced display, types that are not displayed return null. Types that
                    // are displayed take the TCP linear colour for contact points, or else the
                    // attributes configured for that type.
                    if (move.MoveInfo.HasValue && Parameters.GetIsMoveTypeDisplayed(move.MoveInfo.Value.type))
                    {
                        if (isPointOnSurface)
                        {
                            return Parameters.GetLinearFeedMoveColorTCP();
                        }

                        return Parameters.GetAdvancedToolpathDisplay(move.MoveInfo.Value.type);
                    }

                    return null;

                case ToolpathAnalysisMode.FeedRate:
                    // Each branch reduces the move to a MoveType: a machine move with an axis
                    // group uses its rapid streams, and any other move uses MoveInfo first and
                    // then the Rapid flag.
                    var machineMove1 = move as MachineMove;
                    if (machineMove1 != null)
                    {
                        if (armOrTurretAxisGroup.HasValue)
                        {
                            MoveType associatedMove = machineMove1.RapidStreams.Contains(armOrTurretAxisGroup.Value.StreamId) ? MoveType.Rapid : MoveType.Feed;
                            return GetToolpathDisplayForMoveType(associatedMove);
                        }
                        else
                        {
                            if (move.MoveInfo.HasValue)
                            {
                                return GetToolpathDisplayForMoveType(move.MoveInfo.Value.type);
                            }
                            else if (move.Flags.HasFlag(MoveFlags.Rapid))
                            {
                                return GetToolpathDisplayForMoveType(MoveType.Rapid);
                            }
                            else
                            {
                                return GetToolpathDisplayForMoveType(MoveType.Feed);
                            }
                        }
                    }
                    else
                    {
                        if (move.MoveInfo.HasValue)
                        {
                            return GetToolpathDisplayForMoveType(move.MoveInfo.Value.type);
                        }
                        else if (move.Flags.HasFlag(MoveFlags.Rapid))
                        {
                            return GetToolpathDisplayForMoveType(MoveType.Rapid);
                        }
                        else
                        {
                            return GetToolpathDisplayForMoveType(MoveType.Feed);
                        }
                    }

                case ToolpathAnalysisMode.OperationNumber:
                    // Colour is looked up by operation index, with black when the index has no
                    // entry.
                    return new LineDisplayAttributes
                    {
                        Color = toolpathAnalysisState.Operations.GetValueOrFallback(OperationIndex, Color.Black),
                    };

                case ToolpathAnalysisMode.SegmentLength:
                    var length = 0f;

                    // The polyline for move i is stored at lines[i - 1]. Move 0, or a missing
                    // polyline, keeps a length of 0.
                    if (moveIdx > 0 && lines[moveIdx - 1] is Optional<Vectorf[]> cutMove && cutMove.HasValue)
                    {
                        Vectorf previousPoint = null;
                        foreach (Vectorf point in cutMove.Value)
                        {
                            if (previousPoint != null)
                            {
                                // Accumulates ~ applied to the difference between each point and
                                // the one before it. A polyline with a single point adds nothing.
                                length += ~(-previousPoint + point);
                            }

                            previousPoint = point;
                        }
                    }

                    if (!float.IsNaN(length))
                    {
                        // First takes the first range whose inclusive bounds contain the length,
                        // and it throws if no range does. A NaN length returns null before that
                        // lookup.
                        return new LineDisplayAttributes
                        {
                            Color = toolpathAnalysisState.SegmentLengths.First(p => length >= p.Item1.Minimum && length <= p.Item1.Maximum).Item2,
                        };
                    }
                    else
                    {
                        return null;
                    }

                case ToolpathAnalysisMode.ToolNumber:
                    // Uses toolColorIdx unless the stream map has an entry for this group's
                    // stream. With no entry, GetValueOrFallback also returns toolColorIdx.
                    int toolIndex = toolColorIdx;
                    if (streamAndToolColorIndexs.Count > 0 && armOrTurretAxisGroup.HasValue)
                    {
                        toolIndex = streamAndToolColorIndexs.GetValueOrFallback(armOrTurretAxisGroup.Value.StreamId, toolColorIdx);
                    }

                    return new LineDisplayAttributes
                    {
                        Color = toolpathAnalysisState.Tools.GetValueOrFallback(toolIndex, Color.Black),
                    };

                case ToolpathAnalysisMode.WCSMatrix:
                    // Colour is keyed by the operation's WCS matrix, which must have a value in
                    // this mode.
                    return new LineDisplayAttributes
                    {
                        Color = toolpathAnalysisState.WCSMatrices.GetValueOrFallback(Operation.WCSMatrix.Value, Color.Black)
                    };

                default:
                    throw new NotImplementedException("Unknown toolpath analysis mode.");
            }
        }

        /// <summary>
        /// Colour comes from the analysis move-type table, while line style and width come from the
        /// advanced display settings for the same type.
        /// </summary>
        private LineDisplayAttributes GetToolpathDisplayForMoveType(MoveType moveType)
        {
            return new LineDisplayAttributes()
            {
                Color = toolpathAnalysisState.MoveTypes[moveType],
                LineStyle = Parameters.GetAdvancedToolpathDisplay(moveType).LineStyle,
                LineWidth = Parameters.GetAdvancedToolpathDisplay(moveType).LineWidth,
            };
        }

        private async Task TryCreateLinkRendererAsync(List<Optional<Vectorf>> points, List<Optional<Vectorf[]>> lines, CancellationToken cancellationToken)
        {
            // The link runs from the previous operation's last point to this operation's first
            // point (named secondPoint), and it is skipped for the first operation.
            if (points.Any())
            {
                var secondPoint = points.First();
                if (secondPoint.HasValue && OperationIndex > 0)
                {
                    var previousOperation = operations[OperationIndex - 1];
                    var previousIndex = previousOperation.Count - 1;
                    // Fetches a single point by asking for the range previousIndex..previousIndex
                    // from the point creator.
                    var lastPointPrevious = await PointCreator.GetPointsAsync(OperationIndex - 1, previousIndex, previousIndex, cancellationToken).ConfigureAwait(false);
                    if (lastPointPrevious.Any())
                    {
                        var firstPoint = lastPointPrevious.Last();
                        if (firstPoint.HasValue)
                        {
                            // The link takes move 0's attributes set to dashed. No link is added
                            // when those attributes are null.
                            var lineDisplayAttribs = GetLineDisplayAttributes(0, false, lines);
                            if (lineDisplayAttribs != null)
                            {
                                lineDisplayAttribs.LineStyle = LineStyle.Dashed;
                                var linkRenderer = new ToolpathSliceLinkRenderer(this, firstPoint.Value, secondPoint.Value, lineDisplayAttribs);
                                lock (slicesLock)
                                {
                                    slices.Add(linkRenderer);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void CreateLinesRenderer(int firstIndex, int lastIndex, LineDisplayAttributes lineDisplayAttribs, List<Optional<Vectorf[]>> lines)
        {
            // Takes lastIndex - firstIndex polylines. For 0..5 these are entries 0 to 4, the
            // segments that end at moves 1 to 5.
            var linesArray = lines.Skip(firstIndex).Take(lastIndex - firstIndex).ToArray();

            var sliceLinesRenderer = new ToolpathSliceLinesRenderer(this, linesArray, firstIndex, lastIndex, lineDisplayAttribs);
            lock (slicesLock)
            {
                slices.Add(sliceLinesRenderer);
            }
        }

        /// <summary>
        /// Same as CreateLinesRenderer but built from contact-point lines and stored in slicesTCP
        /// under its own lock.
        /// </summary>
        private void CreateTCPLinesRenderer(int firstIndex, int lastIndex, LineDisplayAttributes lineDisplayAttribs, List<Optional<Vectorf[]>> lines)
        {
            var linesArray = lines.Skip(firstIndex).Take(lastIndex - firstIndex).ToArray();

            var sliceLinesRenderer = new ToolpathSliceLinesRenderer(this, linesArray, firstIndex, lastIndex, lineDisplayAttribs);
            lock (slicesTCPLock)
            {
                slicesTCP.Add(sliceLinesRenderer);
            }
        }

        private void CreatePointsRenderer(int firstIndex, int lastIndex, List<Optional<Vectorf>> points)
        {
            // Points take one more entry than lines, so for 0..5 there are six entries, one per
            // move including firstIndex.
            var pointsArray = points.Skip(firstIndex).Take(lastIndex - firstIndex + 1).ToArray();

            var slicePointsRenderer = new ToolpathSlicePointsRenderer(this, pointsArray, firstIndex, lastIndex);
            lock (slicesLock)
            {
                slices.Add(slicePointsRenderer);
            }
        }

        private void CreateVectorRenderer(int firstIndex, int lastIndex, List<Optional<Vectorf>> points, List<Optional<Vectorf>> orientations, CancellationToken cancellationToken)
        {
            var pointsArray = points.Skip(firstIndex).Take(lastIndex - firstIndex + 1).ToArray();
            var orientationsArray = orientations.Skip(firstIndex).Take(lastIndex - firstIndex + 1).ToArray();
            // Pairs points and orientations by position. A pair is None when either one is
            // missing, and cancellation is checked for each pair.
            var vectorsArray = pointsArray.Zip<Optional<Vectorf>, Optional<Vectorf>, Optional<(Vectorf point, Vectorf orientation)>>(orientationsArray, (p1, p2) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (p1.HasValue && p2.HasValue)
                {
                    return Optional.Some((p1.Value, p2.Value));
                }
                else
                {
                    return Optional.None<(Vectorf, Vectorf)>();
                }
            }).ToArray();


            var sliceVectorRenderer = new ToolpathSliceToolVectorRenderer(this, vectorsArray, firstIndex, lastIndex);
            lock (slicesLock)
            {
                slices.Add(sliceVectorRenderer);
            }
        }

        private void CreateWireVectorRenderer(int firstIndex, int lastIndex)
        {
            // Takes only the move range, with no cached geometry.
            var sliceWireVectorRenderer = new ToolpathSliceWireVectorRenderer(this, firstIndex, lastIndex);
            lock (slicesLock)
            {
                slices.Add(sliceWireVectorRenderer);
            }
        }

        private void CreateQuickVerifyRenderer(int firstIndex, int lastIndex, ITool tool, int maxItemsPerQuickVerifyGroup)
        {
            var fullLength = lastIndex - firstIndex;

            // Splits the range into the fewest groups not larger than the maximum, then spreads
            // the moves evenly. For 0..400 with a maximum of 174 this gives 3 groups of 134:
            // 0-134, 134-268 and 268-400.
            var groupCount = (int)Math.Ceiling((double)fullLength / maxItemsPerQuickVerifyGroup);
            var groupSize = (int)Math.Ceiling((double)fullLength / groupCount);

            var from = firstIndex;

            for (int i = 0; i < groupCount; i++)
            {
                // Each group starts where the previous one ended, and the last group is cut at
                // lastIndex. When firstIndex equals lastIndex there are no groups and nothing is
                // added.
                var to = Math.Min(from + groupSize, lastIndex);
                var slice = new ToolpathSliceQuickVerifyRenderer(this, tool, from, to);
                lock (slicesLock)
                {
                    slices.Add(slice);
                }
                from = to;
            }
        }
    }
}
