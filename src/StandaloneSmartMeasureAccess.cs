using System;
using System.Collections.Generic;
using System.Windows;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// SmartMeasureAccess specialized to be used in a standalone application (outside of nCCSim)
    /// </summary>
    public class StandaloneSmartMeasureAccess : ISmartMeasureAccess, IDisposable
    {
        /// <summary>
        /// Set once by Dispose; a second Dispose call or the finalizer after Dispose does nothing.
        /// </summary>
        private bool disposed;
        private readonly DataProvider m_dataProvider;
        private readonly IRendering m_rendering;

        private MeldeRix.Measure.Tool m_tool;
        /// <summary>
        /// Each verifier maps to the handle returned by AddVerifier; the handle identifies it for
        /// drawing and for SetMeasuredObjectTransform.
        /// </summary>
        private readonly Dictionary<WelrivikVerification, uint> m_verifiers;
        private readonly Dictionary<RenderableKinematicNode, uint> m_kinematicRenderables;
        /// <summary>
        /// Rebuilt whenever the operation changes; the kinematic entries stay for the lifetime of
        /// this object.
        /// </summary>
        private readonly Dictionary<RenderableMesh, uint> m_toolRenderables;
        /// <summary>
        /// Null means no step is selected yet, so verifiers are placed at the default stock
        /// position.
        /// </summary>
        private SimulationPosition m_currentPosition;

        private readonly object m_lock = new object();

        public StandaloneSmartMeasureAccess(
            DataProvider dataProvider,
            IRendering rendering,
            IEnumerable<WelrivikVerification> verifiers)
        {
            m_dataProvider = dataProvider;
            m_rendering = rendering;

            m_verifiers = new Dictionary<WelrivikVerification, uint>();
            m_kinematicRenderables = new Dictionary<RenderableKinematicNode, uint>();
            m_toolRenderables = new Dictionary<RenderableMesh, uint>();

            //Parameter-based initialization of SM-Tool
            MeldeRix.Measure.Tool.Renderer debugDraw = UbvsIniParams.SmartMeasure_DebugDraw ?
                MeldeRix.Measure.Tool.Renderer.SlowMotion :
                MeldeRix.Measure.Tool.Renderer.Disabled;
            m_tool = new MeldeRix.Measure.Tool(debugDraw, this);

            // Add verifier meshes
            foreach (var verifier in verifiers)
            {
                // A verifier listed twice keeps only the handle from its last AddVerifier call.
                m_verifiers[verifier] = m_tool.AddVerifier(verifier.InternalVerifier);
            }

            // Prepare kinematic meshes
            foreach (var kinematicNode in m_dataProvider.Kinematics.Items)
            {
                // Kinematic meshes are created only here; later steps only update their
                // SimulationPosition.
                var kinematicRenderable = (RenderableKinematicNode)(RenderableItemFactory.CreateRenderableKinematicNode(rendering, kinematicNode));
                m_kinematicRenderables.Add(kinematicRenderable, m_tool.AddMesh(kinematicRenderable.GetMesh(), 0.4f, 0.4f, 0.0f, 0.0f));
            }
        }

        ~StandaloneSmartMeasureAccess()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                // Only the disposing path touches m_tool, because the finalizer must not use other
                // managed objects.
                m_tool.Dispose();
                m_tool = null;
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override MeldeRix.Measure.Tool GetTool()
        {
            return m_tool;
        }

        /// <summary>
        /// Returns the viewport size of the OpenGL window
        /// </summary>
        /// <returns> OpenGL view port size</returns>
        public override Size GetWindowSize()
        {
            return OpenGLUtilities.GetInstance().GetScreenSize();
        }

        /// <summary>
        /// Renders the stencil buffer for computing the SM-Tool output
        /// </summary>
        /// <returns> Is true if the renderable was successfully rendered</returns>
        public override bool RenderToStencil()
        {
            var allRenderedSuccessfully = true;
            // Depth and stencil are cleared so values from the previous pass do not mix in, while
            // the color buffer is left as is.
            GL.Clear(ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
            // Saves every attribute changed below; PopAttrib later restores the color mask,
            // stencil, depth and cull state, so the two calls must stay paired.
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.ColorMask(false, false, false, false);
            GL.Enable(EnableCap.StencilTest);
            GL.Enable(EnableCap.DepthTest);
            // Culling is off so triangles facing away from the viewer also reach the depth and
            // stencil buffers.
            GL.Disable(EnableCap.CullFace);

            // Drawing is done on a single command queue, so unlike an context switch within nCCSim,
            // we don't need to reinitialize any identity matrices (GL.LoadIdentity)

            // Draw verifiers
            foreach (var verifier in m_verifiers)
            {
                // Each verifier's transform is pushed and popped so it does not carry over to the
                // next verifier or to the tools and kinematics.
                GL.PushMatrix();

                TransformationMatrixManaged position;
                if (m_currentPosition != null)
                {
                    // The position is the machine position of the current move for this verifier's
                    // component.
                    position = VerifyMoveUtil.GetMove(m_dataProvider.VerifyOperations, m_currentPosition).MachinePosition[verifier.Key.GetComponentId()];
                }
                else
                {
                    position = m_dataProvider.DefaultStockPosition.Cast();
                }

                Matrix4 glPosition = ManagedConverters.ConvertToOpenGL(position);
                GL.MultMatrix(ref glPosition);

                // Hidden stock is not drawn, and verifier drawing never changes the returned
                // result.
                if (m_rendering.m_paramAdapter.GetStockVis() != ComponentVisibility.Hide)
                {
                    verifier.Key.myAbstractRenderer.DrawForSmartMeasure(verifier.Value);
                }

                GL.PopMatrix();
            }

            // Draw tools (as simple meshes)
            foreach (var toolRenderable in m_toolRenderables)
            {
                if (toolRenderable.Key.GetVisibility() != ComponentVisibility.Hide)
                {
                    // Once a draw fails, the result stays false, but the remaining items are still
                    // drawn.
                    allRenderedSuccessfully &= toolRenderable.Key.DrawForSmartMeasure(toolRenderable.Value);
                }
            }

            // Draw kinematics (as simple meshes)
            foreach (var kinematicRenderable in m_kinematicRenderables)
            {
                if (kinematicRenderable.Key.GetVisibility() != ComponentVisibility.Hide)
                {
                    allRenderedSuccessfully &= kinematicRenderable.Key.DrawForSmartMeasure(kinematicRenderable.Value);
                }
            }

            // Restore original state
            GL.PopAttrib();

            // Postprocess the output depth and stencil buffers
            m_tool.ReadDepthsAndStencilIndices();

            return allRenderedSuccessfully;
        }

        /// <summary>
        /// Returns the lock object to be locked while SM-tool is extracting from the depth buffer
        /// </summary>
        /// <returns> Lock object</returns>
        public override object GetLock()
        {
            return m_lock;
        }

        /// <summary>
        /// Sets the simulation position from which to render the stencil for SM-Tool
        /// If the operation index of the new position is different from the current one, all relevant objects are recreated (e.g. different tool or kinematics)
        /// </summary>
        /// <param name="pos"> Simulation position</param>
        public void SetSimulationPosition(SimulationPosition pos)
        {
            // Tool meshes are rebuilt only when the operation changes or either position is null;
            // steps within one operation only move them.
            if (m_currentPosition == null || pos == null || m_currentPosition.OperationIndex != pos.OperationIndex)
            {
                // Remove measured objects and clear tool renderable dictionary
                foreach (var toolRenderable in m_toolRenderables.Values)
                {
                    // Measured objects are removed before Clear so the tool does not keep handles
                    // to meshes that are no longer drawn.
                    m_tool.RemoveMeasuredObject(toolRenderable);
                }
                m_toolRenderables.Clear();

                // Create new tool meshes as needed
                if (pos != null)
                {
                    // pos.OperationIndex must be a valid index into VerifyOperations.
                    var tool = m_dataProvider.VerifyOperations[pos.OperationIndex].Tool;
                    if (tool.HasValue)
                    {
                        var toolRenderables = RenderableItemFactory.CreateRenderableTool(tool.Value, m_rendering);
                        foreach (var toolRenderable in toolRenderables)
                        {
                            var part = toolRenderable as RenderableToolPartMesh;
                            if (part != null)
                            {
                                // Only parts matching the tool type are included in SMT
                                if ((part is RenderableLatheToolPartMesh && tool.Value.Type == Streaming.Model.Enums.UBVSToolType.Lathe)
                                    || (part is RenderableWireToolHolderMesh && tool.Value.Type == Streaming.Model.Enums.UBVSToolType.Wire)
                                    || (part is RenderableMillingToolPartMesh && tool.Value.Type == Streaming.Model.Enums.UBVSToolType.Milling))

                                {
                                    // Only parts with non-zero mesh size are included in SMT
                                    if (part.GetMesh().TriangleCount != 0)
                                    {
                                        m_toolRenderables.Add(part, GetTool().AddMesh(part.GetMesh(), 0.4f, 0.4f, 0.0f, 0.0f));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Assign position for all meshes
            foreach (var kinematicMesh in m_kinematicRenderables.Keys)
            {
                // Positions are assigned on every call, including a null position.
                kinematicMesh.SimulationPosition = pos;
            }

            foreach (var toolMesh in m_toolRenderables.Keys)
            {
                toolMesh.SimulationPosition = pos;
            }

            // Runs after the meshes received pos, so the positions read from them during the
            // update belong to the same step.
            if (m_currentPosition != pos)
            {
                m_currentPosition = pos;
                UpdateMeasuredObjectTransforms();
            }
        }

        /// <summary>
        /// Places verifiers the same way RenderToStencil does; a mesh that returns no position
        /// keeps its previous transform.
        /// </summary>
        private void UpdateMeasuredObjectTransforms()
        {
            foreach (var verifier in m_verifiers)
            {
                TransformationMatrixManaged position;
                if (m_currentPosition != null)
                {
                    position = VerifyMoveUtil.GetMove(m_dataProvider.VerifyOperations, m_currentPosition).MachinePosition[verifier.Key.GetComponentId()];
                }
                else
                {
                    position = m_dataProvider.DefaultStockPosition.Cast();
                }

                var glPosition = new Frame(new TransformationMatrix(position));
                m_tool.SetMeasuredObjectTransform(verifier.Value, glPosition);
            }

            foreach (var toolMesh in m_toolRenderables)
            {
                var position = toolMesh.Key.GetPositionForSmartMeasure();
                if (position != null)
                {
                    m_tool.SetMeasuredObjectTransform(toolMesh.Value, new Frame(new TransformationMatrix(position)));
                }
            }

            foreach (var kinematicMesh in m_kinematicRenderables)
            {
                var position = kinematicMesh.Key.GetPositionForSmartMeasure();
                if (position != null)
                {
                    m_tool.SetMeasuredObjectTransform(kinematicMesh.Value, new Frame(new TransformationMatrix(position)));
                }
            }
        }
    }
}
