/*
 * Draws the simulation's wireframe geometries. The first Draw after verify operations complete
 * with a non-empty geometry list merges geometries sharing color and width into groups, then
 * creates and registers one renderer per group. Later Draw calls only render those renderers while
 * the wireframe display parameter is on.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model;
using MeldeRix.OpenGl;
using MeldeRix.CNCSimVisualization;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    public class WireframeRendering : RenderingComponent
    {
        private bool m_isInitialized;
        
        public WireframeRendering(DataProvider data, ISimStreamParameterAdapter parameters, IRendering mainRender) : 
            base(data, parameters, mainRender)
        {
        }

        public override void Draw(RenderingOptions renderingOptions,
            ICollection<RenderableItem> transparentItems,
            ICollection<IOverlayDrawCallback> overlays)
        {
            // Runs once: after m_isInitialized is set, geometries added to the list later are not
            // regrouped.
            if (SimulationData.Geometries != null && SimulationData.VerifyOperations.IsComplete && SimulationData.Geometries.Count > 0 && !m_isInitialized)
            {
                var groupedGeometries = new List<WireframeGeometry>();
                foreach (var geometry in SimulationData.Geometries)
                {
                    WireframeGeometry foundGeometry = null;
                    foreach (var groupedGeometry in groupedGeometries)
                    {
                        // Linear search over existing groups using exact equality; widths 1.0 and
                        // 1.0 share a group, while 1.0 and 1.5 do not.
                        if (geometry.Color == groupedGeometry.Color && geometry.Width == groupedGeometry.Width)
                        {
                            foundGeometry = groupedGeometry;
                            break;
                        }
                    }

                    if (foundGeometry == null)
                    {
                        foundGeometry = new WireframeGeometry {Color = geometry.Color, Width = geometry.Width};
                        groupedGeometries.Add(foundGeometry);
                    }
                    // Every geometry's poly lines are appended to its group's combined geometry,
                    // so there is one renderer per color/width pair rather than per geometry.
                    foundGeometry.AddRange(geometry.PolyLines);
                }

                foreach (var groupedGeometry in groupedGeometries)
                {
                    var renderer = new WireframeGeometryRenderer(groupedGeometry, SimulationParameters);
                    // Each renderer is registered with the main rendering broadcaster and also
                    // kept locally for drawing and freeing.
                    MainRendering.Broadcaster.Register(renderer);
                    m_renderers.Add(renderer);
                }
                m_isInitialized = true;
            }

            if (SimulationParameters.GetShowWireframeGeometries() && m_renderers.Count > 0)
            {
                // PushMatrix and PopMatrix keep any matrix changes made while rendering the groups
                // from affecting later drawing.
                GL.PushMatrix();
                foreach (var renderer in m_renderers)
                {
                    MainRendering.RenderMeshRenderer(renderer, renderingOptions);
                }
                GL.PopMatrix();
            }
        }

        private readonly List<WireframeGeometryRenderer> m_renderers = new List<WireframeGeometryRenderer>();

        /// <summary>
        /// Frees the resources of every group renderer created in Draw.
        /// </summary>
        public override void FreeResources()
        {
            foreach (var renderer in m_renderers)
            {
                renderer.FreeResources();
            }
        }
    }
}
