// Stand-in for the maker's visualisation framework (smart measure on a machine view): plain
// stand-in written from the project's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.CNCSimVisualization.Experimental
{
    // Inside the namespace, so that Tool is the measure tool and not MeldeRix.Tool.
    using MeldeRix.Measure;
    using Tool = MeldeRix.Measure.Tool;

    /// <summary>
    /// Connects a measure tool to a machine view: the meshes the view shows become the tool's
    /// measured objects, placed at their nodes' matrices.
    /// </summary>
    public class AdvancedSmartMeasure : IDisposable
    {
        private const float EdgeTolerance = 0.4f;
        private const float ArcTolerance = 0.4f;

        private readonly MachineTreeViewModel viewModel;
        private Dictionary<BaseReadonlyMeshf, uint> objectIds = new Dictionary<BaseReadonlyMeshf, uint>();

        internal AdvancedSmartMeasure(MachineTreeViewModel viewModel, ISmartMeasureAccess access, Tool.Renderer renderer)
        {
            this.viewModel = viewModel;
            Tool = new Tool(renderer, access);
        }

        public Tool Tool { get; private set; }

        /// <summary>
        /// Adds the meshes new to the view, removes the ones gone and moves all to their current
        /// matrices.
        /// </summary>
        public void SynchronizeFromViewModel()
        {
            if (Tool == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            var visible = viewModel.GetVisibleMeshes();
            var newIds = new Dictionary<BaseReadonlyMeshf, uint>();
            foreach (var entry in visible)
            {
                uint id;
                if (newIds.ContainsKey(entry.Key))
                {
                    continue;
                }
                if (!objectIds.TryGetValue(entry.Key, out id))
                {
                    Meshf mesh = entry.Key as Meshf ?? new Meshf(entry.Key);
                    id = Tool.AddMesh(mesh, EdgeTolerance, ArcTolerance, 0.0f, 0.0f);
                }
                newIds[entry.Key] = id;
                Tool.SetMeasuredObjectTransform(id, new Frame(new TransformationMatrix(entry.Value)));
            }
            foreach (var gone in objectIds.Where(x => !newIds.ContainsKey(x.Key)))
            {
                Tool.RemoveMeasuredObject(gone.Value);
            }
            objectIds = newIds;
            viewModel.SetMeasureObjectIds(newIds);
        }

        public void Dispose()
        {
            if (Tool != null)
            {
                viewModel.SetMeasureObjectIds(new Dictionary<BaseReadonlyMeshf, uint>());
                Tool.Dispose();
                Tool = null;
            }
        }
    }

    public static class SmartMeasureFactory
    {
        public static AdvancedSmartMeasure CreateSmartMeasure(MachineTreeViewModel viewModel, ISmartMeasureAccess access, Tool.Renderer renderer)
        {
            return new AdvancedSmartMeasure(viewModel, access, renderer);
        }
    }
}
