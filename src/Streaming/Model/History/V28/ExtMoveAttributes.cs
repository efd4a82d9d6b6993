/*
 * Move attributes that add a Stop flag to the V26 version; ConvertFrom fills an instance from V26
 * data with Stop set to false.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V27;

namespace MeldeRix.Streaming.Model.History.V28
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(V26.ExtMoveAttributes))]
    public class ExtMoveAttributes : IConvertibleFrom<V26.ExtMoveAttributes>
    {
        public void ConvertFrom(V26.ExtMoveAttributes source)
        {
            // The list reference is shared with the source instance, not copied.
            KeepPartPositions = source.KeepPartPositions;
            Stop = false;
        }

        [DataMember]
        public List<KeepPartPosition> KeepPartPositions { get; set; } = new List<KeepPartPosition>();

        [DataMember]
        public bool Stop { get; set; }
    }
}
