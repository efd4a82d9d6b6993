/*
 * Move data for verification in the V30 layout, filled from the V23 version through ConvertFrom.
 */
using System;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V23;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V30
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(V23.VerifyMoveData))]
    public class VerifyMoveData : TriviallyClonable<VerifyMoveData>, IConvertibleFrom<V23.VerifyMoveData>
    {
        /// <summary>
        /// CNC data is passed through the forward converter, while arc, rotary and threading data
        /// and the wire holder axis are assigned from the source as they are.
        /// </summary>
        public void ConvertFrom(V23.VerifyMoveData source)
        {
            CNCData = ForwardConverter.Convert<CNCData, V23.CNCData>(source.CNCData);
            ArcData = source.ArcData;
            RotaryData = source.RotaryData;
            ThreadingData = source.ThreadingData;
            // The optional upper wire holder data is mapped with Select through the same CNC
            // converter used for CNCData.
            UpperWireHolderCNCData = source.UpperWireHolderCNCData.Select(x => ForwardConverter.Convert<CNCData, V23.CNCData>(x));
            WireHolderAxis = source.WireHolderAxis;
        }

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
    }
}
