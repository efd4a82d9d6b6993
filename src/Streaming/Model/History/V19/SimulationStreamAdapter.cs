/*
 * Adapter layer that fills in Optional.None for the move list format column ids taken by newer
 * overloads, so callers of this version pass no column ids.
 */
using MeldeRix.Streaming.Model.History.V32;
using System.Collections.Generic;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V17;
using MeldeRix.Streaming.Model.History.V18;
using MeldeRix.Streaming.Model.History.V20;
using MeldeRix.Base;
using MeldeRix.Util;

#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V19
{
	[TargetsVersion("Unify models namespaces")]
	internal class SimulationStreamAdapter : V20.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		public void AddIOFOperation(OperationInfo opInfo)
		{
			AddIOFOperation(opInfo, Optional.None<IColumnId[]>());
		}

		public bool AddOperation(OperationInfo operationInfo)
		{
			return AddOperation(operationInfo, Optional.None<IColumnId[]>());
		}

		public void SetMachineSimulationOperation(
			OperationId operationId,
			V17.MachType machType,
			List<string> moveCommentHeaders,
			List<ToolJobInfo> toolJobInfos,
			SerializableDictionary<string, Serializable<Meshf>> meshReplacements)
		{
			// The cast maps V17.MachType to Enums.MachType by underlying value, so the two enums
			// must keep matching values. The call is not base-qualified, so the override in V26
			// runs.
			SetMachineSimulationOperation(operationId, (Enums.MachType)machType, moveCommentHeaders, toolJobInfos, meshReplacements, Optional.None<IColumnId[]>());
		}
	}
}
