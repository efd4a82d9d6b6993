using MeldeRix.SimulationSettings;

namespace MeldeRix
{
    /// <summary>
    /// A set of simulation conditions (stop or auto bookmark conditions) as flags, together with
    /// the settings section that holds the values the conditions match against (axis values, step,
    /// operation and tool numbers).
    /// </summary>
    public class EnrichedSimulationConditions
    {
        public EnrichedSimulationConditions(SimulationConditions conditions, SimulationConditionsType values)
        {
            Conditions = conditions;
            Values = values;
        }

        /// <summary>
        /// The conditions that are switched on.
        /// </summary>
        public SimulationConditions Conditions { get; }

        /// <summary>
        /// The values of the conditions, as in the settings.
        /// </summary>
        public SimulationConditionsType Values { get; }
    }
}
