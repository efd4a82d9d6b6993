// Stand-in for the maker's tool-model library (tool helpers: meshes, diameters, collision-checker validation): small working replacement written from the project's calls.
using System.Linq;

namespace MeldeRix
{
    /// <summary>Checks on tools before they are given to the collision checker.</summary>
    public static class ToolUtils
    {
        /// <summary>
        /// A tool can be collision checked when it has a cutting part that is wider than the
        /// collision tolerance and whose radius is larger than the profile tolerance its mesh is
        /// built with.
        /// </summary>
        public static bool ValidateToolForCollisionChecker(Tool tool, float profileTolerance, float collisionTolerance)
        {
            if (tool == null)
            {
                return false;
            }
            var cutting = tool.Parts.Where(p => (p.Kind & ToolPartFlags.Tool) != 0).ToList();
            if (cutting.Count == 0)
            {
                return false;
            }
            double width = cutting.Max(p => p.Width);
            return width > collisionTolerance && width / 2 > profileTolerance;
        }
    }

    /// <summary>Tool meshes for the simulations.</summary>
    public static class MeshHelper
    {
        public static Meshf CreateToolMeshF(Tool tool, double profileTolerance, ToolMeshType meshType)
        {
            return tool.CreateToolMeshF(profileTolerance, meshType);
        }
    }

    /// <summary>The largest diameter of a revolved tool's cutting part.</summary>
    public static class MaxToolDiameterExtractor
    {
        public static double Extract(RevolvedTool tool)
        {
            var cutting = tool.Parts.Where(p => (p.Kind & ToolPartFlags.Tool) != 0 && p.IsRevolved).ToList();
            return cutting.Count == 0 ? tool.GetToolDiameter() : cutting.Max(p => p.Width);
        }
    }
}
