/*
 * Cloneable, serializable data contract for an arc or helix move. It holds the center, plane
 * normal, sweep angle, height and radius changes, and flags for direction and helix.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;

    [System.Serializable]
    [DataContract(Namespace = Streaming.XmlSerializeStrategy.Namespace)]
    public class ArcData : TriviallyClonable<ArcData>
    {
        [DataMember] public Vectorf Center { get; set; }
        [DataMember] public Vectorf Normal { get; set; }
        [DataMember] public float SweepAngle { get; set; }
        [DataMember] public float HeightChange { get; set; }
        [DataMember] public float RadiusChange { get; set; }
        [DataMember] public bool IsClockwise { get; set; }
        [DataMember] public bool IsHelix { get; set; }
    }
}
