/*
 * Keeps a lazily filled cache of tool part renderers. For each tool and each of four part kinds
 * (holder, adapter, shank, flute), the matching Get method builds a MeshRenderer from the tool's
 * mesh at the stored profile tolerance, registers it with the redraw broadcaster and stores it for
 * reuse. FreeResources releases and unregisters every cached renderer but leaves them in the
 * dictionaries, while Dispose disposes them and empties all four caches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Graphics;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    public class ToolMeshRendererContainer : IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Passed to CreateToolMeshF for every part mesh; it is fixed at construction, so renderers
        /// already cached keep the tolerance they were built with.
        /// </summary>
        private readonly float m_profileTolerance;
        private readonly IRedrawRequiredBroadcaster broadcaster;

        /// <summary>
        /// One renderer per tool and part kind; a tool never requested for a part has no entry in
        /// that dictionary.
        /// </summary>
        private readonly Dictionary<Tool, MeshRenderer> holders;
        private readonly Dictionary<Tool, MeshRenderer> arbors;
        private readonly Dictionary<Tool, MeshRenderer> shafts;
        private readonly Dictionary<Tool, MeshRenderer> flutes;

        public ToolMeshRendererContainer(IRedrawRequiredBroadcaster broadcaster, float profileTolerance)
        {
            this.broadcaster = broadcaster;
            m_profileTolerance = profileTolerance;

            flutes = new Dictionary<Tool, MeshRenderer>();
            shafts = new Dictionary<Tool, MeshRenderer>();
            arbors = new Dictionary<Tool, MeshRenderer>();
            holders = new Dictionary<Tool, MeshRenderer>();
        }

        ~ToolMeshRendererContainer()
        {
            Dispose(false);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected void Dispose(bool disposing)
        {
            // Repeated calls return here, so the cached renderers are disposed at most once.
            if (disposed)
                return;

            // Only an explicit Dispose touches the cached renderers; the finalizer path just marks
            // the object disposed.
            if (disposing)
            {
                DisposeHelper.DisposeAll(flutes.Values);
                flutes.Clear();

                DisposeHelper.DisposeAll(shafts.Values);
                shafts.Clear();

                DisposeHelper.DisposeAll(arbors.Values);
                arbors.Clear();

                DisposeHelper.DisposeAll(holders.Values);
                holders.Clear();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Renderers stay in their dictionaries after this, and the Get methods register a renderer
        /// only when they create it, so a renderer handed out again later is no longer registered
        /// with the broadcaster.
        /// </summary>
        public void FreeResources()
        {
            foreach (MeshRenderer flute in flutes.Values)
            {
                flute.FreeResources();
                broadcaster.Unregister(flute);
            }

            foreach (MeshRenderer Shafts in shafts.Values)
            {
                Shafts.FreeResources();
                broadcaster.Unregister(Shafts);
            }

            foreach (MeshRenderer Arbors in arbors.Values)
            {
                Arbors.FreeResources();
                broadcaster.Unregister(Arbors);
            }

            foreach (MeshRenderer holder in holders.Values)
            {
                holder.FreeResources();
                broadcaster.Unregister(holder);
            }
        }

        public MeshRenderer GetHolderMeshVBO(Tool tool)
        {
            MeshRenderer vbo;
            // On a cache miss the holder mesh is built once for this tool; later calls with the
            // same key return the stored renderer, and the colour is set only here, at creation.
            if (!holders.TryGetValue(tool, out vbo))
            {
                vbo = new MeshRenderer(tool.CreateToolMeshF(m_profileTolerance, ToolMeshType.Holder));
                broadcaster.Register(vbo);
                holders.Add(tool, vbo);
                vbo.MeshFrontColor = Color.FromArgb(0, 128, 255);
            }

            return vbo;
        }

        public MeshRenderer GetArborMeshVBO(Tool tool)
        {
            MeshRenderer vbo;
            if (!arbors.TryGetValue(tool, out vbo))
            {
                vbo = new MeshRenderer(tool.CreateToolMeshF(m_profileTolerance, ToolMeshType.Adapter));
                broadcaster.Register(vbo);
                arbors.Add(tool, vbo);
                vbo.MeshFrontColor = Color.FromArgb(100, 100, 100);
            }

            return vbo;
        }

        public MeshRenderer GetShaftMeshVBO(Tool tool)
        {
            MeshRenderer vbo;
            if (!shafts.TryGetValue(tool, out vbo))
            {
                vbo = new MeshRenderer(tool.CreateToolMeshF(m_profileTolerance, ToolMeshType.Shank));
                broadcaster.Register(vbo);
                shafts.Add(tool, vbo);
                vbo.MeshFrontColor = Color.FromArgb(192, 192, 192);
            }

            return vbo;
        }
        public MeshRenderer GetFluteMeshVBO(Tool tool)
        {
            MeshRenderer vbo;
            if (!flutes.TryGetValue(tool, out vbo))
            {
                vbo = new MeshRenderer(tool.CreateToolMeshF(m_profileTolerance, ToolMeshType.Flute));
                broadcaster.Register(vbo);
                flutes.Add(tool, vbo);
                vbo.MeshFrontColor = Color.FromArgb(255, 128, 0);
            }

            return vbo;
        }
    }
}
