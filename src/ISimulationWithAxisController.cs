/*
 * A simulation that exposes its axis controller.
 */
namespace MeldeRix {
    public interface ISimulationWithAxisController {
        AxisController AxisController { get; }
    }
}
