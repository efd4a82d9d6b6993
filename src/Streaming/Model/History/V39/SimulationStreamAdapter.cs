/*
 * Adds no behaviour of its own: it passes the proxy to the V40 adapter and inherits its
 * conversions.
 */
namespace MeldeRix.Streaming.Model.History.V39
{
    [TargetsVersion("Added Additive Simulation flag")]
    class SimulationStreamAdapter : Model.History.V40.SimulationStreamAdapter, ISimulationStream
    {
        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
        {
        }
    }
}
