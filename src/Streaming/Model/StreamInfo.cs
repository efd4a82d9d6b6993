/*
 * Serializable data contract that carries only the name of a stream.
 */
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class StreamInfo
    {
        [DataMember]
        public string Name { get; set; }
    }
}
