/*
 * Adapter layer with no members beyond passing the proxy to the V25 base.
 */
using MeldeRix.Streaming.Model.History.V25;

namespace MeldeRix.Streaming.Model.History.V24
{
	[TargetsVersion("Made Points On Surface visible")]
	internal class SimulationStreamAdapter : V25.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }
	}
}
