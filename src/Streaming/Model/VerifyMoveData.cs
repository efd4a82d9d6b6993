/*
 * Per-move verification data: CNC data, optional arc, rotary, threading and upper wire holder
 * parts, and a wire holder axis vector. ConvertFrom upgrades it from the V40 history form.
 */
using System.Linq;
using MeldeRix.Streaming.Model.History.V40;
using System.Runtime.Serialization;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V40.VerifyMoveData))]
    public class VerifyMoveData : TriviallyClonable<VerifyMoveData>, IConvertibleFrom<History.V40.VerifyMoveData>
    {

        [DataMember]
        public CNCData CNCData { get; set; }

        [DataMember]
        public Optional<ArcData> ArcData { get; set; }

        [DataMember]
        public Optional<RotaryData> RotaryData { get; set; }

        [DataMember]
        public Optional<ThreadingData> ThreadingData { get; set; }

        [DataMember]
        public Optional<CNCData> UpperWireHolderCNCData { get; set; }

        [DataMember]
        public Vectorf WireHolderAxis { get; set; }

        public void ConvertFrom(History.V40.VerifyMoveData source)
        {
            // CNCData goes through ForwardConverter from the V40 type, while the arc, rotary and
            // threading parts are assigned as they come from the source.
            CNCData = ForwardConverter.Convert<CNCData, History.V40.CNCData>(source.CNCData);
            ArcData = source.ArcData;
            RotaryData = source.RotaryData;
            ThreadingData = source.ThreadingData;
            var upperWireHolderCNCData = source.UpperWireHolderCNCData;
            // The optional upper holder data is mapped with the same converter as CNCData, so both
            // CNC records are upgraded the same way.
            UpperWireHolderCNCData = upperWireHolderCNCData.Select(x => ForwardConverter.Convert<CNCData, History.V40.CNCData>(x));
            WireHolderAxis = source.WireHolderAxis;
        }
    }
}
