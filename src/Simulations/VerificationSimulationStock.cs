/*
 * A stock for the verification simulation that passes target, zoom, meshing, chunk removal,
 * bookmarks, surface picking and frame capture to a WelrivikVerification instance and its abstract
 * renderer. Initialize looks the verifier up by this stock's lathe component, so the members that
 * use it need Initialize to have run first. Each override calls the base implementation before
 * acting on the verifier. Most verifier calls run inside the simulation lock, while the
 * triangulation and frame-cache calls do not take it here.
 */
using MeldeRix.AbstractRendering;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Simulations
{
    public class VerificationSimulationStock : CollisionCheckingSimulationStock, IBookmarkSupportingStock
    {
        /// <summary>
        /// Set in Initialize and null until then.
        /// </summary>
        private WelrivikVerification m_verifier;
        /// <summary>
        /// Starts true and changes only through SetIsEmpty. IsEmpty never queries the verifier.
        /// </summary>
        private bool m_isEmpty = true;

        public VerificationSimulationStock(LatheComponents id,
                                           VerificationSimulation simulation)
            : base(id, simulation)
        {
        }

        /// <summary>
        /// Set-only override: the base stores the mesh, then the verifier gets the same target.
        /// </summary>
        public override Meshf Target
        {
            set
            {
                base.Target = value;
                m_verifier.SetTarget(value);
            }
        }

        public IVerifyLabelHandler LabelHandler
        {
            // The verifier's label handler is cast to the interface, which throws
            // InvalidCastException if it does not implement it.
            get { return (IVerifyLabelHandler)m_verifier.myLabelHandler; }
        }

        public override bool IsEmpty
        {
            get { return m_isEmpty; }
        }

        public void SetIsEmpty(bool isEmpty)
        {
            m_isEmpty = isEmpty;
        }

        public SimStreamAbstractRenderer AbstractRenderer
        {
            get { return m_verifier.myAbstractRenderer; }
        }


        public override void Initialize()
        {
            base.Initialize();

            // One verifier per lathe component, taken from the owning VerificationSimulation.
            m_verifier = ((VerificationSimulation)Simulation).Verifier[Id.ToLatheComponent()];
        }

        public override void Triangulate()
        {
            base.Triangulate();

            // Live triangulation passes false and Disabled frame caching, while Capture passes
            // true and Capture mode.
            int triangulationQuality = Simulation.GetTriangulationQuality(TriangulationFrameCacheMode.Disabled);

            AbstractRenderer.Triangulate(false, triangulationQuality);
        }

        public override void Zoom(BoundingBoxf bbox)
        {
            base.Zoom(bbox);

            lock (Simulation.GetSimulationLock())
            {
                AbstractRenderer.StartZoom();

                try
                {
                    // A null box zooms out one step; any other box zooms in to fit it.
                    if (bbox == null)
                    {
                        m_verifier.DecreaseZoom();
                    }
                    else
                    {
                        m_verifier.IncreaseZoomToBB(bbox);
                    }
                }
                finally
                {
                    // Runs in finally so the renderer's zoom bracket is always closed, even if the
                    // verifier throws.
                    AbstractRenderer.EndZoom();
                }
            }


        }

        protected override Meshf GetMeshLocal(float tolerance)
        {
            lock (Simulation.GetSimulationLock())
            {
                // The stock mesh is read at the requested tolerance while the simulation lock is
                // held.
                return m_verifier.GetMesh(null, tolerance);
            }
        }


        public override void HandleTouchingChunks(IEnumerable<Vectorf> points,
            float tolerance,
            bool globalCoordinates,
            TouchingChunkAction action)
        {
            base.HandleTouchingChunks(points, tolerance, globalCoordinates, action);

            lock (Simulation.GetSimulationLock())
            {
                var move = VerifyMoveUtil.GetMove(Simulation.SimulationData.VerifyOperations, Simulation.CurrentPosition);
                // Points given in machine coordinates are mapped into the stock's own frame with
                // the inverse of its machine position at the current move. Select is lazy, so the
                // transform runs when ToList is called inside the lock.
                if (globalCoordinates)
                {

                    var inv = move.MachinePosition[Id.ToLatheComponent()].InvertedAffine();

                    points = points.Select(point => TransformationMatrixManaged.TransformPoint(inv, point));
                }

                // Example: tolerance 0.01 with verifier precision 0.02 gives a touch distance of
                // 0.04.
                var touchTolerance = Math.Max(tolerance, m_verifier.Precision) * 2; // Cut face tri's lie on the stock boundary. Their expected minimum distance from stock should be half the precision.
                // Keep removes every chunk the points do not touch. Any other action removes the
                // chunks they do touch.
                if (action == TouchingChunkAction.Keep)
                {
                    m_verifier.DeleteChunksNotTouching(points.ToList(), touchTolerance);
                }
                else
                {
                    m_verifier.DeleteChunksTouching(points.ToList(), touchTolerance);
                }
            }
        }


        public virtual IOptional<IStockBookmark> CreateBookmark()
        {
            lock (Simulation.GetSimulationLock())
            {
                // The verifier's saved state is wrapped in a VerifyStockBookmark, and the result
                // always holds a value.
                return Optional.Some<IStockBookmark>(new VerifyStockBookmark(m_verifier.SaveSimulation()));
            }
        }

        public virtual void LoadFromBookmark(IOptional<IStockBookmark> stockBookmark)
        {
            lock (Simulation.GetSimulationLock())
            {
                // The bookmark must be a VerifyStockBookmark, or the cast throws. After loading,
                // the current target is set on the verifier again and the renderer's color scheme
                // is invalidated.
                m_verifier.LoadSimulation(((VerifyStockBookmark)stockBookmark.Value).VerifierData);
                m_verifier.SetTarget(Target);
                AbstractRenderer.InvalidateColorScheme();
            }
        }

        /*
         * Behavior is undefined if called concurrently with reset or start.
         * Otherwise the call blocks for the time it takes to compute the surface information, and it may block for slighly longer until is may unlock the simulation.
         * A deadlock can occur if the verify operations or movement are paused during the computation, or if the stock must be triangulated (an event which
         * occurs when the stock meshed has the TriangulationQuality.VerifyTriangulationLimited set and the stock is re-viewed from afar using the mouse wheel).
         */
        public override Optional<StockSurfaceInfo> TryGetSurfaceInfoAt(Point3d<float> point)
        {
            // These initial values are only placeholders for the ref parameters; the verifier
            // overwrites them on output.
            var top = new Vectorf();
            var bot = new Vectorf();
            float? moveId = 0f;
            float? deviation = 0f;
            int? partId = 0;// will be replaced with -1 by the RI when no tool is cutting at the given position
            int? toolId = 0;// " "
            bool? isTopChunk = false;// " "
            bool? isToolCollision = false;// " "
            int? cuttingTriangleArea = 0;// " "
            bool? isInCutSim = false;// " "
            bool? isTriangleNearOtherCuttingTriangle = false;// " "

            var foundSurfaceInfo = m_verifier.SelectSufaceInfo3d(new Vectorf(point), ref top, ref bot, ref moveId, ref deviation, ref partId, ref toolId, ref isTopChunk, ref isToolCollision, ref cuttingTriangleArea, ref isInCutSim, ref isTriangleNearOtherCuttingTriangle, -3e+38f);

            // Only collision, deviation, move id and tool id are copied into the result. The float
            // move id is cut to an int, so 12.7 becomes 12.
            if (foundSurfaceInfo)
            {
                var surfaceInfo = new StockSurfaceInfo
                {
                    Collision = isToolCollision.Value,
                    Deviation = deviation.Value,
                    MoveId = Optional.Some((int)moveId.Value)
                };

                // A tool id of -1 means no tool cuts at that point and becomes an empty ToolId.
                if (toolId.Value != -1)
                {
                    surfaceInfo.ToolId = Optional.Some(toolId.Value);
                }
                else
                {
                    surfaceInfo.ToolId = Optional.None<int>();
                }

                return Optional.Some(surfaceInfo);
            }
            else
            {
                return Optional.None<StockSurfaceInfo>();
            }
        }

        override protected Vectorf CalculateInitialMeshCenter()
        {
            Meshf mesh;
            // The kinematics stock mesh is preferred if it exists. Otherwise the verifier's own
            // mesh is used, provided the lock can be taken.
            if (Simulation.SimulationData.Kinematics.Stocks.TryGetValue(Id.ToLatheComponent(), out mesh) && mesh != null)
            {
                return mesh.BoundingBox.Center;
            }

            // Tries the lock without waiting. If it is not acquired, or the verifier has no stock
            // or an empty mesh, the method returns null.
            using (var autoLock = new AutoLockTry(Simulation.GetSimulationLock()))
            {
                if (autoLock.LockAcquired)
                {
                    if (m_verifier.HasStock())
                    {
                        var tmpMesh = m_verifier.GetMesh(null, 0);
                        if (tmpMesh != null && tmpMesh.TriangleCount > 0)
                        {
                            return tmpMesh.BoundingBox.Center;
                        }
                    }
                }
            }
            return null;
        }


        public override void Capture(int stepIdx)
        {
            base.Capture(stepIdx);

            // The step index is set before triangulating so the captured frame is stored under
            // that step.
            AbstractRenderer.SetCurrentStepIdx(stepIdx);

            int quality = Simulation.GetTriangulationQuality(TriangulationFrameCacheMode.Capture);
            AbstractRenderer.Triangulate(true, quality);
        }

        public override void GoToCachedTriangulationFrame(int stepIdx)
        {
            base.GoToCachedTriangulationFrame(stepIdx);

            // The base moves to the cached frame first, then the renderer shows its frame for the
            // same step.
            AbstractRenderer.GoToCachedFrameAt(stepIdx);
        }

        public override void DeleteCapturedFramesAfter(int stepIdx)
        {
            base.DeleteCapturedFramesAfter(stepIdx);
            // The base and the renderer drop their captured frames after the same step, so both
            // caches stay aligned.
            AbstractRenderer.DeleteCapturedFramesAfter(stepIdx);
        }

        public override void DeleteCapturedFramesBefore(int stepIdx)
        {
            base.DeleteCapturedFramesBefore(stepIdx);
            // Same pairing as above, for frames before the step.
            AbstractRenderer.DeleteCapturedFramesBefore(stepIdx);
        }
    }
}
