// Stand-in for namespaces of the maker's visualisation libraries that src imports with `using`
// but takes no type from (MeldeRix.Interop and MeldeRix.Interop.Managed.Scene in
// MachineSimulationRendering.cs and IOFSimulationRendering.cs, MeldeRix.GraphicsRenderers.OpenGl.Shaders
// in SimStreamRefineNotifier.cs and SimStreamColorScheme.cs, MeldeRix.Visual3D in
// Simulations/CNCSimSimulation.cs, MeldeRix.Simulations.Graphics in Simulations/ScopedEditMode.cs and
// AutoChuckCollisionMeshes.cs). MeldeRix.OpenTK
// (Simulations/Caching/CachingSimulationData.cs) gets none: inside namespace MeldeRix it would
// capture the qualified names OpenTK.Matrix4, OpenTK.Graphics.OpenGL.GL... that src writes.
// Each holds only an empty internal class, so the namespace exists and the `using` compiles.

namespace MeldeRix.Interop
{
    internal static class VisualizationNamespaceAnchor { }
}

namespace MeldeRix.Interop.Managed.Scene
{
    internal static class VisualizationNamespaceAnchor { }
}

namespace MeldeRix.GraphicsRenderers.OpenGl.Shaders
{
    internal static class VisualizationNamespaceAnchor { }
}

namespace MeldeRix.Visual3D
{
    internal static class VisualizationNamespaceAnchor { }
}

namespace MeldeRix.Simulations.Graphics
{
    internal static class VisualizationNamespaceAnchor { }
}
