/*
 * Defines older move data shapes (clamp commands, IOF move attributes and machine move segments)
 * and an adapter that accepts them. The adapter sits on top of the V17 adapter. Each of its
 * methods converts the attributes and segment list forward with ForwardConverter, then calls an
 * inherited overload that takes the newer types. The two ISerializable classes write their
 * properties under fixed string keys and read them back under the same keys, so both sides must
 * stay in step.
 */
using MeldeRix.Streaming.Model.History.V32;
using System.Runtime.Serialization;
using System.Collections.Generic;
using MeldeRix.Streaming.Model.History.V17;
using MeldeRix.Util;

#pragma warning disable 1591

namespace MeldeRix.Streaming.Model.History.V16
{
	/// <summary>
	/// Has no constructor, so JawPositions stays null until a caller sets it.
	/// </summary>
	[System.Serializable]
	public class ClampCommand
	{
		public ClampState State { get; set; }
		public List<AxisValue> JawPositions { get; set; }
		public string SpindleSubtree { get; set; }
	}

	[System.Serializable]
	public class IOFMoveAttributes : ISerializable
	{
		/// <summary>
		/// Starts every list property empty and leaves StockTransferCommand at its default. The
		/// serialization constructor does not run this one, so on deserialization the lists come
		/// only from the stream.
		/// </summary>
		public IOFMoveAttributes()
		{
			ClampCommands = new List<ClampCommand>();
			RapidSpindleAxes = new List<string>();
			RapidStreams = new List<int>();
			UncheckedAxes = new List<string>();
			ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
			IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
			ThreadCommands = new List<ThreadCommand>();
		}

		/// <summary>
		/// Every key must be present, because SerializationInfo.GetValue throws when a name is
		/// missing. Each key must also match the one written in GetObjectData, so renaming either
		/// side breaks reading of stored data.
		/// </summary>
		public IOFMoveAttributes(SerializationInfo info, StreamingContext context)
		{
			RapidSpindleAxes = (List<string>)info.GetValue("<backing_store>RapidSpindleAxes", typeof(List<string>));
			RapidStreams = (List<int>)info.GetValue("<backing_store>RapidStreams", typeof(List<int>));
			UncheckedAxes = (List<string>)info.GetValue("<backing_store>UncheckedAxes", typeof(List<string>));
			ClampCommands = (List<ClampCommand>)info.GetValue("<backing_store>ClampCommands", typeof(List<ClampCommand>));
			StockTransferCommand = (Optional<StockTransferCommand>)info.GetValue("<backing_store>StockTransferCommand", typeof(Optional<StockTransferCommand>));
			ShortestPathRotationCommands = (List<ShortestPathRotationCommand>)info.GetValue("<backing_store>ShortestPathRotationCommands", typeof(List<ShortestPathRotationCommand>));
			IgnoredCollisionPairsCommands = (List<PairAndKindOfIgnorance>)info.GetValue("<backing_store>IgnoredCollisionPairsCommands", typeof(List<PairAndKindOfIgnorance>));
			ThreadCommands = (List<ThreadCommand>)info.GetValue("<backing_store>ThreadCommands", typeof(List<ThreadCommand>));
		}

		/// <summary>
		/// Writes the same eight properties the serialization constructor reads, so a new property
		/// has to be added in both places.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("<backing_store>RapidSpindleAxes", RapidSpindleAxes);
			info.AddValue("<backing_store>RapidStreams", RapidStreams);
			info.AddValue("<backing_store>UncheckedAxes", UncheckedAxes);
			info.AddValue("<backing_store>ClampCommands", ClampCommands);
			info.AddValue("<backing_store>StockTransferCommand", StockTransferCommand);
			info.AddValue("<backing_store>ShortestPathRotationCommands", ShortestPathRotationCommands);
			info.AddValue("<backing_store>IgnoredCollisionPairsCommands", IgnoredCollisionPairsCommands);
			info.AddValue("<backing_store>ThreadCommands", ThreadCommands);
		}

		public List<string> RapidSpindleAxes { get; set; }
		public List<int> RapidStreams { get; set; }
		public List<string> UncheckedAxes { get; set; }
		public List<ClampCommand> ClampCommands { get; set; }
		public Optional<StockTransferCommand> StockTransferCommand { get; set; }
		public List<ShortestPathRotationCommand> ShortestPathRotationCommands { get; set; }
		public List<PairAndKindOfIgnorance> IgnoredCollisionPairsCommands { get; set; }
		public List<ThreadCommand> ThreadCommands { get; set; }
	}

	[System.Serializable]
	public class MachineMoveSegment : ISerializable
	{
		/// <summary>
		/// There is no parameterless constructor, so a segment is created only through this
		/// constructor or the two public ones.
		/// </summary>
		public MachineMoveSegment(SerializationInfo info, StreamingContext context)
		{
			AxisValues = (List<AxisValue>)info.GetValue("<backing_store>AxisValues", typeof(List<AxisValue>));
			Duration = (System.TimeSpan)info.GetValue("<backing_store>Duration", typeof(System.TimeSpan));
			MaxLength = (double)info.GetValue("<backing_store>MaxLength", typeof(double));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("<backing_store>AxisValues", AxisValues);
			info.AddValue("<backing_store>Duration", Duration);
			info.AddValue("<backing_store>MaxLength", MaxLength);
		}

		/// <summary>
		/// Delegates with a zero duration, so a segment built from axis values alone reports
		/// TimeSpan.Zero.
		/// </summary>
		public MachineMoveSegment(List<AxisValue> axisValues) : this(axisValues, System.TimeSpan.Zero)
		{						
		}

		/// <summary>
		/// MaxLength starts at 0.0 here and changes only through its setter or deserialization.
		/// </summary>
		public MachineMoveSegment(List<AxisValue> axisValues, System.TimeSpan duration)
		{
			AxisValues = axisValues;
			Duration = duration;
			MaxLength = 0.0;
		}

		public List<AxisValue> AxisValues { get; set; }
		public System.TimeSpan Duration { get; set; }
		public double MaxLength { get; set; }
	}

	/// <summary>
	/// Passes the proxy unchanged to the V17 base, whose overloads receive every converted call
	/// below.
	/// </summary>
	[TargetsVersion("Extended MoveList")]
	internal class SimulationStreamAdapter : V17.SimulationStreamAdapter, ISimulationStream
	{
		public SimulationStreamAdapter(Model.ISimulationStream proxy) : base(proxy) { }

		/// <summary>
		/// moveInfo passes through unchanged, and only the attributes and segments are converted
		/// forward.
		/// </summary>
		public void AddIOFMove(V17.MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments)
		{
			AddIOFMove(moveInfo, ForwardConverter.Convert<V32.IOFMoveAttributes, IOFMoveAttributes>(attributes), ForwardConverter.Convert<Model.MachineMoveSegment, MachineMoveSegment>(segments));
		}

		/// <summary>
		/// flags and postedMoveInfo pass through, and only the segments and attributes are
		/// converted.
		/// </summary>
		public void AddPostedMove(List<MachineMoveSegment> segments, Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes)
		{
			AddPostedMove(ForwardConverter.Convert<Model.MachineMoveSegment, MachineMoveSegment>(segments), flags, postedMoveInfo, ForwardConverter.Convert<V32.IOFMoveAttributes, IOFMoveAttributes>(attributes));
		}

		/// <summary>
		/// Same conversion as the flags form, keyed by the original move index instead.
		/// </summary>
		public void AddPostedMove(List<MachineMoveSegment> segments, int origMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes)
		{
			AddPostedMove(ForwardConverter.Convert<Model.MachineMoveSegment, MachineMoveSegment>(segments), origMoveIdx, postedMoveInfo, ForwardConverter.Convert<V32.IOFMoveAttributes, IOFMoveAttributes>(attributes));
		}
	}
}
