/*
 * Serializable pitch and offset pair that derives from TriviallyClonable<ThreadingData>;
 * VerifyMoveData holds it as an optional part.
 */
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ThreadingData : TriviallyClonable<ThreadingData>
    {
        [DataMember]
        public float Pitch { get; set; }

        [DataMember]
        public float Offset { get; set; }
    }
}
