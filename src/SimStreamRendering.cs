using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// The main rendering: it builds the rendering of each registered simulation and draws one
    /// simulation per frame into the current OpenGL context, and it holds what the renderings
    /// share (picking table, redraw broadcaster, tool meshes, toolpath creators, markers).
    /// </summary>
    /// <remarks>
    /// The host owns the context and the camera. Per frame it makes the context current, sets the
    /// viewport, loads the projection and the camera's modelview, clears colour and depth (to
    /// black for a picking pass), calls <see cref="PrepareDraw"/> and <see cref="Draw"/>, and
    /// swaps buffers. <see cref="IRedrawRequiredNotifier.RedrawRequired"/> of
    /// <see cref="Broadcaster"/> (raised on any thread) asks the host for another frame.
    /// <see cref="FreeResources"/> must run with the context current before <see cref="Dispose"/>.
    /// </remarks>
    public class SimStreamRendering : IRendering
    {
        /// <summary>
        /// Scale of the depth axis of the overlay screen matrix. Markers are a few dozen pixels
        /// deep, so a small scale keeps them inside the depth range.
        /// </summary>
        private const float OverlayDepthScale = 1e-4f;

        private readonly object m_cleanupLock = new object();
        private readonly object m_lock = new object();
        private readonly Dictionary<ISimulation, SimulationRendering> m_simulationRenderings = new Dictionary<ISimulation, SimulationRendering>();
        private readonly Dictionary<KinematicNode, MeshRenderer> m_meshRenderers = new Dictionary<KinematicNode, MeshRenderer>();
        private readonly List<MeshRenderer> m_additionalMeshes = new List<MeshRenderer>();
        private readonly List<IDisposable> m_disposables = new List<IDisposable>();
        /// <summary>
        /// Renderings replaced by a second Register; their GL resources are freed on the next
        /// frame, when the context is current.
        /// </summary>
        private readonly List<SimulationRendering> m_replacedRenderings = new List<SimulationRendering>();
        private readonly ToolpathAnalysisChangedNotifier m_defaultToolpathAnalysisChangedNotifier = new ToolpathAnalysisChangedNotifier();
        private readonly ToolpathCreatorProvider m_toolpathCreatorProvider;
        private readonly RedrawRequiredBroadcaster m_broadcaster = new RedrawRequiredBroadcaster();
        private bool m_cleanedUp;

        public SimStreamRendering(DataProvider dataProvider, ISimStreamParameterAdapter paramAdapter, INativeVerifyMoveFunctions nativeVerifyMoveFunctions)
        {
            DataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            m_paramAdapter = paramAdapter ?? throw new ArgumentNullException(nameof(paramAdapter));
            NativeVerifyMoveFunctions = nativeVerifyMoveFunctions ?? throw new ArgumentNullException(nameof(nativeVerifyMoveFunctions));

            PickingIdTable = new PickingColorTable();
            ToolMeshContainer = new ToolMeshRendererContainer(m_broadcaster, paramAdapter.GetToolMeshProfileTolerance());
            m_toolpathCreatorProvider = new ToolpathCreatorProvider(dataProvider, paramAdapter, ExceptionHandler.GlobalInstance);
            var sharedGraphicsResources = new SharedGraphicsResources();
            sharedGraphicsResources.Initialize(m_broadcaster);
            SharedGraphicsResources = sharedGraphicsResources;
        }

        #region IRendering properties

        /// <summary>
        /// The simulation drawn last stands at the last move of its complete operation list, so
        /// there is no next move to show.
        /// </summary>
        public bool IsAtEnd { get; private set; }

        public IPickingColorTable PickingIdTable { get; }

        public ToolMeshRendererContainer ToolMeshContainer { get; }

        public IRedrawRequiredBroadcaster Broadcaster => m_broadcaster;

        public DataProvider DataProvider { get; }

        public IToolpathCreatorProvider TPCreatorProvider => m_toolpathCreatorProvider;

        public ISharedGraphicsResources SharedGraphicsResources { get; }

        /// <summary>
        /// The parameters of the last Draw call (the constructor's until then).
        /// </summary>
        public ISimStreamParameterAdapter m_paramAdapter { get; private set; }

        public INativeVerifyMoveFunctions NativeVerifyMoveFunctions { get; }

        public event EventHandler<SimulationRenderingEventArgs> SimulationRenderingCreated;

        #endregion

        #region Life time

        public void InvokeIfNotCleanedUp(Action<IRendering> action)
        {
            lock (m_cleanupLock)
            {
                if (!m_cleanedUp)
                    action(this);
            }
        }

        public T InvokeIfNotCleanedUp<T>(Func<IRendering, T> action, T fallback)
        {
            lock (m_cleanupLock)
            {
                return m_cleanedUp ? fallback : action(this);
            }
        }

        public void RegisterDispose(IDisposable disposable)
        {
            lock (m_lock)
            {
                m_disposables.Add(disposable);
            }
        }

        /// <summary>
        /// Frees the GL resources of everything this rendering drew; needs the context current.
        /// Drawing again rebuilds them.
        /// </summary>
        public void FreeResources()
        {
            List<SimulationRendering> renderings;
            List<MeshRenderer> meshRenderers;
            lock (m_lock)
            {
                renderings = m_simulationRenderings.Values.Concat(m_replacedRenderings).ToList();
                m_replacedRenderings.Clear();
                meshRenderers = m_meshRenderers.Values.Concat(m_additionalMeshes).ToList();
            }

            foreach (var rendering in renderings)
            {
                rendering.FreeResources();
            }
            foreach (var meshRenderer in meshRenderers)
            {
                meshRenderer.FreeResources();
            }
            ToolMeshContainer.FreeResources();
            SharedGraphicsResources.FreeResources();
        }

        /// <summary>
        /// Ends the rendering: actions given to InvokeIfNotCleanedUp no longer run, and the
        /// renderings, toolpath creators and registered objects are disposed.
        /// </summary>
        public void Dispose()
        {
            lock (m_cleanupLock)
            {
                if (m_cleanedUp)
                    return;
                m_cleanedUp = true;
            }

            List<IDisposable> disposables;
            lock (m_lock)
            {
                disposables = m_simulationRenderings.Values.Concat(m_replacedRenderings).OfType<IDisposable>()
                    .Concat(m_meshRenderers.Values)
                    .Concat(m_disposables)
                    .ToList();
                m_simulationRenderings.Clear();
                m_replacedRenderings.Clear();
                m_meshRenderers.Clear();
                m_additionalMeshes.Clear();
                m_disposables.Clear();
            }

            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }
            ToolMeshContainer.Dispose();
            m_toolpathCreatorProvider.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Simulation renderings

        /// <summary>
        /// Builds the rendering that fits the simulation (machine, IOF, verification, or backplot
        /// for any other simulation) and raises SimulationRenderingCreated. Registering a
        /// simulation again replaces its rendering. Without a notifier the renderings get one
        /// that never reports a change; machine and IOF simulations without display attributes
        /// show no node selected or highlighted.
        /// </summary>
        public void Register(ISimulation simulation, IOptional<IMachineDisplayAttributes> machineRenderAdapter,
                             IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysisChangedNotifier)
        {
            if (simulation == null)
                throw new ArgumentNullException(nameof(simulation));

            IToolpathAnalysisChangedNotifier notifier = toolpathAnalysisChangedNotifier != null && toolpathAnalysisChangedNotifier.HasValue
                ? toolpathAnalysisChangedNotifier.Value
                : m_defaultToolpathAnalysisChangedNotifier;
            IMachineDisplayAttributes displayAttributes = machineRenderAdapter != null && machineRenderAdapter.HasValue
                ? machineRenderAdapter.Value
                : new NoMachineDisplayAttributes();

            SimulationRendering rendering;
            switch (simulation)
            {
                case MachineSimulation machineSimulation:
                    rendering = new MachineSimulationRendering(machineSimulation, this, displayAttributes, notifier);
                    break;
                case IOFSimulation iofSimulation:
                    rendering = new IOFSimulationRendering(iofSimulation, this, displayAttributes, Optional.Some(notifier));
                    break;
                case VerificationSimulation verificationSimulation:
                    rendering = new VerificationSimulationRendering(verificationSimulation, this, notifier);
                    break;
                case Simulation backplotSimulation:
                    rendering = new BackplotSimulationRendering(backplotSimulation, this, notifier);
                    break;
                default:
                    throw new ArgumentException("No rendering for a simulation of type " + simulation.GetType().Name + ".", nameof(simulation));
            }

            lock (m_lock)
            {
                if (m_simulationRenderings.TryGetValue(simulation, out SimulationRendering replaced))
                {
                    m_replacedRenderings.Add(replaced);
                    (replaced as IDisposable)?.Dispose();
                }
                m_simulationRenderings[simulation] = rendering;
            }

            SimulationRenderingCreated?.Invoke(this, new SimulationRenderingEventArgs(rendering));
            m_broadcaster.TriggerRedrawRequired();
        }

        /// <summary>
        /// Returns null for a simulation that was not registered.
        /// </summary>
        public SimulationRendering GetSimulationRendering(Simulation simulation)
        {
            lock (m_lock)
            {
                return simulation != null && m_simulationRenderings.TryGetValue(simulation, out SimulationRendering rendering) ? rendering : null;
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Lets a machine rendering bring its view model up to date before the frame; call it with
        /// the context current, before Draw.
        /// </summary>
        public void PrepareDraw(Simulation simulation)
        {
            if (GetSimulationRendering(simulation) is CNCSimSimulationRendering cncSimRendering)
            {
                cncSimRendering.PrepareDraw();
            }
        }

        /// <summary>
        /// Draws the simulation at its current position into the current context, with the
        /// projection and modelview the caller has loaded: the opaque parts, then the transparent
        /// parts from back to front, then the overlays. A picking pass (options.IsPicking) draws
        /// flat and without lighting, transparent parts in place and no overlays. Returns false
        /// when the simulation has no rendering.
        /// </summary>
        public bool Draw(Simulation simulation, ISimStreamParameterAdapter paramAdapter, RenderingOptions options)
        {
            if (m_cleanedUp)
                return false;

            options = options ?? new RenderingOptions();
            if (paramAdapter != null)
            {
                m_paramAdapter = paramAdapter;
            }

            SimulationRendering rendering = GetSimulationRendering(simulation);
            if (rendering == null)
                return false;

            FreeReplacedRenderings();

            SimulationPosition position = simulation.CurrentPosition;
            IsAtEnd = position != null && simulation.Operations.IsComplete && position.Index == simulation.Operations.NumMoves - 1;
            rendering.SimulationPosition = position;

            var transparentItems = new List<RenderableItem>();
            var overlays = new List<IOverlayDrawCallback>();
            List<MeshRenderer> additionalMeshes;
            lock (m_lock)
            {
                additionalMeshes = m_additionalMeshes.ToList();
            }

            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            try
            {
                SetUpPass(options);

                rendering.Draw(options, transparentItems, overlays);
                foreach (var meshRenderer in additionalMeshes)
                {
                    RenderMeshRenderer(meshRenderer, options);
                }

                DrawTransparentItems(transparentItems, options);

                if (!options.IsPicking)
                {
                    DrawOverlays(overlays);
                }
            }
            finally
            {
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PopMatrix();
                GL.PopAttrib();
            }

            return true;
        }

        /// <summary>
        /// In a picking pass that identifies objects, sets the identifier's picking colour as the
        /// current colour and returns true; otherwise leaves the state alone and returns false.
        /// </summary>
        public bool UpdatePickingColorIfRequired(object identifier, RenderingOptions renderingOptions)
        {
            if (renderingOptions == null || !renderingOptions.IsPicking || !renderingOptions.IdentifyObject)
                return false;

            Color color = PickingIdTable.GetPickingColor(identifier);
            GL.Color3(color.R, color.G, color.B);
            return true;
        }

        /// <summary>
        /// Draws a mesh or wireframe renderer at the current matrix; in an identifying picking
        /// pass in the renderer's picking colour, without its own colours and states.
        /// </summary>
        public void RenderMeshRenderer(Renderer renderer, RenderingOptions options)
        {
            if (renderer == null)
                return;

            if (UpdatePickingColorIfRequired(renderer, options))
            {
                bool couldChangeState = renderer.CanChangeState;
                renderer.CanChangeState = false;
                try
                {
                    renderer.Render();
                }
                finally
                {
                    renderer.CanChangeState = couldChangeState;
                }
            }
            else
            {
                renderer.Render();
            }
        }

        /// <summary>
        /// One renderer per kinematic node (stock, workpiece or fixture mesh), built on first
        /// request and registered with the broadcaster.
        /// </summary>
        public MeshRenderer GetMeshRenderer(KinematicNode node)
        {
            lock (m_lock)
            {
                if (!m_meshRenderers.TryGetValue(node, out MeshRenderer renderer))
                {
                    renderer = new MeshRenderer(node.Mesh);
                    m_broadcaster.Register(renderer);
                    m_meshRenderers.Add(node, renderer);
                }
                return renderer;
            }
        }

        /// <summary>
        /// Meshes drawn with every frame after the simulation. The caller keeps ownership.
        /// </summary>
        public void AddAdditionalMeshes(MeshRenderer addMeshRenderer)
        {
            lock (m_lock)
            {
                if (addMeshRenderer == null || m_additionalMeshes.Contains(addMeshRenderer))
                    return;
                m_additionalMeshes.Add(addMeshRenderer);
            }
            m_broadcaster.Register(addMeshRenderer);
            m_broadcaster.TriggerRedrawRequired();
        }

        public void ClearAdditionalMeshes()
        {
            List<MeshRenderer> removed;
            lock (m_lock)
            {
                removed = m_additionalMeshes.ToList();
                m_additionalMeshes.Clear();
            }
            foreach (var meshRenderer in removed)
            {
                m_broadcaster.Unregister(meshRenderer);
            }
            m_broadcaster.TriggerRedrawRequired();
        }

        public object GetPickedObject(int id)
        {
            return PickingIdTable.GetItem(id);
        }

        private void FreeReplacedRenderings()
        {
            List<SimulationRendering> replaced;
            lock (m_lock)
            {
                if (m_replacedRenderings.Count == 0)
                    return;
                replaced = m_replacedRenderings.ToList();
                m_replacedRenderings.Clear();
            }
            foreach (var rendering in replaced)
            {
                rendering.FreeResources();
            }
        }

        private static void SetUpPass(RenderingOptions options)
        {
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);
            GL.DepthMask(true);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.Fog);

            if (options.IsPicking)
            {
                // Every pixel must keep the exact colour it was drawn with.
                GL.Disable(EnableCap.Lighting);
                GL.Disable(EnableCap.Dither);
                GL.Disable(EnableCap.Multisample);
                GL.Disable(EnableCap.LineSmooth);
                GL.Disable(EnableCap.PointSmooth);
                GL.Disable(EnableCap.PolygonSmooth);
                GL.ShadeModel(ShadingModel.Flat);
                return;
            }

            GL.ShadeModel(ShadingModel.Smooth);
            GL.Enable(EnableCap.Normalize);
            GL.Enable(EnableCap.Lighting);
            GL.LightModel(LightModelParameter.LightModelTwoSide, UbvsIniParams.UseOpenGlTwoSidedLighting ? 1 : 0);
            GL.LightModel(LightModelParameter.LightModelAmbient, new[] { 0.2f, 0.2f, 0.2f, 1f });

            // A head light: a directional light along the view direction, given in eye
            // coordinates so it follows the camera.
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Enable(EnableCap.Light0);
            GL.Light(LightName.Light0, LightParameter.Position, new[] { 0f, 0f, 1f, 0f });
            GL.Light(LightName.Light0, LightParameter.Ambient, new[] { 0.1f, 0.1f, 0.1f, 1f });
            GL.Light(LightName.Light0, LightParameter.Diffuse, new[] { 0.8f, 0.8f, 0.8f, 1f });
            GL.Light(LightName.Light0, LightParameter.Specular, new[] { 0.3f, 0.3f, 0.3f, 1f });
            GL.PopMatrix();
        }

        /// <summary>
        /// Transparent parts are drawn from back to front with blending and without depth writes,
        /// so they neither hide each other nor what lies behind them.
        /// </summary>
        private static void DrawTransparentItems(List<RenderableItem> transparentItems, RenderingOptions options)
        {
            if (transparentItems.Count == 0)
                return;

            transparentItems.Sort(new ViewDirectionCenterPointSorter());

            GL.PushAttrib(AttribMask.ColorBufferBit | AttribMask.DepthBufferBit);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.DepthMask(false);
            foreach (var item in transparentItems)
            {
                item.Draw(options);
            }
            GL.PopAttrib();
        }

        /// <summary>
        /// Overlays draw in screen coordinates: the matrix maps pixels around the viewport centre
        /// to clip space and keeps the camera's offsets, so a point placed by the camera's
        /// modelview (scaled into pixels) lands where the camera shows it.
        /// </summary>
        private static void DrawOverlays(List<IOverlayDrawCallback> overlays)
        {
            if (overlays.Count == 0)
                return;

            var viewport = new int[4];
            GL.GetInteger(GetPName.Viewport, viewport);
            if (viewport[2] <= 0 || viewport[3] <= 0)
                return;

            GL.GetFloat(GetPName.ProjectionMatrix, out Matrix4 projection);
            TransformationMatrixManaged screenCoordinatesMatrix = GetScreenCoordinatesMatrix(ManagedConverters.Convert(ref projection), viewport[2], viewport[3]);

            foreach (var overlay in overlays)
            {
                overlay.DrawOverlay(screenCoordinatesMatrix);
            }
        }

        /// <summary>
        /// The overlay projection for a viewport of the given size: x and y scaled to pixels,
        /// depth scaled down, and the offsets of the camera's (orthographic) projection kept.
        /// </summary>
        public static TransformationMatrixManaged GetScreenCoordinatesMatrix(TransformationMatrixManaged projection, int width, int height)
        {
            var screen = new TransformationMatrixManaged(projection);
            screen[0, 0] = 2f / width;
            screen[0, 1] = 0f;
            screen[0, 2] = 0f;
            screen[1, 0] = 0f;
            screen[1, 1] = 2f / height;
            screen[1, 2] = 0f;
            screen[2, 0] = 0f;
            screen[2, 1] = 0f;
            screen[2, 2] = projection[2, 2] < 0 ? -OverlayDepthScale : OverlayDepthScale;
            return screen;
        }

        #endregion

        #region Labels and section planes

        public ISectionPlaneMap CreateSectionPlaneMap()
        {
            return new SectionPlaneMap(m_paramAdapter.GetSectionPlaneColor());
        }

        /// <summary>
        /// The text of a smart measure label: the point (and, on a stock, what the stock knows
        /// about it) or the distance between two points, in the session's unit. Details and the
        /// distance show as the smart measure visibilities ask.
        /// </summary>
        public string FormatLabelInfo(SmartMeasureLabel info)
        {
            if (info == null)
                return string.Empty;

            SmartMeasureVisibility visibility = m_paramAdapter.GetSmartMeasureVisibilities();
            bool details = visibility.HasFlag(SmartMeasureVisibility.Details);
            string unit = DataProvider.Units == Unit.INCH ? "in" : "mm";
            var text = new StringBuilder();

            if (info is IPointLabel point)
            {
                Point3d<float> p = point.GetPoint();
                text.Append("X ").Append(FormatLength(p.X, unit))
                    .Append("  Y ").Append(FormatLength(p.Y, unit))
                    .Append("  Z ").Append(FormatLength(p.Z, unit));
                if (details && point.GetIsPickedOnStock())
                {
                    point.GetDeviation().Match(x => text.AppendLine().Append("Deviation ").Append(FormatLength(x, unit)));
                    point.GetCutToolId().Match(x => text.AppendLine().Append("Tool ").Append(x.ToString(CultureInfo.CurrentCulture)));
                    point.GetCutMoveId().Match(x => text.AppendLine().Append("Move ").Append(x.ToString(CultureInfo.CurrentCulture)));
                    point.GetCollision().Match(x => { if (x) text.AppendLine().Append("Collision"); });
                }
            }
            else if (info is IDistanceLabel distance)
            {
                Vectorf delta = distance.GetAxisDistance();
                if (visibility.HasFlag(SmartMeasureVisibility.Distance) || !details)
                {
                    text.Append("Distance ").Append(FormatLength(delta.Length, unit));
                }
                if (details)
                {
                    if (text.Length > 0)
                        text.AppendLine();
                    text.Append("dX ").Append(FormatLength(delta.X, unit))
                        .Append("  dY ").Append(FormatLength(delta.Y, unit))
                        .Append("  dZ ").Append(FormatLength(delta.Z, unit));
                }
            }
            else
            {
                text.Append(info.Text ?? string.Empty);
            }

            return text.ToString();
        }

        private static string FormatLength(float value, string unit)
        {
            return value.ToString(unit == "in" ? "F4" : "F3", CultureInfo.CurrentCulture) + " " + unit;
        }

        #endregion

        /// <summary>
        /// Display attributes for a machine registered without any: no node is selected or
        /// highlighted.
        /// </summary>
        private class NoMachineDisplayAttributes : IMachineDisplayAttributes
        {
            public event EventHandler NodeIsHighlightedChanged { add { } remove { } }

            public NodeHighlightStatus GetHighlightStatus(Node node) => NodeHighlightStatus.None;

            public bool GetIsNodeSelected(Node node) => false;
        }
    }
}
