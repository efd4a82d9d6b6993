/*
 * Carries the per-move attribute lists of the V36 history contract as a serializable data
 * contract, and upgrades a V32 instance into this shape. The constructor gives every list an empty
 * instance, so a newly built object has no null collections; StockTransferCommand is left at its
 * default. ConvertFrom assigns the source's references rather than copying the lists. Afterwards
 * the two objects share the same list instances, and a change made through one shows in the other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V36
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes))]
    public class IOFMoveAttributes : TriviallyClonable<IOFMoveAttributes>, IConvertibleFrom<History.V32.IOFMoveAttributes>
    {
        public IOFMoveAttributes()
        {
            ClampCommands = new List<ClampCommand>();
            RapidSpindleAxes = new List<String>();
            RapidStreams = new List<int>();
            UncheckedAxes = new List<String>();
            ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
            IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
            ThreadCommands = new List<ThreadCommand>();
            ArcCommands = new List<ArcCommand>();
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

        /// <summary>
        /// ArcCommands is not assigned here, so on a new instance it keeps the empty list the
        /// constructor created.
        /// </summary>
        public void ConvertFrom(MeldeRix.Streaming.Model.History.V32.IOFMoveAttributes source)
        {
            this.RapidSpindleAxes = source.RapidSpindleAxes;
            this.RapidStreams = source.RapidStreams;
            this.UncheckedAxes = source.UncheckedAxes;
            this.ClampCommands = source.ClampCommands;
            this.StockTransferCommand = source.StockTransferCommand;
            this.ShortestPathRotationCommands = source.ShortestPathRotationCommands;
            this.IgnoredCollisionPairsCommands = source.IgnoredCollisionPairsCommands;
            this.ThreadCommands = source.ThreadCommands;
        }
    }
}
