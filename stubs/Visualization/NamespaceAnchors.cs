// Stand-in for namespaces of the maker's visualisation libraries that src imports with `using`
// but takes no type from (MeldeRix.Interop and MeldeRix.Interop.Managed.Scene in
// MachineSimulationRendering.cs and IOFSimulationRendering.cs, MeldeRix.Visual3D in
// Simulations/CNCSimSimulation.cs). Each holds only an empty internal class, so the namespace
// exists and the `using` compiles.

namespace MeldeRix.Interop
{
    internal static class VisualizationNamespaceAnchor { }
}

namespace MeldeRix.Interop.Managed.Scene
{
    internal static class VisualizationNamespaceAnchor { }
}

namespace MeldeRix.Visual3D
{
    internal static class VisualizationNamespaceAnchor { }
}
