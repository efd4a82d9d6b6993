/*
 * Supplies a lathe stock whose geometry comes from the collision-checking simulation's kinematic
 * model rather than from cutting material. IsEmpty asks the kinematics whether a stock exists for
 * this lathe component. InitializeTarget merges the component's workpiece meshes into one Target
 * mesh while holding the simulation lock. GetMesh takes a local mesh and moves it by the
 * component's current transform from the simulation.
 */
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.Util;
using MeldeRix.CNCSim;

namespace MeldeRix.Simulations
{
    public class CollisionCheckingSimulationStock : Stock
    {
        public CollisionCheckingSimulationStock(LatheComponents id, CollisionCheckingSimulation simulation)
            : base(new StockId(id), simulation)
        { 
            // Keeps the simulation as CollisionCheckingSimulation so that GetMesh can ask it for
            // the component's transform.
            m_simulation= simulation;
        }

        private readonly CollisionCheckingSimulation m_simulation;

        public override bool IsEmpty
        {
            get
            {
                return ! Simulation.SimulationData.Kinematics.Stocks.ContainsKey(Id.ToLatheComponent());
            }
        }

        public override void Initialize()
        {
        }

        public override void InitializeTarget()
        {
            // The mesh type and the kinematics dictionaries are all read under the same lock, so
            // the merge sees one consistent state.
            lock (Simulation.GetSimulationLock())
            {
                var meshType = Simulation.SimulationParameters.GetWorkpieceMeshType();
                var models = WorkpieceUtils.GetLatheComponentModels(meshType, Id.ToLatheComponent());
                // With no models, Target becomes an empty mesh in the simulation's units instead
                // of keeping an earlier value.
                if (models.Count == 0)
                {
                    Target = new Meshf(Simulation.SimulationData.Units);
                    return;
                }

                var stockMesh = new Meshf(Simulation.SimulationData.Units);

                foreach (var model in models)
                {
                    // Models without a workpiece mesh are skipped; for example, two models with
                    // only one mesh loaded give a target built from that one mesh.
                    if (!Simulation.SimulationData.Kinematics.Workpieces.ContainsKey(model))
                    {
                        continue;
                    }

                    var mesh = Simulation.SimulationData.Kinematics.Workpieces[model];

                    stockMesh.AddMesh(mesh);
                }

                Target = stockMesh;
            }
        }

        public override Meshf GetMesh(float tolerance)
        {
            var m = GetMeshLocal(tolerance);
            // Places the local mesh where the simulation currently puts this lathe component.
            var t = m_simulation.GetTransform(Id.ToLatheComponent());
            m.Transform(t);
            return m;
        }

        public override void Triangulate()
        {
            return;
        }

        public override void Zoom(BoundingBoxf bbox)
        {
        }

        public override void HandleTouchingChunks(IEnumerable<Vectorf> points, float tolerance, bool globalCoordinates,
            TouchingChunkAction action)
        {
            // not implemented
        }

        public override Optional<StockSurfaceInfo> TryGetSurfaceInfoAt(Point3d<float> point)
        {
            // not implemented
            return Optional.None<StockSurfaceInfo>();
        }

        protected override Vectorf CalculateInitialMeshCenter()
        {
            return null;
        }

        protected virtual Meshf GetMeshLocal(float tolerance)
        {
            // not implemented
            return null;
        }

    }
}
