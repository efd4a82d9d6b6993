/*
 * Extends the V36 per-move attribute lists with AdditiveCommands for the V41 contract, and
 * upgrades a V36 instance into it. The KnownType attributes name member types so the data contract
 * serializer can handle them. As in V36, the constructor gives every list an empty instance.
 * ConvertFrom assigns the source's list references rather than copying them, so the upgraded
 * object and its source share their lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V41
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V36.IOFMoveAttributes))]
    [KnownType(typeof(List<String>))]
    [KnownType(typeof(List<int>))]
    [KnownType(typeof(List<ClampCommand>))]
    [KnownType(typeof(Optional<StockTransferCommand>))]
    [KnownType(typeof(List<ShortestPathRotationCommand>))]
    [KnownType(typeof(List<PairAndKindOfIgnorance>))]
    [KnownType(typeof(List<ThreadCommand>))]
    public class IOFMoveAttributes : TriviallyClonable<IOFMoveAttributes>, IConvertibleFrom<History.V36.IOFMoveAttributes>
    {
        /// <summary>
        /// Nine lists are created, one per list property, so a fresh instance serializes with empty
        /// collections rather than null; StockTransferCommand keeps its default.
        /// </summary>
        public IOFMoveAttributes() {
            ClampCommands = new List<ClampCommand>();
            RapidSpindleAxes = new List<String>();
            RapidStreams = new List<int>();
            UncheckedAxes = new List<String>();
            ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
            IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
            ThreadCommands = new List<ThreadCommand>();
            ArcCommands = new List<ArcCommand>();
            AdditiveCommands = new List<AdditiveCommand>();
        }

        [DataMember]
        public List<String> RapidSpindleAxes { get; set; }

        [DataMember]
        public List<Int32> RapidStreams { get; set; }

        [DataMember]
        public List<String> UncheckedAxes { get; set; }

        [DataMember]
        public List<ClampCommand> ClampCommands { get; set; }

        [DataMember]
        public Optional<StockTransferCommand> StockTransferCommand { get; set; }

        [DataMember]
        public List<ShortestPathRotationCommand> ShortestPathRotationCommands { get; set; }
        
        [DataMember]
        public List<PairAndKindOfIgnorance> IgnoredCollisionPairsCommands { get; set; }

        [DataMember]
        public List<ThreadCommand> ThreadCommands { get; set; }

        [DataMember]
        public List<ArcCommand> ArcCommands { get; set; }

        [DataMember]
        public List<AdditiveCommand> AdditiveCommands { get; set; }

        public void ConvertFrom(MeldeRix.Streaming.Model.History.V36.IOFMoveAttributes source)
        {
            this.RapidSpindleAxes = source.RapidSpindleAxes;
            this.RapidStreams = source.RapidStreams;
            this.UncheckedAxes = source.UncheckedAxes;
            this.ClampCommands = source.ClampCommands;
            this.StockTransferCommand = source.StockTransferCommand;
            this.ShortestPathRotationCommands = source.ShortestPathRotationCommands;
            this.IgnoredCollisionPairsCommands = source.IgnoredCollisionPairsCommands;
            this.ThreadCommands = source.ThreadCommands;
            // The V36 source has ArcCommands, so they are carried over here; the V32 to V36 step
            // leaves this list at its empty default.
            this.ArcCommands = source.ArcCommands;
            // V36 has no additive data, so the upgraded object starts with its own empty list
            // rather than sharing one.
            this.AdditiveCommands = new List<AdditiveCommand>();
        }
    }
}
