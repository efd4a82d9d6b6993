/*
 * Defines an event-argument type carrying a SimulationRendering, and an abstract rendering base.
 * The base combines simulation, toolpath and wireframe bounding boxes, picks a focus transform
 * through a fallback chain, and flattens back-plotter output into lists. Subclasses supply the
 * simulation-specific boxes, the stock and focus transforms, and the back plotters. A single
 * static weak reference, shared by every instance, records the last instance whose base Draw ran,
 * and IsActive compares against it.
 */
using System;
using System.Collections.Generic;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix
{
    public class SimulationRenderingEventArgs : EventArgs
    {
        public SimulationRenderingEventArgs(SimulationRendering simulationRendering)
        {
            SimulationRendering = simulationRendering;
        }

        public SimulationRendering SimulationRendering { get;  }
    }

    public abstract class SimulationRendering : RenderingComponent
    {
        /// <summary>
        /// Weak, so recording the last drawn instance does not keep it alive; once it is collected,
        /// IsActive returns false for every instance.
        /// </summary>
        private static readonly WeakReference<SimulationRendering> lastDrawnInstance
            = new WeakReference<SimulationRendering>(null);

        public ISimulation Simulation { get; private set; }

        public SimulationRendering(ISimulation simulation, DataProvider data, ISimStreamParameterAdapter parameters, IRendering mainRender) :
            base(data, parameters, mainRender)
        {
            Simulation = simulation;
        }

        public abstract BoundingBoxFromOpenGL GetVisibleStockBoundingBox(StockId stock);

        /// <summary>
        /// Get Bounding Box for given type.
        /// Either simulation components, wireframes or stock
        /// </summary>
        public BoundingBoxf GetBoundingBox(SimulationBoundingBoxType bboxType)
        {
            BoundingBoxCalculator bboxCalc = new BoundingBoxCalculator();
            bboxCalc.Add(GetSimulationBoundingBox(bboxType));

            bool visibleOnly = bboxType == SimulationBoundingBoxType.Visible;
            // A Stock box covers only the simulation's own box. Every other type also adds
            // toolpath and wireframe boxes, which are filtered by visibility only for Visible.
            if (bboxType != SimulationBoundingBoxType.Stock)
            {
                bboxCalc.Add(GetToolpathBoundingBox(visibleOnly));
                bboxCalc.Add(GetWireframeBoundingBox(visibleOnly));
            }

            // when required bounding box is currently not available
            // then fall back to the complete bounding box
            if (null == bboxCalc.BoundingBox && visibleOnly)
            {
                // Recurses at most once, because Complete is not Visible. If that also yields
                // nothing, an empty BoundingBoxf is returned.
                bboxCalc.Add(GetBoundingBox(SimulationBoundingBoxType.Complete));
            }

            return bboxCalc.BoundingBox ?? new BoundingBoxf();
        }

        protected virtual BoundingBoxf GetWireframeBoundingBox(bool visibleOnly)
        {
            // Hidden wireframes add nothing to a visible box; otherwise every geometry is
            // included.
            if (visibleOnly && !SimulationParameters.GetShowWireframeGeometries())
            {
                return null;
            }

            BoundingBoxCalculator bboxCalc = new BoundingBoxCalculator();
            foreach (WireframeGeometry geom in SimulationData.Geometries)
            {
                bboxCalc.Add(geom.GetBoundingBox());
            }
            return bboxCalc.BoundingBox;
        }

        protected virtual BoundingBoxf GetToolpathBoundingBox(bool visibleOnly)
        {
            // A hidden toolpath adds nothing to a visible box; otherwise each back plotter
            // contributes its own box and receives the visibleOnly flag.
            if (visibleOnly && SimulationParameters.GetToolpathVis() == ComponentVisibility.Hide)
            {
                return null;
            }

            BoundingBoxCalculator bboxCalc = new BoundingBoxCalculator();
            foreach (BackPlotter plot in BackPlotters)
            {
                bboxCalc.Add(plot.GetBoundingBox(visibleOnly));
            }
            return bboxCalc.BoundingBox;
        }

        protected abstract BoundingBoxf GetSimulationBoundingBox(SimulationBoundingBoxType bboxType);

        public abstract IEnumerable<BackPlotter> BackPlotters { get; }

        public TransformationMatrixManaged GetFocusTransform()
        {
            ComponentFocus focus = SimulationParameters.GetautoFocus();
                                        
            // Fallback order: the tool transform for Tool focus; then the stock transform for
            // Stock, or for Tool when the tool gave null; then the multi-workpiece transform for
            // any focus. The result can still be null.
            TransformationMatrixManaged focusTransform = null;
            
            if (focus == ComponentFocus.Tool)
                focusTransform = GetToolFocusTransform();

            if (focus == ComponentFocus.Stock || (focus == ComponentFocus.Tool && focusTransform == null))
                focusTransform = GetStockFocusTransform(null);

            if (focusTransform == null)
                focusTransform = GetMultiWorkpieceFocusTransform();

            return focusTransform;
        }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<CNCSimVisualization.IOverlayDrawCallback> overlays)
        {
            // Only this base Draw records the instance, so an override that does not call it never
            // becomes active.
            lastDrawnInstance.SetTarget(this);
        }

        public abstract TransformationMatrixManaged GetStockTransform(StockId? stockId);

        public virtual IEnumerable<Geometry3dView> GetToolpath()
        {
            // Builds a new list holding each back plotter's toolpath pieces in plotter order.
            var toolpath = new List<Geometry3dView>();
            foreach (var b in BackPlotters)
            {
                foreach (var p in b.GetToolpath())
                {
                    toolpath.Add(p);
                }
            }

            return toolpath;
        }

        public virtual IEnumerable<Geometry3dView> GetToolContactPoints ()
        {
            // Builds a new list holding each back plotter's contact points in plotter order.
            var points = new List<Geometry3dView>();
            foreach (var b in BackPlotters)
            {
                foreach (var p in b.GetToolContactPoints())
                {
                    points.Add(p);
                }
            }

            return points;
        }

        /// <summary>
        /// Transform for positioning tool focus.
        /// null for default.
        /// </summary>
        protected abstract TransformationMatrixManaged GetToolFocusTransform();

        /// <summary>
        /// Transform for positionin stock focus.
        /// null for default.
        /// </summary>
        protected abstract TransformationMatrixManaged GetStockFocusTransform(StockId? stockId);

        /// <summary>
        /// Transform for focus used when
        /// switching views for multiworkpieces
        /// null for default.
        /// </summary>
        protected abstract TransformationMatrixManaged GetMultiWorkpieceFocusTransform();

        protected bool IsActive()
        {
            // True only when this instance was the last to run the base Draw and the reference to
            // it has not been cleared.
            if (lastDrawnInstance.TryGetTarget(out SimulationRendering rendering))
            {
                return rendering == this;
            }
            return false;
        }
    }
}
