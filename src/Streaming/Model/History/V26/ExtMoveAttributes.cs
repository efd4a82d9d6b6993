/*
 * Serializable move attributes that carry only a list of part positions to keep, starting empty;
 * the V28 ExtMoveAttributes converts from this type.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using MeldeRix.Streaming.Model.History.V27;

namespace MeldeRix.Streaming.Model.History.V26
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    public class ExtMoveAttributes
    {
        [DataMember]
        public List<KeepPartPosition> KeepPartPositions { get; set; } = new List<KeepPartPosition>();
    }
}
