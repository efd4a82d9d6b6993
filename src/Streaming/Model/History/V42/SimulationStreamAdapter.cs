namespace MeldeRix.Streaming.Model.History.V42
{
    /*
     * 
     * This class is an Adapter shaped enough like MeldeRix.Streaming.Model.ISimulationStream to allow iteration over different
     * versions of it as far as the full proxy chain supports, but it will take history data and adapt (backwards) into the QueueProtocol
     * understood by MeldeRix.Streaming.Core.SimulationStream
     * 
     */
    [TargetsVersion("Added AxesWithDisabledWarnings in IOFMoveAttributes")]
    class SimulationStreamAdapter : Model.History.V43.SimulationStreamAdapter, ISimulationStream
    {

        /// <summary>
        /// Streams from this version and older are marked to use legacy arcs.
        /// </summary>
        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
        {
            SetLegacyArcs(true);
        }
    }
}
