/*
 * Serializable pair of display colors, one for collisions and one for section planes, kept as
 * public fields. ToString prints both as name=value pairs.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Drawing;
    using System.Runtime.Serialization;

    [System.Serializable, DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    public class DisplayColors
    {
        [DataMember] public Color collisionColor;
        [DataMember] public Color sectionPlaneColor;
        public override string ToString()
        {
            return string.Format("CollisionColor={0} SectionPlaneColor={1}", collisionColor, sectionPlaneColor);
        }
    }
}
