/*
 * Bundles one verified move for the V40 contract: the main CNCData sample, optional arc, rotary,
 * threading and upper wire holder data, and a wire holder axis. ConvertFrom upgrades a V30 move by
 * sending each CNCData through ForwardConverter with the target type named first, while the other
 * parts are assigned as they are.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V40
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V30.VerifyMoveData))]
    public class VerifyMoveData : TriviallyClonable<VerifyMoveData>, IConvertibleFrom<History.V30.VerifyMoveData>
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

        public void ConvertFrom(MeldeRix.Streaming.Model.History.V30.VerifyMoveData source)
        {
            this.CNCData = ForwardConverter.Convert<CNCData, MeldeRix.Streaming.Model.History.V30.CNCData>(source.CNCData);
            this.ArcData = source.ArcData;
            this.RotaryData = source.RotaryData;
            this.ThreadingData = source.ThreadingData;
            // Select applies the same CNCData conversion to the wrapped upper holder sample, and
            // the result stays an Optional.
            this.UpperWireHolderCNCData = source.UpperWireHolderCNCData.Select(x => ForwardConverter.Convert<CNCData, MeldeRix.Streaming.Model.History.V30.CNCData>(x));
            this.WireHolderAxis = source.WireHolderAxis;
        }
    }
}
