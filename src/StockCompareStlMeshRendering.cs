/*
 * Draws the first verifier's target mesh, tinted with the workpiece colour and alpha, once per
 * stock component and placed by that component's machine position at the current move. One
 * renderer is kept in m_renderer across frames. It is created and registered with the broadcaster
 * when first needed. It is dropped when the verifier's target changes, so a fresh one is built on
 * the same call.
 */
using System.Collections.Generic;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;

namespace MeldeRix
{
    public class StockCompareStlMeshRendering : RenderingComponent
    {
        private readonly MultiVerifier m_verify;
        /// <summary>
        /// Null until a target is first shown, and reset to null whenever the verifier's target
        /// mesh changes.
        /// </summary>
        private MeshRenderer m_renderer;

        public StockCompareStlMeshRendering(DataProvider data, ISimStreamParameterAdapter parameters,
                                            IRendering mainRendering, MultiVerifier verify)
            : base(data, parameters, mainRendering) {
            m_verify = verify;
        }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems,
                                  ICollection<IOverlayDrawCallback> overlays) {
            // currently we work with only one stock
            WelrivikVerification currVerify = null;
            // Only the first entry of AllComponents is used: the loop breaks after one pass, and
            // currVerify stays null when the collection is empty.
            foreach (LatheComponents components in m_verify.AllComponents) {
                currVerify = m_verify[components];
                break;
            }
            if (currVerify == null) { return; }
            // The stale renderer is released before the visibility check, so a changed target is
            // dropped even while the overlay is hidden.
            if (m_renderer != null && m_renderer.Mesh != currVerify.GetTarget()) {
                MainRendering.Broadcaster.Unregister(m_renderer);
                m_renderer.StopPreprocessing(false);
                m_renderer.FreeResources();
                m_renderer = null;
            }
            if (SimulationParameters.GetShowStockCompareStl() && currVerify.HasTarget()) {
                if (m_renderer == null) {
                    m_renderer = new MeshRenderer(currVerify.GetTarget());
                    MainRendering.Broadcaster.Register(m_renderer);
                }
                m_renderer.MeshFrontColor = SimulationParameters.GetWorkpieceColor();
                m_renderer.AlphaChannel = SimulationParameters.GetWorkpieceAlpha();
                // assumes the mesh local and world coordinate systems are identical
                foreach (LatheComponents components in SimulationData.Kinematics.Stocks.Keys) {
                    // draw with world axis-alignment
                    var openGLTransform = ManagedConverters.ConvertToOpenGL(SimulationData.VerifyOperations[SimulationPosition.OperationIndex][SimulationPosition.MoveIndex].MachinePosition[components]);
                    // Push and pop keep each stock's transform from carrying over into the next
                    // stock or later drawing.
                    OpenTK.Graphics.OpenGL.GL.PushMatrix();
                    OpenTK.Graphics.OpenGL.GL.MultMatrix(ref openGLTransform);
                    m_renderer.Render();
                    OpenTK.Graphics.OpenGL.GL.PopMatrix();
                }
            }
        }
    }
}
