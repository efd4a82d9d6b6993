/*
 * Serializable axis group that names a group, lists its axis names in the order they appear in the
 * machine, and links the group to a stream id.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [System.Serializable]
    [DataContract(Namespace = Streaming.XmlSerializeStrategy.Namespace)]
    public class ArmOrTurretAxisGroup : IAxisGroup
    {
        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public IEnumerable<string> AxesInOrderAsFoundInMachine { get; set; }

        [DataMember]
        public int StreamId { get; set; }
    }
}
