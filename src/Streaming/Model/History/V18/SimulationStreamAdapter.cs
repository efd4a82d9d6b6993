/*
 * Adapter layer whose methods take plain dictionaries and wrap each one with
 * SerializableDictionary.CreateWithNullCheck before calling the parent overload of the same name.
 * The calls are base-qualified, so they reach the parent's implementation directly and skip any
 * overrides of these methods in derived adapters. No state is kept here.
 */
using MeldeRix.Streaming.Model.History.V32;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V19;
using System.Collections.Generic;

#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V18
{
	[TargetsVersion("MoveCommentHeaders for extended move list")]
	internal class SimulationStreamAdapter : V19.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		public void SetIOFGlobalTransforms(Dictionary<string, Serializable<TransformationMatrixManaged>> transforms)
		{
			base.SetIOFGlobalTransforms(SerializableDictionary.CreateWithNullCheck(transforms));
		}

		public void SetIOFMeshReplacements(Dictionary<string, Serializable<Meshf>> meshReplacements)
		{
			base.SetIOFMeshReplacements(SerializableDictionary.CreateWithNullCheck(meshReplacements));
		}

		public void SetIOFMounts(Dictionary<string, string> mounts)
		{
			base.SetIOFMounts(SerializableDictionary.CreateWithNullCheck(mounts));
		}

		public void SetIOFSpindleModes(Dictionary<string, SpindleMode> spindleModes)
		{
			base.SetIOFSpindleModes(SerializableDictionary.CreateWithNullCheck(spindleModes));
		}

		public void SetIOFStocks(Dictionary<string, Serializable<Meshf>> stocks)
		{
			base.SetIOFStocks(SerializableDictionary.CreateWithNullCheck(stocks));
		}

		/// <summary>
		/// The key type here is ArmOrTurretStockPair rather than string, and the wrapped dictionary
		/// keeps that key type.
		/// </summary>
		public void SetIOFToolpathExportTransforms(Dictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms)
		{
			base.SetIOFToolpathExportTransforms(SerializableDictionary.CreateWithNullCheck(transforms));
		}

		public void SetIOFTransforms(Dictionary<string, Serializable<TransformationMatrixManaged>> transforms)
		{
			base.SetIOFTransforms(SerializableDictionary.CreateWithNullCheck(transforms));
		}

		public void SetIOFWorkpieces(Dictionary<string, Serializable<Meshf>> workpieces)
		{
			base.SetIOFWorkpieces(SerializableDictionary.CreateWithNullCheck(workpieces));
		}

		/// <summary>
		/// machType stays V17.MachType at this layer; the conversion to the newer enum happens in
		/// the V19 overload that this base call reaches.
		/// </summary>
		public void SetMachineSimulationOperation(
			OperationId operationId,
			V17.MachType machType,
			List<string> moveCommentHeaders,
			List<ToolJobInfo> toolJobInfos,
			Dictionary<string, Serializable<Meshf>> meshReplacements)
		{
			base.SetMachineSimulationOperation(operationId, machType, moveCommentHeaders, toolJobInfos, SerializableDictionary.CreateWithNullCheck(meshReplacements));
		}

		public void SetStreamInfos(Dictionary<int, StreamInfo> streamInfos)
		{
			base.SetStreamInfos(SerializableDictionary.CreateWithNullCheck(streamInfos));
		}

		public void SetToolpathDisplayAttributes(Dictionary<MoveType, MoveTypeAttributes> moveTypeAttrs)
		{
			base.SetToolpathDisplayAttributes(SerializableDictionary.CreateWithNullCheck(moveTypeAttrs));
		}
	}
}
