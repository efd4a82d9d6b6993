/*
 * Describes an arc move in the V39 contract (stock, tool, centre, plane normal and an optional
 * sweep), and upgrades a V32 arc into it.
 */
using System;
using System.Runtime.Serialization;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V39
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V32.ArcCommand))]
    public class ArcCommand : TriviallyClonable<ArcCommand>, IConvertibleFrom<History.V32.ArcCommand>
    {
        [DataMember]
        public String StockName { get; set; }
        [DataMember]
        public String ToolName { get; set; }
        [DataMember]
        public Vectorf ArcCenter { get; set; }
        [DataMember]
        public Vectorf PlaneNormal { get; set; }
        [DataMember]
        public Optional<float> ArcSweep { get; set; }

        public void ConvertFrom(Model.History.V32.ArcCommand source)
        {
            StockName = source.StockName;
            ToolName = source.ToolName;
            ArcCenter = source.ArcCenter;
            PlaneNormal = source.PlaneNormal;
            // The sweep is not read from the source; it is the only field not carried over and
            // gets a default-constructed Optional.
            ArcSweep = new Optional<float>();
        }
    }
}
