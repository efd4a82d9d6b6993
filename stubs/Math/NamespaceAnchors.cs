// Stand-in for namespaces of the maker's math library that src imports with `using` but takes no
// type from (ToolpathGeometry.cs, Simulations/CNCSimSimulation.cs). Each holds only an empty
// internal class, so the namespace exists and the `using` compiles. MeldeRix.Math,
// MeldeRix.Math.Util and MeldeRix.Util.Math are left out on purpose: any of them would make
// `Math.Abs(...)` in files under namespace MeldeRix bind to that namespace instead of System.Math.

namespace MeldeRix.Numerics
{
    internal static class MathNamespaceAnchor { }
}

namespace MeldeRix.Meshing
{
    internal static class MathNamespaceAnchor { }
}
