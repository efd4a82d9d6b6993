/*
 * Draws two translucent, outlined section planes over each stock of one simulation and keeps
 * per-stock picking objects for them. Draw first calls UpdatePickingObjects. That method creates a
 * primary/secondary PickableSectionPlane pair per stock id, copies the current plane definitions
 * from SectionPlaneMap into them, and caches a plane size from the stock's bounding-box diagonal
 * while the stock is non-empty and mounted. Draw then skips any stock without a cached size. For
 * the rest it applies the stock transform and a per-plane centering shift on the OpenGL matrix
 * stack, then hands each plane to DrawSectionPlane, which saves and restores all GL attributes
 * around its quad.
 */
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;

using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;


namespace MeldeRix
{
    public class SectionPlaneRendering : RenderingComponent
    {
        #region Public properties

        public ISectionPlaneMap SectionPlaneMap { get; }

        #endregion

        #region Private/protected members

        /// <summary>
        /// One picking pair per stock id, where First is the primary plane and Second the
        /// secondary. Entries are created the first time a stock is seen, and their Definitions are
        /// overwritten on every frame.
        /// </summary>
        private readonly Dictionary<StockId, Pair<PickableSectionPlane, PickableSectionPlane>> m_sectionPlanePickObjects =
            new Dictionary<StockId, Pair<PickableSectionPlane, PickableSectionPlane>>();

        /// <summary>
        /// Cached plane edge length per stock id, taken from a bounding-box diagonal. A missing
        /// entry means the stock's planes are not drawn.
        /// </summary>
        private readonly Dictionary<StockId, float> m_planeSizes = new Dictionary<StockId, float>();

        private readonly Simulation m_simulation;

        #endregion

        #region Constructor

        public SectionPlaneRendering(DataProvider data, Simulation simulation, ISimStreamParameterAdapter parameters, IRendering mainRender) :
            base(data, parameters, mainRender)
        {
            m_simulation = simulation;
            // Created once by the main rendering; UpdatePickingObjects reads the current plane
            // pair for every stock from it on each frame.
            SectionPlaneMap = mainRender.CreateSectionPlaneMap();
        }

        #endregion

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<CNCSimVisualization.IOverlayDrawCallback> overlays)
        {
            // Must run first: it refreshes the plane definitions and the size cache checked below.
            // It also creates a picking pair for every stock before any size is cached, so the
            // pair lookup below finds an entry.
            UpdatePickingObjects();

            // get world position of stock which is visible
            foreach (Stock stock in m_simulation.Stocks)
            {
                if (m_planeSizes.ContainsKey(stock.Id))
                {
                    float planeSize = m_planeSizes[stock.Id];
                    Pair<PickableSectionPlane, PickableSectionPlane> stockPickingObjects =
                        m_sectionPlanePickObjects[stock.Id];

                    // draws two planes on top of the stock
                    if (SimulationParameters.GetStockVis() != ComponentVisibility.Hide)
                    {
                        // This outer push pairs with the final pop, so the stock transform and
                        // shifts do not leak into later drawing.
                        GL.PushMatrix();
                        TransformationMatrixManaged stockTransform =
                            MainRendering.GetSimulationRendering(m_simulation).GetStockTransform(stock.Id);
                        Vectorf meshCenter = null;
                        if (stockTransform == null)
                        {
                            // Without a transform from the simulation rendering, the default stock
                            // position is used, and meshCenter stays null unless the stock is a
                            // VerificationSimulationStock.
                            stockTransform = SimulationData.DefaultStockPosition.Cast();
                        }
                        else if (SimulationData.IOFFlavour)
                        {
                            IOFStock iofstock = stock as IOFStock;
                            if (iofstock != null)
                            {
                                // customcenter stays true unless both planes are defined and their
                                // normals are parallel, equal or opposite within 0.00001; for
                                // example, normals (0,0,1) and (0,0,-1) clear it.
                                bool customcenter = true;
                                if ((stockPickingObjects.First.Definition != null) &&
                                    (stockPickingObjects.Second.Definition != null))
                                {
                                    Vectorf normal1 = stockPickingObjects.First.Definition.NormalDirection;
                                    Vectorf normal2 = stockPickingObjects.Second.Definition.NormalDirection;
                                    if ((normal1.IsTolerant(normal2, 0.00001f)) ||
                                        (normal1.IsTolerant(-normal2, 0.00001f)))
                                        customcenter = false;
                                }

                                Vectorf offset = stock.GetInitialMeshCenter();
                                // With custom centering, the initial mesh center is folded into
                                // the stock transform itself. Otherwise it is kept in meshCenter
                                // so the planes are shifted further down, and a custom
                                // section-plane shift, when set, is applied negated.
                                if (customcenter)
                                    stockTransform = TransformationMatrixManaged.Create3dTranslation(offset) * stockTransform;
                                else
                                {
                                    meshCenter = offset;
                                    offset.TransformedPoint(stockTransform);
                                    if (iofstock.GetCustomSectionPlaneShift() != null)
                                        stockTransform = TransformationMatrixManaged.Create3dTranslation(-iofstock.GetCustomSectionPlaneShift()) * stockTransform ;
                                }
                            }
                        }

                        // the planes are shifted back to the center-translated position of the stock
                        Vectorf shiftedCenterPlane1 = null;
                        Vectorf shiftedCenterPlane2 = null;
                        // A VerificationSimulationStock always uses its initial mesh center,
                        // whatever the branches above decided.
                        if (stock is VerificationSimulationStock)
                            meshCenter = stock.GetInitialMeshCenter();
                        if (meshCenter != null)
                        {
                            if (SimulationData.IOFFlavour)
                            {
                                // In the IOF flavour, both planes take the full mesh center as
                                // their shift rather than its in-plane part.
                                shiftedCenterPlane1 = shiftedCenterPlane2 = meshCenter;
                            }
                            else
                            {
                                if (stockPickingObjects.First.Definition != null)
                                {
                                    Vectorf normal = stockPickingObjects.First.Definition.NormalDirection;
                                    // Subtracts the projection of meshCenter onto the normal,
                                    // leaving only its in-plane part, so the plane moves under the
                                    // mesh without changing its offset along the normal. For
                                    // example, center (1,2,3) with normal (0,0,2) gives
                                    // 6/4·(0,0,2) = (0,0,3) and a shift of (1,2,0).
                                    shiftedCenterPlane1 = -(meshCenter * normal / normal.LengthSq) * normal +
                                                          meshCenter;
                                }

                                if (stockPickingObjects.Second.Definition != null)
                                {
                                    Vectorf normal = stockPickingObjects.Second.Definition.NormalDirection;
                                    shiftedCenterPlane2 = -(meshCenter * normal / normal.LengthSq) * normal +
                                                          meshCenter;
                                }
                            }
                        }

                        OpenTK.Matrix4 stockMatrix = ManagedConverters.ConvertToOpenGL(stockTransform);
                        GL.MultMatrix(ref stockMatrix);

                        // Each plane gets its own push/pop so one plane's shift does not carry
                        // over to the other; Second is drawn before First.
                        GL.PushMatrix();
                        if (shiftedCenterPlane2 != null)
                        {
                            OpenTK.Matrix4 shiftMatrix2 = ManagedConverters.ConvertToOpenGL(TransformationMatrixManaged.Create3dTranslation(shiftedCenterPlane2));
                            GL.MultMatrix(ref shiftMatrix2);
                        }
                        DrawSectionPlane(stockPickingObjects.Second, planeSize, renderingOptions);
                        GL.PopMatrix();

                        GL.PushMatrix();
                        if (shiftedCenterPlane1 != null)
                        {
                            OpenTK.Matrix4 shiftMatrix1 = ManagedConverters.ConvertToOpenGL(TransformationMatrixManaged.Create3dTranslation(shiftedCenterPlane1));
                            GL.MultMatrix(ref shiftMatrix1);
                        }
                        DrawSectionPlane(stockPickingObjects.First, planeSize, renderingOptions);
                        GL.PopMatrix();

                        GL.PopMatrix();
                    }
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Draws one plane as a square quad plus outline in the current matrix. A missing or
        /// disabled definition draws nothing. size arrives as the full edge length and is halved to
        /// the half-extent, so a diagonal of 100 gives corners at ±50 along both in-plane axes.
        /// </summary>
        private void DrawSectionPlane(PickableSectionPlane pickingIdentifier, float size, RenderingOptions renderingOptions)
        {
            size *= 0.5f;

            var planeDefinition = pickingIdentifier.Definition;
            if (planeDefinition == null || !planeDefinition.Enabled)
            {
                return;
            }

            Vectorf up = planeDefinition.NormalDirection.Normalized();
            // The helper axis switches from Z to X when up lies within 0.0001 of ±Z, so it is
            // never nearly parallel to up when % combines them into the in-plane axes to and
            // binormal.
            Vectorf step = 1 - System.Math.Abs(up * Vectorf.UnitZ) < 0.0001f ? Vectorf.UnitX : Vectorf.UnitZ;
            Vectorf to = (up % step).Normalized();
            Vectorf binormal = up % to;
            // center is the point at distance Shift along the unit normal; pbase_Plane then yields
            // center2, around which the four corners are built.
            Vectorf center = up*planeDefinition.Shift;
            Vectorf center2;
            MathUtil.pbase_Plane(new Vectorf(), up, center, out center2);

            // 4 vertexes need
            Vectorf p1 = to * -size + binormal * -size + center2;
            Vectorf p2 = to * size + binormal * -size + center2;
            Vectorf p3 = to * size + binormal * size + center2;
            Vectorf p4 = to * -size + binormal * size + center2;

            // Saves every attribute group so the lighting, culling, blending, depth-mask, color
            // and line-width changes below are undone by PopAttrib.
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
            GL.Disable(EnableCap.Lighting);
            GL.Enable(EnableCap.ColorMaterial);
            // Culling is off so the plane stays visible from both sides.
            GL.Disable(EnableCap.CullFace);

            // When the call reports that no picking color was set, the plane is drawn translucent
            // grey at alpha 0.2 with depth writes off, so it does not hide geometry drawn after
            // it.
            if (!MainRendering.UpdatePickingColorIfRequired(pickingIdentifier, renderingOptions))
            {
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
                GL.Enable(EnableCap.Blend);
                GL.DepthMask(false);
                GL.Color4(0.5f, 0.5f, 0.5f, 0.2f);
            }

            GL.Begin(PrimitiveType.Quads);
            GL.Normal3(up.X, up.Y, up.Z);
            GL.Vertex3(p1.X, p1.Y, p1.Z);
            GL.Vertex3(p2.X, p2.Y, p2.Z);
            GL.Vertex3(p3.X, p3.Y, p3.Z);
            GL.Vertex3(p4.X, p4.Y, p4.Z);
            GL.End();

            // Blending is switched off before the outline, so the edges are drawn without alpha
            // blending; the strip repeats p1 to close the loop.
            GL.Disable(EnableCap.Blend);
            // draws it outlined
            GL.LineWidth(1.0f * SimulationParameters.GetLineWidthScale());
            GL.Begin(PrimitiveType.LineStrip);
            GL.Vertex3(p1.X, p1.Y, p1.Z);
            GL.Vertex3(p2.X, p2.Y, p2.Z);
            GL.Vertex3(p3.X, p3.Y, p3.Z);
            GL.Vertex3(p4.X, p4.Y, p4.Z);
            GL.Vertex3(p1.X, p1.Y, p1.Z);
            GL.End();

            GL.PopAttrib();
        }

        /// <summary>
        /// Runs on every frame from Draw. Besides refreshing the picking objects, it maintains
        /// m_planeSizes and computes a size only once per stock until that entry is removed.
        /// </summary>
        private void UpdatePickingObjects()
        {
            foreach (Stock stock in m_simulation.Stocks)
            {
                if (!m_sectionPlanePickObjects.ContainsKey(stock.Id))
                {
                    Pair<PickableSectionPlane, PickableSectionPlane> pickingObjectsForStock =
                        new Pair<PickableSectionPlane, PickableSectionPlane>(new PickableSectionPlane(),
                                                                             new PickableSectionPlane());
                    pickingObjectsForStock.First.StockId = stock.Id;
                    pickingObjectsForStock.First.IsPrimary = true;
                    pickingObjectsForStock.Second.StockId = stock.Id;
                    pickingObjectsForStock.Second.IsPrimary = false;
                    m_sectionPlanePickObjects[stock.Id] = pickingObjectsForStock;
                }

                // get current section plane configuration for stock
                PlanePair currentPlanePair = SectionPlaneMap.GetSectionPlanes(stock.Id);
                // Definitions are replaced on every frame, so changes in SectionPlaneMap appear on
                // the next draw; both Draw and DrawSectionPlane check them for null.
                m_sectionPlanePickObjects[stock.Id].First.Definition = currentPlanePair.First;
                m_sectionPlanePickObjects[stock.Id].Second.Definition = currentPlanePair.Second;

                bool isIOF = false;
                bool isMounted = false;

                #region Resetting plane sizes

                IOFStock iofstock = stock as IOFStock;

                if (iofstock != null)
                {
                    isIOF = true;
                    isMounted = iofstock.IsMounted;
                    // A PlaneSizeReset request drops the cached size and clears the flag, so the
                    // size is recomputed once below if the stock still qualifies.
                    if (iofstock.PlaneSizeReset)
                    {
                        if (m_planeSizes.ContainsKey(stock.Id))
                        {
                            m_planeSizes.Remove(stock.Id);
                        }
                        iofstock.PlaneSizeReset = false;
                    }
                }

                #endregion


                // Sizes exist only for non-empty stocks, and MachineSimulationStock or IOFStock
                // must also be mounted. Otherwise the cached entry is removed and Draw skips the
                // stock.
                if (!stock.IsEmpty &&
                    (!(stock is MachineSimulationStock) || (stock as MachineSimulationStock).IsMounted) &&
                    (!isIOF || isMounted))
                {
                    if (!m_planeSizes.ContainsKey(stock.Id))
                    {
                        var mesh = default(Meshf);
                        // In a verification simulation, the kinematics mesh stored under the
                        // stock's lathe-component key supplies the diagonal.
                        if (m_simulation is VerificationSimulation
                            && SimulationData.Kinematics.Stocks.ContainsKey(stock.Id.ToLatheComponent()))
                        {
                            mesh = SimulationData.Kinematics.Stocks[stock.Id.ToLatheComponent()];
                            if (mesh != null)
                            {
                                m_planeSizes[stock.Id] = mesh.BoundingBox.Diagonal;
                            }
                        }
                        else
                        {
                            // The simulation lock is only tried, not waited for. If it is not
                            // acquired, nothing is cached, and the size is retried on the next
                            // frame with the stock left undrawn meanwhile.
                            using (var autolock = new AutoLockTry(m_simulation.GetSimulationLock()))
                            {
                                if (autolock.LockAcquired)
                                {
                                    IOFStock ioFStock = stock as IOFStock;
                                    if (ioFStock != null)
                                    {
                                        // The node's local bounding box is refreshed before its
                                        // diagonal is read, and mesh is left null so the
                                        // assignment below is skipped.
                                        ioFStock.Node.RefreshLocalBoundingBox();
                                        m_planeSizes[stock.Id] = ioFStock.Node.GetLocalBoundingBox().Diagonal;
                                        mesh = null;
                                    }
                                    else
                                    {
                                        mesh = stock.GetMesh(0.0f);
                                    }
                                }
                            }
                        }

                        // A null mesh leaves the stock without a size, so it is not drawn until a
                        // later frame succeeds.
                        if (mesh != null)
                        {
                            m_planeSizes[stock.Id] = mesh.BoundingBox.Diagonal;
                        }
                    }
                }
                else if (m_planeSizes.ContainsKey(stock.Id))
                {
                    m_planeSizes.Remove(stock.Id);
                }
            }
        }

        #endregion

    }
}
