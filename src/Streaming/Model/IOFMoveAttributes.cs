/*
 * Cloneable data contract that gathers the per-move command lists. These cover rapid spindle axes
 * and streams, unchecked axes, axes with warnings turned off, and clamp, shortest-path rotation,
 * ignored collision pair, thread, arc and additive commands, plus an optional stock transfer. The
 * constructor makes every list empty. ConvertFrom fills an instance from the V41 shape.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using History;
    using Util;
    using static XmlSerializeStrategy;

    /// <summary>
    /// These attributes register the member collection types and the Optional wrapper with
    /// DataContractSerializer, so it can resolve them when they appear in a serialized graph.
    /// </summary>
    [KnownType(typeof(List<string>))]
    [KnownType(typeof(List<int>))]
    [KnownType(typeof(List<ClampCommand>))]
    [KnownType(typeof(Optional<StockTransferCommand>))]
    [KnownType(typeof(List<ShortestPathRotationCommand>))]
    [KnownType(typeof(List<PairAndKindOfIgnorance>))]
    [KnownType(typeof(List<ThreadCommand>))]
    [DataContract(Namespace = Namespace)]
    [NewVersionOf(typeof(History.V41.IOFMoveAttributes))]
    public class IOFMoveAttributes : TriviallyClonable<IOFMoveAttributes>, IConvertibleFrom<History.V41.IOFMoveAttributes>
    {
        /// <summary>
        /// Every list member starts empty, so code that builds a new move can add items at once.
        /// DataContractSerializer does not run this constructor when reading, so a list that is
        /// absent from the stream stays null in that case. StockTransferCommand keeps its default
        /// value.
        /// </summary>
        public IOFMoveAttributes()
        {
            ClampCommands = new List<ClampCommand>();
            RapidSpindleAxes = new List<string>();
            RapidStreams = new List<int>();
            UncheckedAxes = new List<string>();
            AxesWithDisabledWarnings = new List<string>();
            ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
            IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
            ThreadCommands = new List<ThreadCommand>();
            ArcCommands = new List<ArcCommand>();
            AdditiveCommands = new List<AdditiveCommand>();
        }

        /// <summary>
        /// Assigns each V41 member straight across. If a source member is null, the matching
        /// property becomes null too, and the empty list from the constructor is replaced.
        /// </summary>
        public void ConvertFrom(History.V41.IOFMoveAttributes source)
        {
            RapidSpindleAxes = source.RapidSpindleAxes;
            RapidStreams = source.RapidStreams;
            UncheckedAxes = source.UncheckedAxes;
            ClampCommands = source.ClampCommands;
            StockTransferCommand = source.StockTransferCommand;
            ShortestPathRotationCommands = source.ShortestPathRotationCommands;
            IgnoredCollisionPairsCommands = source.IgnoredCollisionPairsCommands;
            ThreadCommands = source.ThreadCommands;
            ArcCommands = source.ArcCommands;
            AdditiveCommands = source.AdditiveCommands;
            // This is not read from the source, so a converted move starts with no axes whose
            // warnings are disabled.
            AxesWithDisabledWarnings = new List<string>();
        }

        [DataMember]
        public List<string> RapidSpindleAxes { get; set; }

        [DataMember]
        public List<int> RapidStreams { get; set; }

        [DataMember]
        public List<string> UncheckedAxes { get; set; }

        [DataMember]
        public List<string> AxesWithDisabledWarnings { get; set; }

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
    }

}
