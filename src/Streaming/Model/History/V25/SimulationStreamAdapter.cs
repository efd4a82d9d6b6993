/*
 * Adapter layer that keeps the four-argument AddPostedMove forms. Each forwards to the
 * five-argument form with a new ExtMoveAttributes whose KeepPartPositions list is empty.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V26;
using MeldeRix.Streaming.Model.History.V32;
using MeldeRix.Util;
#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V25
{
	[TargetsVersion("MW_SIMULATION_START and MW_STOP support for EPE")]
	internal class SimulationStreamAdapter : V26.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		public void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, V32.IOFMoveAttributes attributes)
		{
			// A new attributes object is built on each call, so no two moves share a
			// KeepPartPositions list.
			AddPostedMove(segments, originalMoveIdx, postedMoveInfo, attributes, new V26.ExtMoveAttributes() { KeepPartPositions = new List<KeepPartPosition>() });
		}

		public void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, V32.IOFMoveAttributes attributes)
		{
			AddPostedMove(segments, moveFlags, postedMoveInfo, attributes, new V26.ExtMoveAttributes() { KeepPartPositions = new List<KeepPartPosition>() });
		}
	}
}
