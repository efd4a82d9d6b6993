/*
 * Defines the CNC and verify move data contracts of this version and an adapter whose AddMove
 * converts VerifyMoveData forward to the V30 type before calling the inherited overload. Both
 * contracts use the data contract namespace UBVS, and that namespace together with the DataMember
 * names makes up what DataContractSerializer reads and writes.
 */
using MeldeRix.Streaming.Model.History.V30;
using MeldeRix.Streaming.Model.History.V24;
using System.Runtime.Serialization;
using MeldeRix.Util;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V25;
using MeldeRix.Streaming.Model.History.V26;
using MeldeRix.Streaming.Model.History.V28;
using MeldeRix.Streaming.Model.History.V29;
using MeldeRix.Streaming.Model.History.V20;

#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V23
{
	[TargetsVersion("Add cloning feature")]
	internal class SimulationStreamAdapter : V24.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		/// <summary>
		/// moveInfo passes through unchanged, and only moveData is converted.
		/// </summary>
		public void AddMove(VerifyMoveData moveData, MoveInfo moveInfo)
		{
			AddMove(ForwardConverter.Convert<V30.VerifyMoveData, VerifyMoveData>(moveData), moveInfo);
		}
	}

	[System.Serializable]
	[DataContract(Namespace = "UBVS")]
	public class CNCData : TriviallyClonable<CNCData>
	{
		[DataMember]
		public Vectorf Position { get; set; }
		[DataMember]
		public Vectorf Orientation { get; set; }
		[DataMember]
		public float ToolAngle { get; set; }
		[DataMember]
		public float FeedRate { get; set; }
		[DataMember]
		public bool IsRapid { get; set; }
		[DataMember]
		public bool ForceCollisionCheck { get; set; }
	}

	/// <summary>
	/// Arc, rotary, threading and upper wire holder data are Optional, so a move can carry any mix
	/// of them, while CNCData and WireHolderAxis are plain members.
	/// </summary>
	[System.Serializable]
	[DataContract(Namespace = "UBVS")]
	public class VerifyMoveData : TriviallyClonable<VerifyMoveData>
	{
		[DataMember]
		public CNCData CNCData { get; set; }
		[DataMember]
		public Optional<ArcData> ArcData { get; set; }
		[DataMember]
		public Optional<RotaryData> RotaryData { get; set; }
		[DataMember]
		public Optional<ThreadingData> ThreadingData { get; set; }
		[DataMember]
		public Optional<CNCData> UpperWireHolderCNCData { get; set; }
		[DataMember]
		public Vectorf WireHolderAxis { get; set; }
	}
}
