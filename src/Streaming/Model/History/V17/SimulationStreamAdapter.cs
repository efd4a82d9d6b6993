/*
 * Defines the move and operation info contracts of this version, with Welrivik subclasses, and an
 * adapter that converts them forward before calling inherited overloads. The base classes and the
 * subclasses use different DataContract namespaces, and those names are part of what
 * DataContractSerializer reads and writes. SetMachineSimulationOperation does more than convert:
 * it splits an OperationInfo into an OperationId, a MachType and optional move comment headers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V18;
using MeldeRix.Streaming.Model.History.V23;
using MeldeRix.Streaming.Model.History.V32;

namespace MeldeRix.Streaming.Model.History.V17
{
	[System.Serializable]
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/UBVS.Model.SimStreamData")]
	public class WelrivikMoveInfo : MoveInfo
	{
		[DataMember]
		public Vectord toolplaneCoordinates = new Vectord();
		[DataMember]
		public int cutterComp;
		[DataMember]
		public WelrivikCutterCompensationType ccType;
		[DataMember]
		public string moveLabel = "";
		[DataMember]
		public bool coolant;
		[DataMember]
		public int gCode;
		[DataMember]
		public double spindleSpeed;

		/// <summary>
		/// Reports only the cutter compensation type, direction and amount plus the move type;
		/// label, coolant, G-code and spindle speed do not appear.
		/// </summary>
		public override string ToString()
		{
			StringBuilder strbld = new StringBuilder();
			strbld.AppendFormat("CutterCompensation:[type:{0} direction:{1} amount:{2}] MoveType:{3}", ccType, ccDir, cutterComp, type);
			return strbld.ToString();
		}
	}

	[System.Serializable]
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/UBVS.Model.SimStreamData")]
	public class WelrivikOperationInfo : OperationInfo
	{
		/// <summary>
		/// An empty OperationName prints as N/A and any other name is quoted, so operation 5 named
		/// Rough gives ID:5 Name:"Rough".
		/// </summary>
		public override string ToString()
		{
			var strbld = new StringBuilder();
			strbld.AppendFormat("ID:{0} Name:{1}", OperationNo, OperationName.Length == 0 ? "N/A" : "\"" + OperationName + "\"");
			return strbld.ToString();
		}

		[DataMember]
		public string OperationName;

		[DataMember]
		public Dictionary<int, StreamWelrivikOperationInfo> StreamsInfos;

		[DataMember]
		public List<string> MoveCommentHeaders;
	}

	[System.Serializable]
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
	public class MoveInfo
	{
		[DataMember]
		public CutterCompensationDir ccDir;
		[DataMember]
		public MoveType type = MoveType.Unspecified;
	}

	[System.Serializable]
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
	public class OperationInfo
	{
		[DataMember]
		public int OperationNo;
		[DataMember]
		public long OperationId;
		[DataMember]
		public long OperationSubId;
		[DataMember]
		public long OperationSecondarySubId;
		[DataMember]
		public float XYWireHeight;
		[DataMember]
		public float UVWireHeight;
		[DataMember]
		public float toolCenterCompOffset;
		[DataMember]
		public long lastModificationTime;
		[DataMember]
		public bool OpIsContainingBarFeedData;
		[DataMember]
		public MachType machType;
		[DataMember]
		public bool PartHandlingOperation;

		/// <summary>
		/// Compares every data field except OperationNo, using exact float equality for the wire
		/// heights and the offset, so two infos that differ only in OperationNo are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var otherOpInfoFC = obj as OperationInfo;
			if (otherOpInfoFC == null)
				return false;

			return OperationId == otherOpInfoFC.OperationId
				&& OperationSubId == otherOpInfoFC.OperationSubId
				&& OperationSecondarySubId == otherOpInfoFC.OperationSecondarySubId
				&& XYWireHeight == otherOpInfoFC.XYWireHeight
				&& UVWireHeight == otherOpInfoFC.UVWireHeight
				&& toolCenterCompOffset == otherOpInfoFC.toolCenterCompOffset
				&& lastModificationTime == otherOpInfoFC.lastModificationTime
				&& OpIsContainingBarFeedData == otherOpInfoFC.OpIsContainingBarFeedData
				&& machType == otherOpInfoFC.machType
				&& PartHandlingOperation == otherOpInfoFC.PartHandlingOperation;
		}

		/// <summary>
		/// Uses only the three ids, which Equals also compares, so equal objects share a hash. For
		/// example, Id 3, SubId 2 and SecondarySubId 1 give 30000 + 200 + 1 = 30201. The sum is a
		/// long cast to int, so larger values keep only their low 32 bits in an unchecked context.
		/// </summary>
		public override int GetHashCode()
		{
			return (int)(OperationId * 10000 + OperationSubId * 100 + OperationSecondarySubId);
		}

		/// <summary>
		/// Coarsest match, where different sub-operations of one operation count as the same.
		/// </summary>
		public bool IsSameOperation(OperationInfo other)
		{
			if (other == null)
				return false;

			return OperationId == other.OperationId;
		}

		/// <summary>
		/// Matches all three ids but ignores the heights, times and flags that Equals checks.
		/// </summary>
		public bool IsSameSubOperation(OperationInfo other)
		{
			if (other == null)
				return false;

			return OperationId == other.OperationId &&
				OperationSubId == other.OperationSubId &&
				OperationSecondarySubId == other.OperationSecondarySubId;
		}
	}

	/// <summary>
	/// Each conversion method below uses ForwardConverter to turn the V17 info into the Model type.
	/// AddOperation returns the inherited overload's result unchanged.
	/// </summary>
	[TargetsVersion("Xml Serialization")]
	internal class SimulationStreamAdapter : V18.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		public void AddIOFMove(MoveInfo moveInfo, V32.IOFMoveAttributes attributes, List<MachineMoveSegment> segments)
		{
			AddIOFMove(ForwardConverter.Convert<Model.MoveInfo, MoveInfo>(moveInfo), attributes, segments);
		}

		public void AddIOFOperation(OperationInfo opInfo)
		{
			AddIOFOperation(ForwardConverter.Convert<Model.OperationInfo, OperationInfo>(opInfo));
		}

		public void AddMove(V23.VerifyMoveData moveData, MoveInfo moveInfo)
		{
			AddMove(moveData, ForwardConverter.Convert<Model.MoveInfo, MoveInfo>(moveInfo));
		}

		public bool AddOperation(OperationInfo operationInfo)
		{
			return AddOperation(ForwardConverter.Convert<Model.OperationInfo, OperationInfo>(operationInfo));
		}

		/// <summary>
		/// A null op yields a default id and the default MachType.
		/// </summary>
		public void SetMachineSimulationOperation(
			OperationInfo op,
			List<ToolJobInfo> toolJobInfos,
			Dictionary<string, Serializable<Meshf>> meshReplacements)
		{
			// Only the three ids are copied, so OperationNo and the other fields are not passed
			// on.
			OperationId operationId = new OperationId();
			if (op != null)
			{
				operationId.Id = op.OperationId;
				operationId.SubId = op.OperationSubId;
				operationId.SecondarySubId = op.OperationSecondarySubId;
			}

			// Move comment headers exist only on WelrivikOperationInfo; for other types null is
			// passed.
			SetMachineSimulationOperation(operationId, (MachType?)op?.machType ?? default(MachType), (op as WelrivikOperationInfo)?.MoveCommentHeaders, toolJobInfos, meshReplacements);
		}
	}
}
