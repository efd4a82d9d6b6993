/*
 * Draws every stock whose verifier in m_verify is not null. One RenderableItem is built per
 * LatheComponents key the first time that key is seen, and it is reused on later frames. Each new
 * item is made from the verifier, the stock's label handler from the simulation and the section
 * plane map. The verifier's abstract renderer is recorded with it, so FreeResources can release it
 * and callers can enumerate it.
 */
using MeldeRix.AbstractRendering;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Util;
using MeldeRix.Simulations;
using System.Collections.Generic;

namespace MeldeRix 
{
    public class StockRendering : RenderingComponent
    {
        private readonly MultiVerifier m_verify;
        /// <summary>
        /// Cache keyed by stock component. Nothing here removes entries, so an item built for a
        /// component is reused for the life of this object.
        /// </summary>
        private readonly Dictionary<LatheComponents, RenderableItem> m_renderableItems;
        /// <summary>
        /// Grows in step with m_renderableItems, gaining one entry each time an item is created.
        /// </summary>
        private readonly List<SimStreamAbstractRenderer> m_abstractRenderers;
        private readonly ISectionPlaneMap m_sectionPlaneMap;
        private readonly Simulation m_simulation;

        
        public StockRendering(DataProvider data, ISimStreamParameterAdapter parameters,
                              IRendering mainRender, MultiVerifier verify, Simulation simulation,
                              ISectionPlaneMap sectionPlaneMap)
            : base(data, parameters, mainRender)
        {
            m_verify = verify;
            m_renderableItems = new Dictionary<LatheComponents, RenderableItem>();
            m_abstractRenderers = new List<SimStreamAbstractRenderer>();
            m_sectionPlaneMap = sectionPlaneMap;
            m_simulation = simulation;
        }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, 
                                  ICollection<IOverlayDrawCallback> overlays)
        {
            foreach (LatheComponents components in m_verify.AllComponents)
            {
                WelrivikVerification currVerify = m_verify[components];
                // A component with a null verifier is skipped and gets no cached item or abstract
                // renderer.
                if (currVerify != null) {
                    RenderableItem item;
                    if (!m_renderableItems.TryGetValue(components, out item)) {
                        // The cast requires the simulation given to the constructor to be a
                        // VerificationSimulation. The stock is looked up by a StockId built from
                        // the same components key used for the cache.
                        item = RenderableItemFactory.CreateRenderableVerifer(MainRendering, currVerify, components,
                                                                             ((VerificationSimulation)m_simulation).GetStock(new StockId(components)).LabelHandler,
                                                                             m_sectionPlaneMap);
                        m_renderableItems.Add(components, item);
                        m_abstractRenderers.Add(currVerify.myAbstractRenderer);
                    }
                    RenderItem(item, transparentItems, renderingOptions);
                }
            }
        }

        public override void FreeResources()
        {
            base.FreeResources();
            // Releases only the abstract renderers recorded by Draw, so verifiers never drawn are
            // not touched.
            foreach (var abstractRenderer in m_abstractRenderers)
            {
                abstractRenderer.FreeResources();
            }
        }

        public BoundingBoxFromOpenGL GetVisibleStockBoundingBox(LatheComponents stockComp)
        {
            // Reads the box through the verifier's abstract renderer rather than the cached item,
            // so it does not rely on Draw having created an item for stockComp.
            return m_verify[stockComp].myAbstractRenderer.GetZoomBoxFromOpenGL(false);
        }

        public IEnumerable<SimStreamAbstractRenderer> GetAbstractRenderers()
        {
            return m_abstractRenderers;
        }
    }
}
