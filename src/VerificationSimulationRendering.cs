/*
 * Draws a verification simulation by owning a set of rendering components and calling them in a
 * fixed order each frame. The order is tool, fixture and stock; then the backplotted toolpath
 * under the current move's rotation; then wireframe, section planes and stock comparison; and last
 * the smart-measure overlay. The section-plane map is shared with the stock component, and each
 * frame refreshes its shifts from every stock's initial mesh center. The smart-measure component
 * exists only for a voxel-based workpiece model: the simulation's reset events just flip
 * m_requiresSmartMeasure, and Draw creates or deletes the component to match, all under
 * m_smartMeasureInstanceLock. The class also supplies stock and tool transforms for focusing the
 * view.
 */
using JetBrains.Annotations;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Util;
using OpenTK.Graphics.OpenGL;
using System.Collections.Generic;
using MeldeRix.Simulations;
using MeldeRix.Util.Extensions;

namespace MeldeRix {
    public class VerificationSimulationRendering : SimulationRendering, ISmartMeasureProvider, ISectionPlaneSupportingSimulationRendering, System.IDisposable {
        private bool disposed;

        private readonly VerificationSimulation m_simulation;
        private readonly StockRendering m_stockComponent;
        private readonly ToolRendering m_toolComponent;
        private readonly StockRelatedObjectRendering m_fixtureComponent;
        private readonly BackPlotter m_backplotter;
        private readonly ToolpathRendering m_toolpathComponent;
        private readonly SectionPlaneRendering m_sectionPlaneComponent;
        private readonly WireframeRendering m_wireframeComponent;
        private readonly StockCompareStlMeshRendering m_stockCompareRendering;
        /// <summary>
        /// Position for which m_cachedRotationMatrix was computed; Draw recomputes the matrix only
        /// when the simulation position differs from this.
        /// </summary>
        private SimulationPosition m_previousSimulationPosition;
        private TransformationMatrixManaged m_cachedRotationMatrix;
        /// <summary>
        /// Guards m_requiresSmartMeasure, m_smartMeasureRenderingComponent and
        /// m_smartMeasureAccess, which the reset handlers, Draw and Dispose all touch.
        /// </summary>
        private readonly object m_smartMeasureInstanceLock = new object();
        private SmartMeasureRenderingComponent m_smartMeasureRenderingComponent;
        private StandaloneSmartMeasureAccess m_smartMeasureAccess;
        /// <summary>
        /// Desired state of the smart-measure component. After each Draw, the component exists
        /// exactly when this flag is true.
        /// </summary>
        private bool m_requiresSmartMeasure = false;
        /// <summary>
        /// Visibility hash recorded at the last smart-measure draw; empty until the first such
        /// draw.
        /// </summary>
        private Optional<int> m_prevVisibilityHash;

        /// <summary>
        /// Returns a new one-element array holding the single backplotter on each access.
        /// </summary>
        public override IEnumerable<BackPlotter> BackPlotters => new[] {m_backplotter};

        public VerificationSimulationRendering(VerificationSimulation simulation, IRendering mainRender,
                                               IToolpathAnalysisChangedNotifier toolpathAnalysisChangedNotifier)
                                               : base(simulation, simulation.SimulationData, simulation.SimulationParameters, mainRender) {
            m_simulation = simulation;

            //Don't change the creation order
            m_sectionPlaneComponent = new SectionPlaneRendering(simulation.SimulationData, simulation, simulation.SimulationParameters,
                                                                 mainRender);
            // Takes the section plane component's SectionPlaneMap, which is why that component
            // must be built first.
            m_stockComponent = new StockRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender,
                                                   simulation.Verifier, simulation, m_sectionPlaneComponent.SectionPlaneMap);
            m_toolComponent = new ToolRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);
            m_fixtureComponent = new StockRelatedObjectRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);
            m_wireframeComponent = new WireframeRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);
            m_stockCompareRendering = new StockCompareStlMeshRendering(simulation.SimulationData,
                                                                        simulation.SimulationParameters, mainRender, simulation.Verifier);

            // Created here only for a voxel-based workpiece model. For other models, Draw creates
            // it later if a reset sets m_requiresSmartMeasure.
            lock (m_smartMeasureInstanceLock) {
                if (m_simulation.SimulationParameters.GetDataModel() == WorkpieceRepresentation.Voxelbased) {
                    m_requiresSmartMeasure = true;
                    CreateSmartMeasure();
                }
            }

            // Every creator comes from the verify provider, and only the two upper wire holder
            // creators use the wire variant. No arm or turret axis group and no tool are passed
            // in.
            m_backplotter = new BackPlotter(m_simulation.Operations, m_simulation.SimulationData.Settings,
                                             m_simulation.SimulationParameters, MainRendering.PickingIdTable, MainRendering.Broadcaster,
                                             toolpathAnalysisChangedNotifier,
                                             Optional.None<MeldeRix.Streaming.Model.ArmOrTurretAxisGroup>(),
                                             Optional.None<ITool>()) {
                                                                                  LineCreator = MainRendering.TPCreatorProvider
                                                                                      .GetVerifyTPCreator(), PointCreator = MainRendering
                                                                                      .TPCreatorProvider.GetVerifyTPCreator(), QuickVerifyCreator
                                                                                      = MainRendering.TPCreatorProvider.GetVerifyTPCreator(), VectorCreator
                                                                                      = MainRendering.TPCreatorProvider.GetVerifyTPCreator(),
                                                                                  UpperWireHolderLineCreator = MainRendering.TPCreatorProvider
                                                                                      .GetVerifyWireTPCreator(), UpperWireHolderPointCreator = MainRendering
                                                                                      .TPCreatorProvider.GetVerifyWireTPCreator(), WireVectorCreator
                                                                                      = MainRendering.TPCreatorProvider.GetVerifyTPCreator()
                                                                              };

            // Built after the backplotter because it is constructed with it.
            m_toolpathComponent = new ToolpathRendering(m_simulation.SimulationData, m_simulation.SimulationParameters, MainRendering,
                                                         m_backplotter, ignoreVisibility: false);

            // Both handlers are removed again in Dispose(true).
            m_simulation.BeforeResetSimulation += Simulation_BeforeResetSimulation;
            m_simulation.AfterResetSimulation += Simulation_AfterResetSimulation;
        }

        ~VerificationSimulationRendering() {
            Dispose(false);
        }

        // Implement IDisposable.
        protected virtual void Dispose(bool disposing) {
            // Only the explicit Dispose path unsubscribes the handlers, disposes the backplotter
            // and removes smart measure. When called from the finalizer, the object is just marked
            // as disposed.
            if (!disposed) {
                if (disposing) {
                    m_simulation.BeforeResetSimulation -= Simulation_BeforeResetSimulation;
                    m_simulation.AfterResetSimulation -= Simulation_AfterResetSimulation;
                    m_backplotter.Dispose();
                    lock (m_smartMeasureInstanceLock) {
                        if (m_smartMeasureRenderingComponent != null) {
                            DeleteSmartMeasure();
                        }
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Runs the managed cleanup and then suppresses the finalizer, since nothing is left for it
        /// to do.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        [NotNull]
        public ISectionPlaneMap SectionPlaneMap => m_sectionPlaneComponent.SectionPlaneMap;

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems,
                                  ICollection<IOverlayDrawCallback> overlays) {
            base.Draw(renderingOptions, transparentItems, overlays);
            //after simulation restart (mouse button down) bounding boxes are still unchanged
            foreach (VerificationSimulationStock stock in m_simulation.Stocks) {
                // Creates section planes for a stock the first time it is seen; otherwise it only
                // updates their shift to the initial mesh center, so the map follows the stocks
                // after a restart.
                m_sectionPlaneComponent.SectionPlaneMap.CreateSectionPlanesIfNotExistOrUpdateShift(stock.Id, stock.GetInitialMeshCenter());
            }
            m_toolComponent.Draw(renderingOptions, transparentItems, overlays);
            m_fixtureComponent.Draw(renderingOptions, transparentItems, overlays);
            m_stockComponent.Draw(renderingOptions, transparentItems, overlays);

            // Pushing the matrix limits the move's rotation to the toolpath. Everything drawn
            // after PopMatrix is drawn without that rotation.
            GL.PushMatrix();
            if (SimulationPosition != null) {
                // The move lookup and rotation matrix are recomputed only when the position
                // changes; otherwise the cached matrix is reused. If there is no position, no
                // rotation is applied.
                if (m_previousSimulationPosition == null || !m_previousSimulationPosition.Equals(SimulationPosition)) {
                    VerifyMove currentMove = VerifyMoveUtil.GetMove(SimulationData.VerifyOperations, SimulationPosition);
                    m_cachedRotationMatrix = currentMove.GetRotationMatrix();
                    m_previousSimulationPosition = SimulationPosition;
                }
                OpenTK.Matrix4 mat = m_cachedRotationMatrix.ConvertToOpenGL();
                GL.MultMatrix(ref mat);
            }

            // Called on every draw, even with a null position, so the backplotter gets the current
            // position and end state before the toolpath is drawn.
            m_backplotter.SetSimulationPosition(SimulationPosition, MainRendering.IsAtEnd);
            m_toolpathComponent.Draw(renderingOptions, transparentItems, overlays);

            GL.PopMatrix();

            m_wireframeComponent.Draw(renderingOptions, transparentItems, overlays);
            m_sectionPlaneComponent.Draw(renderingOptions, transparentItems, overlays);
            m_stockCompareRendering.Draw(renderingOptions, transparentItems, overlays);

            lock (m_smartMeasureInstanceLock) {
                // Applies the state requested by the reset handlers. Because creation and deletion
                // happen here, those handlers only ever change the flag.
                if (m_requiresSmartMeasure && m_smartMeasureRenderingComponent == null) {
                    CreateSmartMeasure();
                }

                if (!m_requiresSmartMeasure && m_smartMeasureRenderingComponent != null) {
                    DeleteSmartMeasure();
                }

                //draw only when sim is completely loaded
                if (m_smartMeasureRenderingComponent != null) {
                    // Smart measure is drawn only if the saving-stock lock is acquired; otherwise
                    // it is skipped for this frame.
                    using (var al = new AutoLockTry(m_simulation.SavingStockLock)) {
                        if (al.LockAcquired) {
                            //smartmeasure always uses voxel-based stock
                            lock (m_smartMeasureAccess.GetLock()) {
                                m_smartMeasureAccess.SetSimulationPosition(SimulationPosition);
                                // The first draw only records the hash. Later draws discard the
                                // current measurement whenever the set of visible components
                                // changes, and then record the new hash.
                                if (!m_prevVisibilityHash.HasValue) {
                                    m_prevVisibilityHash = Optional.Some(CalculateVisibilityHash());
                                }
                                if (CalculateVisibilityHash() != m_prevVisibilityHash.Value) {
                                    m_prevVisibilityHash = Optional.Some(CalculateVisibilityHash());
                                    m_smartMeasureRenderingComponent.DiscardMeasurement();
                                }
                                m_smartMeasureRenderingComponent.Draw(renderingOptions, transparentItems, overlays);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Frees the backplotter's resources after the base class frees its own.
        /// </summary>
        public override void FreeResources() {
            base.FreeResources();
            m_backplotter.FreeResources();
        }

        /// <summary>
        /// Stock ids are converted to LatheComponents, the key the stock component uses.
        /// </summary>
        public override BoundingBoxFromOpenGL GetVisibleStockBoundingBox(MeldeRix.Simulations.StockId stockId) {
            return m_stockComponent.GetVisibleStockBoundingBox(stockId.ToLatheComponent());
        }

        protected override BoundingBoxf GetSimulationBoundingBox(SimulationBoundingBoxType bboxType) {
            return m_simulation.GetBoundingBox(bboxType);
        }

        /// <summary>
        /// Returns the matrix of the first machine-position entry of the current move whose key
        /// matches the stock; a null stockId takes the first entry. If there is no current position
        /// or no entry matches, the default stock position is returned.
        /// </summary>
        public override TransformationMatrixManaged GetStockTransform(MeldeRix.Simulations.StockId? stockId) {
            if (m_simulation.CurrentPosition != null) {
                VerifyMove move = VerifyMoveUtil.GetMove(SimulationData.VerifyOperations, m_simulation.CurrentPosition);
                foreach (KeyValuePair<LatheComponents, TransformationMatrixManaged> pair in move.MachinePosition) {
                    if (stockId == null || stockId.Value.ToLatheComponent() == pair.Key) {
                        return pair.Value;
                    }
                }
            }

            return SimulationData.DefaultStockPosition.Cast();
        }

        public ISmartMeasureLabelHandler SmartMeasureLabelHandler => m_smartMeasureRenderingComponent;

        /// <summary>
        /// The focus transform is the WCS multiplied by the inverse of the current move's tool
        /// matrix. Returns null when the simulation has no current position.
        /// </summary>
        protected override TransformationMatrixManaged GetToolFocusTransform() {
            if (m_simulation.CurrentPosition != null) {
                VerifyMove move = VerifyMoveUtil.GetMove(SimulationData.VerifyOperations, m_simulation.CurrentPosition);
                TransformationMatrixManaged mach = MainRendering.NativeVerifyMoveFunctions.GetToolMatrix(move);
                return SimulationData.Wcs.Cast() * mach.Inverted();
            }

            return null;
        }

        protected override TransformationMatrixManaged GetStockFocusTransform(MeldeRix.Simulations.StockId? stockId) {
            var mach = GetStockTransform(stockId);
            // Casting to object makes this a reference null check, bypassing any == operator
            // defined on TransformationMatrixManaged.
            if ((object) mach != null) {
                return SimulationData.Wcs.Cast() * mach.Inverted();
            }

            return null;
        }

        protected override TransformationMatrixManaged GetMultiWorkpieceFocusTransform() {
            return new TransformationMatrixManaged();
        }

        private void Simulation_BeforeResetSimulation(object sender, System.EventArgs e) {
            lock (m_smartMeasureInstanceLock) {
                // Only clears the flag, and Draw then deletes the component. This applies when the
                // model is no longer voxel-based but a component still exists.
                if (m_simulation.SimulationParameters.GetDataModel() != WorkpieceRepresentation.Voxelbased &&
                    m_smartMeasureRenderingComponent != null) {
                    m_requiresSmartMeasure = false;
                }
            }
        }

        private void Simulation_AfterResetSimulation(object sender, System.EventArgs e) {
            lock (m_smartMeasureInstanceLock) {
                // Counterpart of the handler above: requests a component when the model is
                // voxel-based and none exists yet.
                if (m_simulation.SimulationParameters.GetDataModel() == WorkpieceRepresentation.Voxelbased &&
                    m_smartMeasureRenderingComponent == null) {
                    m_requiresSmartMeasure = true;
                }
            }
        }

        /// <summary>
        /// Callers hold m_smartMeasureInstanceLock. The access object is created first because the
        /// component is built on it, and the component is then added as a child of this rendering.
        /// </summary>
        private void CreateSmartMeasure() {
            m_smartMeasureAccess =
                new StandaloneSmartMeasureAccess(m_simulation.SimulationData, MainRendering, m_simulation.Verifier.AllInstances);
            m_smartMeasureRenderingComponent = new SmartMeasureRenderingComponent(m_simulation.SimulationData, m_simulation.SimulationParameters,
                                                                                   MainRendering, m_smartMeasureAccess, m_simulation.Stocks,
                                                                                   m_simulation.SavingStockLock);
            AddChild(m_smartMeasureRenderingComponent);
        }

        /// <summary>
        /// Reverses CreateSmartMeasure. The component is detached, freed and disposed before its
        /// access object is disposed, and both fields are set to null so that Draw's null checks
        /// see the removal.
        /// </summary>
        private void DeleteSmartMeasure() {
            RemoveChild(m_smartMeasureRenderingComponent);
            m_smartMeasureRenderingComponent.FreeResources();
            m_smartMeasureRenderingComponent.Dispose();
            m_smartMeasureRenderingComponent = null;
            m_smartMeasureAccess.Dispose();
            m_smartMeasureAccess = null;
        }

        /// <summary>
        /// Combines eleven visibility settings into one int. Each visible component sets the next
        /// free low bit, and bit advances only when a setting is visible.
        /// </summary>
        private int CalculateVisibilityHash() {
            int hash = 0;
            byte bit = 0;
            if (MainRendering.m_paramAdapter.GetStockVis() != ComponentVisibility.Hide) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetInitialStockVis() != ComponentVisibility.Hide) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetWorkpieceVis() != ComponentVisibility.Hide) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetFixtureVis() != ComponentVisibility.Hide) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetTool() != ComponentVisibility.Hide) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetArborVis()) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetFluteVis()) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetHolderVis()) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetShaftVis()) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetHolderTurningVis()) { hash |= 1 << bit++; }
            if (MainRendering.m_paramAdapter.GetInserterVis()) { hash |= 1 << bit++; }
            return hash;
        }

    }
}
