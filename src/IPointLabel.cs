/*
 * A point label with its position, a picked-on-stock flag, and optional deviation, cut tool id,
 * collision and cut move id.
 */
using MeldeRix.Util;

namespace MeldeRix {
    public interface IPointLabel {
        Point3d<float> GetPoint();
        Optional<float> GetDeviation();
        Optional<int> GetCutToolId();
        Optional<bool> GetCollision();
        Optional<int> GetCutMoveId();
        bool GetIsPickedOnStock();
    }
}
