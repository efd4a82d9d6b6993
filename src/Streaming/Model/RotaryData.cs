/*
 * Describes a rotary state: the rotation angle, the axis and base point as float vectors, and
 * whether a rotary move is in progress.
 */
using System;
using System.Runtime.Serialization;
namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class RotaryData : TriviallyClonable<RotaryData>
	{
        [DataMember]
        public float Angle { get; set; }
        [DataMember]
        public Vectorf Axis { get; set; }
        [DataMember]
        public Vectorf BasePoint { get; set; }
        [DataMember]
        public bool IsInsideRotaryMove { get; set; }
    }
}
