/*
 * Holds a pair of section planes for each stock id, created if absent and otherwise shifted by the
 * initial mesh center.
 */
using MeldeRix.Simulations;
using System.Windows.Media.Media3D;

namespace MeldeRix {
    public interface ISectionPlaneMap {
        void CreateSectionPlanesIfNotExistOrUpdateShift (StockId stockId, Vectorf initialMeshCenter);
        PlanePair GetSectionPlanes (StockId stockId);
    }
}
