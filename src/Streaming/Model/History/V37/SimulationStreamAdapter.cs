namespace MeldeRix.Streaming.Model.History.V37
{
    /*
     * 
     * This class is an Adapter shaped enough like MeldeRix.Streaming.Model.ISimulationStream to allow iteration over different
     * versions of it as far as the full proxy chain supports, but it will take history data and adapt (backwards) into the QueueProtocol
     * understood by MeldeRix.Streaming.Core.SimulationStream
     * 
     */
    [TargetsVersion("Added AdditiveCommands")]
    class SimulationStreamAdapter : Model.History.V38.SimulationStreamAdapter, ISimulationStream
    {

        /// <summary>
        /// Adds no conversion of its own and only chains to V38.
        /// </summary>
        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy)
            : base(proxy)
        {
        }
    }
}
