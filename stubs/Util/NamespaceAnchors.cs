// Stand-in for namespaces of the maker's libraries that src imports with `using` but takes no type from
// (MW.Collections.Generic in Simulations/Stock.cs, MeldeRix.Base in MeshRenderer.cs, CNCSimSimulation.cs
// and the V19-V21 History adapters, and the others below). Each holds only an empty internal class, so
// the namespace exists and the `using` compiles.

namespace MW.Collections.Generic
{
    internal static class UtilNamespaceAnchor { }
}

namespace MeldeRix.Base
{
    internal static class UtilNamespaceAnchor { }
}

namespace MeldeRix.STD
{
    internal static class UtilNamespaceAnchor { }
}

namespace MeldeRix.Extensions
{
    internal static class UtilNamespaceAnchor { }
}

namespace MeldeRix.ComplexTypes
{
    internal static class UtilNamespaceAnchor { }
}

namespace MeldeRix.BasicTypes
{
    internal static class UtilNamespaceAnchor { }
}
