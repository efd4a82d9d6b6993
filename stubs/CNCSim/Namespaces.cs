// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// Sub-namespaces src imports: Triangulation gives the NGETriangle alias target; Dexelblock and
// Volumetric are imported without taking a type, so each holds only an empty internal class.

namespace MeldeRix.CNCSim.Triangulation
{
    /// <summary>A triangle of the engine's triangulation.</summary>
    public struct NGETriangle
    {
    }
}

namespace MeldeRix.CNCSim.Dexelblock
{
    internal static class CNCSimNamespaceAnchor
    {
    }
}

namespace MeldeRix.CNCSim.Volumetric
{
    internal static class CNCSimNamespaceAnchor
    {
    }
}
