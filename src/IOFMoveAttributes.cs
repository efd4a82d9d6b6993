/*
 * Serializable bundle of per-move commands and axis lists: rapid spindle axes and streams,
 * unchecked axes, clamp, shortest-path rotation, ignored collision pair and thread commands, plus
 * a stock transfer command in an Optional wrapper. It implements ISerializable itself, writing and
 * reading each of the eight properties under a fixed string key, so GetObjectData and the
 * serialization constructor must stay in step key for key and type for type.
 */
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeRix
{
    [Serializable]
    public class IOFMoveAttributes : ISerializable
    {
        /// <summary>
        /// Every list gets an empty instance here, but StockTransferCommand is left unassigned.
        /// </summary>
        public IOFMoveAttributes()
        {
            this.ClampCommands = new List<ClampCommand>();
            this.RapidSpindleAxes = new List<string>();
            this.RapidStreams = new List<int>();
            this.UncheckedAxes = new List<string>();
            this.ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
            this.IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
            this.ThreadCommands = new List<ThreadCommand>();
        }

        /// <summary>
        /// Called by the formatter; SerializationInfo.GetValue throws SerializationException for a
        /// missing key, so data lacking any of the eight entries cannot be read back. Lists that
        /// were written as null come back null, not empty as with the default constructor.
        /// </summary>
        public IOFMoveAttributes(SerializationInfo info, StreamingContext context)
        {
            this.RapidSpindleAxes = (List<string>)info.GetValue("<backing_store>RapidSpindleAxes", typeof(List<string>));
            this.RapidStreams = (List<int>)info.GetValue("<backing_store>RapidStreams", typeof(List<int>));
            this.UncheckedAxes = (List<string>)info.GetValue("<backing_store>UncheckedAxes", typeof(List<string>));
            this.ClampCommands = (List<ClampCommand>)info.GetValue("<backing_store>ClampCommands", typeof(List<ClampCommand>));
            // The Optional wrapper is stored and read as a whole, so the wrapper type itself has
            // to be serializable.
            this.StockTransferCommand = (Optional<StockTransferCommand>)info.GetValue("<backing_store>StockTransferCommand", typeof(Optional<StockTransferCommand>));

            this.ShortestPathRotationCommands = (List<ShortestPathRotationCommand>)info.GetValue("<backing_store>ShortestPathRotationCommands", typeof(List<ShortestPathRotationCommand>));
            this.IgnoredCollisionPairsCommands = (List<PairAndKindOfIgnorance>)info.GetValue("<backing_store>IgnoredCollisionPairsCommands", typeof(List<PairAndKindOfIgnorance>));
            this.ThreadCommands = (List<ThreadCommand>)info.GetValue("<backing_store>ThreadCommands", typeof(List<ThreadCommand>));
        }

        /// <summary>
        /// A property written here but not read in the serialization constructor is lost on a round
        /// trip, and one read there but not written here makes deserialization throw.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("<backing_store>RapidSpindleAxes", this.RapidSpindleAxes);
            info.AddValue("<backing_store>RapidStreams", this.RapidStreams);
            info.AddValue("<backing_store>UncheckedAxes", this.UncheckedAxes);
            info.AddValue("<backing_store>ClampCommands", this.ClampCommands);
            info.AddValue("<backing_store>StockTransferCommand", this.StockTransferCommand);

            info.AddValue("<backing_store>ShortestPathRotationCommands", this.ShortestPathRotationCommands);
            info.AddValue("<backing_store>IgnoredCollisionPairsCommands", this.IgnoredCollisionPairsCommands);
            info.AddValue("<backing_store>ThreadCommands", this.ThreadCommands);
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
}
