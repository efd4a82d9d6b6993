/*
 * Adapter layer that keeps the four-argument SetTolerances by forwarding to the five-argument form
 * with false as the added trailing flag.
 */
using MeldeRix.Streaming.Model.History.V32;

using MeldeRix.Base;
using MeldeRix.Streaming.Model.History.V22;
#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V21
{
	[TargetsVersion("Add Precision Index update")]
	internal class SimulationStreamAdapter : V22.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		public void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch)
		{
			SetTolerances(poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, false);
		}
	}
}
