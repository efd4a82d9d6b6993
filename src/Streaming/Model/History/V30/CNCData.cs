/*
 * Holds one V30 CNC sample (tool position, optional surface point, orientation, tool angle, feed
 * rate, rapid and collision-check flags) as a data contract, and upgrades a V23 sample into it
 * through ConvertFrom, which copies each shared value field by field.
 */
using MeldeRix.Streaming.Model.History.V23;
using MeldeRix.Streaming.Model.History.V30;
using MeldeRix.Util;
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History
{
    namespace V30
    {
        [Serializable]
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V23.CNCData))]
        public class CNCData : TriviallyClonable<CNCData>, IConvertibleFrom<V23.CNCData>
        {
            [DataMember]
            public Vectorf Position { get; set; }

            [DataMember]
            public Optional<Vectorf> PointOnSurface { get; set; }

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

            public void ConvertFrom(V23.CNCData source)
            {
                Position = source.Position;
                // No source value is read for this property, so every upgraded sample gets an
                // empty PointOnSurface, and code reading converted data must handle the None case.
                PointOnSurface = Optional.None<Vectorf>();
                Orientation = source.Orientation;
                ToolAngle = source.ToolAngle;
                FeedRate = source.FeedRate;
                IsRapid = source.IsRapid;
                ForceCollisionCheck = source.ForceCollisionCheck;
            }
        }
    }
}
