/*
 * Holds one stock's state for the machine simulation: a non-empty list of stock nodes plus the
 * mounted, empty and threading-move matrix values. The first node stands for the whole stock,
 * supplying NodeId and the cached global visual matrix. Drawing for bounding-box detection goes
 * through every node via the MachineTreeViewModel.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization.Framework;

namespace MeldeRix.Simulations {
    public class MachineSimulationStockState {
        public MachineSimulationStockState(IReadOnlyList<StockNode> nodes, bool isMounted, bool isEmpty, TransformationMatrixManaged stockToolpathMatrixForThreadingMove)
        {
            this.nodes = nodes;
            // The list must hold at least one node, since First() throws InvalidOperationException
            // on an empty list.
            NodeId = nodes.First().Id;
            IsMounted = isMounted;
            IsEmpty = isEmpty;
            StockToolpathMatrixForThreadingMove = stockToolpathMatrixForThreadingMove;
        }

        //see MachineTreeViewModel.DrawStockForBoundingBoxDetection()
        public bool DrawStockForBoundingBoxDetection(MachineTreeViewModel viewModel, bool useInitialBoundingBox, bool drawBackFacesOnly, out double[] lastStockModelView, out double[] lastStockProjection) {
            bool drawn = viewModel.DrawStockForBoundingBoxDetection(nodes.First(), useInitialBoundingBox, drawBackFacesOnly, out lastStockModelView, out lastStockProjection);
            foreach (StockNode node in nodes.Skip(1)) { //if a node has a closed parent, it will not automatically be drawn, so draw it explicitly
                // |= does not short-circuit, so every node is drawn, and the result is true if any
                // call drew. The out matrices keep the last node's values.
                drawn |= viewModel.DrawStockForBoundingBoxDetection(node, useInitialBoundingBox, drawBackFacesOnly, out lastStockModelView, out lastStockProjection); 
            }

            return drawn;
        }

        private readonly IReadOnlyList<StockNode> nodes;
        public int NodeId { get; }
        public bool IsMounted { get; }
        public bool IsEmpty { get; }
        public TransformationMatrixManaged StockToolpathMatrixForThreadingMove { get; }

        public bool GetCachedGlobalVisualMatrix(MachineTreeViewModel viewmodel, out TransformationMatrix matrix)
        {
            return viewmodel.GetCachedGlobalVisualMatrix(nodes.First(), out matrix);
        }
    }
}
