/*
 * Adapter layer that records at StartSession whether the session has the IOF flavour. When it does
 * not, the adapter sends an empty cloning map before each IOF machine definition.
 */
using MeldeRix.Streaming.Model.History.V32;
using MeldeRix.Streaming.Model.History.V23;
using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V24;
using MeldeRix.Streaming.Model.History.V25;
using MeldeRix.Streaming.Model.History.V26;

#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V22
{
	[TargetsVersion("Add External Post flag")]
	internal class SimulationStreamAdapter : V23.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }


		public override void StartSession(Unit units, UbvsStartupInfo startupInfo)
		{
			// A null startupInfo counts as not having the IOF flavour.
			iofFlavour = startupInfo != null && startupInfo.IOFFlavour;
			base.StartSession(units, startupInfo);
		}

		public override void SetIOFMachineDefinition(V27.MachineTree machineTree)
		{
			// Sent before the base call so clonings are set first. Because the flag starts false,
			// a definition sent before StartSession also gets the empty map.
			if (!iofFlavour)
				SetClonings(new SerializableDictionary<string, string>());
			
			base.SetIOFMachineDefinition(machineTree);
		}

		bool iofFlavour = false;
	}
}
