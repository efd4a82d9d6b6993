/*
 * Keeps a tool node and resolves its cached global visual matrix through the MachineTreeViewModel,
 * returning the view model's success flag.
 */
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization.Framework;

namespace MeldeRix.Simulations {

    public class MachineSimulationToolState {
        public MachineSimulationToolState(ToolNode node)
        {
            this.node = node;
        }

        private readonly ToolNode node;
        public bool GetCachedGlobalVisualMatrix(MachineTreeViewModel viewmodel, out TransformationMatrix matrix)
        {
            return viewmodel.GetCachedGlobalVisualMatrix(node, out matrix);
        }
    }
}
