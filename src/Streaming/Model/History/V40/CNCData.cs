/*
 * Holds one machine-position sample for the V40 contract: position, optional tool contact point,
 * orientation, tool angle, feed rate and two flags. It upgrades a V30 sample field by field.
 */
using System.Runtime.Serialization;
using MeldeRix.Util;


namespace MeldeRix.Streaming.Model.History.V40
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V30.CNCData))]
    public class CNCData : TriviallyClonable<CNCData>, IConvertibleFrom<History.V30.CNCData>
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


        public void ConvertFrom(Model.History.V30.CNCData source)
        {
            this.Position = source.Position;
            // The V30 field PointOnSurface is carried into ToolContactPoint; it is the only field
            // whose name differs between the two versions.
            this.ToolContactPoint = source.PointOnSurface;
            this.Orientation = source.Orientation;
            this.ToolAngle = source.ToolAngle;
            this.FeedRate = source.FeedRate;
            this.IsRapid = source.IsRapid;
            this.ForceCollisionCheck = source.ForceCollisionCheck;
        }
    }
}
