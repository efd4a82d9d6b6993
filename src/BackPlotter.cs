/*
 * Turns a list of machining operations into per-operation toolpath renderers and draws the part of
 * the toolpath around the current simulation position with OpenGL. AddRemainingSections builds one
 * SlicingToolpathRenderer per qualifying operation once the operation list is complete, and Draw
 * and GetBoundingBox call it first so the sections exist before they are used. Draw maps a global
 * move window to each section's local move range, then draws a highlighted line for the current
 * move. Settings, analysis and incompleteness events only raise a flag and request a redraw, and
 * the next AddRemainingSections call throws away all sections and rebuilds them.
 */
using MeldeRix.Rendering.Toolpath;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeldeRix
{
    /// <summary>
    /// class representing Mill Plotter Data.
    /// </summary>
    public class BackPlotter : IDisposable, IGraphicsResource
    {
        private bool disposed = false;
        private readonly SimulationSettingsProvider simulationSettings;
        private readonly IOperationList<IOperation<IMove>, IMove> operations;
        /// <summary>
        /// Keyed by operation index. Operations without a tool, or excluded by the tool
        /// restriction, get no entry, so the keys can have gaps.
        /// </summary>
        private readonly Dictionary<int, SlicingToolpathRenderer> toolpathSections = new Dictionary<int, SlicingToolpathRenderer>();
        private readonly Graphics.IRedrawRequiredBroadcaster redrawRequiredBroadcaster;
        private readonly IToolpathAnalysisChangedNotifier toolpathAnalysisChangedNotifier;
        /// <summary>
        /// Running count of moves in the operations before the one being built, passed to each new
        /// section as its global move offset.
        /// </summary>
        private int numMovesProcessed;
        private readonly IPickingColorTable pickingColorTable;
        private SimulationPosition simulationPosition;
        private bool isAtEnd;
        /// <summary>
        /// Set once sections have been built for a complete operation list, so later calls do not
        /// rebuild; cleared on reset.
        /// </summary>
        private bool toolpathComplete;
        private readonly ISimStreamParameterAdapter parameters;
        /// <summary>
        /// Raised by the event handlers and consumed by AddRemainingSections, so the rebuild
        /// happens during a later draw or bounding-box call rather than inside the event.
        /// </summary>
        private bool toolpathAnalysisChanged;
        /// <summary>
        /// Passed to every section created afterwards; replacing it only affects sections built
        /// after the next reset.
        /// </summary>
        private ToolpathAnalysisOptions toolpathAnalysisState = new ToolpathAnalysisOptions() { Mode = ToolpathAnalysisMode.Default };

        private readonly IOptional<ITool> toolRestriction;
        public BackPlotter(IOperationList<IOperation<IMove>, IMove> operations,
            SimulationSettingsProvider simulationSettings,
            ISimStreamParameterAdapter parameters,
            IPickingColorTable pickingColorTable,
            Graphics.IRedrawRequiredBroadcaster broadcaster,
            IToolpathAnalysisChangedNotifier toolpathAnalysisChangedNotifier,
            IOptional<ArmOrTurretAxisGroup> armOrTurretAxisGroup,
            IOptional<ITool> toolRestriction)
        {
            this.operations = operations;
            this.simulationSettings = simulationSettings;
            this.pickingColorTable = pickingColorTable;
            this.redrawRequiredBroadcaster = broadcaster;
            this.toolpathAnalysisChangedNotifier = toolpathAnalysisChangedNotifier;
            this.parameters = parameters;
            this.ArmOrTurretAxisGroup = armOrTurretAxisGroup;
            this.toolRestriction = toolRestriction;

            numMovesProcessed = 0;
            // The three subscriptions made here are the ones Dispose(true) removes, so any new
            // subscription needs a matching removal there.
            this.operations.SetToIncomplete += Operations_OnSetToIncomplete;
            this.simulationSettings.ToolpathSettingsChanged += Settings_ToolpathSettingsChanged;
            this.toolpathAnalysisChangedNotifier.Changed += ToolpathAnalysisChangedNotifier_Changed;
        }

        /// <summary>
        /// Finalizer for this class; releases only what does not need the managed state.
        /// </summary>
        ~BackPlotter()
        {
            // With disposing false only the disposed flag is set; events and sections are left
            // alone.
            Dispose(false);
        }

        /// <summary>
        /// Dispose method that does the dirty work for this class.
        /// </summary>
        /// <param name="disposing">Boolean; we're disposing if this is true</param>
        protected void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (disposed)
                return;

            if (disposing)
            {
                this.simulationSettings.ToolpathSettingsChanged -= Settings_ToolpathSettingsChanged;
                this.operations.SetToIncomplete -= Operations_OnSetToIncomplete;
                this.toolpathAnalysisChangedNotifier.Changed -= ToolpathAnalysisChangedNotifier_Changed;

                // Only sections that implement IDisposable are disposed here; the dictionary is
                // then emptied.
                toolpathSections.Values.OfType<IDisposable>().DisposeAll(); ;
                toolpathSections.Clear();
            }

            disposed = true;
        }

        /// <summary>
        /// Implementation of the Dispose function declared by IDisposable; you use this when
        /// you're done with this class instance. All the work is done in
        /// Dispose(Boolean). Additionally we call GC.SuppressFinalize so that the object can be
        /// collected in Gen 0 or Gen 1.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // We don't want the Finalizer to be called, because Dispose was explicitly called.
            System.GC.SuppressFinalize(this);
        }

        public IReadOnlyDictionary<int, SlicingToolpathRenderer> ToolpathSections
        {
            get { return toolpathSections; }
        }
        public IOptional<ArmOrTurretAxisGroup> ArmOrTurretAxisGroup { get; }
        public IToolpathLineCreator LineCreator { get; set; }
        public IToolpathPointCreator PointCreator { get; set; }
        public IToolpathLineCreator UpperWireHolderLineCreator { get; set; }
        public IToolpathPointCreator UpperWireHolderPointCreator { get; set; }
        public IToolpathWireVectorCreator WireVectorCreator { get; set; }
        public IToolpathVectorCreator VectorCreator { get; set; }
        public IQuickVerifyCreator QuickVerifyCreator { get; set; }

        /// <summary>
        /// Renders the visible toolpath sections for the current simulation position.
        /// </summary>
        /// <param name="options">The rendering options, including whether this is rendering for picking</param>
        /// <returns>True if work remains to be done, false if no work remains.</returns>
        public bool Draw(RenderingOptions options)
        {
            bool workRemains = false;
            // Builds or rebuilds sections first, so a pending reset takes effect before anything
            // is drawn.
            AddRemainingSections();

            // Returns before PushAttrib, so no GL state is changed when no position has been set.
            if (simulationPosition is null)
            {
                return workRemains;
            }

            GL.PushAttrib(AttribMask.EnableBit | AttribMask.CurrentBit | AttribMask.PointBit | AttribMask.LineBit);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.ColorMaterial);

            // The window from stepToStartFrom to stepToStopAfter is in global move numbers; a
            // negative restrict index is clamped to 0.
            int stepToStartFrom = Math.Max(0, parameters.GetRestrictDrawingStepIndex());
            int stepToStopAfter = operations.NumMoves - 1;
            if (this.parameters.GetshowOperation() == OperationShowMode.Segment)
            {
                // Segment mode keeps numFollow moves behind and numTrace moves ahead of the
                // current index; with index 100, numFollow 20 and numTrace 5 the window becomes 80
                // to 105.
                stepToStartFrom = Math.Max(stepToStartFrom, simulationPosition.Index - parameters.GetnumFollow());
                stepToStopAfter = Math.Min(stepToStopAfter, simulationPosition.Index + parameters.GetnumTrace());
            }
            switch (parameters.GetshowToolpathSegment())
            {
                // FromStart cuts the window off at the current move, while Trace starts it there,
                // narrowing whatever window the earlier steps produced.
                case ToolpathSegmentSelection.FromStart: stepToStopAfter = Math.Min(stepToStopAfter, simulationPosition.Index); break;
                case ToolpathSegmentSelection.Trace: stepToStartFrom = Math.Max(stepToStartFrom, simulationPosition.Index); break;
            }

            // We now need to find the current offset of the start, in order to calculate the relative start for the toolpath sections
            // of CombinedMachineOperation instances
            int movesInPrecedingOperations = 0;
            // The offset is only computed for machine operations; otherwise it stays 0 and the
            // global window is used directly as each section's local range.
            if (operations[0] is MachineOperation && toolpathSections.Keys.Count() > 0)
            {
                // Uses the current operation if it has a section, else the lowest loaded operation
                // index above it; FirstOrDefault yields 0 when there is none.
                int lastLoadedSection = toolpathSections.ContainsKey(simulationPosition.OperationIndex) ? simulationPosition.OperationIndex :
                    toolpathSections.Keys.Where(k => k > simulationPosition.OperationIndex).OrderBy(k => k).FirstOrDefault();
                // When non-zero, sums the move counts of operations up to that index that have no
                // section, since the loop below adds counts only for operations that do.
                if (lastLoadedSection != 0)
                    movesInPrecedingOperations = Enumerable.Range(0, lastLoadedSection + 1).Where(i => !toolpathSections.ContainsKey(i)).Sum(i => operations[i].Count);
                else
                    movesInPrecedingOperations = operations[toolpathSections.Keys.First()].NumMovesBefore;
            }

            // The offset grows by each section's move count in iteration order, so the conversion
            // to local ranges assumes sections are visited in ascending operation order.
            foreach (KeyValuePair<int, SlicingToolpathRenderer> section in ToolpathSections)
            {
                int operationIndex = section.Key;
                var plotter = section.Value;
                IOperation<IMove> operation = operations[operationIndex];
                bool render = true;

                if (this.parameters.GetshowOperation() == OperationShowMode.CurrentOperation && operationIndex != simulationPosition.OperationIndex)
                {
                    render = false;
                }

                // Converts the global window to this operation's moves: with window 120 to 180,
                // 100 preceding moves and 50 moves here, startMove is 20 and endMove is min(80,
                // 49) = 49; for the next section, offset 150 gives start 0.
                var startMove = Math.Max(stepToStartFrom - movesInPrecedingOperations, 0);
                var endMove = Math.Min(stepToStopAfter - movesInPrecedingOperations, operation.Count - 1);

                // The window lies wholly before or after this operation, so nothing of it is
                // drawn.
                if (startMove >= operation.Count || endMove < 0)
                    render = false;

                if (render)
                {
                    plotter.PositionToStartFrom = startMove;
                    plotter.PositionToStopAfter = endMove;
                    plotter.Options = options;
                    // render til done
                    workRemains |= !plotter.Render();
                }
                else
                {
                    // Minus one marks the section as having no range to draw.
                    plotter.PositionToStartFrom = -1;
                    plotter.PositionToStopAfter = -1;
                    // In low graphic memory mode, hidden sections also release their resources.
                    if (UbvsIniParams.LowGraphicMemoryMode)
                        plotter.FreeResources();
                }

                movesInPrecedingOperations += operation.Count;
            }

            // handle other rendering
            if (!options.IsPicking && !isAtEnd && (simulationPosition.MoveIndex > 0))
            {
                IOperation<IMove> op = operations[simulationPosition.OperationIndex];
                IMove move = op[simulationPosition.MoveIndex];
                if (op.Tool.HasValue)
                {
                    if (parameters.GetshowRapidMoves() || !move.Flags.HasFlag(MoveFlags.Rapid))
                    {

                        ITool tool = op.Tool.Value;

                        // next valid move position to previous.
                        GL.PushAttrib(AttribMask.LineBit);

                        GL.LineWidth(3.0f * parameters.GetLineWidthScale());
                        GL.Begin(PrimitiveType.Lines);
                        GL.Color3(1f, 1f, 0f);

                        // NEXT POINT FOR TOOL
                        if (LineCreator != null)
                        {
                            // Contact-point and toolpath lines are drawn separately, so both can
                            // appear together when both are visible.
                            if (parameters.GetToolContactPointVis() == ComponentVisibility.Show)
                            {
                                DrawLine(LineCreator, simulationPosition, true);
                            }

                            if (parameters.GetToolpathVis() == ComponentVisibility.Show)
                            {
                                DrawLine(LineCreator, simulationPosition, false);
                            }
                        }

                        // FOR wire tools with upper and lower z arms draw
                        // another line for the upper next point
                        if (tool.Type == UBVSToolType.Wire)
                        {
                            if (UpperWireHolderLineCreator != null)
                                DrawLine(UpperWireHolderLineCreator, simulationPosition, false);
                        }

                        // Ends the Lines primitive opened above; DrawLine only emits vertices
                        // between these calls.
                        GL.End();
                        GL.PopAttrib();
                    }
                }
            }

            GL.PopAttrib();

            return workRemains;
        }

        private void DrawLine(IToolpathLineCreator lineCreator, SimulationPosition simulationPosition, bool isToolContactPoint)
        {
            // Only walkers that have already processed this move are asked for lines; otherwise
            // nothing is drawn this frame.
            if (!(lineCreator is Util.AsyncOperationWalker.AsyncOperationWalker<IOperation<IMove>, IMove> asyncWalker)
                || !asyncWalker.HasFinished(simulationPosition.OperationIndex, simulationPosition.MoveIndex))
                return; // lines have not yet been created

            // Asks for the polylines between the previous and the current move; the task is not
            // awaited, so drawing never blocks on it.
            Task<Optional<Vectorf[]>[]> task = lineCreator.GetPolylinesAsync(simulationPosition.OperationIndex, simulationPosition.MoveIndex - 1, simulationPosition.MoveIndex, isToolContactPoint, System.Threading.CancellationToken.None);
            // Only an already finished, successful task with a first polyline is used; anything
            // else leaves this frame without the line.
            if (task.IsCompleted && !task.IsCanceled && !task.IsFaulted &&
                task.Result.First().HasValue)
            {
                // Each consecutive point pair becomes one segment, since the caller draws with the
                // Lines primitive; points A, B, C give A-B and B-C.
                var points = task.Result.First().Value;
                Vectorf p1 = points.First();
                foreach (var p2 in points.Skip(1))
                {
                    GL.Vertex3(p1.X, p1.Y, p1.Z);
                    GL.Vertex3(p2.X, p2.Y, p2.Z);
                    p1 = p2;
                }
            }
        }

        /// <summary>
        /// Frees each section's graphics resources but keeps the sections, so they can recreate
        /// them when drawn again.
        /// </summary>
        public void FreeResources()
        {
            foreach (var section in toolpathSections.Values)
            {
                section.FreeResources();
            }
        }

        /// <summary>
        /// Joins the sections' geometry in dictionary order; empty until sections have been built.
        /// </summary>
        public IEnumerable<Geometry3dView> GetToolpath()
        {
            return toolpathSections.Values.SelectMany(x => x.GetToolpathSection());
        }
 
        public IEnumerable<Geometry3dView> GetToolContactPoints()
        {
            return toolpathSections.Values.SelectMany(x => x.GetToolContactPointsSection());
        }

        /// <summary>
        /// Stored for the next Draw; Draw does nothing until a position has been set.
        /// </summary>
        public void SetSimulationPosition(SimulationPosition position, bool isAtEnd)
        {
            this.isAtEnd = isAtEnd;
            this.simulationPosition = position;
        }

        public void AddRemainingSections()
        {
            // Reset path: every section is freed and disposed and the move offset and completion
            // flag are cleared, so the code below rebuilds from operation 0.
            if (this.toolpathAnalysisChanged)
            {
                this.toolpathAnalysisChanged = false;
                foreach (var section in toolpathSections.Values)
                {
                    section.FreeResources();
                    section.Dispose();
                }
                toolpathSections.Clear();
                this.numMovesProcessed = 0;
                this.toolpathComplete = false;
            }

            // Sections are built only once the operation list reports complete; before that, no
            // sections exist.
            if (operations.IsComplete && !toolpathComplete)
            {
                var localOperations = operations;
                toolpathComplete = localOperations.IsComplete;

                // Continues after the highest existing key, or from 0 when there are no sections.
                int startIndex = Util.Extensions.EnumerableExtensions.MaxOrNone(toolpathSections.Keys)
                    .Select(x => x + 1)
                    .GetValueOrDefault();
                for (int i = startIndex; i < localOperations.Count; i++)
                {
                    // Adds the previous operation's count before building operation i; with counts
                    // 10, 20 and 30, operations 0, 1 and 2 get offsets 0, 10 and 30.
                    numMovesProcessed += i == 0 ? 0 : operations[i - 1].Count;

                    // For machine operations, maps each tool's stream number to that tool's color
                    // index; tools sharing a stream number overwrite each other, keeping the last.
                    var coloring = new Dictionary<int, int>();
                    IOperation<IMove> operation = localOperations[i];
                    if (operation is MachineOperation machineOperation)
                    {
                        foreach (var tool in machineOperation.Tools)
                        {
                            var twmd = tool.Value.Tool;
                            var streamNumber = parameters.GetStreamNumber(tool.Key);
                            coloring[streamNumber] = localOperations.ToolColorIndex[twmd.ToolId];
                        }
                    }

                    // Operations without a tool are skipped, leaving a gap in the keys that Draw's
                    // offset logic accounts for.
                    if (operation.Tool.HasValue)
                    {
                        if (!this.toolRestriction.HasValue || operation.GetTools().Contains(this.toolRestriction.Value))
                        {
                            // The creators are copied into the section at build time, so changing
                            // them later only reaches sections built after the next reset.
                            var section = new SlicingToolpathRenderer(
                                            localOperations,
                                            i,
                                            localOperations.ToolColorIndex[operation.Tool.Value.ToolId],
                                            this.numMovesProcessed,
                                            this.parameters,
                                            this.pickingColorTable,
                                            this.toolpathAnalysisState,
                                            ArmOrTurretAxisGroup,
                                            coloring)
                            {
                                LineCreator = LineCreator,
                                PointCreator = PointCreator,
                                UpperWireHolderLineCreator = UpperWireHolderLineCreator,
                                UpperWireHolderPointCreator = UpperWireHolderPointCreator,
                                VectorCreator = VectorCreator,
                                WireVectorCreator = WireVectorCreator,
                                QuickVerifyCreator = QuickVerifyCreator
                            };
                            // Registers the new section with the broadcaster.
                            redrawRequiredBroadcaster.Register(section);
                            toolpathSections.Add(i, section);
                        }
                    }
                }
            }
        }

        public BoundingBoxf GetBoundingBox(bool visibleOnly)
        {
            // Builds any pending sections first so the box covers them.
            AddRemainingSections();

            BoundingBoxCalculator boundingBox = new BoundingBoxCalculator();

            foreach (var section in toolpathSections.Values)
            {
                boundingBox.Add(section.GetBoundingBox(visibleOnly));
            }
            // Combines each section's box; with no sections the result is whatever an empty
            // calculator gives.
            return boundingBox.BoundingBox;
        }

        /// <summary>
        /// Event response when toolpath settings are changed
        /// </summary>
        /// <param name="src">Object triggering event</param>
        /// <param name="args">arguments associated with event</param>
        private void Settings_ToolpathSettingsChanged(object src, EventArgs args)
        {
            // Only flags the rebuild and asks for a redraw; the sections are rebuilt by the next
            // AddRemainingSections call.
            toolpathAnalysisChanged = true;
            redrawRequiredBroadcaster.TriggerRedrawRequired();
        }

        private void Operations_OnSetToIncomplete(object sender, EventArgs e)
        {
            // An incomplete operation list causes the same deferred reset, and new sections are
            // only built once it reports complete again.
            toolpathAnalysisChanged = true;
            redrawRequiredBroadcaster.TriggerRedrawRequired();
        }

        private void ToolpathAnalysisChangedNotifier_Changed(object sender, ToolpathAnalysisChangedEventArgs e)
        {
            // The new options are stored before flagging, so the rebuilt sections receive them.
            toolpathAnalysisState = e.ToolpathAnalysisOptions;
            toolpathAnalysisChanged = true;
            redrawRequiredBroadcaster.TriggerRedrawRequired();
        }
    }
}
