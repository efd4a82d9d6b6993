/*
 * Serializable IAxisGroup implementation holding a group name and a sequence of axis names as
 * plain properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class SpindleAxisGroup : IAxisGroup
    {
        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public IEnumerable<string> AxesInOrderAsFoundInMachine { get; set; }
    }
}
