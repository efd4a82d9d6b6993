/*
 * Cloneable data contract for one CNC motion sample. It holds position, an optional tool contact
 * point, orientation, tool angle and feed rate. It also has flags for rapid moves, forced
 * collision checks and skipping cutting or collision checks. It can be built from the V40 shape,
 * which ConvertFrom maps field by field.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;
    using History;
    using MeldeRix.Util;

    [DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    [NewVersionOf(typeof(History.V40.CNCData))]
    public class CNCData : TriviallyClonable<CNCData>, IConvertibleFrom<History.V40.CNCData>
    {
        [DataMember]
        public Vectorf Position { get; set; }
        [DataMember]
        public Optional<Vectorf> ToolContactPoint { get; set; }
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
        [DataMember]
        public bool NoCuttingOrCC { get; set; }

        public void ConvertFrom(History.V40.CNCData source)
        {
            Position = source.Position;
            ToolContactPoint = source.ToolContactPoint;
            Orientation = source.Orientation;
            ToolAngle = source.ToolAngle;
            FeedRate = source.FeedRate;
            IsRapid = source.IsRapid;
            ForceCollisionCheck = source.ForceCollisionCheck;
            // This is set to false instead of being read from the source, so every sample
            // converted from V40 has this flag cleared.
            NoCuttingOrCC = false;
        }
    }
}
