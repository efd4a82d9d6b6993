/*
 * Abstract base for a stock tied to an id and a simulation, where derived classes supply meshing,
 * initialization, zooming, triangulation and surface queries. Capture and frame hooks default to
 * doing nothing. The mesh center is computed lazily and cached, and computing or resetting it also
 * clears the custom section plane shift.
 */
using MeldeRix.Numerics;
using MeldeRix.Util;
using MW.Collections.Generic;
using System.Collections.Generic;

namespace MeldeRix.Simulations
{
    public abstract class Stock
    {

        public Stock(StockId id, Simulation sim)
        {
            Id = id;
            Simulation = sim;
        }
        public StockId Id { get; private set; }
        public Simulation Simulation { get; private set; }
        public virtual Meshf Target { get; set; }

        public abstract Meshf GetMesh(float tolerance);

        public abstract void Initialize();
        public abstract bool IsEmpty { get; }
        public abstract void InitializeTarget();
        public abstract void Zoom(BoundingBoxf bbox);
        public abstract void Triangulate();
       
        /// <summary>
        /// These frame hooks are empty by default, so derived stocks without frame history need not
        /// override them.
        /// </summary>
        public virtual void Capture(int stepIdx) { }
        public virtual void DeleteCapturedFramesBefore(int stepIdx) { }
        public virtual void DeleteCapturedFramesAfter(int stepIdx) { }
        public virtual void GoToCachedTriangulationFrame(int stepIdx) { }

        public virtual void HandleTouchingChunks(IEnumerable<Vectorf> point, float pointTolerance, bool globalCoordinates, TouchingChunkAction action) { }

        Vectorf m_initialMeshCenter;
        public Vectorf GetInitialMeshCenter()
        {
            // Clearing the shift here discards any shift set before the first center calculation.
            // If the calculation returns null, nothing is cached, so the next call recalculates.
            if (m_initialMeshCenter is null)
            {
                m_customSectionPlaneShift = null;
                m_initialMeshCenter = CalculateInitialMeshCenter();
            }
            return m_initialMeshCenter ?? new Vectorf();
        }
        protected abstract Vectorf CalculateInitialMeshCenter();

        Vectorf m_customSectionPlaneShift;
        public Vectorf GetCustomSectionPlaneShift()
        {
            // Null until it is set, and again after the center is reset or recalculated.
            return m_customSectionPlaneShift;
        }

        /// <summary>
        /// Reset cached initial mesh center. Call this when mesh data changes so that new
        /// calculation of mesh center should be done.
        /// </summary>
        public void ResetInitialMeshCenter()
        {
            m_initialMeshCenter = null;
            m_customSectionPlaneShift = null;
        }
        public void SetCustomSectionPlaneShift(Vectorf customSectionPlaneShift)
        {
            m_customSectionPlaneShift = customSectionPlaneShift;
        }

        public TransformationMatrixManaged StockToolpathMatrixForThreadingMove { get; set; }

        public abstract Optional<StockSurfaceInfo> TryGetSurfaceInfoAt(Point3d<float> point);
    }
}
