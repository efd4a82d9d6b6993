/*
 * Adds no behaviour of its own; it only passes the proxy to the V44 adapter.
 */
namespace MeldeRix.Streaming.Model.History.V43
{
    [TargetsVersion("Added LegacyArcs in IOFData")]
    class SimulationStreamAdapter : Model.History.V44.SimulationStreamAdapter, ISimulationStream
    {

        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy)
            : base(proxy)
        {
        }
    }
}
