/*
 * Snapshot types published by IOFSimulation.GetState. A simulation state pairs stock states keyed
 * by stock id with tool states keyed by tool node name, both stored as given without copying.
 * Stock and tool states keep their engine node, so drawing code can ask a MachineTreeViewModel to
 * render the stock for bounding box detection or for a cached global visual matrix.
 */
using System.Collections.Generic;
using MeldeRix.Util;
using MeldeRix.CNCSim;
using MeldeRix.Streaming.Model;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization.Framework;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Built by IOFSimulation.UpdateState each time stocks or tools change; the properties are
    /// get-only and the dictionaries are not copied.
    /// </summary>
    public class IOFSimulationState
    {
        public IReadOnlyDictionary<StockId, IOFStockState> Stocks { get; }
        public IReadOnlyDictionary<string, IOFToolState> Tools { get; }

        public IOFSimulationState(IReadOnlyDictionary<StockId, IOFStockState> stockStates, IReadOnlyDictionary<string, IOFToolState> toolState)
        {
            Stocks = stockStates;
            Tools = toolState;
        }
    }

    /// <summary>
    /// Snapshot of an IOF stock for drawing and matrix lookup, taken by IOFStock.UpdateState.
    /// </summary>
    public class IOFStockState
    {
        /// <summary>
        /// Stays null in states built from the operation name constructor, where only OpName is set
        /// and every other property keeps its default.
        /// </summary>
        private readonly StockNode node;

        public Optional<string> OpName { get; }

        public IOFStockState(Optional<string> opName)
        {
            OpName = opName;
        }

        /// <summary>
        /// node.Id is read at once, so a null node throws NullReferenceException.
        /// </summary>
        public IOFStockState(StockNode node, string name, bool isMounted, bool isEmpty, bool useOffset, float toolpathOffsetData, TransformationMatrixManaged stockToolpathMatrixForThreadingMove)
        {
            this.node = node;
            NodeId = node.Id;
            Name = name;
            IsMounted = isMounted;
            IsEmpty = isEmpty;
            UseOffset = useOffset;
            ToolpathOffsetData = toolpathOffsetData;
            StockToolpathMatrixForThreadingMove = stockToolpathMatrixForThreadingMove;
        }

        public int NodeId { get; }
        public string Name { get; }
        public bool IsMounted { get; }
        public bool IsEmpty { get; }
        /// <summary>
        /// When set, the toolpath of the stock is drawn shifted back along X by ToolpathOffsetData.
        /// </summary>
        public bool UseOffset { get; }
        public float ToolpathOffsetData { get; }
        public TransformationMatrixManaged StockToolpathMatrixForThreadingMove { get; }

        /// <summary>
        /// excludeIPW draws the initial stock instead of the in-process workpiece; the only caller
        /// draws without the toolpath offset (useOffset: false).
        /// </summary>
        public bool DrawStockForBoundingBoxDetection(MachineTreeViewModel viewModel, bool excludeIPW, bool useOffset, out double[] lastStockModelView, out double[] lastStockProjection)
        {
            return viewModel.DrawStockForBoundingBoxDetection(node, excludeIPW, false, out lastStockModelView, out lastStockProjection);
        }

        public bool GetCachedGlobalVisualMatrix(MachineTreeViewModel viewmodel, out TransformationMatrix matrix)
        {
            return viewmodel.GetCachedGlobalVisualMatrix(node, out matrix);
        }
    }

    public class IOFToolState
    {
        public ToolNode Tool { get; }
        /// <summary>
        /// Copied from the tool job's TargetStockId by UpdateToolState.
        /// </summary>
        public Optional<string> TargetStockId { get; }

        public IOFToolState(ToolNode tool, Optional<string> targetStockId)
        {
            Tool = tool;
            TargetStockId = targetStockId;
        }

        /// <summary>
        /// The return value and matrix both come from the view model's lookup for this tool node.
        /// </summary>
        public bool GetCachedGlobalVisualMatrix(MachineTreeViewModel viewmodel, out TransformationMatrix matrix)
        {
            return viewmodel.GetCachedGlobalVisualMatrix(Tool, out matrix);
        }
    }
}
