/*
 * Adapter layer that marks posted moves as stops. SetMachineSimulationStopAt stores the posted
 * move indexes for the current operation. Each AddPostedMove converts the extended attributes
 * forward, sets Stop when the running index is in that list, passes the move on and then advances
 * the index. SetMachineSimulationOperation clears the list and resets the index, so stops must be
 * set after the operation.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V28;
using MeldeRix.Streaming.Model.History.V32;
using MeldeRix.Util;

#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V26
{
	[TargetsVersion("MW_KEEP_PART and MW_KEEP_PART_ALONG_LINE support for EPE")]
	internal class SimulationStreamAdapter : V27.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		/// <summary>
		/// After SetMachineSimulationStopAt with 0 and 2, the next three posted moves get indexes
		/// 0, 1 and 2, and the first and third carry Stop. The index counts calls here, not
		/// originalMoveIdx.
		/// </summary>
		public void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, V32.IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
		{
			var stopExtendedAttributes = ForwardConverter.Convert<V28.ExtMoveAttributes, ExtMoveAttributes>(extMoveAttributes);
			if (stopsForCurrentOperation.Has(x => x.Contains(postedMoveIdx)))
				stopExtendedAttributes.Stop = true;

			AddPostedMove(segments, originalMoveIdx, postedMoveInfo, attributes, stopExtendedAttributes);
			// Advanced only after the forwarded call returns, and both overloads share this
			// counter.
			postedMoveIdx++;
		}

		public void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, V32.IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
		{
			var stopExtendedAttributes = ForwardConverter.Convert<V28.ExtMoveAttributes, ExtMoveAttributes>(extMoveAttributes);
			if (stopsForCurrentOperation.Has(x => x.Contains(postedMoveIdx)))
				stopExtendedAttributes.Stop = true;
			
			AddPostedMove(segments, moveFlags, postedMoveInfo, attributes, stopExtendedAttributes);
			postedMoveIdx++;
		}

		public void SetMachineSimulationStopAt(List<int> moveIdx)
		{
			stopsForCurrentOperation = moveIdx;
		}

		public override void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat)
		{
			base.SetMachineSimulationOperation(operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);

			// Runs after the base call, so the new operation starts with no stops and index 0.
			stopsForCurrentOperation = null;
			postedMoveIdx = 0;
		}	

		Optional<List<int>> stopsForCurrentOperation = null;
		int postedMoveIdx;
	}
}
