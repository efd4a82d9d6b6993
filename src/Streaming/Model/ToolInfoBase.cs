/*
 * Serializable base record that carries only an integer tool number.
 */
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ToolInfoBase
    {
        [DataMember]
        public int ToolNumber;
    }
}
