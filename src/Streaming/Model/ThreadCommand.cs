/*
 * Serializable threading command holding a float pitch and offset plus the names of a spindle axis
 * and a translation axis.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ThreadCommand
    {
        [DataMember]
        public float Pitch { get; set; }

        [DataMember]
        public float Offset { get; set; }

        [DataMember]
        public string ThreadSpindleAxis { get; set; }

        [DataMember]
        public string ThreadTranslationAxis { get; set; }
    }
}
