// Stand-in for the maker's visualisation framework (overlays drawn in screen space after the
// scene): plain stand-in written from the project's calls.
using System;
using MeldeRix.Visualization;

namespace MeldeRix.CNCSimVisualization
{
    /// <summary>
    /// Something drawn on top of the scene, e.g. a gnomon; the main rendering calls DrawOverlay
    /// with the matrix from scene to screen coordinates.
    /// </summary>
    public abstract class IOverlayDrawCallback : IDisposable
    {
        /// <summary>
        /// Scene-graph content the overlay brings, if any.
        /// </summary>
        public abstract Node RenderableRootNode { get; }

        public abstract Context Context { get; }

        public abstract void DrawOverlay(TransformationMatrixManaged screenCoordinatesMatrix);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// The arrow shape of the machine view's axis indicators.
    /// </summary>
    public class Arrow
    {
    }
}

namespace MeldeRix.Visualization
{
    /// <summary>
    /// A node of the framework's scene graph.
    /// </summary>
    public class Node
    {
    }

    /// <summary>
    /// The drawing context scene-graph content is rendered in.
    /// </summary>
    public class Context
    {
    }
}
