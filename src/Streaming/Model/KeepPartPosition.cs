/*
 * Data contract that pairs a position with an Always flag for keeping a part in place.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    public class KeepPartPosition
    {
        [DataMember]
        public Vectorf Position { get; set; }

        [DataMember]
        public bool Always { get; set; }
    }
}
