using MeldeRix.Util;
using System.Collections.Generic;

namespace MeldeRix {
    /// <summary>
    /// Renders a toolpath between a start move and a stop move.
    /// </summary>
    public interface IToolpathRenderer : IRenderer, IGraphicsResource {
        RenderingOptions Options { get; set; }
        /// <summary>
        /// Specifies the move id where the rendering should start from.
        /// </summary>
        int PositionToStartFrom { get; set; }

        /// <summary>
        /// Specifies the move id where the rendering should stop, inclusive.
        /// </summary>
        int PositionToStopAfter { get; set; }

        /// <summary>
        /// Returns the rendered toolpath section.
        /// </summary>
        IEnumerable<Geometry3dView> GetToolpathSection();
        /// <summary>
        /// With visibleOnly set, the box covers only visible parts.
        /// </summary>
        BoundingBoxf GetBoundingBox(bool visibleOnly);
    }
}
