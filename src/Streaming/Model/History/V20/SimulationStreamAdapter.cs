/*
 * Adapter layer that maps the one-argument SelectEngine onto the two-argument form, passing
 * Optional.None<int>() for the added parameter.
 */
using MeldeRix.Streaming.Model.History.V32;

using MeldeRix.Base;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V19;
using MeldeRix.Streaming.Model.History.V21;
using MeldeRix.Util;
#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V20
{
	[TargetsVersion("Format for extended MoveList")]
	internal class SimulationStreamAdapter : V21.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		public void SelectEngine(bool useDexelblock)
		{
			SelectEngine(useDexelblock, Optional.None<int>());
		}
	}
}
