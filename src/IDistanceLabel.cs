/*
 * A distance label with start and end points and per-axis distance.
 */
namespace MeldeRix {
    public interface IDistanceLabel {
        Point3d<float> GetStart();
        Point3d<float> GetEnd();
        Vectorf GetAxisDistance();
    }
}
