/*
 * Turns the triangulated workpiece from a verification engine into OpenGL draw calls. The verifier
 * renders into a multiplex renderer that wraps the native renderer. While capturing, the multiplex
 * renderer also feeds a frame cache keyed by simulation step, and that cache can later be replayed
 * in place of live data. Every draw locks the native renderer's output buffer and rebuilds the
 * per-group VBOs or display lists only when the buffer version changes. It re-sorts them for
 * transparency, draws triangles and edges, then releases the buffer. The same locked-buffer path
 * also serves section planes, stencil-based smart-measure ids, zoom bounding-box detection and the
 * adaptive refine layout pushed back to the verifier.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Measure;
using MeldeRix.OpenGl;
using MeldeRix.Refine;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK.Graphics.OpenGL;
using Color = System.Drawing.Color;

// ReSharper disable ArrangeAccessorOwnerBody

namespace MeldeRix.AbstractRendering
{
    public partial class SimStreamAbstractRenderer : IRedrawRequiredNotifier
    {
        #region Private fields
        
        /// <summary>
        /// GL state saved at the start of every Draw. GetZoomBoxFromOpenGL restores it, and
        /// bounding-box detection refuses to run until it reports itself initialized.
        /// </summary>
        private readonly OpenGLContextState m_pContextState;
        
        #region Adaptive Quality
        /// <summary>
        /// Computes refine layouts from the GL stack and raises redraws. Its timer is only started
        /// when the quality-draw-on-zoom ini flag is set.
        /// </summary>
        private readonly ViewUpdater m_refineViewUpdater;
        /// <summary>
        /// Last layout sent to the verifier, compared with LayoutsEqual so an unchanged layout is
        /// not sent again. It starts empty.
        /// </summary>
        private List<RefineBox> m_currentRefineLayout;
        #endregion

        #region Abstract Renderers

        /// <summary>
        /// Receives the triangulation and owns the output buffer that GetOutputData locks and
        /// ReleaseOutputData unlocks.
        /// </summary>
        private readonly SimStreamAbstractRendererImpl m_nativeRenderer;
        /// <summary>
        /// Target the verifier renders into. It holds the native renderer and, only while
        /// capturing, the frame cache as well.
        /// </summary>
        private readonly MultiplexAbstractRendererImpl m_multiplexRenderer;

        #endregion

        #region OpenGl data

        /// <summary>
        /// Group id to GL objects for triangle groups. FreeResources uses it to find and delete
        /// each group's buffers and lists.
        /// </summary>
        private readonly Dictionary<int, GlData> glDataByGroupsForTriangles;
        private readonly Dictionary<int, GlData> glDataByGroupsForLines;

        /// <summary>
        /// Draw order for the groups. These lists are re-sorted by view direction when the stock is
        /// transparent.
        /// </summary>
        private readonly List<GlData> glDataForTriangles;
        private readonly List<GlData> glDataForLines;

        /// <summary>
        /// View direction used for the last sort. It is reset to a zero vector after each reload so
        /// the dot-product check in UpdateAndSortGlData forces a new sort.
        /// </summary>
        private Vectorf lastViewDir;
        #endregion

        #region Triangulation info

        /// <summary>
        /// Values last written to the verifier, so UpdateRenderSettings only writes what actually
        /// changed.
        /// </summary>
        private readonly TriangulationInfo triangulationInfo;

        private class TriangulationInfo
        {
            public Color MeshColor { get; set; }
            public VerifierRenderOptions RenderOptions { get; set; }
            public int MeshQuality { get; set; }
            public SimStreamColorScheme ColorScheme { get; set; }
        }

        #endregion

        #region Parameter adapter
        
        /// <summary>
        /// Source of user display settings: stock colour, alpha, visibility, edges, line width,
        /// colour scheme and deviation offset.
        /// </summary>
        private readonly ISimStreamParameterAdapter paramAdapter;

        #endregion

        #region MULTIAXIS

        /// <summary>
        /// Supplies received stock and fixture colours, looked up by the verifier's component id.
        /// </summary>
        private readonly DataProvider dataProvider;

        #endregion

        #region Target update

        private readonly WelrivikVerification verifier;
        /// <summary>
        /// Target mesh seen at the last settings update. It is compared by reference to detect a
        /// changed target in deviation draw mode.
        /// </summary>
        private Meshf lastTargetMesh;
        
        #endregion

        #region Section plane

        private readonly BoundingBoxf m_stockBBox;
        public SectionPlaneRenderer m_sectionPlaneRenderer;
        /// <summary>
        /// Set by InvalidateSectionPlaneRenderer and cleared when the renderer is rebuilt.
        /// </summary>
        private bool m_sectionPlaneRendererInvalid;

        /// <summary>
        /// Only marks the renderer stale; the rebuild waits for the next
        /// RecreateSectionPlaneRendererIfRequired call.
        /// </summary>
        public void InvalidateSectionPlaneRenderer()
        {
            this.m_sectionPlaneRendererInvalid = true;
        }

        /// <summary>
        /// Rebuilds the section plane renderer when it is marked stale and returns true in that
        /// case. The new renderer is sized to the bounding box of the verifier's current mesh, not
        /// the stock box used at construction.
        /// </summary>
        public bool RecreateSectionPlaneRendererIfRequired()
        {
            if (this.m_sectionPlaneRendererInvalid)
            {
                // Unhooked before disposal so the old renderer can no longer call back into
                // OnSectionPlaneDraw.
                this.m_sectionPlaneRenderer.OnDraw -= this.OnSectionPlaneDraw;
                this.m_sectionPlaneRenderer.Dispose();

                this.m_sectionPlaneRenderer =
                    new SectionPlaneRenderer(this.verifier.GetMesh(null, 0.0f).BoundingBox);
                this.m_sectionPlaneRenderer.OnDraw += this.OnSectionPlaneDraw;
                this.m_sectionPlaneRendererInvalid = false;

                return true;
            }

            return false;
        }

        #endregion

        #region Triangulation buffer control

        /// <summary>
        /// True when the locked buffer's version differs from the one last loaded into GL objects.
        /// </summary>
        private bool m_triangulationBufferHasBeenModified;
        private int m_triangulationBufferModificationCount;
        /// <summary>
        /// Non-null only between GetOutputData and ReleaseOutputData; the draw helpers read it
        /// while it is locked.
        /// </summary>
        private TriangulationSet m_lockedTriangulationBuffer;

        #endregion

        #region Picking

        /// <summary>
        /// Colour set for the current draw. When it is not empty it replaces every per-vertex
        /// colour.
        /// </summary>
        private Color m_pickingColor;
        
        #endregion

        #region Capture
        
        // Static scene rendering
        private readonly Simulation4d frameCache;
        // <simIndex, frameCacheIndex>
        private readonly Dictionary<int, int> m_cachedFrameMap;
        // Simulation state
        private int m_currentStepIdx;
        /// <summary>
        /// True while the frame cache is attached to the multiplex renderer and each triangulation
        /// is recorded.
        /// </summary>
        private bool m_isCapturing;
        /// <summary>
        /// True while a cached frame is shown. Verifier redraw requests and refine layout updates
        /// are ignored in that state.
        /// </summary>
        private bool m_isReplaying;
        
        #endregion
        
        #region IDisposable

        private bool disposed;
        #endregion
        
        #endregion

        public SimStreamAbstractRenderer(WelrivikVerification verifier,
                                         BoundingBoxf stockBBox,
                                         ISimStreamParameterAdapter paramAdapter,
                                         DataProvider dataProvider,
                                         IVertexDataConverter converter)
        {
            this.verifier = verifier;
            this.paramAdapter = paramAdapter;
            this.dataProvider = dataProvider;
            this.m_stockBBox = stockBBox;

            this.m_lockedTriangulationBuffer = null;

            this.m_triangulationBufferModificationCount = 0;
            this.m_triangulationBufferHasBeenModified = false;

            this.lastViewDir = new Vectorf();
            this.lastTargetMesh = null;

            this.m_refineViewUpdater = new ViewUpdater();
            this.m_currentRefineLayout = new List<RefineBox>();

            this.m_cachedFrameMap = new Dictionary<int, int>();
            this.m_currentStepIdx = 0;

            // Frame cache with automatic key framing, using a key-frame stride of 500.
            this.frameCache = new Simulation4d {
                AutoKeyFramingEnabled = true,
                KeyFrameStride = 500
            };
            this.m_nativeRenderer = new SimStreamAbstractRendererImpl(UbvsIniParams
                .AbstractRendererDisplayIntermediateTriangulationEnabled,
                converter);
            // Starts with the native renderer only; StartCapturing adds the frame cache later.
            this.m_multiplexRenderer = new MultiplexAbstractRendererImpl(new InteropIndexedAbstractRenderer[] {
                this.m_nativeRenderer
            });

            this.glDataByGroupsForTriangles = new Dictionary<int, GlData>();
            this.glDataForTriangles = new List<GlData>();
            this.glDataByGroupsForLines = new Dictionary<int, GlData>();
            this.glDataForLines = new List<GlData>();

            // Each verifier redraw request triggers a retriangulation through
            // Verifier_RedrawNeeded.
            this.verifier.RedrawNeeded += this.Verifier_RedrawNeeded;

            // Seeded from the verifier's current values so the first settings update only writes
            // differences. ColorScheme stays null, so the first non-null scheme is always sent.
            this.triangulationInfo = new TriangulationInfo {
                MeshColor = this.verifier.MeshColor,
                RenderOptions = this.verifier.RenderOptions,
                MeshQuality = this.verifier.MeshQuality
            };

            // Initially sized to the stock bounding box given to the constructor.
            this.m_sectionPlaneRenderer = new SectionPlaneRenderer(this.m_stockBBox);
            this.m_sectionPlaneRenderer.OnDraw += this.OnSectionPlaneDraw;

            this.m_pContextState = new OpenGLContextState();

            this.m_refineViewUpdater.RedrawNeeded += this.ViewUpdater_RedrawNeeded;
            // Starts the adaptive-quality timer with the zoom delay from the parameter adapter.
            if (UbvsIniParams.QualityDrawOnZoomEnabled) {
                this.m_refineViewUpdater.Start(paramAdapter.GetAdaptiveQualityZoomDelay());
            }
        }

        /// <summary>
        /// Forwards refine-timer requests as this renderer's RedrawRequired event.
        /// </summary>
        private void ViewUpdater_RedrawNeeded(object sender, EventArgs e)
        {
            this.RaiseRedrawRequired();
        }

        #region IDisposable

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SimStreamAbstractRenderer()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Managed objects are released only on the explicit Dispose path; the finalizer path just
        /// marks the instance disposed. A second call returns at once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed) {
                return;
            }
            if (disposing) {
                this.m_sectionPlaneRenderer.OnDraw -= this.OnSectionPlaneDraw;
                this.m_sectionPlaneRenderer.Dispose();

                this.verifier.RedrawNeeded -= this.Verifier_RedrawNeeded;

                this.m_refineViewUpdater.RedrawNeeded -= this.ViewUpdater_RedrawNeeded;
                this.m_refineViewUpdater.Stop();
                this.m_refineViewUpdater.Dispose();

                // The native renderer is disposed before the multiplex renderer that holds it.
                this.m_nativeRenderer.Dispose();
                this.m_multiplexRenderer.Dispose();
                this.frameCache.Dispose();
            }
            this.disposed = true;
        }

        #endregion

        /// <summary>
        /// Applies the requested capture mode, pushes render settings to the verifier and
        /// triangulates into the native renderer. Quality 0 skips triangulation, but a redraw is
        /// still raised.
        /// </summary>
        public void Triangulate(bool capture, int triangulationQuality)
        {
            this.m_triangulationQuality = triangulationQuality;

            if (capture) {
                this.StartCapturing();
            }
            else {
                this.StopCapturing();
            }

            // Triangulation quality starts from 1, which is in fact not the quality: 0
            if (triangulationQuality != 0) {
                // Quality 1 selects high quality (mesh quality 1, options true/true). Any other
                // non-zero value selects mesh quality 2 with options false/false.
                this.UpdateRenderSettings(triangulationQuality == 1);

                // Leaving replay: the cached frame is cleared and the verifier forced to redraw,
                // so the native renderer holds live data again.
                if (this.m_isReplaying) {
                    m_nativeRenderer.Clear();
                    verifier.ForceRedraw();
                    this.m_isReplaying = false;
                }

                if (!UbvsIniParams.DisableDrawAndRenderForCutsim) {

                    // Start and end bracket the render pass. The finally block makes sure
                    // EndTriangulation runs even if Render throws.
                    m_nativeRenderer.StartTriangulation();

                    try {
                        verifier.Render(m_multiplexRenderer);
                        if (m_isCapturing) {
                            // The step is mapped to the frame just rendered before the capture
                            // index moves on. For example, if step 12 renders into frame 3, the
                            // map stores 12→3 and the next capture goes to frame 4.
                            m_cachedFrameMap[this.m_currentStepIdx] = frameCache.CurrentCaptureFrameIndex;
                            frameCache.AdvanceCurrentCaptureFrame();
                        }
                    }
                    finally {
                        m_nativeRenderer.EndTriangulation();
                    }
                }
            }
            this.RaiseRedrawRequired();
        }

        /// <summary>
        /// Clearing the cached scheme makes the next non-null scheme compare as changed, so it is
        /// re-sent to the verifier.
        /// </summary>
        public void InvalidateColorScheme()
        {
            triangulationInfo.ColorScheme = null;
        }

        /// <summary>
        /// Restores the state of the last draw and renders depth only, with back faces culled and
        /// colour writes off. It then samples the depth field to estimate the visible bounding box
        /// and the world distance of one pixel.
        /// </summary>
        public BoundingBoxFromOpenGL GetZoomBoxFromOpenGL(bool fastVersion)
        {
            var result = new BoundingBoxFromOpenGL();

            using (new OpenGLContextAutoRestore(this.GetOpenGLStateOfLastDraw())) {
                // Only depth is cleared. The colour mask below keeps this pass from changing what
                // is on screen.
                GL.Clear(ClearBufferMask.DepthBufferBit);

                GL.Enable(EnableCap.CullFace);
                GL.CullFace(CullFaceMode.Back);
                GL.ColorMask(false, false, false, false);

                GL.Enable(EnableCap.DepthTest);
                GL.DepthMask(true);
                GL.DepthFunc(DepthFunction.Lequal);

                // Before the first Draw there is no valid state, so an empty result is returned.
                if (!this.DrawForBoundingBoxDetection()) {
                    return result;
                }

                var obbHelper = new OpenGLBoundingBoxHelper(this.m_pContextState, numSegments: 3, fastVersion);
                var viewPart = this.m_pContextState.GetViewport();
                // The viewport values are passed as x, y, width and height.
                obbHelper.SpiralFieldIteration(viewPart[0], viewPart[1], viewPart[2], viewPart[3], iterations: 3);

                var bBox = obbHelper.GetBoundingBox();
                // -> get work plane size to one pixel
                var distanceBetweenPixels = obbHelper.GetMaxError() / (float)(3.0 * Math.Sqrt(2));
                result.StockDistanceBetweenPixels = distanceBetweenPixels;
                // The bounding box stays unset when the helper found no geometry.
                if (bBox != null) {
                    result.BoundingBox = bBox;
                }
            }

            return result;
        }

        /// <summary>
        /// Opens a triangulation bracket on the native renderer. Callers must pair it with EndZoom.
        /// </summary>
        public void StartZoom()
        {
            m_nativeRenderer.StartTriangulation();
        }
        
        public void EndZoom()
        {
            m_nativeRenderer.EndTriangulation();
        }

        /// <summary>
        /// Saves GL state, updates the adaptive refine layout when the updater asks for it, then
        /// draws either directly or through the section plane renderer.
        /// </summary>
        public void Draw(Color pickingColor, bool useSectionPlaneRenderer)
        {
            this.m_pickingColor = pickingColor;
            
            // Saved before any drawing, so later bounding-box passes can restore the matrices and
            // viewport of this frame.
            this.m_pContextState.Save();

            // The layout is not recomputed during replay, because the shown data then comes from
            // the frame cache rather than the verifier.
            if (!m_isReplaying && m_refineViewUpdater.IsLayoutUpdateNeeded) {
                var newLayout = m_refineViewUpdater.ComputeLayoutFromOpenGLStack(() => {
                    DrawForBoundingBoxDetectionAndIgnoreResult();
                }, verifier.Precision);
                if (!LayoutsEqual(this.m_currentRefineLayout, newLayout)) {
                    // The verifier update is handed to InvokeRequired subscribers instead of being
                    // run here. The layout is stored right away so the next draw does not send it
                    // again.
                    this.InvokeRequired.Invoke(this, new InvokeRequiredEventArgs(() => {
                        this.verifier.UpdateAutoRefineLayout(newLayout);
                    }));
                    this.m_currentRefineLayout = newLayout;
                }
            }
            
            this.DrawWithSectionsPlaneRenderer(useSectionPlaneRenderer);
        }
        
        /// <summary>
        /// Writes stencil ids for id into the stencil buffer: surface ids from the triangle groups,
        /// then edge ids from the line groups. Lighting and colours are off for both passes.
        /// </summary>
        internal void DrawForSmartMeasure(uint id)
        {
            int outDataVersion;
            bool rendererProvidedData;
            this.m_lockedTriangulationBuffer = this.m_nativeRenderer.GetOutputData(out rendererProvidedData,
                out outDataVersion);

            // For example, if the last loaded count is 5 and the buffer reports version 6, the
            // flag becomes true and the GL data is rebuilt.
            this.m_triangulationBufferHasBeenModified =
                !(this.m_triangulationBufferModificationCount == outDataVersion);
            this.m_triangulationBufferModificationCount = outDataVersion;

            try {
                this.UpdateAndSortGlData();

                bool useVbos = OpenGLCapabilitiyChecker.CanUseVBOs;
                var triangulationBuffer = this.m_lockedTriangulationBuffer;
                // Only the vertex array is enabled on the VBO path, because this pass draws
                // positions without colours.
                if (OpenGLCapabilitiyChecker.CanUseVBOs) {
                    GL.EnableClientState(ArrayCap.VertexArray);
                }

                const StencilOp stencilOpKeep = StencilOp.Keep;
                const StencilOp stencilOpReplace = StencilOp.Replace;

                const EnableCap lightingEnabled = EnableCap.Lighting;
                const AttribMask polygonAttribs = AttribMask.EnableBit |
                                                  AttribMask.StencilBufferBit |
                                                  AttribMask.LightingBit |
                                                  AttribMask.PolygonBit;

                // Each pass pushes the enable, stencil, lighting and polygon attributes, so its
                // changes are undone by the matching PopAttrib.
                GL.PushAttrib(polygonAttribs);
                
                var surfStencilIdx = (int)Drawing.GetSurfaceStencilIdx(id);
                // The stencil test always passes with reference value equal to the surface id, so
                // every drawn fragment can receive that id.
                GL.StencilFunc(StencilFunction.Always, surfStencilIdx, 0xFF);
                GL.StencilMask(0xFF);
                //  replace with surface-stencil-id if the stencil test and depth test pass
                GL.StencilOp(stencilOpKeep, stencilOpKeep, stencilOpReplace);

                // Do z-encoded surface id

                GL.Disable(lightingEnabled);
                GL.Enable(EnableCap.CullFace);
                GL.Enable(EnableCap.PolygonOffsetFill);
                // Pushes filled faces slightly back in depth, so the edge pass that follows wins
                // the depth test along shared lines.
                GL.PolygonOffset(1.0f, 1.0f);

                this.DrawGlDataSet(this.glDataForTriangles,
                    triangulationBuffer.Visibility,
                    isLines: false,
                    useColors: false,
                    useVbos: useVbos);
                GL.PopAttrib();

                GL.PushAttrib(polygonAttribs);
                // Same stencil setup as the surface pass, but with the edge id.
                var edgeStencilIdx = (int)Drawing.GetEdgeStencilIdx(id);
                GL.StencilFunc(StencilFunction.Always, edgeStencilIdx, 0xFF);
                GL.StencilMask(0xFF);
                //  replace with edge-stencil-id if the stencil test and depth test pass
                GL.StencilOp(stencilOpKeep, stencilOpKeep, stencilOpReplace);
                
                // Do z-encoded edge id
                GL.Disable(lightingEnabled);

                this.DrawGlDataSet(this.glDataForLines,
                    triangulationBuffer.Visibility,
                    isLines: true,
                    useColors: false,
                    useVbos: useVbos);
                
                GL.PopAttrib();
            }
            finally {
                // The buffer is released even if drawing throws, so the native renderer is never
                // left locked.
                this.m_nativeRenderer.ReleaseOutputData();
                this.m_lockedTriangulationBuffer = null;
            }
        }

        /// <summary>
        /// Deletes the GL objects of every triangle and line group and empties both maps. It needs
        /// the GL context that created them to be current.
        /// </summary>
        public void FreeResources()
        {
            foreach (var glData in this.glDataByGroupsForTriangles.Values) {
                this.FreeGroup(glData);
            }
            this.glDataByGroupsForTriangles.Clear();

            foreach (var glData in this.glDataByGroupsForLines.Values) {
                this.FreeGroup(glData);
            }
            this.glDataByGroupsForLines.Clear();
        }
        
        public void RaiseRedrawRequired()
        {
            this.RedrawRequired?.Invoke(this, EventArgs.Empty);
        }

        public virtual event EventHandler RedrawRequired;
        public event EventHandler<InvokeRequiredEventArgs> InvokeRequired;

        /// <summary>
        /// Reused by Verifier_RedrawNeeded when it calls Triangulate again.
        /// </summary>
        private int m_triangulationQuality = 1; // 1 until receiving the value from cutsim
        
        /// <summary>
        /// Returns false until the saved context state is initialized. Otherwise it draws without
        /// the section plane and waits for GL to finish, so the depth buffer can be read.
        /// </summary>
        public bool DrawForBoundingBoxDetection()
        {
            if (!this.m_pContextState.IsInitialized) {
                return false;
            }

            this.DrawWithSectionsPlaneRenderer(false);
            GL.Finish();

            return true;
        }

        /// <summary>
        /// Lets the bool-returning detection be passed where an action without a result is
        /// expected.
        /// </summary>
        public void DrawForBoundingBoxDetectionAndIgnoreResult()
        {
            this.DrawForBoundingBoxDetection();
        }
        
        #region Capture
        
        /// <summary>
        /// Sets the step key under which the next captured frame is recorded.
        /// </summary>
        public void SetCurrentStepIdx(int stepIdx)
        {
            m_currentStepIdx = stepIdx;
        }

        /// <summary>
        /// Replays the cached frame for stepIdx, using the exact key if present, otherwise the
        /// nearest lower key, otherwise the nearest higher one. It returns the step actually shown,
        /// or null when nothing is cached. With keys {10, 20}, step 15 shows 10 and step 5 shows
        /// 20.
        /// </summary>
        public int? GoToCachedFrameAt(int stepIdx)
        {
            var found = false;
            var realStepIdx = 0;
            if (m_cachedFrameMap.ContainsKey(stepIdx)) {
                found = true;
                realStepIdx = stepIdx;
            }
            else {
                var bounds = FindLowerAndUpperBound(m_cachedFrameMap.Keys, stepIdx);
                if (bounds.Item1.HasValue) {
                    found = true;
                    realStepIdx = bounds.Item1.Value;
                }
                else if (bounds.Item2.HasValue) {
                    found = true;
                    realStepIdx = bounds.Item2.Value;
                }
            }

            if (found) {
                var frameCacheIdx = m_cachedFrameMap[realStepIdx];

                // The native renderer is cleared and the frame cache forced to redraw only on
                // entering replay. Later jumps draw over the replayed data.
                if (!m_isReplaying) {
                    m_nativeRenderer.Clear();
                    frameCache.ForceRedraw();
                }

                try {
                    m_nativeRenderer.StartTriangulation();
                    frameCache.CurrentRenderFrame = frameCacheIdx;
                    frameCache.Render(m_nativeRenderer);
                }
                finally {
                    m_nativeRenderer.EndTriangulation();
                }
                m_isReplaying = true;
                return realStepIdx;
            }
            return null;
        }

        /// <summary>
        /// Forgets every step mapping and resets the frame cache contents.
        /// </summary>
        public void ResetFrameCache()
        {
            m_cachedFrameMap.Clear();
            frameCache.ResetCache();
        }

        /// <summary>
        /// Removes only map entries whose step is greater than stepIdx; frames already in the cache
        /// are kept. ToArray copies the keys first, so removing entries does not disturb the
        /// enumeration. With keys {1, 2, 3} and stepIdx 2, only 3 is removed.
        /// </summary>
        public void DeleteCapturedFramesAfter(int stepIdx)
        {
            foreach (var idx in m_cachedFrameMap.Keys.Where(x => x > stepIdx).ToArray()) {
                m_cachedFrameMap.Remove(idx);
            }
        }

        /// <summary>
        /// Keeps frames from stepIdx on. It uses the frame of stepIdx, or of the next higher step,
        /// as the consolidation point, and resets everything when no such step exists. With keys
        /// {4, 8} and stepIdx 6, the cache is consolidated before the frame of step 8 and key 4 is
        /// removed.
        /// </summary>
        public void DeleteCapturedFramesBefore(int stepIdx)
        {
            var reset = true;

            int frameCacheIdx;
            if (m_cachedFrameMap.TryGetValue(stepIdx, out frameCacheIdx)) {
                reset = false;
            }
            else {
                var bounds = FindLowerAndUpperBound(m_cachedFrameMap.Keys, stepIdx);
                if (bounds.Item2.HasValue) {
                    reset = false;
                    frameCacheIdx = m_cachedFrameMap[bounds.Item2.Value];
                }
            }

            if (reset) {
                ResetFrameCache();
            }
            else {
                // Consolidate the start of the frame cache
                frameCache.ConsolidateAndClearFramesBefore(frameCacheIdx);
                
                // Clear the frame cache map
                foreach (var idx in m_cachedFrameMap.Keys.Where(x => x < stepIdx).ToArray()) {
                    m_cachedFrameMap.Remove(idx);
                }
            }
        }

        /// <summary>
        /// Lower is the largest key ≤ value. Upper is the smallest key ≥ value other than lower, so
        /// an exact hit yields the next larger key. Keys {3, 7}: value 5 gives (3, 7), value 7
        /// gives (7, none), and an empty collection gives (none, none).
        /// </summary>
        private static Tuple<Optional<int>, Optional<int>> FindLowerAndUpperBound(IEnumerable<int> collection, int value)
        {
            var lower = Util.Extensions.EnumerableExtensions.MaxOrNone(collection.Where(x => x <= value));
            var upper = collection.Where(x => x >= value && !(lower.Has(y => y == x))).MinOrNone();

            return Tuple.Create(lower, upper);
        }
        
        #endregion
        
        #region Helper methods

        /// <summary>
        /// Returns true if settings had to be updated
        /// </summary>
        /// <param name="highQuality"></param>
        /// <returns></returns>
        private bool UpdateRenderSettings(bool highQuality)
        {
            var updatedSettings = false;

            // Transparent stock scales the adapter's alpha to a byte, so 0.5 becomes 127 because
            // the cast truncates 127.5. Otherwise the current mesh alpha is kept.
            var stockAlpha = paramAdapter.GetStockAlpha();
            var stockColorAlpha = paramAdapter.GetStockVis() == ComponentVisibility.Transparent
                ? (byte)(stockAlpha * 255.0f)
                : this.triangulationInfo.MeshColor.A;

            // Receive from cutsim or get stock color
            var stockRgb = paramAdapter.ShouldUseReceivedColors()
                ? Util.Extensions.DictionaryExtensions.GetValueOrDefault(dataProvider.StockAndFixtureColors, verifier.GetComponentId())
                : paramAdapter.GetStockColor();

            // Each setting below is written to the verifier only when it differs from the cached
            // value, and any write makes the method return true.
            var newStockColor = Color.FromArgb(stockColorAlpha, stockRgb);
            if (!newStockColor.Equals(this.triangulationInfo.MeshColor)) {
                verifier.MeshColor = newStockColor;
                this.triangulationInfo.MeshColor = newStockColor;
                updatedSettings = true;
            }

            int quality;
            VerifierRenderOptions renderOptions;
            if (highQuality) {
                quality = 1;
                renderOptions = new VerifierRenderOptions(true, true);
            }
            else {
                quality = 2;
                renderOptions = new VerifierRenderOptions(false, false);
            }
            if (quality != this.triangulationInfo.MeshQuality) {
                verifier.MeshQuality = quality;
                this.triangulationInfo.MeshQuality = quality;
                updatedSettings = true;
            }
            if (!renderOptions.Equals(this.triangulationInfo.RenderOptions)) {
                verifier.RenderOptions = renderOptions;
                this.triangulationInfo.RenderOptions = renderOptions;
                updatedSettings = true;
            }

            var colorScheme = paramAdapter.GetStockColorScheme();
            if (colorScheme != null) {
                // The scheme is re-sent when it differs, or when deviation mode is on and the
                // target mesh reference has changed. The && part binds before the ||.
                if (!colorScheme.Equals(this.triangulationInfo.ColorScheme) ||
                    colorScheme.DrawMode == WorkpieceDrawMode.Deviation &&
                    this.verifier.GetTarget() != this.lastTargetMesh) {
                    verifier.UpdateVerifierColorScheme(colorScheme, true);
                    this.triangulationInfo.ColorScheme = colorScheme;
                    updatedSettings = true;
                }
            }

            // Recorded on every call, so a target change is only detected once.
            this.lastTargetMesh = this.verifier.GetTarget();
            
            // Written on every call and not counted as a settings change.
            this.verifier.DeviationOffset = (float)this.paramAdapter.GetDeviationOffset();

            return updatedSettings;
        }

        /// <summary>
        /// Locks the output buffer for the whole draw. The section plane renderer calls back into
        /// OnSectionPlaneDraw during Render, and that callback reads the locked buffer.
        /// </summary>
        private void DrawWithSectionsPlaneRenderer(bool useSectionPlaneRenderer)
        {
            int outDataVersion;
            bool rendererProvidedData;
            this.m_lockedTriangulationBuffer = this.m_nativeRenderer.GetOutputData(
                out rendererProvidedData, out outDataVersion);

            this.m_triangulationBufferHasBeenModified =
                !(this.m_triangulationBufferModificationCount == outDataVersion);
            this.m_triangulationBufferModificationCount = outDataVersion;

            try {
                if (useSectionPlaneRenderer) {
                    this.m_sectionPlaneRenderer.Render();
                }
                else {
                    this.DrawAbstractRendererData();
                }
            }
            finally {
                this.m_nativeRenderer.ReleaseOutputData();
                this.m_lockedTriangulationBuffer = null;
            }
        }

        /// <summary>
        /// Needs m_lockedTriangulationBuffer to be set by the caller. It reloads or sorts GL data
        /// as needed, draws the triangles, and draws the edges only when the adapter enables them.
        /// </summary>
        private void DrawAbstractRendererData()
        {
            bool useVbos = OpenGLCapabilitiyChecker.CanUseVBOs;

            var outDataBuffer = this.m_lockedTriangulationBuffer;

            this.UpdateAndSortGlData();

            GL.PushAttrib(AttribMask.AllAttribBits);

            // With colour material on, per-vertex or picking colours drive the material under
            // lighting.
            GL.Enable(EnableCap.ColorMaterial);

            bool pickColorExists = !this.m_pickingColor.IsEmpty;
            if (pickColorExists) {
                GL.Color4(this.m_pickingColor.R,
                    this.m_pickingColor.G,
                    this.m_pickingColor.B,
                    this.m_pickingColor.A);
            }

            // The wireframe ini flag draws the triangle groups as outlines.
            var wireframe = UbvsIniParams.AbstractRendererWireframeEnabled;
            if (wireframe) {
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            }

            if (useVbos) {
                GL.EnableClientState(ArrayCap.VertexArray);
                GL.EnableClientState(ArrayCap.NormalArray);

                // With a picking colour, the colour array is disabled so the single colour set
                // above applies to all vertices.
                if (pickColorExists) {
                    GL.DisableClientState(ArrayCap.ColorArray);
                }
                else {
                    // enable color array for triangles
                    GL.EnableClientState(ArrayCap.ColorArray);
                }
            }

            this.DrawGlDataSet(this.glDataForTriangles,
                outDataBuffer.Visibility,
                false,
                !pickColorExists,
                useVbos);

            if (this.paramAdapter.GetShowEdges()) {
                if (useVbos) {
                    // Line vertices carry no normals, so the normal array is turned off before the
                    // edges are drawn.
                    GL.DisableClientState(ArrayCap.NormalArray);
                }

                // The edge offset is pushed and popped around the edges only, so the triangles
                // keep their normal depth.
                OglEdgeOffset.PushOffset();
                this.DrawGlDataSet(this.glDataForLines,
                    outDataBuffer.Visibility,
                    true,
                    !pickColorExists,
                    useVbos);
                OglEdgeOffset.PopOffset();
            }
            GL.PopAttrib();
        }

        private OpenGLContextState GetOpenGLStateOfLastDraw()
        {
            return this.m_pContextState;
        }

        /// <summary>
        /// Called by the section plane renderer while DrawWithSectionsPlaneRenderer still holds the
        /// buffer lock.
        /// </summary>
        private void OnSectionPlaneDraw(object sender, EventArgs args)
        {
            this.DrawAbstractRendererData();
        }

        /// <summary>
        /// Starts capturing the scene (i.e. saving the OpenGl stack).
        /// Does not directly trigger a redraw
        /// </summary>
        private void StartCapturing()
        {
            if (m_isCapturing) {
                return;
            }
            m_isCapturing = true;
            // Clears the native renderer and forces both the frame cache and the verifier to
            // redraw. The next render pass then starts from an empty native renderer. Calling this
            // while already capturing does nothing.
            this.m_nativeRenderer.Clear();
            this.frameCache.ForceRedraw();
            this.verifier.ForceRedraw();
            m_multiplexRenderer.Add(this.frameCache);
        }

        /// <summary>
        /// Stop capturing the scene
        /// </summary>
        private void StopCapturing()
        {
            if (!m_isCapturing) {
                return;
            }

            m_isCapturing = false;
            // Detaches the frame cache first, then forces a verifier redraw. Calling this while
            // not capturing does nothing.
            m_multiplexRenderer.Remove(this.frameCache);
            this.verifier.ForceRedraw();
        }
        #endregion

        #region Opengl stack management

        /// <summary>
        /// Rebuilds the GL objects when the locked buffer's version changed. In transparent mode it
        /// also re-sorts both draw lists whenever the view direction has moved since the last sort.
        /// </summary>
        private void UpdateAndSortGlData()
        {
            bool useVbos = OpenGLCapabilitiyChecker.CanUseVBOs;
            var outDataBuffer = this.m_lockedTriangulationBuffer;

            if (m_triangulationBufferHasBeenModified) {
                // load the display lists / vbos
                this.UpdateGlDataSet(outDataBuffer.Triangles,
                    this.glDataByGroupsForTriangles,
                    this.glDataForTriangles,
                    false,
                    useVbos);
                this.UpdateGlDataSet(outDataBuffer.Lines,
                    this.glDataByGroupsForLines,
                    this.glDataForLines,
                    true,
                    useVbos);
                // A zero vector gives a dot product of 0, which is never within tolerance of 1, so
                // the next transparent draw always re-sorts.
                this.lastViewDir = new Vectorf();
            }

            // check if we have to sort the triangulation data (only in transparent mode)
            if (this.paramAdapter.GetStockVis() == ComponentVisibility.Transparent) {
                var viewDir = OpenGLUtilities.GetInstance().GetViewDirection();
                // Sorts only when the dot product with the last direction is not 1 within 0.001. A
                // value of 0.9995 skips the sort, while 0.998 triggers it.
                if (MathUtil.IsNotEq((viewDir * this.lastViewDir), 1.0f, 0.001f)) {
                    // need to sort
                    var viewDirSorter = new ViewDirectionCenterPointSorter(viewDir);

                    this.glDataForTriangles.Sort(viewDirSorter);
                    this.glDataForLines.Sort(viewDirSorter);
                    this.lastViewDir = viewDir;
                }
            }
        }

        /// <summary>
        /// Draws every group in list order. A group missing from the visibility map is drawn; a
        /// group that is in it is drawn only when its flag is true.
        /// </summary>
        private void DrawGlDataSet(List<GlData> glDataList,
            Dictionary<int, bool> visibilityMap,
            bool isLines,
            bool useColors,
            bool useVbos)
        {
            foreach (var glData in glDataList) {
                bool draw = true;

                bool visibilityFlag;
                if (visibilityMap.TryGetValue(glData.GroupId, out visibilityFlag)) {
                    draw = visibilityFlag;
                }

                if (draw) {
                    DrawDisplayListData(glData,
                        this.paramAdapter.GetLineWidthScale(),
                        isLines,
                        useColors,
                        useVbos);
                }
            }
        }

        // this function makes no use of Vbos and uses direct operation calls instead
        private void DrawDataUsingGlVertex<TVertexData>(RenderableGroup<TVertexData> triangleData, bool useColorData)
            where TVertexData : struct
        {
            var triangleTriangleData = triangleData as RenderableGroup<TriangleVertexData>;
            if (triangleTriangleData != null) {
                this.DrawDataUsingGlVertex(triangleTriangleData, useColorData);
                return;
            }

            var triangleLineData = triangleData as RenderableGroup<LineVertexData>;
            if (triangleLineData != null) {
                this.DrawDataUsingGlVertex(triangleLineData, useColorData);
                return;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Immediate-mode output, one vertex per index when an index array exists, otherwise in
        /// array order. Alpha is always forced to 1.0.
        /// </summary>
        private void DrawDataUsingGlVertex(RenderableGroup<TriangleVertexData> triangleData, bool useColorData)
        {
            if (triangleData.IndexData != null) {
                for (int i = 0; i != triangleData.IndexData.Length; ++i) {
                    var vertexData = triangleData.VertexData[triangleData.IndexData[i]];

                    if (useColorData) {
                        GL.Color4(vertexData.R, vertexData.G, vertexData.B, 1.0f);
                    }

                    GL.Normal3(vertexData.NormalX,
                        vertexData.NormalY,
                        vertexData.NormalZ);

                    GL.Vertex3(vertexData.PositionX,
                        vertexData.PositionY,
                        vertexData.PositionZ);
                }

                return;
            }

            for (int i = 0; i != triangleData.VertexData.Length; ++i) {
                var vertexData = triangleData.VertexData[i];

                if (useColorData) {
                    GL.Color4(vertexData.R, vertexData.G, vertexData.B, 1.0f);
                }

                GL.Normal3(vertexData.NormalX,
                    vertexData.NormalY,
                    vertexData.NormalZ);

                GL.Vertex3(vertexData.PositionX,
                    vertexData.PositionY,
                    vertexData.PositionZ);
            }
        }
        
        /// <summary>
        /// Same as the triangle overload but without normals.
        /// </summary>
        private void DrawDataUsingGlVertex(RenderableGroup<LineVertexData> lineData, bool useColorData)
        {
            if (lineData.IndexData != null) {
                for (int i = 0; i != lineData.IndexData.Length; ++i) {
                    var vertexData = lineData.VertexData[lineData.IndexData[i]];

                    if (useColorData) {
                        GL.Color4(vertexData.R, vertexData.G, vertexData.B, 1.0f);
                    }

                    GL.Vertex3(vertexData.PositionX,
                        vertexData.PositionY,
                        vertexData.PositionZ);
                }

                return;
            }

            for (int i = 0; i != lineData.VertexData.Length; ++i) {
                var vertexData = lineData.VertexData[i];

                if (useColorData) {
                    GL.Color4(vertexData.R, vertexData.G, vertexData.B, 1.0f);
                }

                GL.Vertex3(vertexData.PositionX,
                    vertexData.PositionY,
                    vertexData.PositionZ);
            }
        }

        #region Deletion

        /// <summary>
        /// Each display list and VBO id field is passed by reference to its delete helper.
        /// </summary>
        private void FreeGroup(GlData glData)
        {
            OpenGLUtilities.SafeDeleteDisplayList(ref glData.DisplayListId);
            OpenGLUtilities.SafeDeleteDisplayList(ref glData.DisplayListIdNoColorData);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref glData.DataVbo);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref glData.IndexVbo);
        }

        #endregion

        /// <summary>
        /// Ignored during replay. Otherwise a retriangulation with the current capture state and
        /// quality is handed to InvokeRequired subscribers.
        /// </summary>
        private void Verifier_RedrawNeeded(object sender, System.EventArgs args)
        {
            if (!m_isReplaying) {
                this.InvokeRequired.Invoke(this, new InvokeRequiredEventArgs(() =>
                {
                    Triangulate(this.m_isCapturing, this.m_triangulationQuality);
                }));
            }
        }

        #endregion
        
        #region Helpers

        /// <summary>
        /// Order-sensitive comparison: boxes are matched by position on corners, factor and step.
        /// Lists that hold the same boxes in a different order count as different.
        /// </summary>
        private static bool LayoutsEqual(List<RefineBox> a, List<RefineBox> b)
        {
            if (a.Count != b.Count) {
                return false;
            }

            for (var i = 0; i < a.Count; i++) {
                var boxA = a[i];
                var boxB = b[i];

                var eq = boxA.Box.LowerLeft.Equals(boxB.Box.LowerLeft) &&
                         boxA.Box.UpperRight.Equals(boxB.Box.UpperRight) &&
                         boxA.Factor == boxB.Factor &&
                         boxA.Step == boxB.Step;

                if (!eq) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// VBO layout for lines is 28 bytes per vertex: RGBA floats at offset 0 and position at 16.
        /// Triangles use 40 bytes: colour at 0, position at 16 and normal at 28. Without VBOs, the
        /// display list with or without colour data is called.
        /// </summary>
        private static void DrawDisplayListData(GlData glData,
            float lineWidth,
            bool isLines,
            bool useColors,
            bool useVbos)
        {
            if (isLines) {
                GL.LineWidth(lineWidth);
            }

            if (useVbos) {
                GL.BindBuffer(BufferTarget.ArrayBuffer, glData.DataVbo);

                BeginMode beginMode;
                if (isLines) {
                    var offsetColor = 0;
                    var offsetPosition = 16;
                    var vertexSize = 28;
                    GL.VertexPointer(3, VertexPointerType.Float, vertexSize, offsetPosition);

                    if (useColors) {
                        GL.ColorPointer(4, ColorPointerType.Float, vertexSize, offsetColor);
                    }
                }
                else {
                    GL.VertexPointer(3, VertexPointerType.Float, 40, 16);
                    GL.NormalPointer(NormalPointerType.Float, 40, 28);

                    if (useColors) {
                        GL.ColorPointer(4, ColorPointerType.Float, 40, 0);
                    }
                }
                beginMode = isLines ? BeginMode.Lines : BeginMode.Triangles;
                // An index VBO id of -1 means the group has no index buffer, so the vertices are
                // drawn in order using VertexDataLength.
                if (glData.IndexVbo != -1) {
                    // we are using an index buffer here => draw by index
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, glData.IndexVbo);
                    GL.DrawElements(beginMode,
                        glData.IndexDataLength,
                        DrawElementsType.UnsignedInt,
                        IntPtr.Zero);
                }
                else {
                    GL.DrawArrays(isLines ? PrimitiveType.Lines : PrimitiveType.Triangles,
                        0,
                        glData.VertexDataLength);
                }
            }
            else {
                // fallback to display lists
                if (useColors) {
                    GL.CallList(glData.DisplayListId);
                }
                else {
                    GL.CallList(glData.DisplayListIdNoColorData);
                }
            }
        }
        #endregion
    }
}
