// Stand-in for the maker's visualisation framework (rendering pipeline and its resources): plain
// stand-in written from the project's calls.
using System;
using System.Collections.Generic;
using MeldeRix.Scene;

namespace MeldeRix.CNCSimVisualization
{
    /// <summary>
    /// The pipeline a view model draws through; it owns the resources drawing builds up.
    /// </summary>
    public class OpenGLRenderingPipelineAccess : IDisposable
    {
        public GraphicsResourceManager ResourceManager { get; } = new GraphicsResourceManager();

        public void Dispose()
        {
            ResourceManager.CleanUpGraphicsResources();
        }
    }
}

namespace MeldeRix.Scene
{
    /// <summary>
    /// Keeps caches built while drawing (per-mesh data) so they can be dropped together.
    /// </summary>
    public class GraphicsResourceManager
    {
        private readonly List<Action> releases = new List<Action>();

        /// <summary>
        /// The action drops one cache; it runs at clean-up.
        /// </summary>
        internal void Register(Action release)
        {
            lock (releases)
            {
                releases.Add(release);
            }
        }

        public void CleanUpGraphicsResources()
        {
            lock (releases)
            {
                foreach (Action release in releases)
                {
                    release();
                }
                releases.Clear();
            }
        }
    }
}
