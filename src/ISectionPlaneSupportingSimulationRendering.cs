/*
 * A simulation rendering that exposes its section plane map.
 */
namespace MeldeRix {
    public interface ISectionPlaneSupportingSimulationRendering {
        ISectionPlaneMap SectionPlaneMap { get; }
    }

}
